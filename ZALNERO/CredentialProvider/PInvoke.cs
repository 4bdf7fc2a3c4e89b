/*
 * Wraps native secur32, advapi32, kernel32 and wtsapi32 calls behind public methods of the same
 * names. The flag set at type load picks either the renamed native entry point or a managed
 * branch. Both Kerberos builders pack their strings through PackStrings into one CoTaskMem block
 * after the structure. The logon packet uses offsets for the caller to keep; the password-change
 * request uses real addresses and is freed here. ChangeExpiredPasswordKerberos runs the LSA
 * sequence: connect, look up the package, pack, call, free the reply, and then free and deregister
 * in a finally block.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CredentialProvider.Interop;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// The Windows calls of the credential provider: session user, LSA, Kerberos logon packing,
    /// CredProtect, LogonUser and restart. Where Windows is not there (Mono on Linux), each call
    /// gets a small managed answer in its place: the LSA knows the package names, CredProtect is
    /// DPAPI, LogonUser checks the machine's local accounts, and no restart is made.
    /// </summary>
    public static class PInvoke
    {
        /// <summary>
        /// Read once when the type loads. Every wrapper below branches on it, and Win32NT covers
        /// every NT-based Windows.
        /// </summary>
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// MessageType values written into the Kerberos structures built below.
        /// </summary>
        private const int KerbInteractiveLogon = 2;
        private const int KerbWorkstationUnlockLogon = 7;
        private const int KerbChangePasswordMessage = 7;
        /// <summary>
        /// What the managed package lookup reports for a name that is not in LsaPackages.
        /// </summary>
        private const uint STATUS_NO_SUCH_PACKAGE = 0xC00000FE;
        /// <summary>
        /// What ChangeExpiredPasswordKerberos returns outside Windows, without any LSA call.
        /// </summary>
        private const uint ERROR_NO_SUCH_DOMAIN = 1355;
        /// <summary>
        /// Marks passwords sealed by the DPAPI branch, so that IsProtected knows them and they are
        /// not sealed twice.
        /// </summary>
        private const string ProtectedPrefix = "@@D";

        /// <summary>
        /// The names the managed lookup knows; a name's index becomes its package number, so
        /// "Kerberos" gives 1.
        /// </summary>
        private static readonly string[] LsaPackages = { "Negotiate", "Kerberos", "NTLM" };

        /// <summary>
        /// Sequential layout keeps the field order of the native structure: two byte lengths, then
        /// a pointer to the characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Both lengths count bytes, not characters: PackStrings gives "abc" a Length of 6.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Field order must match the native structure, because StructureToPtr writes the fields in
        /// this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_INTERACTIVE_LOGON
        {
            public int MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        /// <summary>
        /// KerbInteractiveUnlockLogonInit leaves both LogonId parts at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_INTERACTIVE_UNLOCK_LOGON
        {
            public KERB_INTERACTIVE_LOGON Logon;
            public uint LogonIdLowPart;
            public int LogonIdHighPart;
        }

        /// <summary>
        /// Used only by ChangeExpiredPasswordKerberos, which leaves Impersonating at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KERB_CHANGEPASSWORD_REQUEST
        {
            public int MessageType;
            public UNICODE_STRING DomainName;
            public UNICODE_STRING AccountName;
            public UNICODE_STRING OldPassword;
            public UNICODE_STRING NewPassword;
            public byte Impersonating;
        }

        /// <summary>
        /// An ANSI LSA_STRING whose buffer is freed on Dispose.
        /// </summary>
        public sealed class LsaStringWrapper : IDisposable
        {
            /// <summary>
            /// A public field, not a property, so that it can be passed by ref to
            /// LsaLookupAuthenticationPackage.
            /// </summary>
            public LSA_STRING _string;

            public LsaStringWrapper(string value)
            {
                // Both lengths take the character count, with no terminator counted.
                _string.Length = (ushort)value.Length;
                _string.MaximumLength = (ushort)value.Length;
                // An ANSI copy in unmanaged memory that the wrapper owns until Dispose frees it.
                _string.Buffer = Marshal.StringToHGlobalAnsi(value);
            }

            public void Dispose()
            {
                Marshal.FreeHGlobal(_string.Buffer);
                // Zeroed so that the structure no longer points at the freed memory.
                _string.Buffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The native entry points get a Native prefix so that the public wrappers can keep the
        /// Windows names and branch on the platform.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint = "LsaConnectUntrusted")]
        private static extern uint NativeLsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll", EntryPoint = "LsaLookupAuthenticationPackage")]
        private static extern uint NativeLsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll", EntryPoint = "LsaDeregisterLogonProcess")]
        private static extern uint NativeLsaDeregisterLogonProcess(IntPtr lsaHandle);

        /// <summary>
        /// Called without a wrapper, because it is reached only on the Windows path of
        /// ChangeExpiredPasswordKerberos.
        /// </summary>
        [DllImport("secur32.dll")]
        private static extern uint LsaCallAuthenticationPackage(IntPtr lsaHandle, uint authenticationPackage, IntPtr submitBuffer,
            int submitBufferLength, out IntPtr returnBuffer, out uint returnBufferLength, out uint protocolStatus);

        [DllImport("secur32.dll")]
        private static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        /// <summary>
        /// Turns an NTSTATUS into the Win32 code that ChangeExpiredPasswordKerberos returns.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint LsaNtStatusToWinError(uint status);

        /// <summary>
        /// SetLastError lets the caller read Marshal.GetLastWin32Error after a failed logon.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool NativeLogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool NativeCloseHandle(IntPtr handle);

        /// <summary>
        /// maxChars is in and out: it gives the buffer size and gets the size needed, in
        /// characters.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredProtectW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool NativeCredProtect(bool asSelf, string credentials, uint credentialsChars, StringBuilder protectedCredentials,
            ref uint maxChars, out int protectionType);

        [DllImport("advapi32.dll", EntryPoint = "CredIsProtectedW", CharSet = CharSet.Unicode)]
        private static extern bool NativeCredIsProtected(string protectedCredentials, out int protectionType);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes);

        /// <summary>
        /// Frees the buffer that WTSQuerySessionInformationW allocated.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static string GetComputerName() => Environment.MachineName;

        /// <summary>
        /// The user of the console session (LogonUI itself runs as SYSTEM), as DOMAIN\user when asked.
        /// </summary>
        public static string GetUsername(bool prependDomain)
        {
            // Windows asks about the active console session; elsewhere the process's own user and
            // domain are used.
            string user = OnWindows ? SessionString(5) : Environment.UserName;
            string domain = OnWindows ? SessionString(7) : Environment.UserDomainName;
            return prependDomain && !string.IsNullOrEmpty(domain) ? domain + "\\" + user : user;
        }

        private static string SessionString(int infoClass)
        {
            // A failed query gives an empty string; the byte count is not needed.
            if (!WTSQuerySessionInformationW(IntPtr.Zero, WTSGetActiveConsoleSessionId(), infoClass, out IntPtr buffer, out _))
            {
                return string.Empty;
            }

            // The string is copied into managed memory before the native buffer is freed.
            string value = Marshal.PtrToStringUni(buffer);
            WTSFreeMemory(buffer);
            return value;
        }

        public static void ForceRestart()
        {
            if (OnWindows)
            {
                // Restarts at once (/r, with no delay from /t 0) and closes running programs
                // without asking (/f).
                Process.Start(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /f /t 0");
            }
            else
            {
                Log.Debug("ForceRestart: no restart outside Windows");
            }
        }

        public static bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token)
        {
            if (OnWindows)
            {
                // Only here does a real token come back; the caller closes it with CloseHandle.
                return NativeLogonUser(username, domain, password, logonType, logonProvider, out token);
            }

            // Outside Windows the token is always zero and the logon type and provider are
            // ignored; the result only says whether a local account accepts the password.
            token = IntPtr.Zero;
            using (var machine = new PrincipalContext(ContextType.Machine))
            {
                return machine.ValidateCredentials(username, password);
            }
        }

        /// <summary>
        /// Outside Windows there is nothing to close, so the call reports success.
        /// </summary>
        public static bool CloseHandle(IntPtr handle) => !OnWindows || NativeCloseHandle(handle);

        public static uint LsaConnectUntrusted(out IntPtr lsaHandle)
        {
            if (OnWindows)
            {
                return NativeLsaConnectUntrusted(out lsaHandle);
            }

            // A fixed handle of 1 with a success status; the managed lookup and deregister
            // branches never read it.
            lsaHandle = new IntPtr(1);
            return 0;
        }

        public static uint LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage)
        {
            if (OnWindows)
            {
                return NativeLsaLookupAuthenticationPackage(lsaHandle, ref packageName, out authenticationPackage);
            }

            // Reads Length bytes of ANSI text: "NTLM" gives index 2, while an unknown name gives
            // -1.
            int index = Array.IndexOf(LsaPackages, Marshal.PtrToStringAnsi(packageName.Buffer, packageName.Length));
            authenticationPackage = (uint)Math.Max(index, 0);
            // An unknown name still sets package 0 but returns STATUS_NO_SUCH_PACKAGE, so callers
            // must check the status.
            return index < 0 ? STATUS_NO_SUCH_PACKAGE : 0;
        }

        /// <summary>
        /// Outside Windows nothing is registered, so deregistering reports success.
        /// </summary>
        public static uint LsaDeregisterLogonProcess(IntPtr lsaHandle) => OnWindows ? NativeLsaDeregisterLogonProcess(lsaHandle) : 0;

        /// <summary>
        /// The password protected for the logon session (CredProtect), but as given when it already
        /// is protected or for CredUI, whose caller may not handle a protected one.
        /// </summary>
        public static int ProtectIfNecessaryAndCopyPassword(string password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, ref string protectedPassword)
        {
            // Empty passwords, CredUI and already protected passwords pass through unchanged.
            // IsProtected is checked last, so it never gets null or empty text; null comes back as
            // an empty string.
            if (string.IsNullOrEmpty(password) || cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI || IsProtected(password))
            {
                protectedPassword = password ?? string.Empty;
                return HRESULT.S_OK;
            }

            if (!OnWindows)
            {
                // DPAPI seals the UTF-16 bytes for the current user with no extra entropy, and the
                // base64 text follows the prefix.
                byte[] sealedBytes = ProtectedData.Protect(Encoding.Unicode.GetBytes(password), null, DataProtectionScope.CurrentUser);
                protectedPassword = ProtectedPrefix + Convert.ToBase64String(sealedBytes);
                return HRESULT.S_OK;
            }

            uint size = 0;
            // The first call, with no buffer, only learns the needed size in characters, so its
            // failure is expected. The length counts one more character for the terminator.
            NativeCredProtect(false, password, (uint)password.Length + 1, null, ref size, out _);
            var buffer = new StringBuilder((int)size);
            // The second call fills the buffer; a failure comes back as the HRESULT of the last
            // Win32 error and leaves protectedPassword unchanged.
            if (!NativeCredProtect(false, password, (uint)password.Length + 1, buffer, ref size, out _))
            {
                return Marshal.GetHRForLastWin32Error();
            }

            protectedPassword = buffer.ToString();
            return HRESULT.S_OK;
        }

        private static bool IsProtected(string password)
        {
            if (!OnWindows)
            {
                // Outside Windows only values with the prefix count as protected.
                return password.StartsWith(ProtectedPrefix, StringComparison.Ordinal);
            }

            // CRED_PROTECTION_TYPE: 0 is CredUnprotected
            return NativeCredIsProtected(password, out int protectionType) && protectionType != 0;
        }

        /// <summary>
        /// Packs a KERB_INTERACTIVE_UNLOCK_LOGON for the scenario into one block (CoTaskMemAlloc) with
        /// the strings after the structure and their buffers as offsets from its start, as LogonUI
        /// hands it to LSA.
        /// </summary>
        public static int KerbInteractiveUnlockLogonInit(string domain, string username, string password,
            _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, ref IntPtr rgbSerialization, ref uint cbSerialization)
        {
            // Logon and unlock get their own message types and CredUI gets zero. Change password
            // and other scenarios return E_FAIL before anything is allocated.
            int messageType;
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    messageType = KerbWorkstationUnlockLogon;
                    break;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                    messageType = KerbInteractiveLogon;
                    break;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    messageType = 0; // the message type does not apply to CredUI
                    break;
                default:
                    return HRESULT.E_FAIL;
            }

            // The structure fills the first head bytes of the block, and the strings follow it.
            int head = Marshal.SizeOf(typeof(KERB_INTERACTIVE_UNLOCK_LOGON));
            // absolute is false, so each Buffer holds an offset from the block start. A two-byte
            // domain sits at offset head, and the user name at head plus 2.
            IntPtr buffer = PackStrings(head, false, out int size, out UNICODE_STRING[] strings, domain, username, password);
            var logon = new KERB_INTERACTIVE_UNLOCK_LOGON
            {
                Logon = new KERB_INTERACTIVE_LOGON
                {
                    MessageType = messageType, LogonDomainName = strings[0], UserName = strings[1], Password = strings[2]
                }
            };
            // The structure is written over the reserved head bytes; there is nothing to release
            // first in the new block.
            Marshal.StructureToPtr(logon, buffer, false);
            // Ownership of the block passes to the caller, who frees it with CoTaskMemFree;
            // cbSerialization counts the structure and the strings.
            rgbSerialization = buffer;
            cbSerialization = (uint)size;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Changes an expired domain password through the Kerberos package; gives a Win32 error code
        /// (0 when changed). Outside Windows there is no domain controller to ask.
        /// </summary>
        public static uint ChangeExpiredPasswordKerberos(string domain, string username, string oldPassword, string newPassword)
        {
            // Returns before any LSA call, so nothing needs freeing.
            if (!OnWindows)
            {
                return ERROR_NO_SUCH_DOMAIN;
            }

            uint status = LsaConnectUntrusted(out IntPtr lsaHandle);
            if (status != 0)
            {
                // A failed connect returns before the try block, so the finally never deregisters
                // a handle that was not opened.
                return LsaNtStatusToWinError(status);
            }

            // Starts at zero so that the finally frees the block only if it was packed.
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The using block frees the ANSI name on every exit, including an early return
                // after a failed lookup.
                using (var name = new LsaStringWrapper("Kerberos"))
                {
                    status = LsaLookupAuthenticationPackage(lsaHandle, ref name._string, out uint package);
                    if (status != 0)
                    {
                        return LsaNtStatusToWinError(status);
                    }

                    int head = Marshal.SizeOf(typeof(KERB_CHANGEPASSWORD_REQUEST));
                    // absolute is true here: the request travels in the caller's own memory, so
                    // each Buffer holds the real address of its string.
                    buffer = PackStrings(head, true, out int size, out UNICODE_STRING[] strings, domain, username, oldPassword, newPassword);
                    var request = new KERB_CHANGEPASSWORD_REQUEST
                    {
                        MessageType = KerbChangePasswordMessage, DomainName = strings[0], AccountName = strings[1],
                        OldPassword = strings[2], NewPassword = strings[3]
                    };
                    Marshal.StructureToPtr(request, buffer, false);
                    status = LsaCallAuthenticationPackage(lsaHandle, package, buffer, size, out IntPtr response, out _, out uint protocolStatus);
                    // A reply buffer is freed whenever one came back, whatever the status.
                    if (response != IntPtr.Zero)
                    {
                        LsaFreeReturnBuffer(response);
                    }

                    // A failed call reports its own status; otherwise the package's protocol
                    // status is used, and when both are zero the result is 0.
                    return LsaNtStatusToWinError(status != 0 ? status : protocolStatus);
                }
            }
            finally
            {
                // Frees the request and deregisters on every path after the connect, including a
                // failed package lookup.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(buffer);
                }

                LsaDeregisterLogonProcess(lsaHandle);
            }
        }

        /// <summary>
        /// A block of head bytes followed by the UTF-16 strings (no terminators); their buffers are
        /// absolute addresses or offsets from the block's start.
        /// </summary>
        private static IntPtr PackStrings(int head, bool absolute, out int size, out UNICODE_STRING[] strings, params string[] values)
        {
            // Null values are packed as empty strings, with length 0 and a buffer at the current
            // offset.
            byte[][] bytes = values.Select(v => Encoding.Unicode.GetBytes(v ?? string.Empty)).ToArray();
            // Example: "ab" and "c" give 4 and 2 bytes, so size is head plus 6 and the offsets are
            // head and head plus 4.
            size = head + bytes.Sum(b => b.Length);
            IntPtr buffer = Marshal.AllocCoTaskMem(size);
            strings = new UNICODE_STRING[bytes.Length];
            int offset = head;
            for (int i = 0; i < bytes.Length; i++)
            {
                Marshal.Copy(bytes[i], 0, IntPtr.Add(buffer, offset), bytes[i].Length);
                // Both lengths are the byte count, because no terminator is written.
                strings[i].Length = strings[i].MaximumLength = (ushort)bytes[i].Length;
                // Either the real address of the string or its offset from the block start, as the
                // caller chose.
                strings[i].Buffer = absolute ? IntPtr.Add(buffer, offset) : new IntPtr(offset);
                offset += bytes[i].Length;
            }

            return buffer;
        }
    }
}
