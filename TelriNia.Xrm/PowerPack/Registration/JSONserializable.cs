/*
 * Turns a registration answer into JSON text and back with DataContractJsonSerializer, passing
 * UTF-8 bytes through a memory stream both ways. Any instance can call ToJSONString, and derived
 * types call the protected DeserializeJSON to build an instance of themselves from text.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Base of the registration answers: written to and read from JSON through their data members.
    /// </summary>
    [DataContract]
    public abstract class JSONserializable
    {
        public string ToJSONString()
        {
            using (MemoryStream objMemStream = new MemoryStream())
            {
                // The runtime type is used, so the data members a derived class declares are
                // written as well as this base's.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(this.GetType());
                serializer.WriteObject(objMemStream, this);
                return Encoding.UTF8.GetString(objMemStream.ToArray());
            }
        }

        protected static T DeserializeJSON<T>(string strJSON)
        {
            using (MemoryStream objMemStream = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(objMemStream);
            }
        }
    }
}
