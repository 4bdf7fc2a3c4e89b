using System.IO;
using Xunit;
using ZALNERO.Classes;
using ZALNERO.Interfaces;

namespace ZALNERO.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SettingsExportImportRoundTrip()
        {
            ISettings settings = new Settings();
            settings.SetSettingAsString("A/B", "name", "value");
            MemoryStream mem = new MemoryStream();
            settings.ExportSettings(string.Empty, mem);
            mem.Position = 0;
            ISettings copy = new Settings();
            copy.ImportSettings(mem);
            Assert.Equal("value", copy.GetSettingAsString("A/B", "name"));
        }
    }
}
