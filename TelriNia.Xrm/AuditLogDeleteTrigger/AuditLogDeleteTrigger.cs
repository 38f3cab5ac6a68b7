/*
 * Runs as a Dataverse plugin that reads a pre-image named PowerBulkDelete, copies its name and
 * retention count into a new powerbulkdelete record, then requests deletion of audit data before a
 * quarter-aligned cutoff derived from that count. Each retention unit is three months, and the
 * cutoff is snapped back to the 2nd day of its quarter's first month.
 */
namespace AuditLogDeleteTrigger
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Crm.Sdk.Messages;

    public class AuditLogDeleteTrigger : IPlugin
    {
        public void  Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Both the create and the audit deletion run with the privileges of context.UserId.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                Entity preImage = (Entity)context.PreEntityImages["PowerBulkDelete"];
                // Throws if the attribute is absent or null; the catch below turns that into a
                // plugin failure.
                int retention = (int)preImage.Attributes["po_auditlogretentionin3months"];

                Entity record = new Entity("powerbulkdelete");
                record["po_name"] = (string)preImage.Attributes["po_name"];
                record["po_auditlogretentionin3months"] = retention;
                service.Create(record);

                tracingService.Trace("When " + retention);

                DeleteAuditDataRequest request = new DeleteAuditDataRequest();
                // For example, retention 2 moves the cutoff back 6 months, and a cutoff in August
                // gives an EndDate of 2 July that year.
                DateTime cutoff = DateTime.Now.AddMonths(-3 * retention);
                // Month is always 1 to 12, so one case always sets EndDate.
                switch (cutoff.Month)
                {
                    case 01: case 02: case 03:
                        request.EndDate = new DateTime(cutoff.Year, 1, 2);
                        Console.WriteLine(request.EndDate);
                        break;
                    case 04: case 05: case 06:
                        request.EndDate = new DateTime(cutoff.Year, 4, 2);
                        Console.WriteLine(request.EndDate);
                        break;
                    case 07: case 08: case 09:
                        request.EndDate = new DateTime(cutoff.Year, 7, 2);
                        Console.WriteLine(request.EndDate);
                        break;
                    case 10: case 11: case 12:
                        request.EndDate = new DateTime(cutoff.Year, 10, 2);
                        Console.WriteLine(request.EndDate);
                        break;
                }

                tracingService.Trace("Delete Audit log before: " + request.EndDate);

                service.Execute(request);
            }
            catch (Exception ex)
            {
                tracingService.Trace("TraceError: " + ex.Message);
                // Only the message is kept; the original exception type and stack are dropped.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
