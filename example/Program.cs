// The host's part: loads the records of a JSON scenario file into the CRM stand-in, runs the
// plug-in class the scenario names once, and prints the output parameters, the trace and the
// records afterwards. Several scenario files run one after another against the same server.
using System;
using System.IO;
using System.Linq;
using CrmServer;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using TelriNia.Xrm.Common;

/// <summary>
/// Main passes each scenario path to Run with one shared OrganizationService, so records seeded by
/// an earlier scenario stay visible to later ones, and organization fields a scenario leaves out
/// keep their previous values. Run seeds records, builds a PluginContext and a PluginServices
/// wrapper, creates the plug-in by reflection, executes it once, and then reports. ToEntity and
/// Value turn scenario JSON into SDK values; Text and Print turn SDK values back into one-line text
/// for that report.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example.exe <scenario.json> [<scenario.json> ...]");
            // Exit code 2 means no arguments were given. Main returns 0 once every scenario has
            // run, even if a plug-in threw, because Run catches that exception and only prints it;
            // errors reading or parsing a file still propagate.
            return 2;
        }
        var service = new OrganizationService();
        foreach (string path in args)
        {
            Console.WriteLine("######## " + path);
            Run(JObject.Parse(File.ReadAllText(path)), service);
        }
        return 0;
    }

    static void Run(JObject scenario, OrganizationService service)
    {
        JObject org = (JObject)scenario["organization"] ?? new JObject();
        // Each ?? keeps the server's current value when the scenario omits that field, so an
        // organization given once carries over to the scenarios after it.
        service.OrganizationId = (Guid?)org["id"] ?? service.OrganizationId;
        service.OrganizationUniqueName = (string)org["name"] ?? service.OrganizationUniqueName;
        service.OrganizationVersion = (string)org["version"] ?? service.OrganizationVersion;
        service.WebApplicationUrl = (string)org["url"] ?? service.WebApplicationUrl;
        foreach (JObject record in scenario["records"] ?? new JArray())
        {
            service.Create(ToEntity(record));
        }

        // Without a userId each scenario runs as a fresh random user, and PrimaryEntityName falls
        // back to "none".
        var context = new PluginContext
        {
            MessageName = (string)scenario["message"],
            PrimaryEntityName = (string)scenario["primaryEntity"] ?? "none",
            UserId = (Guid?)scenario["userId"] ?? Guid.NewGuid(),
            OrganizationId = service.OrganizationId,
            OrganizationName = service.OrganizationUniqueName
        };
        // Set after the initializer, because the initializer cannot read the UserId it has just
        // assigned.
        context.InitiatingUserId = context.UserId;
        foreach (JProperty input in ((JObject)scenario["inputParameters"] ?? new JObject()).Properties())
        {
            context.InputParameters[input.Name] = Value(input.Value);
        }
        // Set after the loop above, so the query overrides any "Query" entry listed among
        // inputParameters.
        if (scenario["query"] != null)
        {
            context.InputParameters["Query"] = new FetchExpression((string)scenario["query"]);
        }
        if (scenario["preImage"] != null)
        {
            // The image's key is the name field of the preImage object itself; ToEntity reads the
            // same object, so it also needs entity and may carry id and attributes.
            context.PreEntityImages[(string)scenario["preImage"]["name"]] = ToEntity((JObject)scenario["preImage"]);
        }

        var services = new PluginServices(service, context);
        // Counted after seeding, so the report lists only the requests this plug-in made, not
        // those of seeding or of earlier scenarios.
        int requestsBefore = service.ExecutedRequests.Count;
        Type pluginType = typeof(POExtension).Assembly.GetType((string)scenario["plugin"], true);
        // A (string, string) constructor gets the scenario's configuration as the unsecure config
        // and null as the secure config; other types are created with no arguments. GetType throws
        // if the named type is not in POExtension's assembly.
        IPlugin plugin = (IPlugin)(pluginType.GetConstructor(new[] { typeof(string), typeof(string) }) != null
            ? Activator.CreateInstance(pluginType, (string)scenario["configuration"], null)
            : Activator.CreateInstance(pluginType));
        try
        {
            // Only Execute is guarded, so the output, trace and records are still printed after a
            // failure.
            plugin.Execute(services);
        }
        catch (Exception ex)
        {
            Console.WriteLine("== The plug-in raised " + ex.GetType().Name + ": " + ex.Message);
        }

        Console.WriteLine("== Output parameters");
        foreach (var output in context.OutputParameters)
        {
            var collection = output.Value as EntityCollection;
            // An EntityCollection output prints as a record count, followed by one line per
            // record.
            Console.WriteLine(output.Key + " = " + (collection == null ? Text(output.Value) : collection.Entities.Count + " records"));
            if (collection != null) collection.Entities.ToList().ForEach(Print);
        }
        Console.WriteLine("== Trace");
        services.Tracing.Lines.ForEach(Console.WriteLine);
        Console.WriteLine("== Requests executed");
        service.ExecutedRequests.Skip(requestsBefore).ToList().ForEach(r => Console.WriteLine(r.RequestName + " " + string.Join(", ", r.Parameters.Select(p => p.Key + "=" + Text(p.Value)))));
        Console.WriteLine("== Records afterwards");
        // Lists every record on the server, including those left by earlier scenarios.
        foreach (string entityName in service.EntityNames)
        {
            service.Records(entityName).ToList().ForEach(Print);
        }
    }

    static void Print(Entity record)
    {
        // The logical name plus "id" attribute is skipped because the id is already printed.
        Console.WriteLine("  " + record.LogicalName + " " + record.Id + ": " +
            string.Join(", ", record.Attributes.Where(a => a.Key != record.LogicalName + "id").Select(a => a.Key + "=" + Text(a.Value))));
    }

    static string Text(object value)
    {
        if (value is OptionSetValue) return "option " + ((OptionSetValue)value).Value;
        if (value is EntityReference) return ((EntityReference)value).LogicalName + " " + ((EntityReference)value).Id;
        if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
        // Arrays are joined element by element through Text; for example, an int array of 1 and 2
        // prints as "1,2".
        if (value is Array) return string.Join(",", ((Array)value).Cast<object>().Select(Text));
        return Convert.ToString(value);
    }

    static Entity ToEntity(JObject record)
    {
        // A record without an id gets Guid.Empty, and one without entity gets a null logical name.
        var entity = new Entity((string)record["entity"], (Guid?)record["id"] ?? Guid.Empty);
        foreach (JProperty attribute in ((JObject)record["attributes"] ?? new JObject()).Properties())
        {
            entity[attribute.Name] = Value(attribute.Value);
        }
        return entity;
    }

    /// <summary>
    /// Numbers, text and flags are taken as they are, and text in the 8-4-4-4-12 form as an id;
    /// {"option": n}, {"date": "…"} and {"entity": "…", "id": "…"} give an option value, a UTC date
    /// and a reference.
    /// </summary>
    static object Value(JToken token)
    {
        switch (token.Type)
        {
            // The value must fit in an int, or the cast throws.
            case JTokenType.Integer: return (int)token;
            case JTokenType.Float: return (double)token;
            case JTokenType.Boolean: return (bool)token;
            case JTokenType.Null: return null;
            case JTokenType.Object:
                // Keys are tested in this order, so an object holding both option and date becomes
                // an option. Any other object is taken as a reference, and its id must be present
                // and parse as a Guid.
                if (token["option"] != null) return new OptionSetValue((int)token["option"]);
                // Text without an offset is read as UTC, and text with one is converted to UTC;
                // for example, 10:00+02:00 becomes 08:00.
                if (token["date"] != null) return DateTime.Parse((string)token["date"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                return new EntityReference((string)token["entity"], (Guid)token["id"]);
            default:
                Guid id;
                // Only the hyphenated form becomes a Guid; a braced or unhyphenated id stays a
                // string.
                return Guid.TryParseExact((string)token, "D", out id) ? (object)id : (string)token;
        }
    }
}
