/*
 * Saves two settings, a map key and a CRM URL, that arrive as JSON after a "ConfigureCRM=" prefix,
 * and answers with this object serialized as JSON with Success and ErrorMessage. Execute checks
 * the prefix and passes the string to EditConfigSettings. That method parses the payload, loads
 * any existing records for both names in one query, and calls SetConfig once per name to create or
 * update the record. Execute turns every exception into ErrorMessage, so the caller gets JSON
 * instead of a throw. Success becomes true only after both writes have finished.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolbelt.Extensions
{
	[DataContract()]
	public class ConfigExtension : POExtension
	{
		#region Members

		private bool success = false;
		private string errorMessage = "";

		#endregion

		#region Properties

		[DataMember()]
		public bool Success
		{
			get { return success; }
			// The data contract serializer needs a set accessor on a DataMember property. Any
			// assigned value is dropped, so state changes only through the fields.
			set { }
		}

		[DataMember()]
		public string ErrorMessage
		{
			get { return errorMessage; }
			set { }
		}

		#endregion

		#region Methods

		/// <summary>
		/// A parameter string without the prefix does nothing and yields
		/// {"ErrorMessage":"","Success":false}, with the members in the serializer's alphabetical
		/// order.
		/// </summary>
		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(strParams))
				{
					throw new ArgumentException(Localisation.GetResourceString("Err_invalidParam"));
				}

				string strCreate = "ConfigureCRM=";
				if (strParams.StartsWith(strCreate))
				{
					EditConfigSettings(strParams, strCreate, svc);
				}
			}
			catch (NoCurrentRegistrationException X)
			{
				errorMessage = X.Message;
			}
			catch (FaultException<OrganizationServiceFault> X)
			{
				errorMessage = X.Message;
				if( null != X.Detail && !String.IsNullOrWhiteSpace( X.Detail.Message ) )
				{
					errorMessage += Environment.NewLine + X.Detail.Message;
				}
			}
			catch (Exception X)
			{
				errorMessage = X.Message;
			}

			return ToJSONString();
		}

        private void EditConfigSettings(string strparams, string strCreate, IOrganizationService svc)
        {
            // "ConfigureCRM=" has 13 characters, so the JSON payload starts at index 13.
            int intLength = strCreate.Length;

            try
            {
                // A bare "ConfigureCRM=" leaves nothing to parse and goes to the throw below.
                if (strparams.Length > intLength)
                {
                    // A missing JSON key leaves its property null, and SetConfig then stores that
                    // null as the value.
                    ConfigRequest configValues = ConfigurationConstants.DeserializeJson<ConfigRequest>(strparams.Substring(intLength));

                    Entity currentBingKey = null;
                    Entity currentCRMUrl = null;

                    IEnumerable<Entity> configEntities = ConfigurationConstants.RetrieveSettings(svc,
                        ConfigurationConstants.BingMapsKey,
                        ConfigurationConstants.CRM_Url);

                    // Records are matched by name. If two records share a name, the later one in
                    // the query's ascending order is kept.
                    foreach (Entity ent in configEntities)
                    {
                        switch (ent.GetAttributeValue<string>(ConfigurationConstants.Name))
                        {
                            case ConfigurationConstants.BingMapsKey:
                                currentBingKey = ent;
                                break;
                            case ConfigurationConstants.CRM_Url:
                                currentCRMUrl = ent;
                                break;
                        }
                    }

                    SetConfig(currentBingKey, ConfigurationConstants.BingMapsKey, configValues.BingMapsKey, svc);
                    SetConfig(currentCRMUrl, ConfigurationConstants.CRM_Url, configValues.CRM_Url, svc);
                    success = true;
                }
                else
                {
                    throw new ArgumentNullException(Localisation.GetResourceString("Err_configvalues"));
                }
            }
            catch (Exception x)
            {
                throw new Exception(x.ToString());
            }
        }

        /// <summary>
        /// A missing record is created with both name and value. An existing record has only its
        /// value updated, and only when the stored string differs, so an unchanged setting costs no
        /// write.
        /// </summary>
        private void SetConfig(Entity configRecord, string name, string value, IOrganizationService svc)
        {
            if (configRecord == null)
            {
                svc.Create(new Entity(ConfigurationConstants.SchemaName)
                {
                    Attributes =
                    {
                        { ConfigurationConstants.Name, name },
                        { ConfigurationConstants.Value, value }
                    }
                });
            }
            else
            {
                if (configRecord.GetAttributeValue<string>(ConfigurationConstants.Value) != value)
                {
                    svc.Update(new Entity(ConfigurationConstants.SchemaName)
                    {
                        Id = configRecord.Id,
                        Attributes =
                        {
                            { ConfigurationConstants.Value, value }
                        }
                    });
                }
            }
        }
		#endregion
	}
}
