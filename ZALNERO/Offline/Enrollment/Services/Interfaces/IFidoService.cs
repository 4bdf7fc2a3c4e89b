using ZALNERO.Auth.Fido;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZALNERO.Offline.Enrollment.Services.Interfaces
{
    /// <summary>
    /// Collection of interfaces needed to interact with FIDO device, and detect when a device is plugged into the host
    /// </summary>
    public interface IFidoService
    {
        /// <summary>
        /// Gets the fido device list.
        /// </summary>
        /// <returns></returns>
        List<FidoDeviceInfo> GetFIDODeviceList();
        /// <summary>
        /// Reads the device.
        /// </summary>
        /// <param name="fidoDeviceInfos">The fido device infos.</param>
        /// <param name="fidoEnrollPayload">The fido enroll payload.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        Task<FidoService.FidoVerificationStatus> ReadDeviceToVerifyCredentials(List<FidoDeviceInfo> fidoDeviceInfos,
            FidoService.FidoEnrollPayload fidoEnrollPayload, CancellationToken cancellationToken);

        /// <summary>
        /// Fidoes the assert.
        /// </summary>
        /// <param name="devicePath">The device path.</param>
        /// <param name="rpId">The rp identifier.</param>
        /// <param name="publicKey">The public key.</param>
        /// <param name="credId">The cred identifier.</param>
        /// <param name="challengeBytes">The challenge bytes.</param>
        /// <returns></returns>
        FidoInit.ResponseData FidoAssert(string devicePath, string rpId, byte[] publicKey, byte[] credId, byte[] challengeBytes);
    }
}
