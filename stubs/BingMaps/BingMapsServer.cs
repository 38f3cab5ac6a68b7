// Stand-in for the Bing Maps REST service: HTTP on 127.0.0.1, answering Locations (by point, and
// by the structured address query), Routes/Driving through waypoints and Routes/DistanceMatrix
// from a small places file, with distances computed from the coordinates. A request without a key
// is refused with 401, as the service refuses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace BingMaps
{
    public class Place
    {
        public string AddressLine { get; set; }
        public string Locality { get; set; }
        public string AdminDistrict { get; set; }
        public string PostalCode { get; set; }
        public string CountryRegion { get; set; }
        public string CountryRegionIso2 { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class BingMapsServer : IDisposable
    {
        private const double KilometresPerHour = 50;
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Place> _places;
        private readonly Thread _thread;

        public BingMapsServer(int port, string placesFile)
        {
            _places = JsonConvert.DeserializeObject<List<Place>>(File.ReadAllText(placesFile));
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>The path and query of every request received, in order.</summary>
        public List<string> Requests { get; } = new List<string>();

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string places = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.json");
            using (new BingMapsServer(port, places))
            {
                Console.WriteLine("Bing Maps stand-in on http://127.0.0.1:" + port + "/REST/v1/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                lock (Requests) Requests.Add(path + Uri.UnescapeDataString(context.Request.Url.Query));
                var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
                int status = 200;
                string body;
                if (string.IsNullOrEmpty(query["key"]))
                {
                    status = 401;
                    body = Error(401, "Access was denied. A key is required.");
                }
                else if (path.StartsWith("/REST/v1/Locations"))
                {
                    body = Resources(Locate(path.Substring("/REST/v1/Locations".Length).TrimStart('/'), query));
                }
                else if (path == "/REST/v1/Routes/DistanceMatrix")
                {
                    // Origins and destinations are each taken as one waypoint, without splitting
                    // on ';', and the answer is a single Route resource. The real service instead
                    // returns a DistanceMatrix resource with a results entry for each origin and
                    // destination pair.
                    body = Resources(Route(new[] { query["origins"], query["destinations"] }));
                }
                else if (path.StartsWith("/REST/v1/Routes"))
                {
                    var waypoints = Enumerable.Range(0, 100).Select(i => query["wp." + i]).TakeWhile(w => w != null).ToArray();
                    string route = Route(waypoints);
                    if (route == null) status = 404;
                    body = route == null ? Error(404, "One or more waypoints could not be found.") : Resources(route);
                }
                else
                {
                    status = 404;
                    body = Error(404, "Unknown resource.");
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// "lat,lon" finds the nearest place's address; the query's countryRegion, adminDistrict,
        /// locality, postalCode and addressLine find the place whose parts all match.
        /// </summary>
        private string Locate(string what, System.Collections.Specialized.NameValueCollection query)
        {
            double[] point = Point(what);
            if (point != null)
            {
                var nearest = _places.OrderBy(p => Distance(point, new[] { p.Latitude, p.Longitude })).First();
                return Location(point, nearest);
            }
            var parts = query.AllKeys.Where(k => k != "key").ToList();
            // Parts must match exactly, ignoring case, and only the first matching place is
            // returned. Any parameter other than key and the five parts, such as maxResults, makes
            // every place fail to match, whereas the real service accepts such options and returns
            // ranked, fuzzy candidates.
            var match = _places.FirstOrDefault(p => parts.All(part => Fits(p, part, query[part])));
            return match == null ? null : Location(new[] { match.Latitude, match.Longitude }, match);
        }

        private static bool Fits(Place place, string part, string value)
        {
            switch (part)
            {
                case "countryRegion": return Same(place.CountryRegion, value) || Same(place.CountryRegionIso2, value);
                case "adminDistrict": return Same(place.AdminDistrict, value);
                case "postalCode": return Same(place.PostalCode, value);
                case "addressLine": return Same(place.AddressLine, value);
                case "locality": return Same(place.Locality, value);
                default: return false;
            }
        }

        /// <summary>A route through the waypoints in their order; each is "lat,lon" or an address.</summary>
        private string Route(string[] waypoints)
        {
            var points = waypoints.Select(w => Point(w) ?? _places.Where(p => w.IndexOf(p.AddressLine, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(p => new[] { p.Latitude, p.Longitude }).FirstOrDefault()).ToList();
            if (points.Count < 2 || points.Any(p => p == null)) return null;
            double km = points.Zip(points.Skip(1), Distance).Sum();
            // Durations come from a fixed 50 km/h over the great-circle distance, with traffic at
            // 1.2 times that; the real service uses the road network and traffic, so its figures
            // differ.
            double seconds = km / KilometresPerHour * 3600;
            return string.Format(CultureInfo.InvariantCulture,
                "{{\"__type\":\"Route:http://schemas.microsoft.com/search/local/ws/rest/v1\",\"distanceUnit\":\"Kilometer\",\"durationUnit\":\"Second\"," +
                "\"travelDistance\":{0},\"travelDuration\":{1},\"travelDurationTraffic\":{2}}}", Math.Round(km, 3), Math.Round(seconds), Math.Round(seconds * 1.2));
        }

        private static string Location(double[] point, Place place)
        {
            return "{\"__type\":\"Location:http://schemas.microsoft.com/search/local/ws/rest/v1\",\"point\":{\"type\":\"Point\",\"coordinates\":[" +
                point[0].ToString(CultureInfo.InvariantCulture) + "," + point[1].ToString(CultureInfo.InvariantCulture) + "]},\"address\":" +
                JsonConvert.SerializeObject(new
                {
                    addressLine = place.AddressLine, locality = place.Locality, adminDistrict = place.AdminDistrict, postalCode = place.PostalCode,
                    countryRegion = place.CountryRegion, countryRegionIso2 = place.CountryRegionIso2
                }) + "}";
        }

        private static string Resources(string resource)
        {
            return "{\"authenticationResultCode\":\"ValidCredentials\",\"resourceSets\":[{\"estimatedTotal\":" + (resource == null ? 0 : 1) +
                ",\"resources\":[" + resource + "]}],\"statusCode\":200,\"statusDescription\":\"OK\"}";
        }

        private static string Error(int status, string message)
        {
            return "{\"errorDetails\":[" + JsonConvert.SerializeObject(message) + "],\"resourceSets\":[],\"statusCode\":" + status + "}";
        }

        private static double[] Point(string text)
        {
            var parts = (text ?? "").Split(',');
            double lat, lon;
            return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon) ? new[] { lat, lon } : null;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Great-circle distance in kilometres.</summary>
        private static double Distance(double[] a, double[] b)
        {
            double rad = Math.PI / 180, dLat = (b[0] - a[0]) * rad, dLon = (b[1] - a[1]) * rad;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a[0] * rad) * Math.Cos(b[0] * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * 6371 * Math.Asin(Math.Sqrt(h));
        }
    }
}
