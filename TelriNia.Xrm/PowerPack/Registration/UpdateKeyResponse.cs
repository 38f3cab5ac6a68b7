using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// The registration service's answer to a key update, as stored in the "_cloudkeyUpdate"
    /// record.
    /// </summary>
    [DataContract]
    public class UpdateKeyResponse : JSONserializable
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            return DeserializeJSON<UpdateKeyResponse>(strJSON);
        }
    }
}
