/*
 * Holds on/off flags for six cleanup rules, each paired with a duration, and turns itself into a
 * JSON string. The flags and durations start from fixed defaults, so an instance carries usable
 * values before anything sets them.
 */
namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    /// <summary>
    /// Under a data contract only members marked as data members are written, so the backing fields
    /// stay out and the JSON keys are the property names.
    /// </summary>
    [DataContract]
    public class JobStatusResponse
    {
        #region Rules
        /// <summary>
        /// Each rule flag starts false, so a new instance reports every rule as off until it is
        /// set.
        /// </summary>
        bool _workFlow = false;
        [DataMember]
        public bool Rule_WorkFlow { get { return _workFlow; } set { _workFlow = value; } }

        bool _importJobs = false;
        [DataMember]
        public bool Rule_ImportJobs { get { return _importJobs; } set { _importJobs = value; } }

        bool _traceFiles = false;
        [DataMember]
        public bool Rule_TraceFiles { get { return _traceFiles; } set { _traceFiles = value; } }
        bool _email = false;
        [DataMember]
        public bool Rule_Email { get { return _email; } set { _email = value; } }

        bool _lead = false;
        [DataMember]
        public bool Rule_Lead { get { return _lead; } set { _lead = value; } }

        bool _auditLog = false;
        [DataMember]
        public bool Rule_AuditLog { get { return _auditLog; } set { _auditLog = value; } }

        /// <summary>
        /// Every duration has a default (2, 2, 1, 12, 12 and 4) and is written to the JSON even
        /// when its rule flag is false.
        /// </summary>
        int _workflow_d = 2;
        [DataMember]
        public int Duration_WorkFlow { get { return _workflow_d; } set { _workflow_d = value; } }

        int _importJobs_d = 2;
        [DataMember]
        public int Duration_ImportJobs { get { return _importJobs_d; } set { _importJobs_d = value; } }

        int _traceFiles_d = 1;
        [DataMember]
        public int Duration_TraceFiles { get { return _traceFiles_d; } set { _traceFiles_d = value; } }
        int _email_d = 12;
        [DataMember]
        public int Duration_Email { get { return _email_d; } set { _email_d = value; } }

        int _lead_d = 12;
        [DataMember]
        public int Duration_Lead { get { return _lead_d; } set { _lead_d = value; } }

        int _auditLog_d = 4;
        [DataMember]
        public int Duration_AuditLog { get { return _auditLog_d; } set { _auditLog_d = value; } }
        #endregion Rules

        public string ToJSONString()
        {
            using (var memoryStream = new MemoryStream())
            {
                // The serializer is built from GetType(), so a derived instance is serialized
                // under its runtime type.
                var serializer = new DataContractJsonSerializer(GetType());
                serializer.WriteObject(memoryStream, this);
                // WriteObject leaves the stream at its end; without rewinding to 0, ReadToEnd
                // would return an empty string.
                memoryStream.Position = 0;
                using (var reader = new StreamReader(memoryStream))
                {
                    return reader.ReadToEnd();
                }
            }

        }
    }
}
