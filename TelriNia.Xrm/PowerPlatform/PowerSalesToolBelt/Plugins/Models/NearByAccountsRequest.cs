/*
 * Holds a Bing Maps key, a distance and a latitude/longitude pair as a data contract whose four
 * members are serialized by name.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models
{
    [DataContract]
    
    public class NearByAccountsRequest
    {
        [DataMember]
        public string BingMapsKey{ get; set;}
        [DataMember]
        public double Distance { get; set; }
        [DataMember]
        public double Latitude { get; set; }
        [DataMember]
        public double Longitude { get; set; }
    }
}
