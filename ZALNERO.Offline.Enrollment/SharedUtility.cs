/*
 * Helpers for the offline enrollment app. They read the Windows user and that user's cached
 * offline identity, switch main-window tabs on or off by name on the UI thread, and render text as
 * a QR code image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;

namespace ZALNERO.Offline.Enrollment
{
    public static class SharedUtility
    {
        /// <summary>The Windows user running the app.</summary>
        public static string GetCurrentUsername()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// The current Windows user as cached in the offline database at their last online sign-in;
        /// no UserID when not cached.
        /// </summary>
        public static IUser GetCurrentUser()
        {
            IUser user = new Factory().NewUser();
            // The Windows name is first mapped to a login username, which then finds the cached
            // user record; a null record leaves the returned user with its defaults.
            User dbUser = Database.FindLoginUserFor(Database.FindLoginUsernameForLocal(GetCurrentUsername(), true));
            if (dbUser != null)
            {
                user.UserID = dbUser.UserId;
                user.SamAccountName = dbUser.UserSamAccountName;
            }
            return user;
        }

        /// <summary>
        /// Turns the main window's tabs on and off, so one enrollment runs at a time.
        /// </summary>
        public static class TabHelper
        {
            public static void SetTotpTabEnabledStatus(bool enabled)
            {
                SetTabEnabled("TotpTab", enabled);
            }

            public static void SetFidoTabEnabledStatus(bool enabled)
            {
                SetTabEnabled("FidoTab", enabled);
            }

            private static void SetTabEnabled(string name, bool enabled)
            {
                // Invoke runs the change on the UI thread and waits for it, so background threads
                // can call these helpers.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A missing main window, or a name absent from its XAML namescope, changes
                    // nothing rather than throwing.
                    if (Application.Current.MainWindow?.FindName(name) is UIElement tab)
                    {
                        tab.IsEnabled = enabled;
                    }
                });
            }
        }

        public static class QrHelper
        {
            public static BitmapImage GenerateQRCode(string text)
            {
                // Error correction level Q lets roughly a quarter of the code be damaged and still
                // scan; 8 is the pixels drawn per module.
                byte[] png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q)).GetGraphic(8);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the MemoryStream is no longer referenced.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                return image;
            }
        }
    }
}
