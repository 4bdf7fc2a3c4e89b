namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// COM result codes the provider and its credentials return.
    /// </summary>
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
    }

    /// <summary>
    /// The result codes under the names the configuration tile uses.
    /// </summary>
    public static class Constants
    {
        public const int S_OK = HRESULT.S_OK;
        public const int E_NOTIMPL = HRESULT.E_NOTIMPL;
    }
}
