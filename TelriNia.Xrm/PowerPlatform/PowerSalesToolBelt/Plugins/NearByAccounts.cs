/*
 * Finds account records near a given point by combining a Dataverse query with Bing Maps geocoding
 * and driving-route lookups. The request's latitude and longitude are reverse geocoded to a postal
 * code and country, which narrow the query to accounts sharing the postal code's first two
 * characters and a matching country name or ISO code. Each matched account's address is then
 * geocoded, and a distance matrix call measures the driving route from the request point to it.
 * Only accounts whose positive travel distance is within the request's Distance are returned, as
 * new account entities carrying the queried fields plus travel distance, duration and coordinates.
 * The request and tracing service are kept from construction and used by every step.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using BingMapsRESTToolkit;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models;

namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins
{
    public class NearByAccounts
    {

        /// <summary>
        /// Supplies the origin coordinates, the Bing Maps key and the distance limit used by every
        /// lookup.
        /// </summary>
        private PerformActionRequest _request;
        private ITracingService _tracingService;

        private string EntityName = "account";

        /// <summary>
        /// The tracing service may be null, because each trace call goes through the
        /// null-conditional operator.
        /// </summary>
        public NearByAccounts(PerformActionRequest request, ITracingService tracingService) 
        {
            _request = request;
            _tracingService=tracingService;
        }

        /// <summary>
        /// Method to Retreive Account Records With InX Miles of given coordinates. Records are filtered on base of Country & PostalCode Match & then on Distance
        /// </summary>
        /// <param name="svc"></param>
        /// <returns></returns>
        public List<Entity> RetrieveRecordsWithInXMiles(IOrganizationService svc)
        {
            _tracingService?.Trace("In RetrieveRecordsWithInXMiles");

            // Reverse geocoding of the origin point, built as a path of the form Locations/lat,lon
            // with the key as a query parameter.
            Location locationData = Utility.GetBingMapsApiLocationResponse("Locations/" + _request.Latitude.ToString() + "," + _request.Longitude.ToString() + "?key=" + _request.BingMapsKey);
            // No location for the requester's point means no account can be matched to it.
            if (locationData == null)
                return new List<Entity>();
            // These reverse-geocoded address parts become the postal code prefix and the two
            // country filters of the account query.
            string PostalCode = locationData.Address.PostalCode;
            string CountryRegion = locationData.Address.CountryRegion;
            string CountryRegionIso2 = locationData.Address.CountryRegionIso2;

            _tracingService?.Trace("Data Obtained");
            List<Entity> entityCollection = RetreiveAccountRecords(PostalCode, CountryRegion, CountryRegionIso2,svc);
            _tracingService?.Trace("Returning Records");
            return entityCollection;
        }

        /// <summary>
        /// Each returned record costs up to two Bing Maps calls, a geocode and then a route, made
        /// one record at a time. The list is empty when the query finds nothing or no record passes
        /// the distance check.
        /// </summary>
        private List<Entity> RetreiveAccountRecords(string postalCode,string countryABVR,string countryISO2, IOrganizationService svc)
        {
            _tracingService?.Trace("In Retrieve Account Rec");

            List<Entity> entities = new List<Entity>();

            QueryExpression query = new QueryExpression(EntityName);
            query.ColumnSet = new ColumnSet("accountid", "name", "address1_city", "telephone1", "emailaddress1", "address1_line1", "address1_postalcode", "address1_stateorprovince", "address1_country");

            // Coarse pre-filter on the first two characters of the postal code; for example, a
            // postal code of 98052 keeps only accounts whose postal code starts with 98.
            query.Criteria.AddCondition("address1_postalcode", ConditionOperator.BeginsWith, postalCode.Substring(0,2));
            // Either the full country name or the ISO2 code may be stored in address1_country, so
            // both are ORed. This group is then ANDed with the postal condition through the
            // default And criteria.
            FilterExpression childFilter = new FilterExpression(LogicalOperator.Or);
            childFilter.AddCondition("address1_country", ConditionOperator.BeginsWith, countryABVR);
            childFilter.AddCondition("address1_country", ConditionOperator.BeginsWith, countryISO2);
            query.Criteria.AddFilter(childFilter);

            _tracingService?.Trace("Retreiveing Records");
            EntityCollection collection = svc.RetrieveMultiple(query);
            if(collection!=null)
                if (collection.Entities.Count > 0)
                {
                    _tracingService?.Trace("Obtained records coutn:" + collection.Entities.Count );
                    foreach (Entity ent in collection.Entities)
                    {
                        // Null attributes become empty strings, so the whitespace checks below and
                        // ConverttoEntity always see strings. The postal code is carried in
                        // Address1_postofficebox.
                        NearByAccountsResponse data = new NearByAccountsResponse
                        {
                            Id = ent.GetAttributeValue<System.Guid>("accountid"),
                            Name = (ent.GetAttributeValue<string>("name") ?? ""),
                            Telephone1 = (ent.GetAttributeValue<string>("telephone1") ?? ""),
                            Emailaddress1 = (ent.GetAttributeValue<string>("emailaddress1") ?? ""),
                            Address1_city= (ent.GetAttributeValue<string>("address1_city") ?? ""),
                            Address1_line1 = (ent.GetAttributeValue<string>("address1_line1") ?? ""),
                            Address1_postofficebox = (ent.GetAttributeValue<string>("address1_postalcode") ?? ""),
                            Address1_stateorprovince = (ent.GetAttributeValue<string>("address1_stateorprovince") ?? ""),
                            Address1_country = (ent.GetAttributeValue<string>("address1_country") ?? "")
                        };

                        // This builds a structured geocode query from whichever address parts are
                        // present. Each part is encoded and followed by '&'. A record with no
                        // address fields still produces a query that contains only the key.
                        string str = "Locations?";
                        if (!string.IsNullOrWhiteSpace(data.Address1_country))
                        {
                            str += "countryRegion=" + System.Uri.EscapeDataString(data.Address1_country) + "&";
                        }
                        if (!string.IsNullOrWhiteSpace(data.Address1_stateorprovince))
                        {
                            str += "adminDistrict=" + System.Uri.EscapeDataString(data.Address1_stateorprovince) + "&";
                        }
                        if (!string.IsNullOrWhiteSpace(data.Address1_city))
                        {
                            str += "locality=" + System.Uri.EscapeDataString(data.Address1_city) + "&";
                        }
                        if (!string.IsNullOrWhiteSpace(data.Address1_postofficebox))
                        {
                            str += "postalCode=" + System.Uri.EscapeDataString(data.Address1_postofficebox) + "&";
                        }
                        if (!string.IsNullOrWhiteSpace(data.Address1_line1))
                        {
                            str += "addressLine=" + System.Uri.EscapeDataString(data.Address1_line1) + "&";
                        }
                        // The key comes last without a trailing separator; for example, country US
                        // and city Redmond give Locations?countryRegion=US&locality=Redmond&key=
                        // followed by the key.
                        str += "key=" + _request.BingMapsKey;

                        _tracingService?.Trace("Setting Geo Data");
                        // Fills coordinates and travel data on the same object; if the geocode
                        // returns nothing, these fields are left as they were.
                        SetGeoData(str, data);

                        _tracingService?.Trace("Calculation Distance");
                        //We are getting some exceptions due to which routing points are Zero. Hence this check
                        if( IsLessthanEqualto(data.Traveldistance))
                        {
                            _tracingService?.Trace($"Record within distance bounds : accountid-{data.Id}");
                            entities.Add(ConverttoEntity(data));
                        }
                    }
                }
            _tracingService?.Trace("Returning Filtered Account Records");
            return entities;
        }
        /// <summary>
        /// Builds an in-memory entity that is not saved here. Route results and coordinates are
        /// added under extra keys next to the queried columns, so the caller receives them with
        /// each record.
        /// </summary>
        private Entity ConverttoEntity(NearByAccountsResponse data)
        {
            Entity account = new Entity("account");
            account.Id = data.Id;

            account["accountid"] = account.Id;
            account["name"] = data.Name;
            account["telephone1"] = data.Telephone1;
            account["emailaddress1"] = data.Emailaddress1;
            account["address1_city"] = data.Address1_city;
            account["address1_line1"] = data.Address1_line1;
            account["address1_postalcode"] = data.Address1_postofficebox;
            account["address1_stateorprovince"] = data.Address1_stateorprovince;
            account["address1_country"] = data.Address1_country;
            account["Traveldistance"] = data.Traveldistance;
            account["Travelduration"] = data.Travelduration;
            account["Latitude"] = data.Address1_latitude;
            account["Longitude"] = data.Address1_longitude;
            return account; 
            
        }
        /// <summary>
        /// Point.Coordinates holds latitude at index 0 and longitude at index 1. The route lookup
        /// runs only after a successful geocode.
        /// </summary>
        private void SetGeoData(string Query,NearByAccountsResponse data)
        {
            Location res = Utility.GetBingMapsApiLocationResponse(Query);
            if (res != null)
            {
                data.Address1_latitude = res.Point.Coordinates[0];
                data.Address1_longitude = res.Point.Coordinates[1];
                SetRouteData(data.Address1_latitude, data.Address1_longitude, data);
            }
        }

        /// <summary>
        /// With a Distance of 10, a travel distance of 7.5 is kept, while 0 or 12 is dropped; the
        /// lower bound excludes zero or negative values.
        /// </summary>
        private bool IsLessthanEqualto(double distance)
        {
            return distance > 0.0f && distance <= _request.Distance;
        }
        private void SetRouteData(double Latitude, double Longitude, NearByAccountsResponse data)
        {
            // Distance matrix with the request point as the single origin and the account's
            // geocoded point as the single destination, using driving mode.
            Route res = Utility.GetBingMapsApiRouteResponse("Routes/DistanceMatrix?origins=" + _request.Latitude.ToString() + "," + _request.Longitude.ToString() + "&destinations=" + Latitude.ToString() + "," + Longitude.ToString() + "&travelMode=driving&key="+_request.BingMapsKey);
            if (res != null)
            {
                data.Traveldistance = res.TravelDistance;
                data.Travelduration = res.TravelDuration;
            }
        }
    }
}
