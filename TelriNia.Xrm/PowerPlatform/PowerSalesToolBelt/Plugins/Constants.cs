/*
 * Holds the fixed texts and names shared by the sales toolbelt plug-ins. These are the trace
 * messages, the plug-in's input and output parameter names, the request's JSON field and action
 * names, and the attribute names of the route records. The rest are pieces joined into a Bing Maps
 * driving-route query. Everything is a compile-time constant except the service address, which
 * comes from the environment.
 */
namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins
{
    using System;

    /// <summary>
    /// Names, texts and Bing Maps address pieces read by PerformAction and RouteOptimization.
    /// </summary>
    public static class Constants
    {
        #region Trace texts
        public const string NoKeyRegistered = "No valid licence key is registered: ";
        public const string Error = "Error: ";
        public const string PerformActionRequest = "Reading the perform action request";
        public const string VerifyingLicenseKeyAndFeatureFlag = "Verifying the licence key and feature";
        public const string FetchXMLGettingConvertedToQryExpression = "FetchXML is getting converted to a query expression";
        public const string QueryExpression = "The query is a query expression";
        public const string ReadingValuesFromConditions = "Reading the values from the conditions";
        public const string NoConditions = "The query has no conditions";
        public const string GetNearByAccounts = "Getting the nearby accounts";
        public const string NearByAccountsRequestClass = "Creating the nearby accounts request";
        public const string NearByAccounts = "Nearby accounts";
        public const string NearByAccountsRequestParameterNull = "The nearby accounts request is null";
        public const string StartingRouteOptimization = "Starting the route optimization";
        public const string CallingRouteOptimization = "Calling the route optimization";
        /// <summary>
        /// {0} is a format placeholder for the number of records created.
        /// </summary>
        public const string CompletedRouteOptimization = "Completed the route optimization with {0} records";
        public const string RouteOptimizationParameterNull = "The route optimization request is null";
        public const string StartRouteOptimization = "Start of the route optimization";
        public const string RoutePath = "Building the route path";
        public const string RouteOptimizationEntitys = "Creating the route optimization records";
        public const string CreatingEntities = "Creating the record of ";
        /// <summary>
        /// This is thrown as an exception message, and the tests compare it word for word when 26
        /// accounts are sent.
        /// </summary>
        public const string MaxNoOfAccounts = "A route can be optimized for at most 25 accounts.";
        public const string RouteNotFound = "No route was found through the accounts.";
        #endregion

        #region Query and response
        /// <summary>
        /// Query names the plug-in input parameter that holds the fetch query.
        /// BusinessEntityCollection names the output parameter that receives the found records. The
        /// tests read and write the plug-in context under these keys.
        /// </summary>
        public const string Query = "Query";
        public const string BusinessEntityCollection = "BusinessEntityCollection";
        #endregion

        #region Request markers and action names
        /// <summary>
        /// These are field names and ActionType values in the request JSON. NearbyAccounts is the
        /// ActionType value the tests send for a nearby-accounts lookup.
        /// </summary>
        public const string LicenseKey = "LicenseKey";
        public const string ActionType = "ActionType";
        public const string Request = "Request";
        public const string NearbyAccounts = "NearbyAccountsRequest";
        public const string RouteOptimizationRequest = "RouteOptimizationRequest";
        #endregion

        #region Route record
        /// <summary>
        /// Logical name of the record created for each route leg. Its origin and destination
        /// attributes hold waypoint numbers, and the accounts count is stored as text.
        /// </summary>
        public const string RouteOptimizationAccountEntity = "sproutintel_routeoptimizationaccount";
        public const string ParentAccountId = "id";
        public const string AccountDistance = "sproutintel_distance";
        public const string AccountDuration = "sproutintel_duration";
        public const string TravelDurationTraffic = "sproutintel_durationtraffic";
        public const string AccountRoutePath = "sproutintel_routepath";
        public const string AccountsCount = "sproutintel_accountscount";
        public const string AccountLatitude = "sproutintel_latitude";
        public const string AccountLongitude = "sproutintel_longitude";
        public const string AccountName = "sproutintel_name";
        public const string AccountTelephone = "sproutintel_telephone";
        public const string AccountFullAddress = "sproutintel_fulladdress";
        public const string AccountOrigin = "sproutintel_origin";
        public const string AccountDestination = "sproutintel_destination";
        #endregion

        #region Bing Maps
        /// <summary>
        /// The Bing Maps REST service address, from the BING_MAPS_API_URL setting.
        /// </summary>
        public static readonly string BingApiUrl = Environment.GetEnvironmentVariable("BING_MAPS_API_URL") ?? "https://dev.virtualearth.net/REST/v1/";
        /// <summary>
        /// These pieces are appended to BingApiUrl in order. The start point's coordinates come
        /// first as wp.0, then each account address as wp.1 onward, then the start coordinates
        /// again as the last waypoint, then the key. For three accounts this gives wp.0=lat,lon,
        /// then wp.1 to wp.3 as addresses, then wp.4=lat,lon and &amp;key=. BingApiUrl is read from
        /// the environment only once, when the static fields are first initialised.
        /// </summary>
        public const string BingParameters = "Routes/Driving?wp.0={0},{1}";
        public const string BingParametersConcat = "&wp.{0}={1}";
        public const string BingParametersDestination = "&wp.{0}={1},{2}";
        public const string BingApiKey = "&key=";
        /// <summary>
        /// Writes a waypoint number followed by a comma. The tests expect a route path of 0,1,2,3
        /// for three accounts.
        /// </summary>
        public const string RoutePathWaypoint = "{0},";
        #endregion
    }
}
