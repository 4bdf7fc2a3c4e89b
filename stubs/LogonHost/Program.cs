// Stand-in for Windows' logon host (LogonUI, and CredUI for the credui scenario): creates the credential
// provider as they do, sets the usage scenario, advises, lists the tiles and their fields, selects the
// default tile, asks it for its serialization, reads the Kerberos logon back as LSA would and reports
// the logon's result to the tile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CredentialProvider.Interop;
using ZALNERO.CredentialProvider;

namespace LogonHost
{
    internal static class Program
    {
        private static readonly Dictionary<string, _CREDENTIAL_PROVIDER_USAGE_SCENARIO> Scenarios =
            new Dictionary<string, _CREDENTIAL_PROVIDER_USAGE_SCENARIO>(StringComparer.OrdinalIgnoreCase)
            {
                ["logon"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
                ["unlock"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
                ["changepassword"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD,
                ["credui"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
            };

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0 || !Scenarios.TryGetValue(args[0], out var scenario))
            {
                Console.Error.WriteLine("usage: LogonHost.exe logon|unlock|changepassword|credui [provider CLSID] [ntstatus substatus]");
                return 2;
            }

            Guid clsid = args.Length > 1 ? new Guid(args[1]) : typeof(ZALNERO.CredentialProvider.CredentialProvider).GUID;
            int status = args.Length > 3 ? Convert.ToInt32(args[2], 16) : 0;
            int substatus = args.Length > 3 ? Convert.ToInt32(args[3], 16) : 0;

            Type providerClass = ProviderClasses().FirstOrDefault(t => t.GUID == clsid);
            if (providerClass == null)
            {
                Console.Error.WriteLine($"no credential provider {clsid:B}");
                return 2;
            }

            var events = new Events();
            var provider = (ICredentialProvider)Activator.CreateInstance(providerClass);
            Console.WriteLine($"provider {providerClass.FullName} {clsid:B}, scenario {scenario}");
            // The flags are passed as 0 here. In the credui scenario, CredUI passes the provider
            // the CREDUIWIN flags that its caller gave.
            int hr = provider.SetUsageScenario(scenario, 0);
            if (hr != HRESULT.S_OK)
            {
                Console.WriteLine($"SetUsageScenario: 0x{hr:X8}, the provider takes no part in this scenario");
                return 1;
            }

            provider.Advise(events, 1);
            List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> fields = FieldDescriptors(provider);
            provider.GetCredentialCount(out uint count, out uint defaultTile, out int autoLogonWithDefault);
            Console.WriteLine($"tiles: {count}, default {defaultTile}, auto logon {autoLogonWithDefault}");
            if (count == 0)
            {
                return 1;
            }

            // This takes only the default tile and shows nothing for the user to type. LogonUI
            // displays every tile and waits for the user to pick one and submit it.
            provider.GetCredentialAt(defaultTile, out ICredentialProviderCredential tile);
            tile.Advise(events);
            PrintFields(tile, fields);

            tile.SetSelected(out int autoLogon);
            Console.WriteLine($"selected, auto logon {autoLogon}; GetSerialization...");
            hr = tile.GetSerialization(out var response, out var serialization, out string text, out var icon);
            Console.WriteLine($"GetSerialization: 0x{hr:X8} {response} {icon} \"{text}\"");
            if (hr == HRESULT.S_OK && response == _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED)
            {
                PrintSerialization(serialization);
                // The status and substatus come from the command line and are zero when omitted.
                // LogonUI instead reports the result of its own LsaLogonUser call made with the
                // serialization.
                tile.ReportResult(status, substatus, out text, out icon);
                Console.WriteLine($"ReportResult(0x{status:X8}, 0x{substatus:X8}): {icon} \"{text}\"");
            }

            tile.UnAdvise();
            provider.UnAdvise();
            return hr == HRESULT.S_OK ? 0 : 1;
        }

        /// <summary>
        /// The registered providers: the provider classes of the library, found by their CLSID.
        /// </summary>
        private static IEnumerable<Type> ProviderClasses()
        {
            Type[] types;
            try
            {
                types = typeof(ZALNERO.CredentialProvider.CredentialProvider).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }

            return types.Where(t => t != null && !t.IsAbstract && typeof(ICredentialProvider).IsAssignableFrom(t));
        }

        private static List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> FieldDescriptors(ICredentialProvider provider)
        {
            var fields = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
            provider.GetFieldDescriptorCount(out uint count);
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            for (uint i = 0; i < count; i++)
            {
                if (provider.GetFieldDescriptorAt(i, slot) == HRESULT.S_OK)
                {
                    IntPtr descriptor = Marshal.ReadIntPtr(slot);
                    fields.Add(Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor));
                    Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor);
                    Marshal.FreeCoTaskMem(descriptor);
                }
            }

            Marshal.FreeCoTaskMem(slot);
            return fields;
        }

        private static void PrintFields(ICredentialProviderCredential tile, List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> fields)
        {
            foreach (var field in fields)
            {
                tile.GetFieldState(field.dwFieldID, out var state, out var interactive);
                string value;
                if (field.cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE)
                {
                    IntPtr bitmap = Marshal.AllocCoTaskMem(IntPtr.Size);
                    tile.GetBitmapValue(field.dwFieldID, bitmap);
                    value = Marshal.ReadIntPtr(bitmap) != IntPtr.Zero ? "(bitmap)" : "(no bitmap)";
                    Marshal.FreeCoTaskMem(bitmap);
                }
                else
                {
                    tile.GetStringValue(field.dwFieldID, out value);
                }

                Console.WriteLine($"  field {field.dwFieldID} {field.cpft} {state} {interactive}: \"{value}\"");
            }
        }

        /// <summary>
        /// Reads the KERB_INTERACTIVE_UNLOCK_LOGON back as LSA does: string buffers are offsets from its start.
        /// </summary>
        private static void PrintSerialization(_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION serialization)
        {
            if (serialization.cbSerialization == 0)
            {
                Console.WriteLine($"serialization: none (provider {serialization.clsidCredentialProvider:B})");
                return;
            }

            string package = serialization.ulAuthenticationPackage.ToString();
            using (var negotiate = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                PInvoke.LsaConnectUntrusted(out IntPtr lsa);
                if (PInvoke.LsaLookupAuthenticationPackage(lsa, ref negotiate._string, out uint id) == 0 && id == serialization.ulAuthenticationPackage)
                {
                    package += " (Negotiate)";
                }

                PInvoke.LsaDeregisterLogonProcess(lsa);
            }

            Console.WriteLine($"serialization: provider {serialization.clsidCredentialProvider:B}, package {package}, {serialization.cbSerialization} bytes");

            IntPtr block = serialization.rgbSerialization;
            var logon = Marshal.PtrToStructure<PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON>(block).Logon;
            string Read(PInvoke.UNICODE_STRING s) => Marshal.PtrToStringUni(IntPtr.Add(block, (int)s.Buffer), s.Length / 2);
            string password = Read(logon.Password);
            Console.WriteLine($"  message type {logon.MessageType}, domain \"{Read(logon.LogonDomainName)}\", user \"{Read(logon.UserName)}\", " +
                $"password {(password.StartsWith("@@D") ? "protected" : "plain")} ({password.Length} chars)");
            Marshal.FreeCoTaskMem(block);
        }

        /// <summary>
        /// LogonUI's side of the events: no window of its own to lend, field changes printed.
        /// </summary>
        private sealed class Events : ICredentialProviderEvents, ICredentialProviderCredentialEvents
        {
            public int CredentialsChanged(ulong upAdviseContext)
            {
                Console.WriteLine($"event: credentials changed (context {upAdviseContext})");
                return HRESULT.S_OK;
            }

            public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
            {
                Console.WriteLine($"event: field {dwFieldID} state {cpfs}");
                return HRESULT.S_OK;
            }

            /// <summary>
            /// These field updates are refused with E_NOTIMPL and ignored, whereas LogonUI applies
            /// them to the tile it displays.
            /// </summary>
            public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => HRESULT.E_NOTIMPL;
            public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz) => HRESULT.E_NOTIMPL;
            public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => HRESULT.E_NOTIMPL;
            public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => HRESULT.E_NOTIMPL;
            public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => HRESULT.E_NOTIMPL;
            public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => HRESULT.E_NOTIMPL;
            public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => HRESULT.E_NOTIMPL;
            public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => HRESULT.E_NOTIMPL;

            public int OnCreatingWindow(IntPtr phwndOwner)
            {
                // The owner handle written back is zero, so no window is lent. LogonUI returns its
                // own window here, for the provider to parent its dialogs to.
                Marshal.WriteIntPtr(phwndOwner, IntPtr.Zero);
                return HRESULT.S_OK;
            }
        }
    }
}
