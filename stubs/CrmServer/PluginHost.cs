// Stand-in for the CRM server's plug-in host: the execution context, the organization service
// factory, a tracing service that keeps its lines, and the service provider a plug-in is handed.
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace CrmServer
{
    public class PluginContext : IPluginExecutionContext
    {
        public int Stage { get; set; } = 40;
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; } = 2;
        public int Depth { get; set; } = 1;
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; } = "none";
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; } = Guid.NewGuid();
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
    }

    public class TracingService : ITracingService
    {
        public List<string> Lines { get; } = new List<string>();

        public void Trace(string format, params object[] args)
        {
            Lines.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public class ServiceFactory : IOrganizationServiceFactory
    {
        private readonly IOrganizationService _service;

        public ServiceFactory(IOrganizationService service)
        {
            _service = service;
        }

        /// <summary>
        /// The one shared service is returned whatever userId is passed, whereas the real factory
        /// gives a service running as that user, or as the system user for null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return _service;
        }
    }

    /// <summary>
    /// What the host hands a plug-in's Execute: the context, the service factory and the tracer.
    /// </summary>
    public class PluginServices : IServiceProvider
    {
        public PluginServices(OrganizationService service, PluginContext context)
        {
            Service = service;
            Context = context;
            Factory = new ServiceFactory(service);
        }

        public OrganizationService Service { get; }
        public PluginContext Context { get; }
        public ServiceFactory Factory { get; }
        public TracingService Tracing { get; } = new TracingService();

        /// <summary>
        /// Any other service type gives null here, though the real host also supplies further
        /// services, such as notification of service endpoints.
        /// </summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return Context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return Factory;
            if (serviceType == typeof(ITracingService)) return Tracing;
            return null;
        }
    }
}
