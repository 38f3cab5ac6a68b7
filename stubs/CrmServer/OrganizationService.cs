// Stand-in for the CRM server's organization service: records kept in memory, QueryExpression
// queries (nested And/Or filters, the condition operators the plug-ins use, column sets, orders),
// and the requests the plug-ins execute. Responses are built through OrganizationResponse.Results.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;

namespace CrmServer
{
    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> _tables = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>
        /// Only these six time zone codes are known here, and any other code makes the time
        /// conversion messages fault, whereas the real server resolves every CRM time zone code.
        /// </summary>
        private static readonly Dictionary<int, string> TimeZones = new Dictionary<int, string>
        {
            { 4, "America/Los_Angeles" }, { 20, "America/Chicago" }, { 35, "America/New_York" },
            { 85, "Europe/London" }, { 92, "Etc/UTC" }, { 110, "Europe/Berlin" }
        };

        public Guid OrganizationId { get; set; } = Guid.NewGuid();
        public string OrganizationUniqueName { get; set; } = "org";
        public string OrganizationVersion { get; set; } = "9.2.0.0";
        public string WebApplicationUrl { get; set; } = "http://127.0.0.1/";

        /// <summary>Every request handed to Execute, in order.</summary>
        public List<OrganizationRequest> ExecutedRequests { get; } = new List<OrganizationRequest>();

        public IEnumerable<Entity> Records(string entityName)
        {
            return Table(entityName).Values.Select(Copy);
        }

        public IEnumerable<string> EntityNames
        {
            get { return _tables.Keys.OrderBy(n => n); }
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            var table = Table(entity.LogicalName);
            if (table.ContainsKey(id)) throw Fault("A " + entity.LogicalName + " record with id " + id + " already exists.");
            var record = new Entity(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes) record[attribute.Key] = attribute.Value;
            record[entity.LogicalName + "id"] = id;
            if (!record.Contains("createdon")) record["createdon"] = DateTime.UtcNow;
            table[id] = record;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Select(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var record = Find(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes) record[attribute.Key] = attribute.Value;
            record["modifiedon"] = DateTime.UtcNow;
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            Table(entityName).Remove(id);
        }

        /// <summary>
        /// Only QueryExpression is accepted here, while the real service also takes FetchExpression
        /// and QueryByAttribute. Link entities, TopCount and paging are ignored, so every matching
        /// row comes back at once instead of page by page.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var qe = query as QueryExpression;
            if (qe == null) throw Fault("Only QueryExpression queries are handled.");
            IEnumerable<Entity> rows = Table(qe.EntityName).Values.Where(r => Matches(r, qe.Criteria));
            foreach (var order in qe.Orders.Reverse())
            {
                var o = order;
                rows = o.OrderType == OrderType.Ascending
                    ? rows.OrderBy(r => Normalize(r.Contains(o.AttributeName) ? r[o.AttributeName] : null), ValueComparer.Instance)
                    : rows.OrderByDescending(r => Normalize(r.Contains(o.AttributeName) ? r[o.AttributeName] : null), ValueComparer.Instance);
            }
            return new EntityCollection(rows.Select(r => Select(r, qe.ColumnSet)).ToList()) { EntityName = qe.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            ExecutedRequests.Add(request);
            try
            {
                return Handle(request);
            }
            catch (KeyNotFoundException)
            {
                throw Fault(request.RequestName + " is missing a required parameter.");
            }
        }

        /// <summary>
        /// Only the six messages below are answered; the real service handles any SDK message, but
        /// here every other name faults.
        /// </summary>
        private OrganizationResponse Handle(OrganizationRequest request)
        {
            switch (request.RequestName)
            {
                case "RetrieveCurrentOrganization":
                    var detail = new OrganizationDetail
                    {
                        OrganizationId = OrganizationId,
                        UniqueName = OrganizationUniqueName,
                        FriendlyName = OrganizationUniqueName,
                        UrlName = OrganizationUniqueName,
                        OrganizationVersion = OrganizationVersion,
                        Endpoints = new EndpointCollection()
                    };
                    detail.Endpoints.Add(EndpointType.WebApplication, WebApplicationUrl);
                    return Respond(new RetrieveCurrentOrganizationResponse(), "Detail", detail);
                case "RetrieveOrganizationResources":
                    // Only the active user count is filled in, unlike the real response, which
                    // carries the organization's other resource figures as well.
                    int activeUsers = Table("systemuser").Values.Count(u => !u.GetAttributeValue<bool>("isdisabled"));
                    return Respond(new RetrieveOrganizationResourcesResponse(), "OrganizationResources",
                        new OrganizationResources { CurrentNumberOfActiveUsers = activeUsers });
                // The job is only stored as a waiting system job and never runs, so no records are
                // deleted, unlike on the real server.
                case "BulkDelete":
                    return Respond(new BulkDeleteResponse(), "JobId", RecordBulkDeleteJob(request));
                case "FetchXmlToQueryExpression":
                    return Respond(new FetchXmlToQueryExpressionResponse(), "Query", FetchXml.ToQueryExpression((string)request["FetchXml"]));
                case "LocalTimeFromUtcTime":
                    var utc = DateTime.SpecifyKind((DateTime)request["UtcTime"], DateTimeKind.Utc);
                    return Respond(new LocalTimeFromUtcTimeResponse(), "LocalTime",
                        DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZone((int)request["TimeZoneCode"])), DateTimeKind.Unspecified));
                case "UtcTimeFromLocalTime":
                    var local = DateTime.SpecifyKind((DateTime)request["LocalTime"], DateTimeKind.Unspecified);
                    return Respond(new UtcTimeFromLocalTimeResponse(), "UtcTime",
                        TimeZoneInfo.ConvertTimeToUtc(local, TimeZone((int)request["TimeZoneCode"])));
                // Audit rows created before EndDate are removed one by one and the partition count
                // is always reported as 0, while the real server reports how many partitions it
                // deleted.
                case "DeleteAuditData":
                    var endDate = (DateTime)request["EndDate"];
                    foreach (var row in Table("audit").Values.Where(a => a.GetAttributeValue<DateTime>("createdon") < endDate).ToList())
                    {
                        Table("audit").Remove(row.Id);
                    }
                    return Respond(new DeleteAuditDataResponse(), "PartitionsDeleted", 0);
                default:
                    throw Fault("The message " + request.RequestName + " is not handled by this server.");
            }
        }

        /// <summary>
        /// Relationships are not kept in this stub, so both calls fault where the real service
        /// would link or unlink the records.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw Fault("Associate is not handled by this server.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw Fault("Disassociate is not handled by this server.");
        }

        /// <summary>
        /// A recurring bulk delete is kept as a waiting system job: its name, operation type 10,
        /// state, recurrence, and the BulkDeleteData XML with the query set as FetchXML.
        /// </summary>
        private Guid RecordBulkDeleteJob(OrganizationRequest request)
        {
            var querySet = (QueryExpression[])request["QuerySet"];
            var data = new StringBuilder("<BulkDeleteData>");
            data.Append("<QuerySet>").Append(SecurityElement.Escape(string.Concat(querySet.Select(FetchXml.FromQueryExpression)))).Append("</QuerySet>");
            data.Append("<SendEmailNotification>").Append((bool)request["SendEmailNotification"] ? "true" : "false").Append("</SendEmailNotification>");
            data.Append("<ToRecipients>").Append(string.Join(",", (Guid[])request["ToRecipients"])).Append("</ToRecipients>");
            data.Append("<CCRecipients>").Append(string.Join(",", (Guid[])request["CCRecipients"])).Append("</CCRecipients>");
            data.Append("</BulkDeleteData>");
            return Create(new Entity("asyncoperation")
            {
                Attributes =
                {
                    { "name", request["JobName"] },
                    { "operationtype", new OptionSetValue(10) },
                    { "statecode", new OptionSetValue(1) },
                    { "statuscode", new OptionSetValue(10) },
                    { "recurrencepattern", request["RecurrencePattern"] },
                    { "recurrencestarttime", request["StartDateTime"] },
                    { "fetchxml", data.ToString() }
                }
            });
        }

        private static OrganizationResponse Respond(OrganizationResponse response, string name, object value)
        {
            response.Results[name] = value;
            return response;
        }

        private static TimeZoneInfo TimeZone(int code)
        {
            string id;
            if (!TimeZones.TryGetValue(code, out id)) throw Fault("Unknown time zone code " + code + ".");
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }

        private Dictionary<Guid, Entity> Table(string entityName)
        {
            Dictionary<Guid, Entity> table;
            if (!_tables.TryGetValue(entityName, out table)) _tables[entityName] = table = new Dictionary<Guid, Entity>();
            return table;
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record;
            if (!Table(entityName).TryGetValue(id, out record)) throw Fault(entityName + " with id " + id + " does not exist.");
            return record;
        }

        private static Entity Copy(Entity record)
        {
            return Select(record, new ColumnSet(true));
        }

        private static Entity Select(Entity record, ColumnSet columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
            {
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key)) copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(record, c)).Concat(filter.Filters.Select(f => Matches(record, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : !results.Any() || results.Any(r => r);
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            object value = Normalize(record.Contains(condition.AttributeName) ? record[condition.AttributeName] : null);
            var values = condition.Values.Select(Normalize).ToList();
            // Only the operators below are evaluated; the real server supports many more, and any
            // other operator faults here.
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return ValueComparer.Instance.Compare(value, values[0]) == 0 && value != null;
                case ConditionOperator.NotEqual: return value == null || ValueComparer.Instance.Compare(value, values[0]) != 0;
                case ConditionOperator.In: return value != null && values.Any(v => ValueComparer.Instance.Compare(value, v) == 0);
                case ConditionOperator.BeginsWith:
                    return value is string && ((string)value).StartsWith(Convert.ToString(values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotNull: return value != null;
                case ConditionOperator.OlderThanXDays: return OlderThan(value, DateTime.UtcNow.AddDays(-Convert.ToInt32(values[0])));
                case ConditionOperator.OlderThanXWeeks: return OlderThan(value, DateTime.UtcNow.AddDays(-7 * Convert.ToInt32(values[0])));
                case ConditionOperator.OlderThanXMonths: return OlderThan(value, DateTime.UtcNow.AddMonths(-Convert.ToInt32(values[0])));
                case ConditionOperator.OlderThanXYears: return OlderThan(value, DateTime.UtcNow.AddYears(-Convert.ToInt32(values[0])));
                default: throw Fault("The condition operator " + condition.Operator + " is not handled by this server.");
            }
        }

        private static bool OlderThan(object value, DateTime limit)
        {
            return value is DateTime && ((DateTime)value).ToUniversalTime() < limit;
        }

        private static object Normalize(object value)
        {
            if (value is OptionSetValue) return ((OptionSetValue)value).Value;
            if (value is EntityReference) return ((EntityReference)value).Id;
            if (value is Money) return ((Money)value).Value;
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }

        internal static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
        }

        /// <summary>
        /// Orders and compares attribute values as the server would: numbers by value, text without
        /// regard to case, ids by their text.
        /// </summary>
        private class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                if (IsNumber(x) && IsNumber(y)) return Convert.ToDecimal(x).CompareTo(Convert.ToDecimal(y));
                if (x is DateTime && y is DateTime) return ((DateTime)x).ToUniversalTime().CompareTo(((DateTime)y).ToUniversalTime());
                return string.Compare(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsNumber(object value)
            {
                return value is int || value is long || value is short || value is double || value is decimal || value is float;
            }
        }
    }
}
