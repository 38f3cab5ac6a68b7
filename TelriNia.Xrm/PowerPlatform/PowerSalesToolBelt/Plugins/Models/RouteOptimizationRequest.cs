namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    /// <summary>
    /// Carries only the origin point, the key and the stops. The JSON keys follow the property
    /// names as written.
    /// </summary>
    [DataContract]
    public class RouteOptimizationRequest
    {
        /// <summary>
        /// The maps api key provided by microsoft. 
        /// </summary>
        [DataMember]
        public string BingMapsKey { get; set; }
        /// <summary>
        /// For route optimization, the list of stops/account address.
        /// </summary>
        [DataMember]
        public List<AccountAddress> ListOfAccounts { get; set; }
        /// <summary>
        /// The latitude of your origin location.
        /// </summary>
        [DataMember]
        public double Latitude { get; set; }
        /// <summary>
        /// The logitude of the origin location.
        /// </summary>
        [DataMember]
        public double Longitude { get; set; }
    }
}
