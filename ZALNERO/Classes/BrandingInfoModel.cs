/*
 * Holds branding values as plain properties: a version number, logo and favicon URLs, two brand
 * colours and a default flag.
 */
namespace ZALNERO.Classes
{
    public class BrandingInfoModel
    {
        public int version { get; set; }
        public string wideLogoURL { get; set; }
        public string narrowLogoURL { get; set; }
        public string faviconURL { get; set; }
        public string brandColorOne { get; set; }
        public string brandColorTwo { get; set; }
        public bool useDefault { get; set; }
    }
}
