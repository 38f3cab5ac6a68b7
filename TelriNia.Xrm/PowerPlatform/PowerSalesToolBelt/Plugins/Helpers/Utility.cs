namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers
{
    using BingMapsRESTToolkit;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Runtime.Serialization.Json;
    using System.Text;

    public class Utility
    {
        public Utility()
        {

        }

        /// <summary>
        /// Sending the rest call and getting the response from bing maps api. 
        /// </summary>
        /// <param name="Url">Url of the api to call</param>
        /// <returns>Response from the api call.</returns>
        public static Location GetBingMapsApiLocationResponse(string Url)
        {
            // The result is null when the request fails or finds nothing, or when the first
            // resource is not a Location.
            return GetResponse(Url)?.ResourceSets.First().Resources.First() as Location;
        }

        /// <summary>
        /// Sending the rest call and getting the response from bing maps api. 
        /// </summary>
        /// <param name="Url">Url of the api to call</param>
        /// <returns>Response from the api call.</returns>
        public static Route GetBingMapsApiRouteResponse(string Url)
        {
            // Same null behaviour as above. The result is also null when the first resource is not
            // a Route.
            return GetResponse(Url)?.ResourceSets.First().Resources.First() as Route;
        }

        /// <summary>
        /// Returns null for a blank query, a non-success HTTP status, or a reply with no resource
        /// sets or resources.
        /// </summary>
        private static Response GetResponse(string apiQuery)
        {
            Response results = null;

            // A blank query skips the call and returns null.
            if (!string.IsNullOrWhiteSpace(apiQuery))
            {
                //Bing will soon be moving to a more stringent security model that requires TLS 1.2. If you are on Framework 4.5 that supports 1.0, 1.1 and 1.2; however, if != 4.5 change to only 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (HttpClient httpClient = new HttpClient())
                {
                    // Relative queries such as "Locations/..." are sent to the configured service address.
                    httpClient.BaseAddress = new System.Uri(Constants.BingApiUrl);
                    // Blocks synchronously on the request because the callers are synchronous.
                    HttpResponseMessage httpResponse = httpClient.GetAsync(apiQuery).Result;

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        var data = httpResponse.Content.ReadAsStringAsync().Result;
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Response));

                        // The string is re-encoded as UTF-16, which the JSON serializer detects
                        // from the bytes.
                        using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(data)))
                        {
                            results = ser.ReadObject(stream) as Response;

                            // An empty result set is reported as null, the same as a failed call.
                            if (results.ResourceSets.Length == 0 || results.ResourceSets.First().Resources.Length == 0)
                            {
                                //Location not found.
                                return null;
                            }
                        }
                    }
                }
            }

            // Still null when the HTTP status was not a success.
            return results;
        }
    }
}
