/*
 * Builds a Bing Maps route request that starts at the given coordinates, visits each listed
 * account by its escaped full address and returns to the start, then turns the answer into one
 * entity per account. Each entity gets the whole-route totals, a route path string, the account
 * count, its own details and its waypoint numbers.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models;
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins
{
   
    public static class RouteOptimization
    {
        /// <summary>
        /// Get the route of the list of request accounts
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static List<Entity> GetRoute(this RouteOptimizationRequest request, string entityName, ITracingService tracer = null)
        {
            if (tracer != null)
                tracer.Trace($"{Constants.StartRouteOptimization}");
            try
            {
                // A missing request or account list returns null without calling the service.
                if (request?.ListOfAccounts is null)
                    return null;

                // At most 25 accounts are accepted: 25 passes, while 26 throws before any URL is
                // built.
                if (request?.ListOfAccounts?.Count > 25)
                    throw new Exception(Constants.MaxNoOfAccounts);

                // With 3 accounts, the accounts get waypoint numbers 1, 2 and 3 from their list
                // position, and the closing destination, again the start coordinates, gets 4.
                string BingMapsURLParameters = string.Format(Constants.BingParameters, request.Latitude, request.Longitude);
                foreach (var account in request.ListOfAccounts)
                {
                    BingMapsURLParameters += string.Format(Constants.BingParametersConcat, request.ListOfAccounts.IndexOf(account) + 1, Uri.EscapeDataString(account.fulladdress));
                }
                BingMapsURLParameters += string.Format(Constants.BingParametersDestination, request.ListOfAccounts.Count + 1, request.Latitude, request.Longitude);

                // The key is appended after the parameters; the trace below writes the URL without
                // it.
                string BingMapsApiUrl = Constants.BingApiUrl + BingMapsURLParameters + Constants.BingApiKey + request.BingMapsKey;
                if (tracer != null)
                    tracer.Trace("Bing Maps API Url: " + Constants.BingApiUrl + BingMapsURLParameters);

                var optimizedRoute = Utility.GetBingMapsApiRouteResponse(BingMapsApiUrl);
                // A null route response throws, so no partial entities are returned.
                if (optimizedRoute == null)
                    throw new Exception(Constants.RouteNotFound);
                if (tracer != null)
                    tracer.Trace($"{Constants.RoutePath}");
                string routePath = string.Empty;
                // The loop runs Count + 1 times, from 0 to Count inclusive, so 3 accounts give
                // four waypoint entries.
                for (int i = 0; i <= request.ListOfAccounts.Count; i++)
                {
                    routePath += string.Format(Constants.RoutePathWaypoint, i);
                }
                //Remove last separator from route path
                routePath = routePath.Substring(0, routePath.Length - 1);
                if (tracer != null)
                    tracer.Trace($"{Constants.RouteOptimizationEntitys}");
                List<Entity> routeOptimizationEntites = new List<Entity>();
                foreach (var account in request.ListOfAccounts)
                {
                    if (tracer != null)
                        tracer.Trace($"{Constants.CreatingEntities}" + entityName);
                    Entity entity = new Entity(entityName);
                    entity.Id = account.accountid;
                    // The account id is also stored under an attribute named from entityName and
                    // Constants.ParentAccountId.
                    entity.Attributes.Add(entityName + Constants.ParentAccountId, entity.Id);
                    // Distance and durations belong to the whole route, so every entity in the
                    // list carries the same three values.
                    entity.Attributes.Add(Constants.AccountDistance, optimizedRoute.TravelDistance);
                    entity.Attributes.Add(Constants.AccountDuration, optimizedRoute.TravelDuration);
                    entity.Attributes.Add(Constants.TravelDurationTraffic, optimizedRoute.TravelDurationTraffic);
                    entity.Attributes.Add(Constants.AccountRoutePath, routePath);
                    // The count is stored as text, unlike the numeric origin and destination.
                    entity.Attributes.Add(Constants.AccountsCount, request.ListOfAccounts.Count.ToString());
                    entity.Attributes.Add(Constants.AccountLatitude, account.address1_latitude);
                    entity.Attributes.Add(Constants.AccountLongitude, account.address1_longitude);
                    entity.Attributes.Add(Constants.AccountName, account.name);
                    entity.Attributes.Add(Constants.AccountTelephone, account.telephone1);
                    entity.Attributes.Add(Constants.AccountFullAddress, account.fulladdress);
                    entity.Attributes.Add(Constants.AccountOrigin, request.ListOfAccounts.IndexOf(account) + 1);
                    // Each leg runs to the next waypoint; with 3 accounts the origins are 1, 2, 3 and
                    // the destinations 2, 3, 4, the last being the return to the start.
                    entity.Attributes.Add(Constants.AccountDestination, request.ListOfAccounts.IndexOf(account) + 2);
                    routeOptimizationEntites.Add(entity);

                }
                // Entities follow the order of ListOfAccounts as sent, and each carries the same
                // route path string.
                return routeOptimizationEntites;
            }
            catch { throw; }
        }
    }

}
