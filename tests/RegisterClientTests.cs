/*
 * Starts a local registration server on a free loopback port and calls each operation of the
 * registration client against it. The server is expected to refuse every call with a fault. Its
 * log of operation names must show that all five requests arrived in the order they were made.
 */
using System;
using System.ServiceModel;
using RegistrationService;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class RegisterClientTests
    {
        [Fact]
        public void EveryCallReachesTheRegistrationServiceAndItsRefusalReachesTheCaller()
        {
            int port = Host.FreePort();
            using (var server = new RegistrationServer(port))
            {
                var client = new RegisterClient(new BasicHttpBinding(), new EndpointAddress(server.Address));
                var org = new OrgFeatureInfo { OrgId = Guid.NewGuid(), UniqueOrgName = "contoso", FeatureCode = "PST" };
                var version = new VersionInfo();
                // One out variable is shared by all calls; its value is never checked because each
                // call throws.
                ErrorCode err;
                var calls = new Action[]
                {
                    () => client.Retrieve(org, version, out err),
                    () => client.Submit(org, version, new RegFormValues(), "eula", "https://contoso.crm.example/", "count", "Contoso", out err),
                    () => client.SubmitCRMCredentials(org, version, new CRMLoginCredentials(), "count", out err),
                    () => client.Unsubscribe(org, version, out err),
                    () => client.GetLicenseKey(org, version, "3", out err)
                };

                foreach (var call in calls)
                {
                    // Each call must raise a FaultException whose message equals the server's
                    // refusal text.
                    Assert.Equal(RegistrationServer.Refusal, Assert.ThrowsAny<FaultException>(call).Message);
                }
                Assert.Equal(new[] { "Retrieve", "Submit", "SubmitCRMCredentials", "Unsubscribe", "GetLicenseKey" }, server.Calls);
            }
        }
    }
}
