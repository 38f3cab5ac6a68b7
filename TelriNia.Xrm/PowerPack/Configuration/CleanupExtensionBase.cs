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
	/// CleanUpExtensionConfig: the activated workflows and processes of the solution named
	/// powerPackName are switched off, except the excluded ones, and the records of the
	/// configuration entity whose name starts with powerPackName are deleted. The answer carries
	/// the configured clean-up message.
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
			m_astrExcludedWorkflows = excludedWorkflows;
			m_astrExcludedProcesses = excludedProcesses;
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

				QueryExpression qeSolution = new QueryExpression("solution");
				qeSolution.Criteria.AddCondition("uniquename", ConditionOperator.Equal, config.powerPackName);
				Guid solutionId = svc.RetrieveMultiple(qeSolution).Entities.Single().Id;

				// component type 29 is a process; its category 0 is a workflow, every other category a process
				QueryExpression qeComponents = new QueryExpression("solutioncomponent");
				qeComponents.ColumnSet = new ColumnSet("objectid");
				qeComponents.Criteria.AddCondition("solutionid", ConditionOperator.Equal, solutionId);
				qeComponents.Criteria.AddCondition("componenttype", ConditionOperator.Equal, 29);
				foreach (Entity component in svc.RetrieveMultiple(qeComponents).Entities)
				{
					Entity process = svc.Retrieve("workflow", component.GetAttributeValue<Guid>("objectid"), new ColumnSet("name", "category", "statecode"));
					string[] astrExcluded = process.GetAttributeValue<OptionSetValue>("category").Value == 0 ? m_astrExcludedWorkflows : m_astrExcludedProcesses;
					if (process.GetAttributeValue<OptionSetValue>("statecode").Value != 1 || astrExcluded.Contains(process.GetAttributeValue<string>("name")))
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
