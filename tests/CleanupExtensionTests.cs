/*
 * Runs the cleanup extension through the host against seeded solution, workflow and configuration
 * records, then checks its JSON answer and what it changed. The first test builds processes inside
 * and outside the named solution. It expects those in the solution to be switched off, except the
 * two with excluded names, and only the cleaned pack's configuration row to be removed. The second
 * test seeds no solution and expects a failure answer.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class CleanupExtensionTests
    {
        private const string Extension = "TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions.AdminToolbeltCleanupExtension";
        /// <summary>
        /// Tells the extension which solution to look for, which table and fields hold settings,
        /// and which message to return on success; the first test compares that message verbatim.
        /// </summary>
        private const string Config = "{\"powerPackName\":\"PowerAdminToolbelt\",\"entityName\":\"pp_configuration\",\"entityIdField\":\"pp_configurationid\"," +
            "\"nameField\":\"pp_name\",\"valueField\":\"pp_value\",\"cleanupExtensionMessage\":\"Ready to remove.\"}";

        [Fact]
        public void CleanupSwitchesOffTheSolutionsProcessesExceptTheExcludedAndClearsItsSettings()
        {
            var host = new Host();
            var solution = host.Add("solution", ("uniquename", "PowerAdminToolbelt"));
            // Seeds a workflow record with statecode 1 and statuscode 2 and, when asked, links it
            // to the solution as a component, so one helper builds both in-solution and stray
            // processes.
            Guid Process(string name, int category, bool inSolution)
            {
                var id = host.Add("workflow", ("name", name), ("category", new OptionSetValue(category)), ("statecode", new OptionSetValue(1)), ("statuscode", new OptionSetValue(2)));
                if (inSolution) host.Add("solutioncomponent", ("solutionid", new EntityReference("solution", solution)), ("objectid", id), ("componenttype", new OptionSetValue(29)));
                return id;
            }
            // the excluded names are the hidden tokens, which the DecodeSign stand-in hands back as they are
            var workflow = Process("Notify", 0, true);
            var excludedWorkflow = Process("1a67e6298b554cf2af8f735bec234b35", 0, true);
            var flow = Process("Flow", 4, true);
            var excludedProcess = Process("805c0913422043f6887d01f60f8eaeee", 4, true);
            var other = Process("Other", 0, false);
            host.Add("pp_configuration", ("pp_name", "PowerAdminToolbelt_License"));
            host.Add("pp_configuration", ("pp_name", "PowerSalesToolbelt_License"));

            string json = host.RunExtension(Extension, Config);

            Assert.Equal("{\"Message\":\"Ready to remove.\",\"Success\":true}", json);
            int State(Guid id) => host.Service.Records("workflow").Single(w => w.Id == id).GetAttributeValue<OptionSetValue>("statecode").Value;
            // Expected states in seeding order: the two plain in-solution processes drop to 0,
            // while the two excluded ones and the process outside the solution keep 1.
            Assert.Equal(new[] { 0, 1, 0, 1, 1 }, new[] { workflow, excludedWorkflow, flow, excludedProcess, other }.Select(State));
            // Only the cleaned pack's license row goes; the other pack's row is the single one
            // left.
            Assert.Equal("PowerSalesToolbelt_License", host.Service.Records("pp_configuration").Single()["pp_name"]);
        }

        [Fact]
        public void CleanupOfAnUnknownSolutionAnswersWithTheError()
        {
            // With no solution record seeded, the extension is expected to answer with Success
            // false.
            string json = new Host().RunExtension(Extension, Config);

            Assert.Contains("\"Success\":false", json);
        }
    }
}
