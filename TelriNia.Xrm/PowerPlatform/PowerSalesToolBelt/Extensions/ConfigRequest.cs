/*
 * Defines the shape of the JSON after "ConfigureCRM=". Its keys match the property names, as in
 * {"BingMapsKey":"k","CRM_Url":"u"}, and an absent key leaves its property null.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolbelt.Extensions
{
	[DataContract()]
	public class ConfigRequest
	{
		#region NewItem Properties

		[DataMember()]
		public string BingMapsKey { get; set; }

		[DataMember()]
		public string CRM_Url { get; set; }

        #endregion

    }
}
