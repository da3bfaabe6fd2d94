using System;
using System.IO;
using System.Xml;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Incentive;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Common.DateFormatting;
using SpiroConnect.Common.Settings;
using Xunit;

namespace SpiroConnect.Tests.Common
{
    public class SettingsStorageTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheXmlFileAndOldFilesGetTheNamedServiceAddresses()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sc-settings-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "Settings.xml");
            try
            {
                var settings = new SpiroConnectSettings();
                settings.SpirometryCaldemexSettings.CaldeMexApiKeyId = "key-id";
                settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret = "key-secret";
                settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress = "http://127.0.0.1:5001/";
                settings.SpirometryCaldemexSettings.CaldeMexPftBaseAddress = "http://127.0.0.1:5002/";
                settings.SpirometrySettings.NormalValueSet = NormalValueSetType.GliGlobal;
                settings.SpirometrySettings.ForcedBestCriteria = ForcedBestCriteria.UserBest;
                settings.SpirometrySettings.IncentiveSettings.DisplayOption = IncentiveOptionEnum.None;
                settings.SpirometrySettings.DisplayParameters[SpirometryParameter.Fev6] = true;
                settings.SpirometrySettings.DisplayParameters[SpirometryParameter.Fvc] = false;
                settings.DisplaySettings.DateFormat = DateDisplayFormat.European;
                settings.DisplaySettings.FlowUnits = FlowUnit.Lps;

                new SpiroConnectSettingsXmlFileStorage(file).Save(settings);
                var loaded = new SpiroConnectSettingsXmlFileStorage(file).Load();

                Assert.Equal("key-id", loaded.SpirometryCaldemexSettings.CaldeMexApiKeyId);
                Assert.Equal("key-secret", loaded.SpirometryCaldemexSettings.CaldeMexApiKeySecret);
                Assert.Equal("http://127.0.0.1:5001/", loaded.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);
                Assert.Equal("http://127.0.0.1:5002/", loaded.SpirometryCaldemexSettings.CaldeMexPftBaseAddress);
                Assert.Equal(NormalValueSetType.GliGlobal, loaded.SpirometrySettings.NormalValueSet);
                Assert.Equal(ForcedBestCriteria.UserBest, loaded.SpirometrySettings.ForcedBestCriteria);
                Assert.Equal(IncentiveOptionEnum.None, loaded.SpirometrySettings.IncentiveSettings.DisplayOption);
                Assert.True(loaded.SpirometrySettings.DisplayParameters[SpirometryParameter.Fev6]);
                Assert.False(loaded.SpirometrySettings.DisplayParameters[SpirometryParameter.Fvc]);
                Assert.Equal(DateDisplayFormat.European, loaded.DisplaySettings.DateFormat);
                Assert.Equal(FlowUnit.Lps, loaded.DisplaySettings.FlowUnits);

                // A file written before the addresses were settings has only the keys.
                var xml = new XmlDocument();
                xml.Load(file);
                foreach (string key in new[] { "CaldeMexQcBaseAddress", "CaldeMexPftBaseAddress" })
                {
                    XmlNode node = xml.SelectSingleNode("//Caldemex/" + key);
                    node.ParentNode.RemoveChild(node);
                }
                xml.Save(file);
                var old = new SpiroConnectSettingsXmlFileStorage(file).Load();
                Assert.Equal("key-id", old.SpirometryCaldemexSettings.CaldeMexApiKeyId);
                Assert.Equal("https://qc.lungfunction.example/", old.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);
                Assert.Equal("https://api.lungfunction.example/", old.SpirometryCaldemexSettings.CaldeMexPftBaseAddress);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
