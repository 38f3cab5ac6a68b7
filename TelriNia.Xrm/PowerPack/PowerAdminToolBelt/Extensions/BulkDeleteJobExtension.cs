/*
 * Runs one admin action, chosen by a URL-encoded parameter string, for a plugin that manages
 * recurring bulk-delete system jobs. Execute must run first: it takes the plugin context, the
 * tracer and a system-user organization service from the provider, decodes the parameters and
 * dispatches on "methodName". "GetAllJobs" and "Initialize" return their own strings.
 * "CreateOrUpdateJobs" walks the rule configurations in "ruleData", creating or deleting a
 * BulkDeleteJob per rule and collecting JobResult entries. It then returns the success flag and
 * summary message held in shared fields. Config supplies the rule keys, job names and the
 * rule-key-to-entity map that the rules use.
 */
using Newtonsoft.Json;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    [DataContract]
    public class BulkDeleteJobExtension : POExtension
    {
        private readonly Dictionary<string, string> _extensionParams;
        private bool _success;
        private string _message;
        /// <summary>
        /// Null until a CreateOrUpdateJobs call runs, and rebuilt empty on each such call, so
        /// results never carry over between calls.
        /// </summary>
        private List<JobResult> _jobResultList;
        /// <summary>
        /// These three are assigned at the start of Execute, and every private method reads them,
        /// so none of those methods may be called before Execute.
        /// </summary>
        protected IOrganizationService _service = null;
        protected IPluginExecutionContext _pluginContext = null;
        protected ITracingService _tracer = null;

        /// <summary>
        /// A null dictionary is rejected at construction with InvalidPluginExecutionException, so
        /// the platform shows the message instead of a later null failure.
        /// </summary>
        public BulkDeleteJobExtension(Dictionary<string, string> extensionParams)
        {
            if (extensionParams != null)
            {
                _extensionParams = extensionParams;
            }
            else
            {
                throw new InvalidPluginExecutionException("Specify Extension Parameters");
            }
        }
        /// <summary>
        /// Filled by Execute from the decoded input; the dispatch reads "methodName" and
        /// CreateNewOrUpdateEntityRecords reads "ruleData" from it.
        /// </summary>
        protected Dictionary<string, string> _dctParams { get; set; }


        /// <summary>
        /// Reflects the outcome recorded by the private methods during the last Execute call;
        /// assignments from outside leave it unchanged.
        /// </summary>
        public bool Success
        {
            get { return _success; }
            set { }
        }
        [DataMember]
        public string Message
        {
            get { return _message; }
            set { }
        }

        public List<JobResult> JobResultList
        {
            get { return _jobResultList; }
            set { }
        }


        /// <summary>
        /// Only the CreateOrUpdateJobs branch returns ToJSONString; the other branches return
        /// whatever their helper produces.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            _pluginContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // Passing null makes the factory create a service that runs as the system user, so job
            // and record operations do not depend on the calling user's privileges.
            _service = serviceFactory.CreateOrganizationService(null);
            _tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            _tracer.Trace("Entering in Execute Method at : " + DateTime.Now.ToString());

            if (string.IsNullOrWhiteSpace(strParams))
            {
                _success = false;
                _message = "Extension Paramenters passed is Blank";
                _tracer.Trace("Extension Paramenters passed is Blank");
                return ToJSONString();
            }

            _tracer.Trace("Inside ExecuteWithResults = Not NULL: InputParams : " + strParams);
            // UrlDecode turns escapes such as "%20" and "+" back into spaces before the text is
            // split into key/value pairs.
            string inputParams = HttpUtility.UrlDecode(strParams);
            _tracer.Trace("Inside ExecuteWithResults = Not NULL: Decoded Input Params" + inputParams);
            _dctParams = ParseInput(inputParams);

            // dispatch on the requested method
            switch (_dctParams["methodName"])
            {
                // A missing "methodName" key throws from the dictionary indexer before any branch
                // runs, and an unknown value throws POExtensionException; neither is caught here.
                case ("GetAllJobs"):
                    return GetAllJob();
                case ("CreateOrUpdateJobs"):
                    CreateNewOrUpdateEntityRecords();
                    break;
                case ("Initialize"):
                    return PrepareMetaData();
                default:
                    throw new POExtensionException("Rule key is not valid");
            }
            return ToJSONString();
        }



        /// <summary>
        /// Processes rules in input order and records one JobResult per rule that reaches a job
        /// call or has no query. Any exception, including bad JSON, ends the whole batch with a
        /// generic error message.
        /// </summary>
        void CreateNewOrUpdateEntityRecords()
        {
            try
            {

                // "ruleData" must hold a JSON array of configurations; ToObject maps it to the
                // typed list, and any other shape throws into the outer catch.
                dynamic obj = JsonConvert.DeserializeObject(_dctParams["ruleData"]);
                List<BulkDeleteConfiguration> BulkDeleteConfigurationList =
                    obj.ToObject<List<BulkDeleteConfiguration>>();
                ILogger logger = new Logger(_tracer);
                _jobResultList = new List<JobResult>();
                foreach (var ruleData in BulkDeleteConfigurationList)
                {
                    // A rule that is not enabled deletes the existing job described by its
                    // configuration instead of creating one.
                    if (!ruleData.Enable)
                    {
                        var job = new BulkDeleteJob(ruleData, _service, logger);
                        var results = job.DeleteJob();
                        JobResultList.Add(results);
                    }
                    else
                    {

                        // Audit logs need their retention setting stored before the job is built.
                        // The first ad_organization record is updated, or one named "Default" is
                        // created if none exists.
                        if (ruleData.RuleKey == Config.ruleKey_auditLogs)
                        {
                            try
                            {
                                QueryExpression query = new QueryExpression("ad_organization");
                                DataCollection<Entity> result = _service.RetrieveMultiple(query).Entities;
                                if (result.Count == 0)
                                {
                                    Entity entityData = new Entity("ad_organization");
                                    entityData["name"] = "Default";
                                    entityData["ad_auditlogretentiondays"] = ruleData.Duration;
                                    _service.Create(entityData);
                                }
                                else
                                {
                                    Entity enity = result[0];
                                    enity["ad_auditlogretentiondays"] = ruleData.Duration;
                                    _service.Update(enity);
                                }
                            }
                            catch (Exception)
                            {
                                // A failed retention update is only traced, and the rule still
                                // goes on to job creation.
                                _tracer.Trace("Duration for Audit Logs found not to be updated");
                            }
                        }

                            var ruleManager = new JobRulesManager(ruleData);
                            // The rule key selects the query set; a key with no queries gives a
                            // failed JobResult with no JobName, so its line in the summary starts
                            // with ": ".
                            var queries = ruleManager.GetQuerySet(ruleData.RuleKey);
                            // check for queryset approperiate for rule key
                            if (queries == null || (queries != null && queries.Count == 0))
                            {
                                _tracer.Trace("Bulk delete job cannot be created for " + ruleData.RuleName
                                    + " because no query was found");
                                _success = false;
                                _message = "Job not created for rule because no query was found";
                                JobResult jobResult = new JobResult();
                                jobResult.Success = false;
                                jobResult.Message = "Job not created for rule," + ruleData.RuleName
                                    + " because no query was found";
                                JobResultList.Add(jobResult);
                            }
                            else
                            {
                                // default the recipients to the calling user
                                if (ruleData.ToRecipients == null)
                                {
                                    // Recipients left null fall back to the user who triggered the
                                    // plugin. An empty array is kept as given.
                                    ruleData.ToRecipients = new Guid[] { _pluginContext.UserId };
                                }

                                if (ruleData.CCRecipients == null)
                                {
                                    ruleData.CCRecipients = new Guid[] { _pluginContext.UserId };
                                }

                                var job = new BulkDeleteJob(ruleData, queries.ToArray(), _service, logger);
                                // The triggering user's id is passed along with the job, and the
                                // returned JobResult is appended whether it reports success or
                                // failure.
                                var results = job.CreateJob(_pluginContext.UserId);
                                JobResultList.Add(results);
                            }
                        }
                    }

                var jsonString = JsonConvert.SerializeObject(JobResultList);
                // Reaching this point overwrites any per-rule _success and _message values, so a
                // batch that completes the loop always reports success; per-rule failures show
                // only in the summary text.
                _success = true;
                _message = PrepareResponseMessage(JobResultList);
                _tracer.Trace("Response Message: ");
            }
            catch (Exception ex)
            {
                _tracer.Trace("Exception Caught in CreateNewOrUpdateEntityRecords: " + ex.Message + "\n" + ex.ToString());
                _success = false;
                _message = "Error while processing the request ";
            }
            finally
            {
                _tracer.Trace("Exiting CreateNewOrUpdateEntityRecords" + DateTime.Now.ToString());
            }
        }



        /// <summary>
        /// Builds the model-driven app URL from the organization's web endpoint and the id of the
        /// app with the configured unique name. On success it returns the bare URL, not JSON.
        /// </summary>
        string PrepareMetaData()
        {
            try
            {
                _tracer.Trace("Requesting Organization Info.");
                // Retrieve organization information.
                RetrieveCurrentOrganizationResponse retrieveCurrentOrganizationResponse =
                    (RetrieveCurrentOrganizationResponse)_service.Execute(
                    new RetrieveCurrentOrganizationRequest());
                _tracer.Trace("Retrieved Org Information");
                RetrieveOrganizationResourcesResponse retrieveOrganizationResourcesResponse =
                                    (RetrieveOrganizationResourcesResponse)_service.Execute(
                                    new RetrieveOrganizationResourcesRequest());

                // The web application endpoint is the base address users open the app from.
                string orgURLString = retrieveCurrentOrganizationResponse.Detail.Endpoints[
                                    EndpointType.WebApplication];
                _tracer.Trace("Requesting Model Driven Application Record");
                // Request to find app module id.
                QueryExpression find_query = new QueryExpression("appmodule");
                find_query.Criteria.AddCondition(new ConditionExpression("uniquename",
                    ConditionOperator.Equal, Config.PowerAdminToolbelt_ModelDrivenAppUniqueName));
                // If no app matches, indexing an empty collection throws, and the catch below
                // returns the JSON error instead of a URL.
                Guid appModuleId = _service.RetrieveMultiple(find_query).Entities[0].Id;

                string targetURLString = string.Format("{0}/main.aspx?appid={1}",
                                        orgURLString.TrimEnd(new char[] { '/' }), appModuleId);
                _tracer.Trace("Model Driven App URL is : " + targetURLString);
                _tracer.Trace("Exiting the method - PrepareMetaData");
                return targetURLString;
            }
            catch (Exception ex)
            {
                _tracer.Trace("Exception Caught in PrepareMetaData: " + ex.Message + "\n" + ex.ToString());
                _success = false;
                _message = "Error while processing the request ";
                return ToJSONString();
            }
        }

        /// <summary>
        /// Uses a BulkDeleteJob built without a configuration just to list jobs; its own
        /// ToJSONString gives the result. Nothing is caught here, so failures leave Execute as
        /// exceptions.
        /// </summary>
        string GetAllJob()
        {
            ILogger logger = new Logger(_tracer);
            var managerJob = new BulkDeleteJob(_service, logger);
            var jobstatus = managerJob.GetAllJobs();
            return jobstatus.ToJSONString();
        }

        /// <summary>
        /// Failures are joined with "&lt;br/&gt;" for HTML display. Example: three results, two
        /// succeeded and one named "X" failed with "m", give "2 out of 3 jobs were successfully
        /// created.&lt;br/&gt;1 jobs were not created successfully.&lt;br/&gt;X: m".
        /// </summary>
        string PrepareResponseMessage(List<JobResult> results)
        {
            int successCount = 0; string sError = string.Empty;

            foreach (var result in results)
            {
                if (result.Success)
                {
                    successCount++;
                }
                else
                {
                    sError += "<br/>" + result.JobName + ": " + result.Message;
                }
            }
            string strmessageToReturn = String.Format(
                "{0} out of {1} jobs were successfully created.", successCount, results.Count);

            // Only failures add to sError, so the second sentence appears only when at least one
            // result failed; an empty list gives "0 out of 0 jobs were successfully created.".
            if (!String.IsNullOrEmpty(sError))
            {
                strmessageToReturn += string.Format("<br/>{0} jobs were not created successfully.{1}",
                results.Count - successCount, sError);
            }

            return strmessageToReturn;
        }
    }

    public static class Config
    {
        #region Strings


        #region Rule Keys
        /// <summary>
        /// Each configuration's RuleKey is compared against these values, and GetRulesRepository
        /// uses them as its keys; ruleKey_auditLogs also triggers the retention-days update before
        /// its job is built.
        /// </summary>
        public const string ruleKey_workflows = "Rule_Workflow";
        public const string rulekey_emails = "Rule_Email";
        public const string ruleKey_leads = "Rule_Lead";
        public const string ruleKey_traceFiles = "Rule_TraceFiles";
        public const string ruleKey_importJobs = "Rule_ImportJobs";
        public const string ruleKey_auditLogs = "Rule_AuditLogs";
        #endregion

        #region Job Names
        /// <summary>
        /// Display names for the bulk-delete jobs, one per rule key above.
        /// </summary>
        public const string jobName_workflows = "PO Bulk Delete Job - Completed and Failed Workflows";
        public const string jobName_emails = "PO Bulk Delete Job - Emails";
        public const string jobName_leads = "PO Bulk Delete Job - Leads";
        public const string jobName_traceFiles = "PO Bulk Delete Job - Trace Files";
        public const string jobName_importJobs = "PO Bulk Delete Job - Import Jobs";
        public const string jobName_auditLogs = "PO Bulk Delete Job - Audit Logs";
        #endregion

        #region Entity Attributes
        public const string entityAttribute_name = "name"; // name of the record
        public const string entityAttribute_createdOn = "createdon"; // createdon date
        public const string entityAttribute_status = "statuscode"; // status of the process, or record
        public const string entityAttribute_state = "statecode"; // state of the process, or record
        public const string entityAttribute_progress = "progress"; // progress of recurring job
        public const string entityAttribute_jobType = "operationtype"; // job type
        public const string entityAttribute_modifiedOn = "modifiedon"; // modified date
        public const string entityAttribute_recurrencepattern = "recurrencepattern";
        public const string entityAttribute_recurrencestarttime = "recurrencestarttime";
        /// <summary>
        /// The job's query is kept in this attribute as FetchXML.
        /// </summary>
        public const string entityAttribute_query = "data"; // the fetchxml of the query
        public const string entityAttribute_quarter = "poatb_quarter";


        #endregion

        #region Entity Attribute Values

        public const int entityAttributeValue_jobType_workflow = 10;
        public const int entityAttributeValue_status_completed = 3;
        public const int entityAttributeValue_statusReason_succeeded = 30;
        public const int entityAttributeValue_statusReason_failed = 31;
        public const int entityAttributeValue_statusReason_cancelled = 32;



        #endregion

        #region Entity
        public const string systemJobsEntity = "asyncoperation"; // name of the system jobs entity

        #endregion


        #region Constanct Entity Attributes

        // asyncoperation>statuscode - value = 10
        public const int entityAttributeValue_status_waiting = 10;

        #endregion

        #region Misc

        public const string PowerAdminToolbelt_ModelDrivenAppUniqueName =
        "poatb_PowerAdminToolbelt";
        #endregion
        #endregion

        /// <summary>
        /// Shared by all callers in the process once built, and never rebuilt or changed
        /// afterwards.
        /// </summary>
        private static Dictionary<string, string> _RuleJobsRepository = null;
        private static readonly object RuleRepo_padlock = new object();
        /// <summary>
        /// Maps each rule key to the logical name of the entity its job deletes from. The outer
        /// null check skips the lock once the map exists. The inner check inside the lock makes
        /// sure only the first thread to get there builds it.
        /// </summary>
        public static Dictionary<string, string> GetRulesRepository()
        {
            if (_RuleJobsRepository == null)
            {
                lock (RuleRepo_padlock)
                {
                    if (_RuleJobsRepository == null)
                    {
                        // Filled before it is published, so no caller sees a part-filled repository.
                        var repository = new Dictionary<string, string>();
                        repository.Add(ruleKey_workflows, "asyncoperation");
                        repository.Add(rulekey_emails, "email");
                        repository.Add(ruleKey_leads, "lead");
                        repository.Add(ruleKey_traceFiles, "plugintracelog");
                        repository.Add(ruleKey_importJobs, "importjob");
                        repository.Add(ruleKey_auditLogs, "audit");
                        _RuleJobsRepository = repository;
                    }
                }
            }

            return _RuleJobsRepository;
        }
    }

    /// <summary>
    /// One outcome per processed rule. PrepareResponseMessage reads Success, JobName and Message to
    /// build the summary.
    /// </summary>
    public class JobResult
    {
        public string JobName { get; set; }
        public Guid JobId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
