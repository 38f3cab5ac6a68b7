// Stand-in for the CRM server's FetchXML handling: QueryExpression to FetchXML and back, for the
// entity, columns, orders, nested filters and the condition operators the plug-ins use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmServer
{
    public static class FetchXml
    {
        /// <summary>
        /// Only these nine operators are mapped, and any other operator raises a fault in either
        /// direction, whereas the CRM server handles the full operator set.
        /// </summary>
        private static readonly Dictionary<ConditionOperator, string> Operators = new Dictionary<ConditionOperator, string>
        {
            { ConditionOperator.Equal, "eq" }, { ConditionOperator.NotEqual, "ne" }, { ConditionOperator.In, "in" },
            { ConditionOperator.BeginsWith, "begins-with" }, { ConditionOperator.NotNull, "not-null" },
            { ConditionOperator.OlderThanXDays, "olderthan-x-days" }, { ConditionOperator.OlderThanXWeeks, "olderthan-x-weeks" },
            { ConditionOperator.OlderThanXMonths, "olderthan-x-months" }, { ConditionOperator.OlderThanXYears, "olderthan-x-years" }
        };

        public static string FromQueryExpression(QueryExpression query)
        {
            var entity = new XElement("entity", new XAttribute("name", query.EntityName));
            if (query.ColumnSet.AllColumns) entity.Add(new XElement("all-attributes"));
            entity.Add(query.ColumnSet.Columns.Select(c => new XElement("attribute", new XAttribute("name", c))));
            entity.Add(query.Orders.Select(o => new XElement("order", new XAttribute("attribute", o.AttributeName),
                new XAttribute("descending", o.OrderType == OrderType.Descending ? "true" : "false"))));
            entity.Add(Filter(query.Criteria));
            return new XElement("fetch", entity).ToString(SaveOptions.DisableFormatting);
        }

        public static QueryExpression ToQueryExpression(string fetchXml)
        {
            // Link-entities, paging, top, distinct and aggregates are ignored here, unlike on the
            // server. Condition values stay strings and are not converted by attribute type.
            var entity = XElement.Parse(fetchXml).Element("entity");
            var query = new QueryExpression((string)entity.Attribute("name"));
            query.ColumnSet = entity.Element("all-attributes") != null
                ? new ColumnSet(true)
                : new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            foreach (var order in entity.Elements("order"))
            {
                query.AddOrder((string)order.Attribute("attribute"), (string)order.Attribute("descending") == "true" ? OrderType.Descending : OrderType.Ascending);
            }
            var filter = entity.Element("filter");
            if (filter != null) query.Criteria = Filter(filter);
            return query;
        }

        private static XElement Filter(FilterExpression filter)
        {
            return new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"),
                filter.Conditions.Select(Condition), filter.Filters.Select(Filter));
        }

        private static FilterExpression Filter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var child in element.Elements())
            {
                if (child.Name == "filter")
                {
                    filter.AddFilter(Filter(child));
                    continue;
                }
                var op = Operators.FirstOrDefault(o => o.Value == (string)child.Attribute("operator"));
                if (op.Value == null) throw OrganizationService.Fault("The FetchXML operator " + (string)child.Attribute("operator") + " is not handled by this server.");
                var condition = new ConditionExpression { AttributeName = (string)child.Attribute("attribute"), Operator = op.Key };
                if (child.Attribute("value") != null) condition.Values.Add((string)child.Attribute("value"));
                foreach (var value in child.Elements("value")) condition.Values.Add(value.Value);
                filter.AddCondition(condition);
            }
            return filter;
        }

        private static XElement Condition(ConditionExpression condition)
        {
            string op;
            if (!Operators.TryGetValue(condition.Operator, out op)) throw OrganizationService.Fault("The condition operator " + condition.Operator + " has no FetchXML form here.");
            var element = new XElement("condition", new XAttribute("attribute", condition.AttributeName), new XAttribute("operator", op));
            if (condition.Operator == ConditionOperator.In) element.Add(condition.Values.Select(v => new XElement("value", Text(v))));
            else if (condition.Values.Count > 0) element.Add(new XAttribute("value", Text(condition.Values[0])));
            return element;
        }

        private static string Text(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is OptionSetValue) return ((OptionSetValue)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is EntityReference) return ((EntityReference)value).Id.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
