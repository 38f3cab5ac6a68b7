namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// One request shape carries the inputs for every action. Which fields matter depends on
    /// ActionType: ListOfAccounts for route optimization, Distance for the nearby search.
    /// </summary>
    [DataContract]
    public class PerformActionRequest
    {
        /// <summary>
        /// The maps api key provided by microsoft. 
        /// </summary>
        [DataMember]
        public string BingMapsKey { get; set; }
        /// <summary>
        /// The maximum distance from orisin location that you are looking. 
        /// </summary>
        [DataMember]
        public double Distance { get; set; }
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
        /// <summary>
        /// For route optimization, the list of stops/account address.
        /// </summary>
        [DataMember]
        public List<AccountAddress> ListOfAccounts { get; set; }

        /// <summary>
        /// License key for the product generator during the purchase.
        /// </summary>
        [DataMember]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Selects which action the request performs. Its accepted values are checked by the code
        /// that reads this request.
        /// </summary>
        [DataMember]
        public string ActionType { get; set; }

    }
}
