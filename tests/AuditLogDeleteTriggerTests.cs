/*
 * Tests the audit-log delete trigger plug-in. Each test gives the host a "PowerBulkDelete"
 * pre-image of a powerbulkdelete record and runs the plug-in. It then checks the in-memory service
 * for the recreated record, the single DeleteAuditData request and the audit rows that remain.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class AuditLogDeleteTriggerTests
    {
        /// <summary>
        /// Builds a fresh host whose plug-in context carries a pre-image under the key
        /// "PowerBulkDelete". The image gets a new id on each call and holds only the attributes
        /// passed in.
        /// </summary>
        private static Host Deleted(params (string Name, object Value)[] preImage)
        {
            var host = new Host();
            var image = new Entity("powerbulkdelete", Guid.NewGuid());
            foreach (var attribute in preImage) image[attribute.Name] = attribute.Value;
            host.Context.PreEntityImages["PowerBulkDelete"] = image;
            return host;
        }

        [Fact]
        public void DeletedSettingsAreRecreatedAndOldAuditDataPurged()
        {
            // A retention of 2 means a cutoff six months back. The stub removes the three-year-old
            // audit row and keeps the current one, which is why exactly one audit record must
            // remain.
            var host = Deleted(("po_name", "Audit purge"), ("po_auditlogretentionin3months", 2));
            host.Add("audit", ("createdon", DateTime.UtcNow.AddYears(-3)));
            host.Add("audit", ("createdon", DateTime.UtcNow));

            host.Run(new AuditLogDeleteTrigger.AuditLogDeleteTrigger());

            var record = host.Service.Records("powerbulkdelete").Single();
            Assert.Equal("Audit purge", record["po_name"]);
            Assert.Equal(2, record["po_auditlogretentionin3months"]);
            var request = host.Service.ExecutedRequests.OfType<DeleteAuditDataRequest>().Single();
            // The end date is the cutoff rounded to the second day of its quarter, so it lies at
            // most about a day after the six-month cutoff, and five months leaves room for that.
            Assert.True(request.EndDate < DateTime.Now.AddMonths(-5));
            Assert.Single(host.Service.Records("audit"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void PurgeEndsOnTheSecondDayOfTheCutoffsQuarter(int retention)
        {
            var host = Deleted(("po_name", "Audit purge"), ("po_auditlogretentionin3months", retention));

            host.Run(new AuditLogDeleteTrigger.AuditLogDeleteTrigger());

            var cutoff = DateTime.Now.AddMonths(-3 * retention);
            // The expected end date is day 2 of the first month of the cutoff's quarter, at
            // midnight. For example, with retention 1 in May the cutoff falls in February, and (2
            // - 1) / 3 * 3 + 1 = 1 gives January 2.
            var quarterStart = new DateTime(cutoff.Year, (cutoff.Month - 1) / 3 * 3 + 1, 2);
            Assert.Equal(quarterStart, host.Service.ExecutedRequests.OfType<DeleteAuditDataRequest>().Single().EndDate);
        }

        [Fact]
        public void MissingPreImageAttributeFailsTheDeleteAndPurgesNothing()
        {
            // Without po_auditlogretentionin3months the plug-in must throw, trace an error as its
            // last line, recreate nothing and send no request.
            var host = Deleted(("po_name", "Audit purge"));

            Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new AuditLogDeleteTrigger.AuditLogDeleteTrigger()));

            Assert.StartsWith("TraceError:", host.Services.Tracing.Lines.Last());
            Assert.Empty(host.Service.Records("powerbulkdelete"));
            Assert.Empty(host.Service.ExecutedRequests);
        }
    }
}
