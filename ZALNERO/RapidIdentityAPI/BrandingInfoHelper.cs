namespace ZALNERO.RapidIdentityAPI
{
    /// <summary>
    /// Where the sign-in screens find the branding logo.
    /// </summary>
    public static class BrandingInfoHelper
    {
        public const string DefaultBrandingImage = "img/logo.png";

        public static string InnerBrandingLogoAddress { get; set; }
    }
}
