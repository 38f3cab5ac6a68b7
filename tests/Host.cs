using System;
using CrmServer;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Tests
{
    /// <summary>
    /// Plays the CRM server's part for one plug-in call: the stand-in service, the context and the
    /// services the plug-in is handed.
    /// </summary>
    public class Host
    {
        public Host()
        {
            Service = new OrganizationService { OrganizationUniqueName = "contoso", WebApplicationUrl = "https://contoso.crm.example/" };
            Context = new PluginContext { UserId = Guid.NewGuid(), OrganizationId = Service.OrganizationId, OrganizationName = "contoso" };
            Services = new PluginServices(Service, Context);
        }

        public OrganizationService Service { get; }
        public PluginContext Context { get; }
        public PluginServices Services { get; }

        public Guid Add(string entityName, params (string Name, object Value)[] attributes)
        {
            var record = new Entity(entityName);
            foreach (var attribute in attributes) record[attribute.Name] = attribute.Value;
            return Service.Create(record);
        }

        /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Run(IPlugin plugin)
        {
            plugin.Execute(Services);
        }

        /// <summary>Runs an extension through the extension plug-in and returns its answer.</summary>
        public string RunExtension(string configuration, string parameters)
        {
            Context.InputParameters["Parameters"] = parameters;
            Run(new TelriNia.Xrm.Common.POExtensionPlugin(configuration, null));
            return (string)Context.OutputParameters["Result"];
        }
    }
}
