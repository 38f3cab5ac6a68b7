/*
 * Creates, finds and removes recurring bulk delete jobs (asyncoperation records) in a Dynamics CRM
 * organization through IOrganizationService, each keyed by a rule name from a
 * BulkDeleteConfiguration. CreateJob first runs checkValidConfiguration, which rejects a zero
 * Duration or an empty RuleKey and then calls checkForExistingJob. That method looks up
 * non-completed jobs with the rule name and calls DeleteJob when the stored duration differs from
 * the configured one. ConvertQueryToDuration reads a job's duration back, either from the
 * organization's audit retention days or from the job's stored fetch XML. GetAllJobs reports which
 * of six named rules currently have jobs, and CreateJob and DeleteJob each start by replacing the
 * shared result field.
 */
using System;
using System.Web;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel.Description;


namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    /// <summary>
    /// Holds one rule's configuration and queries for the object's lifetime; the service and logger
    /// are used by every operation.
    /// </summary>
    public class BulkDeleteJob : IBulkDeleteJob
    {
        /// <summary>
        /// Built fresh on each CreateJob call and only read within that call.
        /// </summary>
        private BulkDeleteRequest request;
        private BulkDeleteConfiguration config;

        private QueryExpression[] querySet;
        private IOrganizationService service;
        /// <summary>
        /// Shared between CreateJob or DeleteJob and the validation helpers, which write failure
        /// details into it before CreateJob returns it.
        /// </summary>
        private JobResult result;
        private ILogger logger;

        /// <summary>
        /// config and querySet stay null here; of the public methods, only GetAllJobs runs without
        /// reading config.
        /// </summary>
        public BulkDeleteJob(IOrganizationService service,ILogger logger)
        {
            this.service = service;
            this.logger = logger;
        }

        /// <summary>
        /// querySet stays null, and CreateJob passes that null to BulkDeleteRequest.QuerySet as it
        /// is.
        /// </summary>
        public BulkDeleteJob(BulkDeleteConfiguration jobConfiguration, IOrganizationService service, ILogger logger)
        {
            config = jobConfiguration;
            this.service = service;
            this.logger = logger;
        }

        /// <summary>
        /// Supplies both the configuration and the queries that CreateJob sends with the request.
        /// </summary>
        public BulkDeleteJob(BulkDeleteConfiguration jobConfiguration, QueryExpression[] querySet, IOrganizationService service, ILogger logger)
        {
            config = jobConfiguration;

            this.querySet = querySet;
            this.service = service;
            this.logger = logger;
        }

        /// <summary>
        /// Validates the configuration, then schedules a recurring bulk delete job named after the
        /// rule and returns its JobId in the result. userID is used only to convert the local start
        /// time to UTC for that user. Any exception is caught and becomes a failed result rather
        /// than being thrown.
        /// </summary>
        public JobResult CreateJob(Guid userID)
        {
            // Must exist before checkValidConfiguration runs, because that method writes its
            // failure message into this object.
            result = new JobResult();
            try
            {
                // On failure the validation helper has already filled result with the reason, so
                // it is returned unchanged.
                if (checkValidConfiguration() == false)
                {
                    return result;

                }

                request = new BulkDeleteRequest();
                request.JobName = config.RuleName;
                request.QuerySet = querySet;
                // The first run is at 01:05 on the Saturday that TimeZoneHelper.GetNextDayOfWeek returns for today. For
                // example, a returned Saturday at 00:00 becomes 01:05 that day in the user's local
                // time.
                var scheduledDate = TimeZoneHelper.GetNextDayOfWeek(DateTime.Today, DayOfWeek.Saturday).Add(new TimeSpan(01,05,00));
                // StartDateTime is sent in UTC, so the local 01:05 value is converted using that
                // user's time zone settings.
                request.StartDateTime = TimeZoneHelper.ConvertLocalToUtc(service, userID, scheduledDate);
                // A frequency of None, or any value not listed in GetFrequency, gives an empty
                // pattern string.
                request.RecurrencePattern = GetFrequency();
                request.SendEmailNotification = config.SendEmailNotification;
                // Recipients are copied only from non-empty arrays; otherwise the request property
                // is left unset.
                if (config.ToRecipients != null && config.ToRecipients.Length > 0)
                { request.ToRecipients = config.ToRecipients; }

                if (config.CCRecipients != null && config.CCRecipients.Length > 0)
                { request.CCRecipients = config.CCRecipients; }

                // The cast relies on Execute returning the response type that pairs with
                // BulkDeleteRequest.
                BulkDeleteResponse resp = (BulkDeleteResponse)service.Execute(request);

                logger.Trace(string.Format("The Rule: '{0}' was successfully scheduled and assigned bulk delete JobId: {1}", config.RuleName, resp.JobId));
                result.Success = true;
                result.JobName = config.RuleName;
                result.JobId = resp.JobId;
                // Same text as the trace line, so the caller sees the assigned JobId too.
                result.Message = string.Format("The Rule: '{0}' was successfully scheduled and assigned bulk delete JobId: {1}", config.RuleName, resp.JobId);
                return result;
            }
            catch (Exception ex)
            {
                logger.Trace("Exception occured while attempting to create a job for Rule: '" + config.RuleName + "'. Message: " + ex.Message + Environment.NewLine + ex.StackTrace);
                result.Success = false;
                result.JobName = config.RuleName;
                result.Message = "Exception occured while attempting to create a job for Rule: " + config.RuleName +
                                                    " System Job object already exists.";
                return result;
                
            }
        }

        /// <summary>
        /// Finds every asyncoperation named after the rule whose statecode is not the completed
        /// value. For each one it clears message, sets completedon, marks it completed and deletes
        /// it. Success is reported even when nothing matches, because the loop then does nothing.
        /// </summary>
        public JobResult DeleteJob()
        {
            result = new JobResult();
            try
            {
                logger.Trace("Attempting to delete the bulk delete job for rule '" + config.RuleName + "'");
                
                //Find Active and pending bulk delete jobs in CRM

                QueryExpression qe = new QueryExpression("asyncoperation");
                qe.ColumnSet = new ColumnSet(new string[] { "statecode", "message", "completedon" });
                qe.Criteria.FilterOperator = LogicalOperator.And;
                // Both conditions sit in one nested filter whose default operator is And, so a job
                // must match the name and also not be completed.
                FilterExpression fe = new FilterExpression();
                ConditionExpression c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;
                c.Values.Add(config.RuleName);
                fe.Conditions.Add(c);
                c = new ConditionExpression();
                c.AttributeName = "statecode";
                c.Operator = ConditionOperator.NotEqual;
                // The completed value is added here as read from Config; the later update wraps
                // the same value in an OptionSetValue.
                c.Values.Add(Config.entityAttributeValue_status_completed);
                fe.Conditions.Add(c);
                qe.Criteria.AddFilter(fe);
                // Get all the bulk delete jobs.
                EntityCollection entityColl = service.RetrieveMultiple(qe);
                foreach (Entity e in entityColl.Entities)
                {
                    //Cancel bulk deleting job in CRM
                    e["message"] = string.Empty;
                    // completedon is set to one day after the current local time.
                    e["completedon"] = DateTime.Now.AddDays(1);
                    service.Update(e);

                    //get system job id

                    QueryExpression qe_SystemJob = new QueryExpression("asyncoperation");
                    // Re-reads the same job by its id; Entities[0] throws if no row comes back,
                    // which sends control to the catch and skips any remaining jobs.
                    qe_SystemJob.Criteria.AddCondition(new ConditionExpression("asyncoperationid", ConditionOperator.Equal, e.Id));
                    Entity ent = service.RetrieveMultiple(qe_SystemJob).Entities[0];

                    //update state to completed

                    ent["statecode"] = new OptionSetValue(Config.entityAttributeValue_status_completed);
                    service.Update(ent);

                    //delete the job

                    service.Delete("asyncoperation" ,ent.Id);
                }
                // Also reached when the query found no jobs at all.
                result.Success = true;
                result.JobName = config.RuleName;
                result.Message = "Active bulk delete job(s) found and cancelled successfully for rule name: " + config.RuleName;

                logger.Trace("Attempting to delete the bulk delete job for rule '" + config.RuleName + "'");
                return result;
            }
            catch (Exception ex)
            {
                logger.Trace("Failed to remove bulk delete job for rule '" + config.RuleName + "' Msg: " + ex.Message + Environment.NewLine + ex.StackTrace);
                result.Success = false;
                result.JobName = config.RuleName;
                // Any failure, including one partway through the loop after some jobs were already
                // removed, is reported with this message.
                result.Message = "No active bulk job found to cancel for rule name: '" + config.RuleName + "'. Bulk job may have already been deleted";
                return result;                
            }
        }

        /// <summary>
        /// Returns true when a non-completed job with the rule name exists and keeps the configured
        /// duration, or when a job with a different duration could not be deleted. Returns false
        /// when none exists or the old one was deleted.
        /// </summary>
        private bool checkForExistingJob()
        {
            
            // Create the query to find delete jobs.
            QueryExpression qe = new QueryExpression("asyncoperation");
            qe.ColumnSet = new ColumnSet("name", "statecode", "fetchxml");
            qe.Criteria.FilterOperator = LogicalOperator.And;
            FilterExpression fe = new FilterExpression();
            ConditionExpression c = new ConditionExpression();
            c.AttributeName = "name";
            c.Operator = ConditionOperator.Equal;
            c.Values.Add(config.RuleName);
            fe.Conditions.Add(c);
            c = new ConditionExpression();
            c.AttributeName = "statecode";
            c.Operator = ConditionOperator.NotEqual;
            c.Values.Add(Config.entityAttributeValue_status_completed);
            fe.Conditions.Add(c);
            qe.Criteria.AddFilter(fe);
            // Get all the bulk delete jobs.
            
            EntityCollection entityColl = service.RetrieveMultiple(qe);
            // Only the first returned job is compared; with several matches the others are not
            // checked.
            if (entityColl == null || entityColl.Entities.Count == 0)
                return false;

            else if (config.Duration != ConvertQueryToDuration(entityColl.Entities[0]))
            {
                // DeleteJob replaces the shared result field, and the caller keeps writing to that
                // new object. A job that could not be deleted counts as existing, so no second
                // job is created beside it.
                var delecteJob = DeleteJob();
                return !delecteJob.Success; //Will need to delete the job and re-create
            }

            return true;
        }

        /// <summary>
        /// Builds one query for workflow-type asyncoperations named after any of six rule names
        /// from Config, then sets a flag and a duration on the response for each rule found.
        /// Returns null instead of throwing when anything fails, so callers must check for null.
        /// </summary>
        public JobStatusResponse GetAllJobs()
        {
            try
            {
                logger.Trace("Attempting to Get AllJobs");

                // Create the query to find delete jobs.
                QueryExpression qe = new QueryExpression("asyncoperation");
                qe.ColumnSet = new ColumnSet("name", "statecode","operationtype", "fetchxml");
                qe.Criteria.FilterOperator = LogicalOperator.And;
                FilterExpression fe = new FilterExpression();
                // Inside this filter the six name conditions are ORed, while the outer criteria
                // AND it with the operation type filter in fe1.
                fe.FilterOperator = LogicalOperator.Or;
                ConditionExpression c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;
                
                c.Values.Add(Config.jobName_workflows);
                fe.Conditions.Add(c);
                c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;

                c.Values.Add(Config.jobName_traceFiles);
                fe.Conditions.Add(c);
                c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;

                c.Values.Add(Config.jobName_importJobs);
                fe.Conditions.Add(c);
                c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;

                c.Values.Add(Config.jobName_emails);
                fe.Conditions.Add(c);
                c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;

                c.Values.Add(Config.jobName_leads);
                fe.Conditions.Add(c);
                c = new ConditionExpression();
                c.AttributeName = "name";
                c.Operator = ConditionOperator.Equal;

                c.Values.Add(Config.jobName_auditLogs);
                fe.Conditions.Add(c);
                qe.Criteria.AddFilter(fe);
                FilterExpression fe1 = new FilterExpression();
                c = new ConditionExpression();
                c.AttributeName = "operationtype";
                c.Operator = ConditionOperator.Equal;
                // Bulk delete jobs are picked out through the operation type value held in Config.
                c.Values.Add(Config.entityAttributeValue_jobType_workflow);
                fe1.Conditions.Add(c);
                qe.Criteria.AddFilter(fe1);

                // Get all the bulk delete jobs.
                EntityCollection entityColl = service.RetrieveMultiple(qe);
                                  
                JobStatusResponse response = new JobStatusResponse();

                // If two jobs share a rule name, the later one in the result overwrites the
                // earlier duration; the flag stays true either way.
                foreach (var e in entityColl.Entities)
                {
                    var currentJob = e.GetAttributeValue<string>("name");

                    if (currentJob == Config.jobName_workflows)
                    {
                        response.Rule_WorkFlow = true;
                        response.Duration_WorkFlow = ConvertQueryToDuration(e);
                    }                        
                    else if (currentJob == Config.jobName_importJobs)
                    {
                        response.Rule_ImportJobs = true;
                        response.Duration_ImportJobs = ConvertQueryToDuration(e);
                    }
                    else if (currentJob == Config.jobName_traceFiles)
                    {
                        response.Rule_TraceFiles = true;
                        response.Duration_TraceFiles = ConvertQueryToDuration(e);
                    }
                    else if (currentJob == Config.jobName_leads)
                    {
                        response.Rule_Lead = true;
                        response.Duration_Lead = ConvertQueryToDuration(e);
                    }
                    else if (currentJob == Config.jobName_emails)
                    {
                        response.Rule_Email = true;
                        response.Duration_Email = ConvertQueryToDuration(e);
                    }
                    else if (currentJob == Config.jobName_auditLogs)
                    {
                        response.Rule_AuditLog = true;
                        response.Duration_AuditLog = ConvertQueryToDuration(e);
                    }
                }
                logger.Trace("Successfully returned all jobs");
                return response;
            }
            catch (Exception ex)
            {
                logger.Trace("Exception occured: " + ex.Message + Environment.NewLine + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// For the audit log rule the duration is the organization's auditretentiondays; for every
        /// other rule it is read from the job's stored query. Failures are logged and give 0, the
        /// same value checkValidConfiguration treats as invalid.
        /// </summary>
        private int ConvertQueryToDuration(Entity i)
        {
            if (i.GetAttributeValue<string>("name") == Config.jobName_auditLogs)
            {
                try
                {
                    var qeSettings = new QueryExpression("organization");
                    qeSettings.ColumnSet = new ColumnSet("auditretentiondays");

                    // Takes the first organization record; GetAttributeValue<int> gives 0 if the
                    // attribute is absent, and an empty result throws into the catch.
                    var settings = service.RetrieveMultiple(qeSettings).Entities;
                    return settings[0].GetAttributeValue<int>("auditretentiondays");
                }
                catch(Exception ex)
                {
                    logger.Trace("Could not find Audit Log setting on organiztion record. Message: " + ex.Message);
                    return 0;
                }
            }

            try
            {
                // The job's fetchxml column holds serialized BulkDeleteData, whose QuerySet is
                // fetch XML that the server converts back into a QueryExpression.
                var q = i["fetchxml"].ToString();
                Serializer ser = new Serializer();
                BulkDeleteData data = ser.Deserialize<BulkDeleteData>(q);

                FetchXmlToQueryExpressionRequest fetchRequest = new FetchXmlToQueryExpressionRequest{FetchXml = data.QuerySet };

                FetchXmlToQueryExpressionResponse fetchResponse = (FetchXmlToQueryExpressionResponse)service.Execute(fetchRequest);

                if (fetchResponse != null)
                {
                    // Only the conditions of the first nested filter are checked. The trace files
                    // rule uses the value of intervalvalue, and every other rule uses
                    // retentionperiodinterval; for example, a retentionperiodinterval condition
                    // holding 30 returns 30.
                    foreach (var c in fetchResponse.Query.Criteria.Filters[0].Conditions)
                    {
                        if (i.GetAttributeValue<string>("name") == Config.jobName_traceFiles &&
                            c.AttributeName == "intervalvalue")
                        {
                           // short.Parse throws on non-numeric text or values above 32767, which
                           // ends in the catch and returns 0.
                           return short.Parse(c.Values[0].ToString());
                        }
                        else if (i.GetAttributeValue<string>("name") != Config.jobName_traceFiles &&
                            c.AttributeName == "retentionperiodinterval")
                        {
                            return short.Parse(c.Values[0].ToString());
                        }
                    }
                }
                // Also 0 when no condition with the expected attribute is found.
                return 0;
            }
            catch (Exception ex)
            {
                logger.Trace("Could not read the duration of the job for rule '" + i.GetAttributeValue<string>("name") + "'. Message: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Maps the configured frequency to a recurrence rule FREQ value; None and any unlisted
        /// value both give an empty string.
        /// </summary>
        private string GetFrequency()
        {
            if (config.Frequency == JobRunFrequency.Hourly)
            {
                return "FREQ=HOURLY";
            }
            else if (config.Frequency == JobRunFrequency.Daily)
            {
                return "FREQ=DAILY";
            }
            else if (config.Frequency == JobRunFrequency.Weekly)
            {
                return "FREQ=WEEKLY";
            }
            else if (config.Frequency == JobRunFrequency.Monthly)
            {
                return "FREQ=MONTHLY";
            }
            else if (config.Frequency == JobRunFrequency.None)
            {
                return string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs its checks in order: Duration not zero, RuleKey not empty, then the existing-job
        /// check. The first failure fills result and returns false, so the query and possible
        /// delete in checkForExistingJob run only after both field checks pass.
        /// </summary>
        private bool checkValidConfiguration()
        {
            if (config.Duration == 0)
            {
                result.Success = false;
                result.JobName = config.RuleName;
                result.Message = "The Bulk Delete Job configuration includes an invalid 'Interval'";
                return false;
            }
            else if (string.IsNullOrEmpty(config.RuleKey))
            {
                result.Success = false;
                result.JobName = config.RuleName;
                result.Message = "The Bulk Delete Job configuration includes an invalid 'RuleKey'. This key is used to identify the quiery stored " +
                    "against the Job. This is typically performed automatically through the 'Event Manager Rules' node of the " +
                    "Configuration Application. If manually adding a delete Job you will require supply a key for each Job.";
                return false;
            }
            else if (checkForExistingJob())
            {
                // Reached when a matching job kept its duration, or when an old job with a
                // different duration could not be deleted.
                result.Success = false;
                result.JobName = config.RuleName;
                result.Message = "The job for rule '" + config.RuleName + "' already exists in CRM. A job for each rule can only exist once. " +
                    "The job for this rule will be deleted and re-created with the new parameters. Errors may be seen even though the job has been refreshed with the new data. " + 
                    "If so, please try the job creation process again.";
                return false;
            }            
            return true;
        }
        
    }
    
    }
