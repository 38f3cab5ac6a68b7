/*
 * Wraps a registration Status in a JSON-serializable object that also reports success, and turns
 * registration form JSON text into RegFormValues.
 */
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class StatusWrapper : JSONserializable
    {
        public StatusWrapper(Status status):base()
        {
            Status = status;
        }
        [DataMember]
        public bool Success { get { return true; } set { } }
        [DataMember]
        public Status Status { get; set; }
    }

    public class RegFormValuesWrapper
    {
        public RegFormValuesWrapper()
        { }

        public static RegFormValues GetRegFormValues(string strJSON)
        {
            // The text is encoded to UTF-8 bytes because the serializer reads only from a stream,
            // and JSON that is not well formed makes ReadObject throw.
            using (MemoryStream output = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                var serializer = new DataContractJsonSerializer(typeof(RegFormValues));
                return (RegFormValues)serializer.ReadObject(output);
            }
        }
    }
}
