/*
 * Exercises the sales toolbelt's nearby-accounts search, route optimization, request parsing and
 * licence check against a Bing Maps server on a free local port. One BingMapsFixture is shared by
 * every test in the collection. Its server records each request text, and each test clears that
 * log first, so checks on what was sent see only that test's calls. Host holds the accounts,
 * supplies the services, runs the plug-in and collects its trace lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using BingMaps;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    /// <summary>
    /// Starts the Bing Maps stand-in on 127.0.0.1 and points the setting at it before the sales
    /// toolbelt reads it.
    /// </summary>
    public class BingMapsFixture : IDisposable
    {
        public BingMapsFixture()
        {
            int port = Host.FreePort();
            Server = new BingMapsServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.json"));
            // This must happen before Constants is first used, because Constants.BingApiUrl reads
            // the variable only once.
            Environment.SetEnvironmentVariable("BING_MAPS_API_URL", "http://127.0.0.1:" + port + "/REST/v1/");
        }

        public BingMapsServer Server { get; }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// Tests in one collection share a single fixture and do not run in parallel with each other,
    /// so two tests never fill the request log at once.
    /// </summary>
    [CollectionDefinition("Bing Maps")]
    public class BingMapsCollection : ICollectionFixture<BingMapsFixture>
    {
    }

    [Collection("Bing Maps")]
    public class SalesToolbeltTests
    {
        private readonly BingMapsFixture _bing;

        public SalesToolbeltTests(BingMapsFixture bing)
        {
            _bing = bing;
            // xUnit builds a new instance for each test, so clearing here empties the shared log
            // before every test.
            _bing.Server.Requests.Clear();
        }

        /// <summary>
        /// Each account is named after its address line in upper case, which is how tests pick one
        /// out. Every account is in WA.
        /// </summary>
        private static Host WithAccounts(params (string Line, string Postal, string Country)[] accounts)
        {
            var host = new Host();
            foreach (var a in accounts)
            {
                host.Add("account", ("name", a.Line.ToUpper()), ("address1_line1", a.Line), ("address1_postalcode", a.Postal),
                    ("address1_stateorprovince", "WA"), ("address1_country", a.Country));
            }
            return host;
        }

        private static List<Entity> Nearby(Host host, double latitude, double longitude, double distance)
        {
            var request = new PerformActionRequest { BingMapsKey = "key", Latitude = latitude, Longitude = longitude, Distance = distance };
            return new NearByAccounts(request, host.Services.Tracing).RetrieveRecordsWithInXMiles(host.Service);
        }

        [Fact]
        public void NearbyAccountsAreThoseWithinTheDrivingDistance()
        {
            var host = WithAccounts(("1 Microsoft Way", "98052", "United States"), ("500 108th Ave NE", "98004", "US"), ("1000 Olive Way", "98201", "United States"));

            // With a distance of 10 the 98201 account is expected to be dropped. The kept accounts
            // carry Traveldistance, Travelduration and the coordinates the service returned.
            var found = Nearby(host, 47.64, -122.13, 10);

            Assert.Equal(new[] { "1 Microsoft Way", "500 108th Ave NE" }, found.Select(a => (string)a["address1_line1"]).OrderBy(n => n));
            var account = found.Single(a => (string)a["name"] == "1 MICROSOFT WAY");
            Assert.InRange((double)account["Traveldistance"], 0.5, 1.0);
            Assert.True((double)account["Travelduration"] > 0);
            Assert.Equal(47.6423, account["Latitude"]);
            Assert.Equal(-122.1391, account["Longitude"]);
        }

        [Fact]
        public void AccountsOutsideThePostalAreaOrCountryAreNotLookedUp()
        {
            var host = WithAccounts(("15255 NE 40th St", "98052", "United States"), ("1 Pioneer Sq", "97204", "United States"), ("98 Main St", "98000", "Canada"));

            // A distance of 1000 stops distance from being the filter. The 97204 and Canadian
            // accounts must not even be looked up, as the request log shows.
            var found = Nearby(host, 47.64, -122.13, 1000);

            Assert.Equal("15255 NE 40th St", found.Single()["address1_line1"]);
            Assert.DoesNotContain(_bing.Server.Requests, r => r.Contains("Pioneer") || r.Contains("98 Main"));
        }

        [Fact]
        public void AnAccountAtTheCallersOwnPointIsLeftOut()
        {
            var host = WithAccounts(("1 Microsoft Way", "98052", "United States"), ("15255 NE 40th St", "98052", "United States"));

            // The caller stands at the coordinates the service gives for 1 Microsoft Way, so that
            // account is expected to be left out.
            var found = Nearby(host, 47.6423, -122.1391, 10);

            Assert.Equal("15255 NE 40th St", found.Single()["address1_line1"]);
        }

        [Fact]
        public void AnAccountTheServiceCannotFindIsLeftOutAndReservedCharactersReachIt()
        {
            var host = WithAccounts(("2 Nowhere Rd", "98052", "United States"));
            host.Add("account", ("name", "Lake"), ("address1_line1", "1 Lake St #200"), ("address1_city", "Kirkland"), ("address1_postalcode", "98033"), ("address1_country", "US"));

            // The unknown address gets no result and is dropped. The '#' must arrive intact:
            // unencoded, it would start a URL fragment and cut off the rest of the query,
            // including key=key.
            var found = Nearby(host, 47.64, -122.13, 20);

            Assert.Equal("1 Lake St #200", found.Single()["address1_line1"]);
            Assert.Contains(_bing.Server.Requests, r => r.Contains("locality=Kirkland&postalCode=98033&addressLine=1 Lake St #200&key=key"));
        }

        private static RouteOptimizationRequest Route(int count)
        {
            // Account i takes address i mod 3 and latitude 47 + i, so Route(26) repeats the three
            // addresses.
            var addresses = new[] { "1 Microsoft Way, Redmond, WA 98052", "500 108th Ave NE, Bellevue, WA 98004", "400 Broad St, Seattle, WA 98109" };
            return new RouteOptimizationRequest
            {
                BingMapsKey = "key", Latitude = 47.64, Longitude = -122.13,
                ListOfAccounts = Enumerable.Range(0, count).Select(i => new AccountAddress
                {
                    accountid = Guid.NewGuid(), name = "Account " + i, fulladdress = addresses[i % 3], address1_latitude = 47 + i, address1_longitude = -122
                }).ToList()
            };
        }

        [Fact]
        public void RouteGoesThroughEveryAccountAndBack()
        {
            var request = Route(3);

            // Expected results: one record per account, with origins 1 to 3 and destinations 2 to
            // 4. Every record has the same path and count, and each record id equals its account
            // id. There is exactly one service call, whose waypoints go from the start, through
            // the addresses in list order, and back to the start as wp.4.
            var records = request.GetRoute(Constants.RouteOptimizationAccountEntity);

            Assert.Equal(3, records.Count);
            Assert.Equal(new[] { 1, 2, 3 }, records.Select(r => (int)r[Constants.AccountOrigin]));
            Assert.Equal(new[] { 2, 3, 4 }, records.Select(r => (int)r[Constants.AccountDestination]));
            Assert.All(records, r => Assert.Equal("0,1,2,3", r[Constants.AccountRoutePath]));
            Assert.All(records, r => Assert.Equal("3", r[Constants.AccountsCount]));
            Assert.InRange((double)records[0][Constants.AccountDistance], 30, 45);
            Assert.Equal(request.ListOfAccounts[1].accountid, records[1].Id);
            Assert.Equal(records[1].Id, records[1]["sproutintel_routeoptimizationaccountid"]);
            Assert.Equal("Account 1", records[1][Constants.AccountName]);
            string sent = _bing.Server.Requests.Single();
            Assert.Contains("wp.0=47.64,-122.13&wp.1=1 Microsoft Way", sent);
            Assert.Contains("&wp.3=400 Broad St, Seattle, WA 98109&wp.4=47.64,-122.13&key=key", sent);
        }

        [Fact]
        public void ARouteAddressIsSentWholeAndAnUnknownOneIsRefused()
        {
            var request = Route(1);
            // A reserved '#' in a full address must not stop a route being found. An address the
            // service cannot place makes GetRoute throw with the RouteNotFound text.
            request.ListOfAccounts[0].fulladdress = "1 Lake St #200, Kirkland, WA 98033";

            Assert.Single(request.GetRoute(Constants.RouteOptimizationAccountEntity));
            request.ListOfAccounts[0].fulladdress = "2 Nowhere Rd";
            Assert.Equal(Constants.RouteNotFound, Assert.Throws<Exception>(() => request.GetRoute(Constants.RouteOptimizationAccountEntity)).Message);
        }

        [Fact]
        public void ARequestKeepsItsAccentedNames()
        {
            // Accented characters must come through the JSON parse unchanged.
            var request = JSONSerialization.DeSerializeJson<PerformActionRequest>("{\"ListOfAccounts\":[{\"name\":\"Café Müller\"}]}");

            Assert.Equal("Café Müller", request.ListOfAccounts[0].name);
        }

        [Fact]
        public void MoreThanTwentyFiveAccountsAreRefusedAndNoListGivesNothing()
        {
            // 26 accounts is over the limit of 25 and throws, while a request without a list
            // returns null. Neither case may call the service.
            Assert.Equal(Constants.MaxNoOfAccounts, Assert.Throws<Exception>(() => Route(26).GetRoute(Constants.RouteOptimizationAccountEntity)).Message);
            Assert.Null(new RouteOptimizationRequest().GetRoute(Constants.RouteOptimizationAccountEntity));
            Assert.Empty(_bing.Server.Requests);
        }

        [Fact]
        public void PerformActionKeepsTheLicenceCheckInForce()
        {
            var host = WithAccounts(("1 Microsoft Way", "98052", "United States"));
            // The request JSON is XML-escaped because it sits inside the condition's value
            // attribute, where unescaped quotes would end the attribute.
            string request = "{\"ActionType\":\"" + Constants.NearbyAccounts + "\",\"BingMapsKey\":\"key\",\"Distance\":10,\"Latitude\":47.64,\"Longitude\":-122.13,\"LicenseKey\":\"AAAAAAAAAAAAAAAA\"}";
            host.Context.InputParameters["Query"] = new FetchExpression("<fetch><entity name=\"account\"><filter><condition attribute=\"name\" operator=\"eq\" value=\""
                + SecurityElement.Escape(request) + "\" /></filter></entity></fetch>");

            // With this licence key the action is expected to stop at the licence check. That
            // means no output collection, an error or no-key trace line, and no Bing call.
            host.Run(new PerformAction());

            Assert.False(host.Context.OutputParameters.Contains(Constants.BusinessEntityCollection));
            Assert.Contains(host.Services.Tracing.Lines, l => l.StartsWith(Constants.Error) || l.StartsWith(Constants.NoKeyRegistered));
            Assert.Contains(Constants.VerifyingLicenseKeyAndFeatureFlag, host.Services.Tracing.Lines);
            Assert.Empty(_bing.Server.Requests);
        }
    }
}
