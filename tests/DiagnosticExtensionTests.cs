/*
 * Drives the diagnostic extension through the host against seeded plug-in registration records and
 * configuration rows. Each step is built with a message filter, a link to the one plug-in type and
 * optionally a secure configuration record. The extension is then called with pipe-separated
 * parameters whose first segment picks the operation. Reading operations return assemblies,
 * plug-ins and steps as JSON with each step's diagnostic flag. The switching operation stores each
 * step's flag as a configuration row and rewrites the steps' secure configuration XML, and
 * truncated parameters must come back as failure answers.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class DiagnosticExtensionTests
    {
        private const string Extension = "TelriNia.Xrm.PowerPack.Registration.DiagnosticExtension";
        /// <summary>
        /// Names the table and fields where per-step flags are kept; tests seed rows named
        /// StepDefinition in that table.
        /// </summary>
        private const string Config = "{\"IdField\":\"pp_configurationid\",\"NameField\":\"pp_name\",\"ValueField\":\"pp_value\",\"Table\":\"pp_configuration\"}";
        /// <summary>
        /// The opening of the secure configuration written when a step had none or an empty one;
        /// tests compare only this prefix.
        /// </summary>
        private const string OnTemplateStart = "<configuration loggerOff=\"false\" onLog=\"onLog\">";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh host and seeded
        /// records never carry over.
        /// </summary>
        private readonly Host _host = new Host();
        private readonly Guid _pluginType;

        public DiagnosticExtensionTests()
        {
            // the assembly and plug-in names in DiagnosticExtension are blank
            _pluginType = _host.Add("plugintype", ("typename", ""), ("name", ""));
        }

        /// <summary>
        /// Creates a step whose filter carries the message and entity. A null secureConfig leaves
        /// the step with no secure configuration link, while an empty string creates a linked
        /// record with empty text. Returns the new step's id.
        /// </summary>
        private Guid Step(string name, string entity, string message, string secureConfig)
        {
            var filter = _host.Add("sdkmessagefilter", ("name", message), ("primaryobjecttypecode", entity));
            var step = new Entity("sdkmessageprocessingstep")
            {
                ["name"] = name,
                ["plugintypeid"] = new EntityReference("plugintype", _pluginType),
                ["sdkmessagefilterid"] = new EntityReference("sdkmessagefilter", filter)
            };
            if (secureConfig != null)
            {
                var config = _host.Add("sdkmessageprocessingstepsecureconfig", ("secureconfig", secureConfig));
                step["sdkmessageprocessingstepsecureconfigid"] = new EntityReference("sdkmessageprocessingstepsecureconfig", config);
            }
            return _host.Service.Create(step);
        }

        /// <summary>
        /// Builds the step JSON by hand with keys in alphabetical order, so the switching test can
        /// look for this exact string among the stored values.
        /// </summary>
        private static string StepJson(Guid id, string name, string entity, string message, bool on)
        {
            return "{\"EntityLogicalName\":\"" + entity + "\",\"Id\":\"" + id + "\",\"IsDiagnosticMode\":" + (on ? "true" : "false") +
                ",\"MessageName\":\"" + message + "\",\"Name\":\"" + name + "\"}";
        }

        /// <summary>
        /// Picks the Steps array of one plug-in of one assembly from the answer, by position in
        /// each array.
        /// </summary>
        private static JToken[] Steps(string json, int assembly, int plugin)
        {
            return JObject.Parse(json)["Assemblies"][assembly]["Plugins"][plugin]["Steps"].ToArray();
        }

        /// <summary>
        /// Follows the step's secure configuration reference to read the stored XML; it is only
        /// called on steps that hold such a reference after switching.
        /// </summary>
        private string SecureConfig(Guid step)
        {
            var reference = _host.Service.Retrieve("sdkmessageprocessingstep", step, new Microsoft.Xrm.Sdk.Query.ColumnSet(true))
                .GetAttributeValue<EntityReference>("sdkmessageprocessingstepsecureconfigid");
            return (string)_host.Service.Retrieve(reference.LogicalName, reference.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true))["secureconfig"];
        }

        [Fact]
        public void ReadingListsTheStepsWithTheStoredFlagOverTheDefault()
        {
            // Four steps are seeded: the one with blank entity and message must not appear, and
            // only Contact update has a stored flag, set to true.
            var create = Step("Account create", "account", "Create", "");
            var update = Step("Contact update", "contact", "Update", "");
            Step("Excluded", "", "", "");
            Step("Lead create", "lead", "Create", null);
            _host.Add("pp_configuration", ("pp_name", "StepDefinition"), ("pp_value", StepJson(update, "Contact update", "contact", "Update", true)));

            string json = _host.RunExtension(Extension, "PR|" + Config);

            Assert.Contains("\"ConfigurationExists\":true", json);
            Assert.Contains("\"Success\":true", json);
            var steps = Steps(json, 0, 0);
            // With Excluded left out, three names remain in creation order.
            Assert.Equal(new[] { "Account create", "Contact update", "Lead create" }, steps.Select(s => (string)s["Name"]));
            // Account create has no stored row and shows false, while Contact update takes the
            // stored true.
            Assert.False((bool)steps[0]["IsDiagnosticMode"]);
            Assert.True((bool)steps[1]["IsDiagnosticMode"]);
            Assert.Equal("contact", steps[1]["EntityLogicalName"]);
            Assert.Equal("Update", steps[1]["MessageName"]);
            // The second plug-in of the same assembly is expected to list four steps.
            Assert.Equal(4, Steps(json, 0, 1).Length);
        }

        [Fact]
        public void ReadingWithNothingStoredSaysSo()
        {
            Step("Account create", "account", "Create", "");

            string json = _host.RunExtension(Extension, "PR|" + Config);

            Assert.Contains("\"ConfigurationExists\":false", json);
            // With no stored rows every flag is false, checked here on the second plug-in of the
            // second assembly.
            Assert.False((bool)Steps(json, 1, 1)[0]["IsDiagnosticMode"]);
        }

        [Fact]
        public void InitialisingListsTheStepsWithTheAssemblyDefault()
        {
            var update = Step("Contact update", "contact", "Update", "");
            Step("Lead create", "lead", "Create", null);
            _host.Add("pp_configuration", ("pp_name", "StepDefinition"), ("pp_value", StepJson(update, "Contact update", "contact", "Update", true)));

            // UD takes no further segments and ignores the stored true for Contact update, so
            // every step shows false.
            string json = _host.RunExtension(Extension, "UD");

            Assert.Contains("\"Success\":true", json);
            Assert.All(Steps(json, 0, 0), s => Assert.False((bool)s["IsDiagnosticMode"]));
            // Lead create, seeded without secure configuration, is still listed second.
            Assert.Equal("lead", Steps(json, 0, 0)[1]["EntityLogicalName"]);
        }

        [Fact]
        public void SwitchingStoresTheFlagAndWritesItIntoTheSecureConfiguration()
        {
            var empty = Step("Account create", "account", "Create", "");
            var withOnLog = Step("Contact update", "contact", "Update", "<configuration loggerOff=\"false\" onLog=\"\"><loggingControl /></configuration>");
            var without = Step("Lead create", "lead", "Create", "<configuration loggerOff=\"false\"><loggingControl /></configuration>");
            var none = Step("Task create", "task", "Create", null);
            var declared = Step("Task update", "task", "Update", "<?xml version=\"1.0\"?><configuration loggerOff=\"false\" />");
            // One row already holds false for Contact update; the request below turns all five
            // steps on.
            _host.Add("pp_configuration", ("pp_name", "StepDefinition"), ("pp_value", StepJson(withOnLog, "Contact update", "contact", "Update", false)));
            string assemblies = "[{\"Name\":\"\",\"IsDiagnosticMode\":false,\"Plugins\":[{\"Id\":\"" + _pluginType + "\",\"Name\":\"\",\"Steps\":[" +
                StepJson(empty, "Account create", "account", "Create", true) + "," + StepJson(withOnLog, "Contact update", "contact", "Update", true) + "," +
                StepJson(without, "Lead create", "lead", "Create", true) + "," + StepJson(none, "Task create", "task", "Create", true) + "," +
                StepJson(declared, "Task update", "task", "Update", true) + "]}]}]";

            // Segments: operation code, the assemblies JSON with one plug-in and five steps, then
            // the table configuration.
            string json = _host.RunExtension(Extension, "UA|" + assemblies + "|" + Config);

            Assert.Contains("\"Success\":true", json);
            var stored = _host.Service.Records("pp_configuration").Select(r => (string)r["pp_value"]).ToList();
            // One existing row plus five switched steps still gives five rows, so the Contact
            // update row is not duplicated, and its value now reads true.
            Assert.Equal(5, stored.Count);
            Assert.Contains(StepJson(withOnLog, "Contact update", "contact", "Update", true), stored);
            // An empty secure configuration is replaced by the template.
            Assert.StartsWith(OnTemplateStart, SecureConfig(empty));
            // An existing empty onLog attribute is filled in and the inner elements are kept.
            Assert.Equal("<configuration loggerOff=\"false\" onLog=\"onLog\"><loggingControl /></configuration>", SecureConfig(withOnLog));
            // A configuration without onLog gains the attribute.
            Assert.Equal("<configuration loggerOff=\"false\" onLog=\"onLog\"><loggingControl /></configuration>", SecureConfig(without));
            // A step that had no secure configuration now links to one holding the template.
            Assert.StartsWith(OnTemplateStart, SecureConfig(none));
            // The XML declaration is dropped and the self-closing root is kept.
            Assert.Equal("<configuration loggerOff=\"false\" onLog=\"onLog\" />", SecureConfig(declared));
        }

        /// <summary>
        /// PR without the configuration segment fails with an index error, and UA with assemblies
        /// but no configuration fails with the tagged assembly-update message.
        /// </summary>
        [Theory]
        [InlineData("PR", "IndexOutOfRangeException")]
        [InlineData("UA|[]", "**Error | UpdateValueForAssembly**")]
        public void MissingSegmentsAreAnsweredWithTheError(string parameters, string error)
        {
            string json = _host.RunExtension(Extension, parameters);

            Assert.Contains("\"Success\":false", json);
            Assert.Contains(error, (string)JObject.Parse(json)["ErrorMessage"]);
        }
    }
}
