/*
 * Drives the bulk delete job extension through the test host. Calls use query strings carrying a
 * methodName and, for saves, a ruleData JSON array. The tests check the JSON the extension
 * returns, along with the asyncoperation and ad_organization records left in the in-memory
 * service. Jobs created by one Save are seen by later calls on the same host, so several tests
 * save twice or save and then read.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class BulkDeleteJobTests
    {
        private const string Extension = "TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions.BulkDeleteJobExtension";
        private const string Workflows = "PO Bulk Delete Job - Completed and Failed Workflows";
        private const string AuditLogs = "PO Bulk Delete Job - Audit Logs";

        /// <summary>
        /// Seeds the current user's usersettings with a time zone code and an organization with
        /// auditretentiondays 90. The stub maps 92 to Etc/UTC and 4 to America/Los_Angeles. The
        /// GetAllJobs test expects this same 90 for Duration_AuditLog.
        /// </summary>
        private static Host NewHost(int timeZoneCode = 92)
        {
            var host = new Host();
            host.Add("usersettings", ("systemuserid", host.Context.UserId), ("timezonecode", timeZoneCode));
            host.Add("organization", ("name", "contoso"), ("auditretentiondays", 90));
            return host;
        }

        /// <summary>
        /// Builds one rule's JSON by concatenation. A null key becomes JSON null, and name and
        /// frequency are inserted without escaping, so they must not contain quotes or backslashes.
        /// </summary>
        private static string Rule(string key, string name, int duration, bool enable, string frequency = "Weekly")
        {
            return "{\"RuleKey\":" + (key == null ? "null" : "\"" + key + "\"") + ",\"RuleName\":\"" + name + "\",\"Duration\":" + duration +
                ",\"Enable\":" + (enable ? "true" : "false") + ",\"Frequency\":\"" + frequency + "\"}";
        }

        private static string Save(Host host, params string[] rules)
        {
            return host.RunExtension(Extension, "methodName=CreateOrUpdateJobs&ruleData=[" + string.Join(",", rules) + "]");
        }

        /// <summary>
        /// Single throws when there is no job or more than one with that exact name, so every
        /// lookup also asserts that the job exists once.
        /// </summary>
        private static Entity Job(Host host, string name)
        {
            return host.Service.Records("asyncoperation").Single(j => (string)j["name"] == name);
        }

        [Fact]
        public void EnabledRulesGetRecurringJobsAndTheAuditRuleStoresItsRetention()
        {
            var host = NewHost();

            string json = Save(host, Rule("Rule_Workflow", Workflows, 2, true), Rule("Rule_AuditLogs", AuditLogs, 4, true, "Monthly"));

            // Both rules are enabled with durations above zero, so both jobs are created. The
            // workflow job's stored query uses an olderthan-x-months condition and contains the
            // context user's id. The audit rule's duration of 4 is also written to
            // ad_organization.
            Assert.Equal("{\"Message\":\"2 out of 2 jobs were successfully created.\"}", json);
            var job = Job(host, Workflows);
            Assert.Equal(10, job.GetAttributeValue<OptionSetValue>("operationtype").Value);
            Assert.Equal("FREQ=WEEKLY", job["recurrencepattern"]);
            Assert.Contains("olderthan-x-months", (string)job["fetchxml"]);
            Assert.Contains(host.Context.UserId.ToString(), (string)job["fetchxml"]);
            Assert.Equal("FREQ=MONTHLY", Job(host, AuditLogs)["recurrencepattern"]);
            Assert.Equal(4, host.Service.Records("ad_organization").Single()["ad_auditlogretentiondays"]);
        }

        [Fact]
        public void GetAllJobsFlagsScheduledRulesAndKeepsDefaultsForTheRest()
        {
            var host = NewHost();
            Save(host, Rule("Rule_Workflow", Workflows, 2, true), Rule("Rule_AuditLogs", AuditLogs, 4, true));

            string json = host.RunExtension(Extension, "methodName=GetAllJobs");

            // The keys returned here differ from the saved RuleKeys: Rule_WorkFlow and
            // Rule_AuditLog, not Rule_Workflow and Rule_AuditLogs. Unsaved rules report false with
            // their own defaults, for example 12 for emails and 1 for trace files.
            Assert.Contains("\"Rule_WorkFlow\":true", json);
            Assert.Contains("\"Rule_AuditLog\":true", json);
            Assert.Contains("\"Duration_AuditLog\":90", json);
            Assert.Contains("\"Rule_Email\":false", json);
            Assert.Contains("\"Duration_Email\":12", json);
            Assert.Contains("\"Duration_TraceFiles\":1", json);
        }

        [Fact]
        public void DurationIsReadBackFromTheStoredJobsQuery()
        {
            var host = NewHost();
            // The jobs are inserted directly, with the fetch XML escaped inside QuerySet as the
            // stub's BulkDelete stores it. The value 7 sits in a nested filter, under
            // retentionperiodinterval for leads and intervalvalue for trace files, so GetAllJobs
            // has to read the duration back from there.
            foreach (var (name, attribute) in new[] { ("PO Bulk Delete Job - Leads", "retentionperiodinterval"), ("PO Bulk Delete Job - Trace Files", "intervalvalue") })
            {
                string fetch = "<fetch><entity name=\"x\"><filter><filter><condition attribute=\"" + attribute + "\" operator=\"eq\" value=\"7\" /></filter></filter></entity></fetch>";
                host.Add("asyncoperation", ("name", name), ("operationtype", new OptionSetValue(10)), ("statecode", new OptionSetValue(1)),
                    ("fetchxml", "<BulkDeleteData><QuerySet>" + System.Security.SecurityElement.Escape(fetch) + "</QuerySet></BulkDeleteData>"));
            }

            string json = host.RunExtension(Extension, "methodName=GetAllJobs");

            Assert.Contains("\"Duration_Lead\":7", json);
            Assert.Contains("\"Duration_TraceFiles\":7", json);
        }

        [Fact]
        public void FirstRunIsFiveMinutesPastOneOnTheNextSaturdayInTheUsersTimeZone()
        {
            var host = NewHost(4);

            Save(host, Rule("Rule_Workflow", Workflows, 2, true));

            var today = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);
            // Days until Saturday are (6 - today + 7) % 7. A Wednesday (3) gives 3 days, and a
            // Saturday gives 0, so today counts. The result is 01:05 local time in Los Angeles
            // (code 4), converted to UTC for comparison with the stored start time.
            var saturday = today.AddDays(((int)DayOfWeek.Saturday - (int)today.DayOfWeek + 7) % 7).AddHours(1).AddMinutes(5);
            var expected = TimeZoneInfo.ConvertTimeToUtc(saturday, TimeZoneInfo.FindSystemTimeZoneById("America/Los_Angeles"));
            Assert.Equal(expected, Job(host, Workflows)["recurrencestarttime"]);
        }

        [Theory]
        [InlineData("Hourly", "FREQ=HOURLY")]
        [InlineData("Daily", "FREQ=DAILY")]
        [InlineData("Weekly", "FREQ=WEEKLY")]
        [InlineData("Monthly", "FREQ=MONTHLY")]
        [InlineData("None", "")]
        public void EachFrequencyGivesItsRecurrencePattern(string frequency, string pattern)
        {
            var host = NewHost();

            Save(host, Rule("Rule_Lead", "PO Bulk Delete Job - Leads", 12, true, frequency));

            Assert.Equal(pattern, Job(host, "PO Bulk Delete Job - Leads")["recurrencepattern"]);
        }

        [Fact]
        public void AJobWhoseDurationChangedIsReplaced()
        {
            var host = NewHost();
            Save(host, Rule("Rule_Workflow", Workflows, 2, true));
            Guid first = Job(host, Workflows).Id;

            // Saving the same rule with duration 3 instead of 2 must give a job with a new id. Its
            // escaped fetch XML then carries value="3" as value=&quot;3&quot;.
            Assert.Equal("{\"Message\":\"1 out of 1 jobs were successfully created.\"}", Save(host, Rule("Rule_Workflow", Workflows, 3, true)));

            var job = Job(host, Workflows);
            Assert.NotEqual(first, job.Id);
            Assert.Contains("value=&quot;3&quot;", (string)job["fetchxml"]);
        }

        [Fact]
        public void ADisabledRulesJobIsCancelledAndDeletedAndNoJobIsNoError()
        {
            var host = NewHost();
            Save(host, Rule("Rule_Workflow", Workflows, 2, true), Rule("Rule_AuditLogs", AuditLogs, 4, true));

            // The first disabled save removes the workflow job and leaves only the audit job. The
            // second finds no job to remove and still reports 1 out of 1 as success.
            Save(host, Rule("Rule_Workflow", Workflows, 2, false));
            string json = Save(host, Rule("Rule_Workflow", Workflows, 2, false));

            Assert.Equal(AuditLogs, host.Service.Records("asyncoperation").Single()["name"]);
            Assert.Equal("{\"Message\":\"1 out of 1 jobs were successfully created.\"}", json);
        }

        [Fact]
        public void RulesWithoutDurationOrKeyAreRefusedWithTheirMessages()
        {
            var host = NewHost();

            // Duration 0 is refused with the invalid 'Interval' message, and a null or
            // unrecognised key with "no query was found". The Message is parsed so the text is
            // compared after JSON unescaping. No job may be created.
            string json = Save(host, Rule("Rule_Email", "PO Bulk Delete Job - Emails", 0, true), Rule(null, "No key", 3, true), Rule("Rule_Unknown", "Unknown", 3, true));
            json = (string)Newtonsoft.Json.Linq.JObject.Parse(json)["Message"];

            Assert.Contains("0 out of 3 jobs were successfully created.<br/>3 jobs were not created successfully.", json);
            Assert.Contains("PO Bulk Delete Job - Emails: The Bulk Delete Job configuration includes an invalid 'Interval'", json);
            Assert.Contains("Job not created for rule,No key because no query was found", json);
            Assert.Contains("Job not created for rule,Unknown because no query was found", json);
            Assert.Empty(host.Service.Records("asyncoperation"));
        }

        [Fact]
        public void AnUnknownMethodIsRefused()
        {
            // A methodName the extension does not know must throw POExtensionException rather than
            // return JSON.
            Assert.Throws<POExtensionException>(() => new Host().RunExtension(Extension, "methodName=Purge"));
        }
    }
}
