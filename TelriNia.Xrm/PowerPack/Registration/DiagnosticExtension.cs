/*
 * Toggles a diagnostic logging flag on plugin steps in the organization and keeps a saved copy of
 * each step's chosen mode in a configurable table. Execute reads a command from strParams. "PR"
 * with a config-table description loads step metadata for the built-in assembly list and merges in
 * the saved modes. "UD" loads the same metadata using only each assembly's default mode. "UA"
 * takes a step list and a config description, saves each step's mode and rewrites that step's
 * secure configuration XML; results travel back through the data members, filled from the shared
 * errorMessage, success and configurationExists fields and the Plugin.Steps lists inside _list.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using Microsoft.Xrm.Sdk;
    using TelriNia.Xrm.Common;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Xml;
    using Microsoft.Xrm.Sdk.Query;
    using System.Linq;

    /// <summary>
    /// Marked as a data contract so that only the members tagged DataMember, including the loaded
    /// Assemblies, take part in DataContract serialization.
    /// </summary>
    [DataContract]
    public class DiagnosticExtension : POExtension
    {
        /// <summary>
        /// Holds the latest error text written by Execute or one of the methods it calls; a later
        /// failure overwrites an earlier message.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Starts true and is cleared only by RetrieveMetadata, when the config table holds no
        /// StepDefinition records.
        /// </summary>
        private bool configurationExists = true;
        /// <summary>
        /// Starts false, becomes true when a metadata load or a UA run reaches its end, and is
        /// reset to false by Execute's outer catch.
        /// </summary>
        private bool success = false;

        /// <summary>
        /// Reports whether the last PR run found any saved StepDefinition records.
        /// </summary>
        [DataMember]
        public bool ConfigurationExists
        {
            get
            {
                return this.configurationExists;
            }
            set
            {

            }
        }

        [DataMember]
        public bool Success
        {
            get
            {
                return this.success;
            }
            set
            {

            }
        }

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }
            set
            {

            }
        }

        /// <summary>
        /// Returns the same list instance that the metadata methods fill in, so a PR or UD response
        /// carries the steps found for each plugin.
        /// </summary>
        [DataMember]
        public List<Assembly> Assemblies { 
            get 
            {
                return this._list;
            } 
        }

        /// <summary>
        /// Fixed set of assemblies to inspect. An Assembly's Name is matched against
        /// plugintype.typename and each Plugin's Name against plugintype.name. ExcludedSteps lists
        /// entity and message pairs to leave out, and IsDiagnosticMode is the mode given to steps
        /// that have no saved record.
        /// </summary>
        private readonly List<Assembly> _list = new List<Assembly>
        {
            #region Dev Assemblies
            new Assembly
            {
                Name = "", 
                Plugins = new List<Plugin> 
                {
                    new Plugin
                    {
                        Name = "", 
                        ExcludedSteps = new List<Step>
                        {
                            new Step 
                            {
                                 // An excluded step needs both EntityLogicalName and MessageName
                                 // to equal a step's filter values before that step is skipped.
                                 EntityLogicalName = "",
                                 MessageName = "",
                            }
                        }
                    },
                    new Plugin 
                    {
                        Name = ""
                    }
                },
                IsDiagnosticMode = false,
            },
            new Assembly
            {
                Name = "",
                Plugins = new List<Plugin> 
                {
                    new Plugin
                    {
                        Name = ""
                    },
                    new Plugin
                    {
                        Name = ""
                    }
                },
                IsDiagnosticMode = false,
            }
            #endregion
        };
        
        /// <summary>
        /// Dispatches on the prefix of strParams, whose segments are separated by '|'. Exceptions
        /// raised inside the try are caught and reported through errorMessage, and every path
        /// returns ToJSONString, either from a branch or at the end.
        /// </summary>
        public override string Execute(string strParams, System.IServiceProvider pvdr, IOrganizationService svc)
        {
            ITracingService tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            try
            {
                // Checked before strParams is read, so with an empty list even a null strParams
                // returns the error response here.
                if (this.Assemblies == null || this.Assemblies.Count == 0)
                {
                    errorMessage = $"**Error | General** | Error while retrieving assemblies";
                    return ToJSONString();
                }
                #region ProcessConfigurationRecord
                else if (strParams.StartsWith("PR"))
                {
                    tracer.Trace($"**Start | ProcessConfigurationRecord**");
                    // Expects "PR|<config JSON>". Without a '|' the index 1 throws
                    // IndexOutOfRangeException, which the outer catch turns into ErrorMessage.
                    string[] arrParams = strParams.Split('|');
                    string strStep = arrParams[1];

                    if (!String.IsNullOrEmpty(strStep))
                    {
                        tracer.Trace($"ProcessConfigurationRecord | not IsNullOrEmpty");
                        var cnfg = new ConfigEntity();
                        // TryParseJSON never returns false. Malformed JSON throws, and the outer
                        // catch handles it, so the "missing all data" message appears only for an empty
                        // segment.
                        if (TryParseJSON<ConfigEntity>(strStep, out cnfg))
                        {
                            // RetrieveMetadata reports its own failures through errorMessage and
                            // returns normally, so this branch still returns the response after a
                            // failed load.
                            RetrieveMetadata(cnfg, svc, tracer);
                            tracer.Trace($"**End | ProcessConfigurationRecord**");
                            return ToJSONString();
                        }
                    }

                    errorMessage = $"**Error | General** | Error processing PR, missing all data.";
                    return ToJSONString();
                }
                #endregion
                #region InitializeAssemblyMetadata
                else if (strParams == "UD")
                {
                    // UD must be the exact string with no segments; it fills the same step lists
                    // as PR but never reads the config table.
                    tracer.Trace($"**Start | InitializeAssemblyMetadata**");

                    InitializeAssemblyMetadata(svc, tracer);

                    tracer.Trace($"**End | InitializeAssemblyMetadata**");
                    return ToJSONString();
                }
                #endregion
                #region ProcessStep
                else if (strParams.StartsWith("UA"))
                {
                    tracer.Trace($"**Start | UpdateValueForAssembly**");

                    try
                    {
                        // Expects "UA|<step list JSON>|<config JSON>". Fewer than three segments
                        // throws IndexOutOfRangeException, which the catch below turns into
                        // ErrorMessage.
                        string[] arrParams = strParams.Split('|');
                        string strJson = arrParams[1];
                        string strConfigJson = arrParams[2];

                        if (!String.IsNullOrEmpty(strJson) && !String.IsNullOrEmpty(strConfigJson))
                        {
                            tracer.Trace($"UpdateValueForAssembly - not IsNullOrEmpty");
                            var assemblies = new List<Assembly>();
                            var cnfg = new ConfigEntity();

                            // The step Ids used below come from this JSON, not from a fresh query
                            // of the organization.
                            if (TryParseJSON<List<Assembly>>(strJson, out assemblies) && TryParseJSON<ConfigEntity>(strConfigJson, out cnfg))
                            {
                                tracer.Trace($"UpdateValueForAssembly - assembly params");
                                if (assemblies != null && assemblies.Any())
                                {
                                    foreach (var assembly in assemblies)
                                    {
                                        if (assembly.Plugins != null && assembly.Plugins.Any())
                                        {
                                            foreach (var plugin in assembly.Plugins)
                                            {
                                                if (plugin.Steps != null && plugin.Steps.Any())
                                                {
                                                    foreach (var step in plugin.Steps)
                                                    {
                                                        var step1 = step;
                                                        // ProcessConfigurationRecord inverts
                                                        // IsDiagnosticMode while it builds the second
                                                        // serialization, so the requested mode is read
                                                        // before that call and passed on explicitly.
                                                        var diagnosticMode = step1.IsDiagnosticMode;
                                                        // Saves the step's mode before its secure config is
                                                        // changed. If either call throws, the loop stops,
                                                        // steps already handled keep their changes and
                                                        // success stays false.
                                                        ProcessConfigurationRecord(step, cnfg, svc, tracer);

                                                        // Example: with diagnosticMode true the root becomes
                                                        // <configuration loggerOff="false" onLog="onLog">;
                                                        // with false the onLog attribute is left out.
                                                        var mode = diagnosticMode ? @"onLog=""onLog""" : "";
                                                        var strXML = @"<configuration loggerOff=""false"" " + mode +
                                                        @"><loggingControl enabled=""true"" tracing=""Off"" messageLogging=""Off"" messageLogMaxSize=""2147483647""><componentFilter name=""All"" enabled=""true"" childTracingEnabled=""false""/><loggingFilter customCategory="""" severity=""All"" logAllMessages=""true""/></loggingControl></configuration>";

                                                        // The template is written only when the step has no
                                                        // secure config or an empty one; otherwise
                                                        // ProcessStep edits the existing XML and the
                                                        // template's content is not used.
                                                        ProcessStep(ref step1, diagnosticMode, strXML, svc, tracer);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            tracer.Trace($"**End | UpdateValueForAssembly**");
                            // Set even when the parsed list held no steps, since only an exception
                            // or a missing segment prevents it.
                            success = true;
                        }
                        else
                            errorMessage = $"**Error | General** | Error processing assemblies, missing one or more data.";
                    }
                    catch(Exception ex)
                    {
                        // Any failure in parsing or in a step arrives here, including rethrows
                        // from ProcessConfigurationRecord and ProcessStep, and the full exception
                        // text replaces any message they set.
                        tracer.Trace($"**Error | UpdateValueForAssembly** | Error executing method - {ex.ToString()}");
                        errorMessage = $"**Error | UpdateValueForAssembly** | Error executing method - {ex.ToString()}";
                    }
                    return ToJSONString();
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Catches failures outside the UA branch, such as a PR string with no '|' or a
                // null strParams, and marks the run as unsuccessful.
                tracer.Trace($"**Error | General** - {ex.ToString()}");
                this.errorMessage = ex.ToString();
                this.success = false;
            }
            finally
            {
                tracer.Trace($"**Finally | DateTime** - {DateTime.Now.ToString()}");
            }

            // Reached after the outer catch, or when strParams matches none of the commands; an
            // unknown command returns the current state with no error set.
            return ToJSONString();
        }

        /// <summary>
        /// Retrives metadata for Assembly, Plugin and Step for processing dynamically.
        /// </summary>
        public void InitializeAssemblyMetadata(IOrganizationService svc, ITracingService tracer) 
        {
            // For each plugin, this looks up the plugin type by assembly and plugin name, takes
            // the first match, and lists every step registered for that type, building a Step for
            // each one that is not excluded. Unlike RetrieveMetadata, every step takes the
            // assembly default mode and no saved records are read. A plugin with no matching type
            // makes the [0] index throw; the catch then records the error, success stays false,
            // and plugins already processed keep their new Steps.
            try
            {
                foreach (var assembly in this.Assemblies)
                {

                    foreach (var plugin in assembly.Plugins)
                    {
                        //assembly id
                        QueryExpression queryPluginType = new QueryExpression();
                        queryPluginType.EntityName = "plugintype";
                        queryPluginType.ColumnSet = new ColumnSet(true);
                        ConditionExpression condition = new ConditionExpression("typename", ConditionOperator.Equal, assembly.Name);
                        queryPluginType.Criteria.AddCondition(condition);
                        ConditionExpression condition1 = new ConditionExpression("name", ConditionOperator.Equal, plugin.Name);
                        queryPluginType.Criteria.AddCondition(condition1);

                        EntityCollection entityPluginCollection = svc.RetrieveMultiple(queryPluginType);

                        plugin.Id = entityPluginCollection[0].Id;

                        QueryExpression queryPluginStep = new QueryExpression();
                        queryPluginStep.EntityName = "sdkmessageprocessingstep";
                        queryPluginStep.ColumnSet = new ColumnSet(true);

                        queryPluginStep.Criteria.AddCondition("plugintypeid", ConditionOperator.Equal, plugin.Id);
                        EntityCollection entityStepCollection = svc.RetrieveMultiple(queryPluginStep);

                        var steps = new List<Step>();

                        if (entityStepCollection.Entities != null && entityStepCollection.Entities.Any())
                        {
                            foreach (Entity stepEntity in entityStepCollection.Entities)
                            {
                                // The step's entity is its message filter's primary entity. A step
                                // without a message filter makes GetAttributeValue return null, and
                                // the .Id access throws.
                                var entity = svc.Retrieve("sdkmessagefilter", stepEntity.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "primaryobjecttypecode" })).GetAttributeValue<string>("primaryobjecttypecode");
                                var name = svc.Retrieve("sdkmessagefilter", stepEntity.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "name" })).GetAttributeValue<string>("name");

                                var skipStep = false;

                                if (plugin.ExcludedSteps != null && plugin.ExcludedSteps.Any())
                                    foreach (var excludedstep in plugin.ExcludedSteps)
                                    {
                                        // Example: with an excluded pair of account and Create, a
                                        // step filtered on account for Update is kept, because
                                        // both values must match.
                                        if (entity == excludedstep.EntityLogicalName && name == excludedstep.MessageName)
                                        {
                                            skipStep = true;
                                            break;
                                        }

                                    }

                                if (skipStep)
                                    continue;

                                var step = new Step();
                                step.Id = stepEntity.Id;
                                step.Name = stepEntity.GetAttributeValue<string>("name");
                                // This repeats the message name's retrieval from above, so every
                                // step costs three Retrieve calls.
                                step.EntityLogicalName = entity;
                                step.MessageName = svc.Retrieve("sdkmessagefilter", stepEntity.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "name" })).GetAttributeValue<string>("name");
                                step.IsDiagnosticMode = assembly.IsDiagnosticMode;

                                steps.Add(step);
                            }

                            // plugin.Steps is replaced only when at least one step remains after
                            // exclusions, so a plugin whose steps are all excluded keeps whatever
                            // list it had before.
                            if (steps != null && steps.Any())
                                plugin.Steps = steps;
                        }

                    }
                }
                // Set only after every plugin of every assembly has been processed without an
                // exception.
                this.success = true;
            }
            catch (Exception ex)
            {
                tracer.Trace($"**Error | InitializeMetaData ** | Error occured query step metadata - {ex.ToString()}");
                errorMessage = $"**Error | InitializeMetaData ** | Error occured query step metadata - {ex.ToString()}";
            }
        }

        /// <summary>
        /// Saves the step's current state as JSON under the name StepDefinition. The record is
        /// found by either of two serializations, one as given and one with IsDiagnosticMode
        /// inverted, so a record saved before a mode change is updated in place. Any other
        /// difference in the serialized step gives no match, and a new record is created.
        /// </summary>
        public void ProcessConfigurationRecord(Step step, ConfigEntity configEntity, IOrganizationService svc, ITracingService tracer)
        {
            try
            {

                var strStepOn = string.Empty;
                var strStepOff = string.Empty;
                strStepOn = Serialize(step);
                tracer.Trace($"**Values | ProcessConfigurationRecord** | strStepOn = {strStepOn}");

                // The caller reads IsDiagnosticMode before this call, so this inversion does not
                // change the mode that caller applies.
                step.IsDiagnosticMode = !step.IsDiagnosticMode;
                strStepOff = Serialize(step);
                tracer.Trace($"**Values | ProcessConfigurationRecord** | strStepOff = {strStepOff}");

                #region "Update Entity"

                // StepDefinition is the one name value shared by all saved steps; the JSON value
                // is what tells the records apart.
                var entCollection = this.RetrieveConfigRecords(configEntity.Table, configEntity.NameField, configEntity.ValueField, "StepDefinition", strStepOn, strStepOff, svc);

                if (entCollection.Entities != null && entCollection.Entities.Any())
                {
                    tracer.Trace($"**Values | ProcessConfigurationRecord** | Update DiagnosticEntity.cs");

                    // Only the first match is updated; if both serializations exist as separate
                    // records, the other one is left as it is.
                    entCollection.Entities[0][configEntity.ValueField] = strStepOn;
                    svc.Update(entCollection.Entities[0]);
                }
                else
                {
                    tracer.Trace($"**Values | ProcessConfigurationRecord** | Create DiagnosticEntity.cs");

                    Entity entConfig = new Entity(configEntity.Table);
                    entConfig[configEntity.NameField] = "StepDefinition";
                    entConfig[configEntity.ValueField] = strStepOn;

                    svc.Create(entConfig);
                }

                #endregion "Update Entity"  
            }
            catch (Exception ex)
            {
                tracer.Trace($"**Error | ProcessConfigurationRecord** - {ex.ToString()}");
                // The rethrow stops Execute's step loop, and Execute's catch then replaces this
                // short message with the full exception text.
                errorMessage = $"**Error | ProcessConfigurationRecord**";
                throw;
            } 
        }

        /// <summary>
        /// Sets the onLog attribute of the step's secure configuration XML to match
        /// isDiagnosticMode. When the step has no secure config record, one is created from strXML
        /// and linked to the step.
        /// </summary>
        public void ProcessStep(ref Step step, bool isDiagnosticMode, string strXML, IOrganizationService svc, ITracingService tracer)
        {
            try
            {
                // ColumnSet restricts the later Update of the step to these two attributes.
                var stepEnitity = svc.Retrieve("sdkmessageprocessingstep", step.Id, new ColumnSet(new string[] { "sdkmessageprocessingstepconfigid", "sdkmessageprocessingstepsecureconfigid" }));

                // Contains is true only when the retrieved step carries a secure config reference.
                if (stepEnitity.Contains("sdkmessageprocessingstepsecureconfigid"))
                {
                    var sdkRef = stepEnitity.GetAttributeValue<EntityReference>("sdkmessageprocessingstepsecureconfigid");
                    var secureConfigEntity = svc.Retrieve(sdkRef.LogicalName, sdkRef.Id, new ColumnSet(true));
                    // When the linked record's secureconfig is missing or empty, the XML edit is
                    // skipped and the value is overwritten with the caller's template.
                    if (secureConfigEntity.Contains("secureconfig") && !String.IsNullOrEmpty(secureConfigEntity.GetAttributeValue<string>("secureconfig")))
                    {
                        var xml = secureConfigEntity.GetAttributeValue<string>("secureconfig");
                        var doc = new XmlDocument();
                        // A null XmlResolver keeps LoadXml from resolving external resources that
                        // the XML refers to, such as a DTD.
                        doc.XmlResolver = null;
                        doc.LoadXml(xml);

                        // This updates onLog where it is already present on the root element
                        // named "configuration".
                        if (doc.DocumentElement.Name == ("configuration") && doc.DocumentElement.Attributes["onLog"] != null)
                            doc.DocumentElement.Attributes["onLog"].Value = isDiagnosticMode ? "onLog" : "";

                        // This branch runs when the root element is not named "configuration", or
                        // has no onLog attribute yet, which is then added.
                        if ((doc.DocumentElement.Name != ("configuration")) || doc.DocumentElement.Attributes["onLog"] == null)
                        {
                            // Example: a root <settings onLog="x"/> has its onLog set in place,
                            // while <configuration a="1"/> gets a new onLog attribute appended.
                            // Either way, the root ends with onLog equal to "onLog" or empty.
                            if (doc.DocumentElement.Attributes["onLog"] != null)
                                doc.DocumentElement.Attributes["onLog"].Value = isDiagnosticMode ? "onLog" : "";
                            else
                            {
                                XmlAttribute onLog = doc.CreateAttribute("onLog");
                                onLog.Value = isDiagnosticMode ? "onLog" : "";
                                doc.DocumentElement.Attributes.Append(onLog);
                            }
                        }
                        // OuterXml of the root element drops any XML declaration or other content
                        // outside the root, so the stored string starts at the root tag.
                        strXML = doc.DocumentElement.OuterXml;
                    }
                    // Written whether or not the XML was edited, so an empty secure config
                    // receives the full template.
                    secureConfigEntity["secureconfig"] = strXML;
                    secureConfigEntity.Id = sdkRef.Id;
                    svc.Update(secureConfigEntity);

                    svc.Update(stepEnitity);
                    tracer.Trace($"**Values | ProcessSecureConfig** | {step.Name} step updated");
                }
                else
                {
                    // new configuration string for the secure entity
                    Entity secureEntity = new Entity("sdkmessageprocessingstepsecureconfig");
                    secureEntity["secureconfig"] =  strXML;

                    // Create returns the new record's id, which the step's reference below needs.
                    secureEntity.Id = svc.Create(secureEntity);

                    stepEnitity["sdkmessageprocessingstepsecureconfigid"] = new EntityReference("sdkmessageprocessingstepsecureconfig", secureEntity.Id);
                    svc.Update(stepEnitity);
                    tracer.Trace($"**Values | ProcessSecureConfig** | {step.Name} step updated");
                }

            }
            catch (Exception ex)
            {
                // Only traces here; the error text is set by Execute's catch after this rethrow.
                tracer.Trace($"**Error | ProcessSecureConfig** - {step.Name} occured. " + ex.ToString());
                throw;
            }

        }

        /// <summary>
        /// Returns records where nameField equals nameFieldEval and valueField equals either
        /// serialization. For example, a record holding the step's JSON with IsDiagnosticMode true
        /// matches whether that JSON is passed as actualStepValue or as possibleStepValue.
        /// </summary>
        public EntityCollection RetrieveConfigRecords(string logicalName, string nameField, string valueField, string nameFieldEval, string actualStepValue, string possibleStepValue, IOrganizationService svc)
        {
            QueryExpression queryConfig = new QueryExpression();
            queryConfig.EntityName = logicalName;
            // Only these two fields are read, and they are all that ProcessConfigurationRecord
            // changes when it updates the first match.
            queryConfig.ColumnSet = new ColumnSet(new string[] { nameField, valueField });
            FilterExpression nameFilter = new FilterExpression
            {
                FilterOperator = LogicalOperator.And
            };
            nameFilter.Conditions.Add(new ConditionExpression(nameField, ConditionOperator.Equal, nameFieldEval));
            queryConfig.Criteria.AddFilter(nameFilter);
            FilterExpression valueFilter = new FilterExpression
            {
                FilterOperator = LogicalOperator.Or
            };
            valueFilter.Conditions.Add(new ConditionExpression(valueField, ConditionOperator.Equal, actualStepValue));
            valueFilter.Conditions.Add(new ConditionExpression(valueField, ConditionOperator.Equal, possibleStepValue));
            // Both filters are added to Criteria, whose operator defaults to And, so the query is
            // name AND (value equals first OR value equals second).
            queryConfig.Criteria.AddFilter(valueFilter);
            return svc.RetrieveMultiple(queryConfig);
        }

        /// <summary>
        /// Performs the same lookup as InitializeAssemblyMetadata, but each step's mode comes from
        /// a saved StepDefinition record with the same step Id when one exists, and from the
        /// assembly default otherwise. Saved records are read once up front, so every step is
        /// compared against the same list.
        /// </summary>
        public void RetrieveMetadata(ConfigEntity configEntity, IOrganizationService svc, ITracingService tracer) 
        {
            try
            {
                var existingSteps = new List<Step>();
                QueryExpression queryConfig = new QueryExpression();
                queryConfig.EntityName = configEntity.Table;
                queryConfig.ColumnSet = new ColumnSet(new string[] { configEntity.NameField, configEntity.ValueField });
                // Reads every saved step; matching to live steps is done further down by Id, not
                // by JSON.
                queryConfig.Criteria.AddCondition(new ConditionExpression(configEntity.NameField, ConditionOperator.Equal, "StepDefinition"));

                var entConfigCollection = svc.RetrieveMultiple(queryConfig);
                
                // When no records exist, configurationExists is cleared and every step takes its
                // assembly default.
                if (entConfigCollection.Entities != null && entConfigCollection.Entities.Any())
                {
                    if (entConfigCollection.Entities.Count > 0)
                    {
                        foreach (Entity step in entConfigCollection.Entities)
                        {
                            var cur = new Step();
                            // A record whose value field is empty passes null, which makes
                            // GetBytes throw and ends the whole load in the catch.
                            if (TryParseJSON<Step>(step.GetAttributeValue<string>(configEntity.ValueField), out cur))
                            {
                                existingSteps.Add(cur);
                            }
                        }
                    }
                }
                else
                    configurationExists = false;

                foreach (var assembly in this.Assemblies)
                {
                    foreach (var plugin in assembly.Plugins)
                    {
                        //assembly id
                        QueryExpression queryPluginType = new QueryExpression();
                        queryPluginType.EntityName = "plugintype";
                        queryPluginType.ColumnSet = new ColumnSet(true);
                        ConditionExpression condition = new ConditionExpression("typename", ConditionOperator.Equal, assembly.Name);
                        queryPluginType.Criteria.AddCondition(condition);
                        ConditionExpression condition1 = new ConditionExpression("name", ConditionOperator.Equal, plugin.Name);
                        queryPluginType.Criteria.AddCondition(condition1);

                        EntityCollection entityPluginCollection = svc.RetrieveMultiple(queryPluginType);

                        // A plugin with no matching plugin type makes this index throw, which ends
                        // the load in the catch with success still false.
                        plugin.Id = entityPluginCollection[0].Id;

                        QueryExpression queryPluginStep = new QueryExpression();
                        queryPluginStep.EntityName = "sdkmessageprocessingstep";
                        queryPluginStep.ColumnSet = new ColumnSet(true);

                        queryPluginStep.Criteria.AddCondition("plugintypeid", ConditionOperator.Equal, plugin.Id);
                        EntityCollection entityStepCollection = svc.RetrieveMultiple(queryPluginStep);

                        var steps = new List<Step>();

                        if (entityStepCollection.Entities != null && entityStepCollection.Entities.Any())
                        {
                            foreach (Entity stepEntity in entityStepCollection.Entities)
                            {
                                var entity = svc.Retrieve("sdkmessagefilter", stepEntity.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "primaryobjecttypecode" })).GetAttributeValue<string>("primaryobjecttypecode");
                                var name = svc.Retrieve("sdkmessagefilter", stepEntity.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "name" })).GetAttributeValue<string>("name");

                                var skipStep = false;

                                if (plugin.ExcludedSteps != null && plugin.ExcludedSteps.Any())
                                    foreach (var excludedstep in plugin.ExcludedSteps)
                                    {
                                        if (entity == excludedstep.EntityLogicalName && name == excludedstep.MessageName)
                                        {
                                            skipStep = true;
                                            break;
                                        }

                                    }

                                if (skipStep)
                                    continue; 

                                var step = new Step();
                                step.Id = stepEntity.Id;
                                step.Name = stepEntity.GetAttributeValue<string>("name");
                                step.EntityLogicalName = entity;
                                // The message name reuses the value already retrieved for the
                                // exclusion check.
                                step.MessageName = name;


                                var match = false;
                                var diagnosticMode = false;
                                if (existingSteps.Count > 0)
                                    foreach (var existitingstep in existingSteps)
                                    {
                                        // If several saved records share one Id, the first in
                                        // query order wins because of the break.
                                        if (existitingstep.Id == step.Id)
                                        {
                                            tracer.Trace(($"**Exists | RetrieveMetaData**| {step.Name} exists | DM: {existitingstep.IsDiagnosticMode}"));
                                            match = true;
                                            diagnosticMode = existitingstep.IsDiagnosticMode;

                                            break;
                                        }
                                    }
                                // Example: with an assembly default of false, a saved record with
                                // IsDiagnosticMode true gives true; with no saved record the step
                                // gets false.
                                step.IsDiagnosticMode = (!match ? assembly.IsDiagnosticMode : diagnosticMode);
                                tracer.Trace(($"**Values | RetrieveMetaData**| {step.Name} DM: {step.IsDiagnosticMode}"));

                                steps.Add(step);
                            }

                            if (steps != null && steps.Any())
                                plugin.Steps = steps;
                        }
                    }
                }

                // Set even when no StepDefinition records exist; configurationExists carries that
                // case.
                success = true;
            }
            catch (Exception ex)
            {
                tracer.Trace($"**Error | RetrieveMetaData ** | Error occured query metadata - {ex.ToString()}");
                errorMessage = $"**Error | RetrieveMetaData ** | Error occured query metadata - {ex.ToString()}";
            }
            
        }

        //copies object to a JSON format string
        protected string Serialize(object obj)
        {
            // Writes the object's data members as JSON into a memory stream, using its runtime
            // type, then rewinds the stream and reads it back as a string. The rewind is needed
            // because WriteObject leaves the position at the end.
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            ser.WriteObject(stream, obj);
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }

        //json string to object
        public bool TryParseJSON<T>(string json, out T obj) 
        {
            // The string is encoded as UTF-16 bytes for the serializer; a null json throws here
            // before anything is read.
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                // obj is assigned only when ReadObject succeeds; an exception leaves the method
                // before the return.
                obj = (T)serializer.ReadObject(ms);
                return true;
            }
        }


    }
}
