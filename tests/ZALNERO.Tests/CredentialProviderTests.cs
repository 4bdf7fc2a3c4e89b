/*
 * Drives the credential provider's COM interfaces as the logon host would: it sets a usage
 * scenario, counts and fetches tiles, and reads field states and descriptors. It also packs
 * Kerberos unlock logons, protects passwords by scenario, cancels a password change, and reports
 * an expired-password result. Several tests change static fields on Utilities that the provider
 * reads, and restore them in finally blocks, so later tests in the collection see the earlier
 * values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using CredentialProvider.Interop;
using Xunit;
using ZALNERO.CredentialProvider;
using ZALNERO.RapidIdentityAPI;
using static CredentialProvider.Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO;

namespace ZALNERO.Tests
{
    /// <summary>
    /// The credential provider as the logon host drives it (part 029). It shares 029's statics with
    /// CredUITests' offline sign-in, so it takes its turn in their collection.
    /// </summary>
    [Collection("IdentityServer")]
    public class CredentialProviderTests
    {
        /// <summary>
        /// Every scenario the tests use must give exactly one tile; the default index picks it, and
        /// the third count output is ignored.
        /// </summary>
        static ICredentialProviderCredential TileFor(ICredentialProvider provider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario)
        {
            Assert.Equal(HRESULT.S_OK, provider.SetUsageScenario(scenario, 0));
            provider.GetCredentialCount(out uint count, out uint defaultTile, out _);
            Assert.Equal(1u, count);
            Assert.Equal(HRESULT.S_OK, provider.GetCredentialAt(defaultTile, out ICredentialProviderCredential tile));
            return tile;
        }

        [Fact]
        public void ProviderGivesTheTileAndFieldsOfEachScenario()
        {
            var provider = new CredentialProvider.CredentialProvider();
            var unlock = TileFor(provider, CPUS_UNLOCK_WORKSTATION);
            Assert.IsType<CPCredential>(unlock);
            provider.GetFieldDescriptorCount(out uint fields);
            // The provider describes five fields; field 4 is shown read-only on unlock and hidden
            // at logon.
            Assert.Equal(5u, fields);
            unlock.GetFieldState(4, out var state, out var interactive);
            Assert.Equal((_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_READONLY), (state, interactive));

            TileFor(provider, CPUS_LOGON).GetFieldState(4, out state, out _);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, state);
            // GetFieldDescriptorAt writes a pointer to the descriptor into the given cell, so one
            // pointer-sized cell is allocated, read back and marshalled.
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            Assert.Equal(HRESULT.S_OK, provider.GetFieldDescriptorAt(3, slot));
            var submit = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
            Assert.Equal((_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, "Submit"), (submit.cpft, submit.pszLabel));
            Marshal.FreeCoTaskMem(slot);

            // PLAP is refused, and the config provider refuses CredUI but gives its own tile kind
            // for logon.
            Assert.Equal(HRESULT.E_NOTIMPL, provider.SetUsageScenario(CPUS_PLAP, 0));
            var config = new ConfigCredentialProvider();
            Assert.Equal(HRESULT.E_NOTIMPL, config.SetUsageScenario(CPUS_CREDUI, 0));
            Assert.IsType<CPCredentialConfig>(TileFor(config, CPUS_LOGON));
        }

        [Fact]
        public void KerberosUnlockLogonPacksUserDomainAndPassword()
        {
            IntPtr block = IntPtr.Zero;
            uint size = 0;
            // The callee allocates the packed block and sets size, and the block is freed with
            // FreeCoTaskMem after the reads.
            Assert.Equal(HRESULT.S_OK, PInvoke.KerbInteractiveUnlockLogonInit("CORP", "alice", "Alice#2024pass", CPUS_UNLOCK_WORKSTATION, ref block, ref size));
            var logon = Marshal.PtrToStructure<PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON>(block).Logon;
            // Each UNICODE_STRING's Buffer holds an offset from the block's start, not an address,
            // and Length counts bytes, so halving it gives characters.
            string Read(PInvoke.UNICODE_STRING s) => Marshal.PtrToStringUni(IntPtr.Add(block, (int)s.Buffer), s.Length / 2);
            Assert.Equal(7, logon.MessageType);
            Assert.Equal(("CORP", "alice", "Alice#2024pass"), (Read(logon.LogonDomainName), Read(logon.UserName), Read(logon.Password)));
            // The strings follow the struct: "CORP" (4), "alice" (5) and the 14-character password
            // make 23 UTF-16 characters, or 46 bytes.
            Assert.Equal(Marshal.SizeOf(typeof(PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON)) + 2 * 23, (int)size);
            Marshal.FreeCoTaskMem(block);

            // The change-password scenario has no unlock logon, so packing fails.
            Assert.Equal(HRESULT.E_FAIL, PInvoke.KerbInteractiveUnlockLogonInit("CORP", "alice", "x", CPUS_CHANGE_PASSWORD, ref block, ref size));
            string passout = null;
            // At logon the password comes back changed, while under CredUI it is copied unchanged.
            PInvoke.ProtectIfNecessaryAndCopyPassword("Alice#2024pass", CPUS_LOGON, ref passout);
            Assert.NotEqual("Alice#2024pass", passout);
            PInvoke.ProtectIfNecessaryAndCopyPassword("Alice#2024pass", CPUS_CREDUI, ref passout);
            Assert.Equal("Alice#2024pass", passout);
        }

        // Change password for a local account whose password 029 cached: the change window (WPF, not on Mono)
        // gives no new password, so nothing is changed and no password is cached.
        [Fact]
        public void CancelledPasswordChangeCachesNothing()
        {
            string folder = ZALNERO.Portal.Launcher.Program.GetBaseFilePath();
            // The cached password lives at <base>/dave/dave.dat, and the real LOCAL_USERNAME is
            // kept so finally can restore it.
            string cache = Path.Combine(folder, "dave", "dave.dat"), localUser = Utilities.LOCAL_USERNAME;
            Utilities.LOCAL_USERNAME = "dave";
            // An empty LOCAL_PWD_NEW means there is no new password to apply.
            Utilities.LOCAL_PWD_NEW = string.Empty;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cache));
                // The cache holds DPAPI-protected bytes stored as a string through
                // Encoding.Default.
                new Factory().NewDefaultCrypto().Protect(Encoding.Default.GetBytes("Dave#2024pass"), out byte[] encrypted);
                File.WriteAllText(cache, Encoding.Default.GetString(encrypted));
                // Every file's path and content under the base folder make one snapshot, so equal
                // snapshots before and after show nothing was written, changed or added.
                string Files() => string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f + " " + File.ReadAllText(f)));
                string files = Files();
                var tile = TileFor(new CredentialProvider.CredentialProvider(), CPUS_CHANGE_PASSWORD);
                Assert.Equal(HRESULT.S_OK, tile.GetSerialization(out _, out _, out _, out _));
                Assert.Equal(files, Files());
            }
            finally
            {
                Utilities.LOCAL_USERNAME = localUser;
                Directory.Delete(Path.GetDirectoryName(cache), true);
            }
        }

        [Fact]
        public void ExpiredPasswordResultStartsThePasswordChange()
        {
            var provider = new CredentialProvider.CredentialProvider();
            var tile = TileFor(provider, CPUS_LOGON);
            // These statics steer the provider and are restored in finally.
            bool connection = Utilities.ISConnection, local = Utilities.IS_LOCALACCOUNT;
            try
            {
                Utilities.ISConnection = Utilities.IS_LOCALACCOUNT = true;
                // unchecked is needed because these status values exceed int.MaxValue; the test
                // treats this status and substatus pair as an expired password.
                Assert.Equal(HRESULT.S_OK, tile.ReportResult(unchecked((int)0xC000006E), unchecked((int)0xC0000071), out _, out _));
                Assert.True(Utilities.IS_PASSWORD_EXPIRED_PROCESS);
                // After that result, selecting the tile asks for auto logon (1) so the password
                // change starts at once.
                tile.SetSelected(out int autoLogon);
                Assert.Equal(1, autoLogon);

                // An account that must change its password at next logon takes the same path.
                Utilities.IS_PASSWORD_EXPIRED_PROCESS = false;
                Assert.Equal(HRESULT.S_OK, tile.ReportResult(unchecked((int)0xC0000224), 0, out _, out _));
                Assert.True(Utilities.IS_PASSWORD_EXPIRED_PROCESS);
            }
            finally
            {
                // Restores the saved flags and clears the expired-password flag, whatever the
                // assertions did.
                Utilities.ISConnection = connection;
                Utilities.IS_LOCALACCOUNT = local;
                Utilities.IS_PASSWORD_EXPIRED_PROCESS = false;
            }
        }
    }
}
