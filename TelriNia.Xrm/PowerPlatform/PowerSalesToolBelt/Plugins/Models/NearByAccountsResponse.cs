/*
 * Holds one nearby account's name, id, phone, email, address parts and coordinates, plus a travel
 * distance and duration, as a data contract that a DataContractJsonSerializer, like the ones in
 * JSONSerialization, can write to or read from JSON.
 */
namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Under DataContract, only properties marked DataMember are serialized, each under its own
    /// property name.
    /// </summary>
    [DataContract]
    public class NearByAccountsResponse
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Telephone1 { get; set; }
        [DataMember]
        public string Emailaddress1 { get; set; }
        [DataMember]
        public double Address1_latitude { get; set; }
        [DataMember]
        public double Address1_longitude { get; set; }
        [DataMember]
        public string Address1_line1 { get; set; }
        [DataMember]
        public string Address1_city { get; set; }
        [DataMember]
        public string Address1_stateorprovince { get; set; }
        [DataMember]
        public string Address1_postofficebox { get; set; }
        [DataMember]
        public string Address1_country { get; set; }
        [DataMember]
        public double Traveldistance { get; set; }
        [DataMember]
        public double Travelduration { get; set; }
    }
}
