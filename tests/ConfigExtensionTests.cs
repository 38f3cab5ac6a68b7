/*
 * Runs the sales configuration extension through the host and checks its error answers: saving
 * settings returns the exception text and writes no configuration row, and empty parameters give a
 * fixed message.
 */
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class ConfigExtensionTests
    {
        private const string Extension = "TelriNia.Xrm.PowerPlatform.PowerSalesToolbelt.Extensions.ConfigExtension";

        [Fact]
        public void SavingSettingsReportsTheMissingStringTableHonestly()
        {
            var host = new Host();

            // Parameters take the form ConfigureCRM= followed by a JSON body of settings.
            string json = host.RunExtension(Extension, "ConfigureCRM={\"BingMapsKey\":\"key\",\"CRM_Url\":\"https://contoso.crm.example/\"}");

            Assert.StartsWith("{\"ErrorMessage\":\"System.TypeInitializationException", json);
            Assert.EndsWith("\"Success\":false}", json);
            Assert.Empty(host.Service.Records("postb_powersalestoolbeltconfiguration"));
        }

        [Fact]
        public void EmptyInputReportsTheInvalidParameterMessage()
        {
            Assert.Equal("{\"ErrorMessage\":\"The request has no parameters.\",\"Success\":false}", new Host().RunExtension(Extension, ""));
        }
    }
}
