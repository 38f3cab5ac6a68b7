/*
 * Runs two extensions through the host. The bulk-delete extension's Initialize call must return an
 * app link built from the web application address and the id of the app module found by unique
 * name. The support-form extension, whose settings follow its type name as semicolon-separated
 * pairs, must report organisation, current user, active user count and add-on details, or a
 * failure when a setting is missing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.Registration;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class ExtensionPluginTests
    {
        private const string BulkDelete = "TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions.BulkDeleteJobExtension";
        /// <summary>
        /// Settings after the type name are Name=Value pairs split by semicolons; the
        /// missing-parameter test removes Feature_Portal by replacing this exact text.
        /// </summary>
        private const string SupportForm = "TelriNia.Xrm.PowerPack.Registration.SupportFormExtension;Feature_Code=PATB;AddOn_Name=Admin Toolbelt;" +
            "AddOn_Version=1.2;Feature_Support=https://support.example/;Feature_Portal=https://portal.example/";

        [Fact]
        public void InitializeReturnsTheAdminToolbeltAppLink()
        {
            var host = new Host();
            var appId = host.Add("appmodule", ("uniquename", "poatb_PowerAdminToolbelt"));

            Assert.Equal("https://contoso.crm.example/main.aspx?appid=" + appId, host.RunExtension(BulkDelete, "methodName=Initialize"));
        }

        [Fact]
        public void SupportDialogReportsOrganisationUserAndAddOn()
        {
            var host = new Host();
            // The calling user's record is created under the context's user id, so the extension
            // can read that user's names and email.
            host.Service.Create(new Entity("systemuser", host.Context.UserId)
            {
                ["firstname"] = "Ada", ["lastname"] = "Lovelace", ["internalemailaddress"] = "ada@contoso.example", ["isdisabled"] = false
            });
            // A disabled second user is not counted, which gives UserCount 1.
            host.Add("systemuser", ("isdisabled", true));
            // The feature row for PATB supplies the support page, and the answer uses it instead
            // of the Feature_Support setting.
            host.Add("pp_regfeature", ("pp_featurecode", "PATB"), ("pp_config", "https://help.example/"));

            string json = host.RunExtension(SupportForm, null);

            Assert.Contains("\"Success\":true", json);
            Assert.Contains("\"OrgName\":\"contoso\"", json);
            Assert.Contains("\"OrgVersion\":\"9.2.0.0\"", json);
            Assert.Contains("\"UserCount\":1", json);
            Assert.Contains("\"UserFirstName\":\"Ada\"", json);
            Assert.Contains("\"UserEmailAddress\":\"ada@contoso.example\"", json);
            Assert.Contains("\"FeatureCode\":\"PATB\"", json);
            Assert.Contains("\"PowerPackName\":\"Admin Toolbelt\"", json);
            Assert.Contains("\"PowerPackVersion\":\"1.2\"", json);
            // Slashes appear escaped with a backslash in the JSON text.
            Assert.Contains("\"SupportPageUrl\":\"https:\\/\\/help.example\\/\"", json);
            Assert.Contains("\"FeaturePortalUrl\":\"https:\\/\\/portal.example\\/\"", json);
        }

        [Fact]
        public void SupportDialogReportsAMissingParameter()
        {
            var host = new Host();
            host.Service.Create(new Entity("systemuser", host.Context.UserId));

            // Removing Feature_Portal leaves the settings incomplete.
            string json = host.RunExtension(SupportForm.Replace(";Feature_Portal=https://portal.example/", ""), null);

            Assert.Contains("\"Success\":false", json);
            Assert.Contains("Missing POExtension configuration", json);
            // Constructing the extension directly with a null configuration throws at once.
            Assert.Equal("POExtension configuration parameters were not found.",
                Assert.Throws<InvalidPluginExecutionException>(() => new SupportFormExtension(null)).Message);
        }
    }
}
