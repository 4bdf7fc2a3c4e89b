/*
 * Implements the Windows credential provider COM interface that LogonUI and CredUI call.
 * SetUsageScenario builds the one credential and its field descriptors through NewCredential,
 * which a subclass can override to supply a different tile. The count and index methods then
 * answer from that stored state, and GetFieldDescriptorAt copies a descriptor out into memory the
 * caller frees. Advise and UnAdvise store and clear the events object and its context. The
 * constructor sets the shared logger and loads the tile bitmaps once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using CredentialProvider.Interop;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// The sign-in tile's provider: LogonUI and CredUI create it, set the usage scenario and get
    /// its one credential (CPCredential) for logon, unlock, CredUI and change password.
    /// </summary>
    [ComVisible(true)]
    [Guid("CB703FCC-2C30-40C5-A0CA-C4D3FFD37D48")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CredentialProvider : ICredentialProvider
    {
        /// image of the tile while it is not selected
        public Bitmap cpImage;

        /// image of the selected tile
        public Bitmap tileImage;

        public ICredentialProviderEvents CredentialProviderEvents { get; private set; }

        public ulong CredentialProviderEventsAdviseContext { get; private set; }

        /// <summary>
        /// Replaced on every SetUsageScenario; it is null before the first call and after a
        /// scenario the provider does not serve.
        /// </summary>
        private ICredentialProviderCredential credential;
        private List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> fieldDescriptors;

        public CredentialProvider()
        {
            // The static Log is set first, so the Log calls in every method below have a logger.
            Log.Logger = new Factory("Server.configuration").NewLogInstance();
            // Looks in the install folder for the file name of the default branding image; without
            // that file the images are blank 128 by 128 bitmaps.
            string logo = Path.Combine(Utilities.InstallFolder(), Path.GetFileName(BrandingInfoHelper.DefaultBrandingImage));
            tileImage = File.Exists(logo) ? new Bitmap(logo) : new Bitmap(128, 128);
            // A separate Bitmap made from tileImage, not the same object.
            cpImage = new Bitmap(tileImage);
        }

        /// <summary>
        /// The credential for a scenario, or null where the provider does not take part.
        /// </summary>
        protected virtual ICredentialProviderCredential NewCredential(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            out List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> fields)
        {
            fields = null;
            // Change password gets the same tile as logon, unlock and CredUI; every other scenario
            // gets no credential.
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                    var tile = new CPCredential(this, cpus);
                    fields = tile.CredentialProviderFieldDescriptorList;
                    return tile;
                default:
                    return null;
            }
        }

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            Log.LogMethodCall();
            Log.Debug($"usage scenario: {cpus} flags: {dwFlags}");
            // Each call replaces the previous credential and descriptors, including with null.
            credential = NewCredential(cpus, out fieldDescriptors);
            if (credential == null)
            {
                // E_NOTIMPL tells the caller that the provider takes no part in this scenario.
                return HRESULT.E_NOTIMPL;
            }

            // The flag is set only once a credential exists, so an unsupported scenario leaves it
            // as it was.
            Utilities.IS_USAGE_SCENARIO_CREDUI = cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI;
            return HRESULT.S_OK;
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            Log.LogMethodCall();
            return HRESULT.E_NOTIMPL;
        }

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            Log.LogMethodCall();
            // Both values are kept until UnAdvise clears them.
            CredentialProviderEvents = pcpe;
            CredentialProviderEventsAdviseContext = upAdviseContext;
            return HRESULT.S_OK;
        }

        public int UnAdvise()
        {
            Log.LogMethodCall();
            CredentialProviderEvents = null;
            CredentialProviderEventsAdviseContext = 0;
            return HRESULT.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            Log.LogMethodCall();
            // Zero before any served scenario and after an unsupported one.
            pdwCount = (uint)(fieldDescriptors?.Count ?? 0);
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Hands the caller a copy of the descriptor in memory it frees (CoTaskMemFree).
        /// </summary>
        public int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd)
        {
            Log.LogMethodCall();
            // Rejects a missing list, an index past its end (a count of 3 allows indexes 0 to 2)
            // and a null out pointer.
            if (fieldDescriptors == null || dwIndex >= fieldDescriptors.Count || ppcpfd == IntPtr.Zero)
            {
                return HRESULT.E_INVALIDARG;
            }

            // The memory comes from CoTaskMemAlloc so the caller can free it. Its address is
            // written through ppcpfd, which points at the caller's own pointer variable.
            IntPtr descriptor = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)));
            Marshal.StructureToPtr(fieldDescriptors[(int)dwIndex], descriptor, false);
            Marshal.WriteIntPtr(ppcpfd, descriptor);
            return HRESULT.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            Log.LogMethodCall();
            // One credential or none. Index 0 is reported as the default, and auto logon is off.
            pdwCount = credential == null ? 0u : 1u;
            pdwDefault = 0;
            pbAutoLogonWithDefault = 0;
            return HRESULT.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            Log.LogMethodCall();
            // Only index 0 exists; any other index, or a missing credential, gives E_INVALIDARG.
            ppcpc = dwIndex == 0 ? credential : null;
            return ppcpc == null ? HRESULT.E_INVALIDARG : HRESULT.S_OK;
        }
    }
}
