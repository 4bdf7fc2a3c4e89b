/*
 * Supplies the configuration tile instead of the sign-in tile by overriding NewCredential, which
 * the base SetUsageScenario calls.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CredentialProvider.Interop;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// The administrators' configuration tile (CPCredentialConfig) on the logon and unlock screens.
    /// </summary>
    [ComVisible(true)]
    [Guid("FB153CEB-5DE9-4F9F-AE3B-E52395157213")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ConfigCredentialProvider : CredentialProvider
    {
        protected override ICredentialProviderCredential NewCredential(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            out List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> fields)
        {
            fields = null;
            // Only logon and unlock are served. CredUI and change password get null, so the base
            // returns E_NOTIMPL for them.
            if (cpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON && cpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
            {
                return null;
            }

            var tile = new CPCredentialConfig(this, cpus);
            // The descriptors come from the new tile, so the base reports that tile's fields.
            fields = tile.CredentialProviderFieldDescriptorList;
            return tile;
        }
    }
}
