namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.IO;
    using TelriNia.Xrm.PowerPack.Configuration;

    #region Interfaces
    public interface IBulkDeleteJob
    {
        JobResult CreateJob(Guid userID);
        JobResult DeleteJob();
        JobStatusResponse GetAllJobs();
    }
    #region Logger Interface

    public interface ILogger
    {
        void Trace(string message, string details);
        void Trace(string message);
    }

    #endregion Logger Interface
    #endregion Interfaces
    #region Loggers
    #region Tracer

    public class Logger : ILogger
    {
        private ITracingService _tracer;
        public Logger(ITracingService tracingService)
        {
            _tracer = tracingService;
        }

        public void Trace(string message, string details)
        {
            _tracer.Trace("UnLicensed " + message + "  ::  " + details);
        }

        public void Trace(string message)
        {
            _tracer.Trace("UnLicensed " + message);
        }
    }

    #endregion Tracer
    #endregion Loggers

    #region Rules Manager

    public class JobRulesManager
    {
        private BulkDeleteConfiguration _jobConfiguration;

        public JobRulesManager(BulkDeleteConfiguration jobConfiguration)
        {
            _jobConfiguration = jobConfiguration;
        }

        public System.Collections.Generic.List<QueryExpression> GetQuerySet(string ruleKey)
        {
            var entityName = string.Empty;

            var rules = Config.GetRulesRepository();
            rules.TryGetValue(ruleKey ?? string.Empty, out entityName);
            if (string.IsNullOrEmpty(entityName))
            {
                return null;
            }
            var result = new System.Collections.Generic.List<QueryExpression>();

            var qe = new QueryExpression(entityName);

            if (entityName != Utility.DecodeSign("475bfd6c810c4c0fb2e71a68a322d5c5"))
            {
                qe.Criteria.FilterOperator = LogicalOperator.And;

                var timeCondition = new ConditionExpression();
                if (ruleKey == Config.ruleKey_auditLogs)
                {
                    timeCondition.AttributeName = Utility.DecodeSign("1eaa25de42b145a3bbc8280c33ec5b42");
                }
                else
                {
                    timeCondition.AttributeName = Utility.DecodeSign("e09aa064ec744c3eb2a55768b8a8214b");
                }

                timeCondition.Operator = ConditionOperator;
                timeCondition.Values.Add(_jobConfiguration.Duration);

                var ruleQueryChild = new FilterExpression();
                ruleQueryChild.Conditions.Add(timeCondition);

                switch (ruleKey)
                {
                    case Config.ruleKey_workflows:
                        timeCondition = new ConditionExpression();
                        timeCondition.AttributeName = Utility.DecodeSign("3625d2df040e43429b138d08eaa37518");
                        timeCondition.Operator = ConditionOperator.Equal;
                        timeCondition.Values.Add(100d);
                        ruleQueryChild.Conditions.Add(timeCondition);
                        break;
                    case Config.ruleKey_importJobs:
                        timeCondition = new ConditionExpression();
                        timeCondition.AttributeName = Utility.DecodeSign("d02f3ab31f5249b9844f1f3bbd5cbb4e");
                        timeCondition.Operator = ConditionOperator.Equal;
                        timeCondition.Values.Add(10);
                        ruleQueryChild.Conditions.Add(timeCondition);

                        timeCondition = new ConditionExpression();
                        timeCondition.AttributeName = Utility.DecodeSign("99c4fe40e620439ab9e8a53a7310e477");
                        timeCondition.Operator = ConditionOperator.Equal;
                        timeCondition.Values.Add(3);
                        ruleQueryChild.Conditions.Add(timeCondition);

                        timeCondition = new ConditionExpression();
                        timeCondition.AttributeName = Utility.DecodeSign("b9dbb29535c0408cacf6a4a35d8ec901");
                        timeCondition.Operator = ConditionOperator.In;
                        timeCondition.Values.Add(32);
                        timeCondition.Values.Add(31);
                        timeCondition.Values.Add(30);
                        ruleQueryChild.Conditions.Add(timeCondition);

                        break;
                    default:
                        break;
                }

                qe.Criteria.AddFilter(ruleQueryChild);
            }

            result.Add(qe);

            return result;
        }

        private ConditionOperator ConditionOperator
        {
            get
            {
                if (_jobConfiguration.UnitOfDuration == UnitOfDuration.Days)
                {
                    return ConditionOperator.OlderThanXDays;
                }
                else if (_jobConfiguration.UnitOfDuration == UnitOfDuration.Weeks)
                {
                    return ConditionOperator.OlderThanXWeeks;
                }
                else if (_jobConfiguration.UnitOfDuration == UnitOfDuration.Months)
                {
                    return ConditionOperator.OlderThanXMonths;
                }
                else if (_jobConfiguration.UnitOfDuration == UnitOfDuration.Years)
                {
                    return ConditionOperator.OlderThanXYears;
                }
                else
                {
                    return ConditionOperator.OlderThanXMonths;
                }
            }
        }
    }
    #endregion Rules Manager

    #region enums
    public enum OperatorType
    {
        Equal = 1,
        GreaterThan,
        LessThan,
        GreaterThanOrEqual,
        LessThanOrEqual,
        Like
    }

    public enum UnitOfDuration
    {
        Days = 1, Weeks, Months, Years
    }

    public enum JobRunFrequency
    {
        Hourly = 1,
        Daily,
        Weekly,
        Monthly,
        None
    }
    #endregion

    #region Serialization
    #region Xml Serializer

    public class Serializer
    {
        public T Deserialize<T>(string input) where T : class
        {
            System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(T));

            using (System.IO.StringReader sr = new System.IO.StringReader(input))
            {
                return (T)ser.Deserialize(sr);
            }
        }

        public string Serialize<T>(T ObjectToSerialize)
        {
            System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(ObjectToSerialize.GetType());

            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, ObjectToSerialize);
                return textWriter.ToString();
            }
        }
    }
     #endregion Xml Serializer
    #endregion Serialization
}
namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;

    internal static class TimeZoneHelper
    {
        internal static DateTime ConvertUtcToLocal(IOrganizationService service, Guid userId, DateTime utcTime)
        {
            return ConvertUtcToLocal(utcTime, GetUserTimeZoneCode(service, userId), service);
        }

        internal static DateTime ConvertLocalToUtc(IOrganizationService service, Guid userId, DateTime localTime)
        {
            return ConvertLocalToUtc(localTime, GetUserTimeZoneCode(service, userId), service);
        }

        internal static DateTime ConvertUtcToLocal(DateTime utcTime, int? timeZoneCode, IOrganizationService service)
        {
            if (timeZoneCode != null)
            {
                var timeZoneResult = (LocalTimeFromUtcTimeResponse)service.Execute(new LocalTimeFromUtcTimeRequest
                {
                    TimeZoneCode = timeZoneCode.Value,
                    UtcTime = utcTime.ToUniversalTime()
                });

                return timeZoneResult.LocalTime;
            }
            return DateTime.Now;
        }

        internal static DateTime ConvertLocalToUtc(DateTime localTime, int? timeZoneCode, IOrganizationService service)
        {
            if (timeZoneCode != null)
            {
                var timeZoneResult = (UtcTimeFromLocalTimeResponse)service.Execute(new UtcTimeFromLocalTimeRequest
                {
                    TimeZoneCode = timeZoneCode.Value,
                    LocalTime = localTime
                });

                return timeZoneResult.UtcTime;
            }
            return DateTime.Now;
        }

        internal static int? GetUserTimeZoneCode(IOrganizationService service, Guid userId)
        {
            var query = new QueryExpression("usersettings")
            {
                ColumnSet = new ColumnSet("timezonecode"),
                Criteria =
                {
                    Conditions =
                    {
                        new ConditionExpression("systemuserid", ConditionOperator.Equal, userId)
                    }
                }
            };

            var result = service.RetrieveMultiple(query).Entities;
            var settings = result[0].ToEntity<Entity>();
            return (int?)settings.Attributes["timezonecode"];
        }

        internal static DateTime GetNextDayOfWeek(DateTime start, DayOfWeek day)
        {
            int daysTillNext = ((int)day - (int)start.DayOfWeek + 7) % 7;
            DateTime nextRun = start.AddDays(daysTillNext);
            return nextRun;
        }
    }
}
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="IRegister")]
public interface IRegister
{
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Retrieve", ReplyAction="http://tempuri.org/IRegister/RetrieveResponse")]
    RetrieveResponse Retrieve(RetrieveRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Retrieve", ReplyAction="http://tempuri.org/IRegister/RetrieveResponse")]
    System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Submit", ReplyAction="http://tempuri.org/IRegister/SubmitResponse")]
    SubmitResponse Submit(SubmitRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Submit", ReplyAction="http://tempuri.org/IRegister/SubmitResponse")]
    System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/SubmitCRMCredentials", ReplyAction="http://tempuri.org/IRegister/SubmitCRMCredentialsResponse")]
    SubmitCRMCredentialsResponse SubmitCRMCredentials(SubmitCRMCredentialsRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/SubmitCRMCredentials", ReplyAction="http://tempuri.org/IRegister/SubmitCRMCredentialsResponse")]
    System.Threading.Tasks.Task<SubmitCRMCredentialsResponse> SubmitCRMCredentialsAsync(SubmitCRMCredentialsRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Unsubscribe", ReplyAction="http://tempuri.org/IRegister/UnsubscribeResponse")]
    UnsubscribeResponse Unsubscribe(UnsubscribeRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Unsubscribe", ReplyAction="http://tempuri.org/IRegister/UnsubscribeResponse")]
    System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/GetLicenseKey", ReplyAction="http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/GetLicenseKey", ReplyAction="http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request);
}
namespace Org.BouncyCastle.Crypto
{
    public interface IAsymmetricBlockCipher
    {
        string AlgorithmName{get;}

        void Init(bool forEncryption, ICipherParameters parameters);

        int GetInputBlockSize();

        int GetOutputBlockSize();

        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }
}
namespace Org.BouncyCastle.Crypto
{
    public interface IDigest
    {
        string AlgorithmName{get;}

        int GetDigestSize();

        int GetByteLength();

        void Update(byte input);

        void BlockUpdate(byte[] input, int inOff, int length);

        int DoFinal(byte[] output, int outOff);

        void Reset();
    }
}
namespace Org.BouncyCastle.Crypto.Prng
{
    public interface IRandomGenerator
    {
        void AddSeedMaterial(byte[] seed);

        void AddSeedMaterial(long seed);

        void NextBytes(byte[] bytes);

        void NextBytes(byte[] bytes, int start, int len);
    }
}
