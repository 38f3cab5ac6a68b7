// Replacement for the BingMapsRESTToolkit package (not served here): only the response types that
// the sales toolbelt reads, as data contracts that read the Bing Maps REST service's JSON.
using System.Runtime.Serialization;

namespace BingMapsRESTToolkit
{
    [DataContract]
    public class Response
    {
        [DataMember(Name = "resourceSets", EmitDefaultValue = false)]
        public ResourceSet[] ResourceSets { get; set; }
    }

    [DataContract]
    public class ResourceSet
    {
        [DataMember(Name = "resources", EmitDefaultValue = false)]
        public Resource[] Resources { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/search/local/ws/rest/v1")]
    [KnownType(typeof(Location))]
    [KnownType(typeof(Route))]
    public class Resource
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/search/local/ws/rest/v1")]
    public class Location : Resource
    {
        [DataMember(Name = "point", EmitDefaultValue = false)]
        public Point Point { get; set; }

        [DataMember(Name = "address", EmitDefaultValue = false)]
        public Address Address { get; set; }
    }

    [DataContract]
    public class Point
    {
        [DataMember(Name = "coordinates", EmitDefaultValue = false)]
        public double[] Coordinates { get; set; }
    }

    /// <summary>
    /// Only three address fields are read here; the toolkit's Address also has addressLine,
    /// locality, adminDistrict and formattedAddress, so those values are dropped.
    /// </summary>
    [DataContract]
    public class Address
    {
        [DataMember(Name = "postalCode", EmitDefaultValue = false)]
        public string PostalCode { get; set; }

        [DataMember(Name = "countryRegion", EmitDefaultValue = false)]
        public string CountryRegion { get; set; }

        [DataMember(Name = "countryRegionIso2", EmitDefaultValue = false)]
        public string CountryRegionIso2 { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/search/local/ws/rest/v1")]
    public class Route : Resource
    {
        [DataMember(Name = "travelDistance", EmitDefaultValue = false)]
        public double TravelDistance { get; set; }

        [DataMember(Name = "travelDuration", EmitDefaultValue = false)]
        public double TravelDuration { get; set; }

        [DataMember(Name = "travelDurationTraffic", EmitDefaultValue = false)]
        public double TravelDurationTraffic { get; set; }
    }
}
