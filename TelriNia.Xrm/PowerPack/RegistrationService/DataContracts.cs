/*
 * Declares the data contracts of the registration service. Only OrgFeatureInfo carries data
 * members: it names an organisation by id and unique name, plus a feature code. Every other
 * contract has no members, so serializing one carries no values.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.RegistrationService
{
    /// <summary>
    /// Names the organisation and the feature that a registration call is about.
    /// </summary>
    [DataContract]
    public class OrgFeatureInfo
    {
        [DataMember]
        public Guid OrgId { get; set; }

        [DataMember]
        public string UniqueOrgName { get; set; }

        [DataMember]
        public string FeatureCode { get; set; }
    }

    [DataContract]
    public class VersionInfo
    {
    }

    [DataContract]
    public class RegFormValues
    {
    }

    [DataContract]
    public class CRMLoginCredentials
    {
    }

    [DataContract]
    public class RetrieveResults
    {
    }

    [DataContract]
    public class SubmitResults
    {
    }

    [DataContract]
    public class ErrorCode
    {
    }

    [DataContract]
    public class Status
    {
    }
}
