/*
 * Step type names sent as strings in recovery authn requests.
 */
namespace ZALNERO.Server.Pictograph
{
    public enum StatusType
    {
        challenge,
        pictograph,
        resetPassword,
    }
}
