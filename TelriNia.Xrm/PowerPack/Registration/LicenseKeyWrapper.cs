/*
 * Wraps a non-null license key in a data-contract object whose serialized form also carries a
 * Success flag that is always true.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class LicenseKeyWrapper : JSONserializable
    {
        public LicenseKeyWrapper(string strLicenseKey)
        {
            if (strLicenseKey == null) { throw new Exception("License key cannot be null."); }
            LicenseKey = strLicenseKey;
        }
        [DataMember]
        public bool Success
        {
            // The empty setter discards any assigned or deserialized value, so this always reads
            // true.
            get { return true; }
            set { }
        }
        [DataMember]
        public string LicenseKey { get; set; } = null;
    }
}
