using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.Common.SolutionCleanup;

namespace TelriNia.Xrm.PowerPack.Configuration
{
	/// <summary>
	/// Clean-up run before a power pack's solution is removed. strParams is the JSON of a
	/// CleanUpExtensionConfig: the power pack's activated workflows and processes (named with its
	/// name first) are switched off, except the excluded ones, and its records in the configuration
	/// entity are deleted. The answer carries the configured clean-up message.
	/// </summary>
	[DataContract()]
	public abstract class CleanupExtensionBase : POExtension
	{
		private readonly string[] m_astrExcludedWorkflows;
		private readonly string[] m_astrExcludedProcesses;
		private bool success = false;
		private string message = null;

		protected CleanupExtensionBase(string[] excludedWorkflows, string[] excludedProcesses)
		{
			m_astrExcludedWorkflows = excludedWorkflows ?? new string[0];
			m_astrExcludedProcesses = excludedProcesses ?? new string[0];
		}

		[DataMember()]
		public bool Success
		{
			get { return success; }
			set { }
		}

		[DataMember()]
		public string Message
		{
			get { return message; }
			set { }
		}

		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			try
			{
				CleanUpExtensionConfig config;
				using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(strParams)))
				{
					config = (CleanUpExtensionConfig)new DataContractJsonSerializer(typeof(CleanUpExtensionConfig)).ReadObject(stream);
				}

				// category 0 is a workflow; every other category is a process
				QueryExpression qeProcesses = new QueryExpression("workflow");
				qeProcesses.ColumnSet = new ColumnSet("name", "category");
				qeProcesses.Criteria.AddCondition("name", ConditionOperator.BeginsWith, config.powerPackName);
				qeProcesses.Criteria.AddCondition("type", ConditionOperator.Equal, 1);
				qeProcesses.Criteria.AddCondition("statecode", ConditionOperator.Equal, 1);
				foreach (Entity process in svc.RetrieveMultiple(qeProcesses).Entities)
				{
					OptionSetValue category = process.GetAttributeValue<OptionSetValue>("category");
					string[] astrExcluded = (category == null || category.Value == 0) ? m_astrExcludedWorkflows : m_astrExcludedProcesses;
					if (astrExcluded.Contains(process.GetAttributeValue<string>("name")))
					{
						continue;
					}
					svc.Update(new Entity("workflow", process.Id)
					{
						Attributes =
						{
							{ "statecode", new OptionSetValue(0) },
							{ "statuscode", new OptionSetValue(1) }
						}
					});
				}

				QueryExpression qeConfig = new QueryExpression(config.entityName);
				qeConfig.ColumnSet = new ColumnSet(config.entityIdField);
				qeConfig.Criteria.AddCondition(config.nameField, ConditionOperator.BeginsWith, config.powerPackName);
				foreach (Entity record in svc.RetrieveMultiple(qeConfig).Entities)
				{
					svc.Delete(config.entityName, record.GetAttributeValue<Guid>(config.entityIdField));
				}

				success = true;
				message = config.cleanupExtensionMessage;
			}
			catch (Exception ex)
			{
				success = false;
				message = ex.Message;
			}
			return ToJSONString();
		}
	}
}
