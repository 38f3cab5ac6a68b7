using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Common
{
	/// <summary>
	/// Starts a POExtension. The step's configuration names the extension's class, followed by its
	/// ";key=value" parameters; the request's "Parameters" string goes to the extension's Execute
	/// with the calling user's service, and its answer comes back in the "Result" output.
	/// </summary>
	public class POExtensionPlugin : IPlugin
	{
		private readonly string[] m_astrConfig;

		public POExtensionPlugin(string unsecureConfig, string secureConfig)
		{
			m_astrConfig = (unsecureConfig ?? string.Empty).Split(';');
		}

		public void Execute(IServiceProvider pvdr)
		{
			IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
			IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));

			Type extensionType = typeof(POExtension).Assembly.GetType(m_astrConfig[0].Trim(), true);
			Dictionary<string, string> extensionParams = m_astrConfig.Skip(1).Where(x => x.Contains('='))
				.ToDictionary(x => x.Substring(0, x.IndexOf('=')).Trim(), x => x.Substring(x.IndexOf('=') + 1));
			POExtension extension = (POExtension)(extensionType.GetConstructor(new[] { typeof(Dictionary<string, string>) }) != null
				? Activator.CreateInstance(extensionType, extensionParams)
				: Activator.CreateInstance(extensionType));

			string strParams = context.InputParameters.Contains("Parameters") ? (string)context.InputParameters["Parameters"] : null;
			context.OutputParameters["Result"] = extension.Execute(strParams, pvdr, factory.CreateOrganizationService(context.UserId));
		}
	}
}
