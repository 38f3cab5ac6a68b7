/*
 * Collects organization, user and feature details for a support dialog during a Dataverse plug-in
 * call and returns them as the string produced by the inherited ToJSONString. It also encrypts a
 * report of the active user count with an RSA public key. Execute takes the tracing service,
 * execution context and service factory from the provider. It then fills private fields in a fixed
 * order: organization info and user info through the caller's service, and feature info through a
 * service created for a null user id. The DataMember properties only read those fields, so they
 * hold values only after Execute has run. UserCount builds a pipe-separated report, encrypts it
 * block by block and returns it as Base64.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System.Reflection;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Holds one support-dialog result: every public property reads a private field that Execute
    /// writes, and the constructor only stores configuration.
    /// </summary>
    [DataContract]
    public class SupportFormExtension : POExtension
    {
        string _errMessage;
        Guid _orgId;
        string _orgName;
        string _orgVersion;
        Guid _userId;
        string _userFirstName;
        string _userLastName;
        string _userEmail;
        string _featureCode;
        string _addonName;
        string _addonVersion;
        int _userCount;
        string _supportPage;
        string _featurePortalUrl;
        bool _success;
        /// <summary>
        /// Configuration for the feature lookup; the keys Feature_Code, AddOn_Name, AddOn_Version,
        /// Feature_Support and Feature_Portal must all be present, or Execute reports failure.
        /// </summary>
        private readonly Dictionary<string, string> extParams;
        private const string extProgNotFound = "POExtension configuration parameters were not found.";

        public SupportFormExtension(Dictionary<string, string> extensionParams)
        {
            // A null dictionary is rejected at construction; an empty one is accepted and only
            // fails later, inside Execute.
            if (extensionParams == null)
            {
                throw new InvalidPluginExecutionException(extProgNotFound);
            }
            this.extParams = extensionParams;
        }

        /// <summary>
        /// Each property keeps a set accessor because data contract serialization needs one on
        /// DataMember properties; the accessor discards the value, so only Execute changes these
        /// results.
        /// </summary>
        [DataMember]
        public bool Success { get 
            {
                return _success;
            } set 
            {
            } }
        /// <summary>
        /// Set from ex.ToString() when Execute fails, so it carries the exception type and stack
        /// trace; a later successful call does not clear it.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get 
            {
                return _errMessage;
            } set 
            {
            } }
        [DataMember]
        public Guid OrgId { get 
            {
                return _orgId;
            } set 
            {
            } }
        [DataMember]
        public string OrgName { get 
            {
                return _orgName;
            } set 
            {
            } }
        [DataMember]
        public string OrgVersion { get 
            {
                return _orgVersion;
            } set 
            {
            } }
        [DataMember]
        public Guid UserId { get 
            {
                return _userId;
            } set 
            {
            } }
        [DataMember]
        public string UserFirstName { get 
            {
                return _userFirstName;
            } set 
            {
            } }
        [DataMember]
        public string UserLastName { get 
            {
                return _userLastName;
            } set 
            {
            } }
        [DataMember]
        public string UserEmailAddress { get 
            {
                return _userEmail;
            } set 
            {
            } }
        [DataMember]
        public string FeatureCode { get 
            {
                return _featureCode;
            } set 
            {
            } }
        [DataMember]
        public string PowerPackName { get 
            {
                return _addonName;
            } set 
            {
            } }
        [DataMember]
        public string PowerPackVersion { get 
            {
                return _addonVersion;
            } set 
            {
            } }
        [DataMember]
        public int UserCount { get 
            {
                return _userCount;
            } set 
            {
            } }
        [DataMember]
        public string SupportPageUrl { get 
            {
                return _supportPage;
            } set 
            {
            } }
        /// <summary>
        /// Comes straight from the Feature_Portal configuration value and is the one result that
        /// Execute never traces.
        /// </summary>
        [DataMember]
        public string FeaturePortalUrl { get 
            {
                return _featurePortalUrl;
            } set 
            {
            } }

        /// <summary>
        /// Returns a result string in every case. Any exception from the three lookups is caught,
        /// Success becomes false, and fields filled by earlier steps keep their values. For
        /// example, if the user retrieve fails, OrgName and OrgVersion are set but the user and
        /// feature fields stay null on a new instance.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            ITracingService tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            IPluginExecutionContext pCntx = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory orgFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // Passing null to the factory creates a service that runs as the system user; only the
            // feature-configuration query uses it.
            IOrganizationService svcAdmin = orgFactory.CreateOrganizationService(null);

            tracer.Trace("SupportDialogLoadExt.Execute start " + DateTime.Now.ToString());
            tracer.Trace(string.Format("Correlation Id={0}, Operation Id={1}", pCntx.CorrelationId, pCntx.OperationId));

            try
            {
                tracer.Trace("Retrieving OrganizationInfo");
                _orgId = pCntx.OrganizationId;
                tracer.Trace(String.Format("_orgId={0}", _orgId));
                // The caller's svc is passed here, so the org lookups run with the caller's
                // permissions.
                Execute_RetrieveOrgInfo(pCntx, svc, tracer, out _orgName, out _orgVersion, out _userCount);
                tracer.Trace(String.Format("_orgName={0}", _orgName ?? "NULL"));
                tracer.Trace(String.Format("_orgVersion={0}", _orgVersion ?? "NULL"));
                // UserCount here resolves to the property, not to the UserCount class below, and
                // reads the field just filled.
                tracer.Trace(String.Format("_userCount={0}", UserCount));

                tracer.Trace("Retrieving UserInfo");
                // The lookup uses the caller's service, so a caller who cannot read systemuser
                // records ends the call with Success false.
                _userId = pCntx.UserId;
                tracer.Trace(String.Format("_userId={0}", _userId));
                Execute_RetrieveUserInfo(_userId, svc, tracer, out _userFirstName, out _userLastName, out _userEmail);
                tracer.Trace(String.Format("_userFirstName={0}", _userFirstName ?? "NULL"));
                tracer.Trace(String.Format("_userLastName={0}", _userLastName ?? "NULL"));
                tracer.Trace(String.Format("_userEmail={0}", _userEmail ?? "NULL"));

                tracer.Trace("Retrieving AddonInfo");
                Execute_RetrieveOrgFeatureInfo(extParams, svcAdmin, tracer, out _featureCode, out _addonName, out _addonVersion, out _supportPage, out _featurePortalUrl);
                tracer.Trace(String.Format("_featureCode={0}", _featureCode ?? "NULL"));
                tracer.Trace(String.Format("_addonName={0}", _addonName ?? "NULL"));
                tracer.Trace(String.Format("_addonVersion={0}", _addonVersion ?? "NULL"));
                tracer.Trace(String.Format("_supportPage={0}", _supportPage ?? "NULL"));
                // Reached only when all three lookups finished without throwing.
                _success = true;
                tracer.Trace(string.Format("Success={0}", Success));
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception: " + ex.ToString());
                _success = false;
                _errMessage = ex.ToString();
            }
            finally
            {
                tracer.Trace("SupportDialogLoadExt.Execute end " + DateTime.Now.ToString());
            }
            // Built after the finally block, so the returned string reflects either the success
            // state or the failure state.
            return ToJSONString();
        }

        /// <summary>
        /// Both requests are sent before any out value is assigned; if either one throws, nothing
        /// is written, and the exception is traced and rethrown to Execute.
        /// </summary>
        private void Execute_RetrieveOrgInfo(IPluginExecutionContext pCntx, IOrganizationService svc, ITracingService tracer,
            out string orgName, out string orgVersion, out int user_count)
        {
            try
            {
                tracer.Trace("Querying org info");
                RetrieveCurrentOrganizationResponse res = (RetrieveCurrentOrganizationResponse)svc.Execute(new RetrieveCurrentOrganizationRequest());
                tracer.Trace("Querying org resources");
                RetrieveOrganizationResourcesResponse res1 = (RetrieveOrganizationResourcesResponse)svc.Execute(new RetrieveOrganizationResourcesRequest());
                tracer.Trace("extracting data from response");
                // The context's organization name takes precedence; the unique name from the
                // response is used only when the context gives null.
                orgName = pCntx.OrganizationName ?? res.Detail.UniqueName;
                tracer.Trace("setting org version");
                orgVersion = res.Detail.OrganizationVersion;
                tracer.Trace("setting current number of users");
                user_count = res1.OrganizationResources.CurrentNumberOfActiveUsers;
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception:" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads five configuration values, then replaces the support site with pp_config from the
        /// first pp_regfeature record whose pp_featurecode equals the feature code. For example, if
        /// Feature_Support holds one address and a matching record holds another in pp_config,
        /// supportSite returns the record's value; if no record matches, the configured value is
        /// kept.
        /// </summary>
        private void Execute_RetrieveOrgFeatureInfo(
            Dictionary<string, string> cfgValues, IOrganizationService svcAdmin, ITracingService tracer,
            out string featureCode, out string addonName, out string addonVersion, out string supportSite, out string featurePortalUrl)
        {
            supportSite = null;
            try
            {
                tracer.Trace("Start of Execute_RetrieveOrgFeatureInfo");
                // The || chain stops at the first missing key, so the exception does not say which
                // key was absent; empty strings pass this check.
                if (!cfgValues.TryGetValue("Feature_Code", out featureCode) ||
                    !cfgValues.TryGetValue("AddOn_Name", out addonName) ||
                    !cfgValues.TryGetValue("AddOn_Version", out addonVersion) ||
                    !cfgValues.TryGetValue("Feature_Support", out supportSite) ||
                    !cfgValues.TryGetValue("Feature_Portal", out featurePortalUrl))
                {
                    throw new ArgumentException("Missing POExtension configuration");
                }

                // Only the feature code is checked for blank values because it drives the query;
                // the other four values may be empty or whitespace.
                if (String.IsNullOrWhiteSpace(featureCode))
                {
                    throw new ArgumentException("Feature code is not configured for processing");
                }
                tracer.Trace("Querying config data");

                QueryExpression queryC = new QueryExpression("pp_regfeature");
                queryC.ColumnSet = new ColumnSet(new string[] { "pp_config" });
                queryC.Criteria.AddCondition("pp_featurecode", ConditionOperator.Equal, featureCode);

                EntityCollection rc = svcAdmin.RetrieveMultiple(queryC);
                // If several records share the feature code, the first one returned is used, and
                // the query sets no order.
                Entity entC = rc.Entities.FirstOrDefault();
                // A missing record or a missing column leaves supportSite at the configured
                // Feature_Support value.
                if (entC != null && entC.Contains("pp_config"))
                {
                    supportSite = entC.GetAttributeValue<string>("pp_config");
                }

            }
            catch (Exception ex)
            {
                tracer.Trace("Exception: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Retrieve throws if no user record has this id; absent name or email attributes come back
        /// as null, which Execute traces as NULL.
        /// </summary>
        private void Execute_RetrieveUserInfo(Guid userId, IOrganizationService svc, ITracingService tracer,
            out string userFirstName, out string userLastName, out string userEmailAddress)
        {
            try
            {
                tracer.Trace("Retrieving UserInfo");
                Entity user = svc.Retrieve("systemuser", userId, new ColumnSet(new string[] { "firstname", "lastname", "internalemailaddress" }));
                tracer.Trace("Retrieved User");
                userFirstName = user.GetAttributeValue<string>("firstname");
                userLastName = user.GetAttributeValue<string>("lastname");
                userEmailAddress = user.GetAttributeValue<string>("internalemailaddress");
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception:" + ex.ToString());
                throw;
            }
        }
    }

    /// <summary>
    /// Static helpers that report the organization's active user count, either as a plain number or
    /// as an RSA-encrypted string.
    /// </summary>
    public class UserCount {
        private const string pmod = "PublicKeyModulus";
        private const string emod = "PublicExponent00";

        /// <summary>
        /// Built once, when the class is first used, from the Base64 constants read as unsigned
        /// big-endian integers; the false argument marks it as a public key, so here it only
        /// encrypts.
        /// </summary>
        private static readonly Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters rsaPubKeyObj =
            new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(pmod)),
                new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(emod)));

        public static string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
        {
            // Pipes are removed from the organization name because the report uses | to separate
            // its fields.
            string tenant = ofinfo.UniqueOrgName.Replace("|", "");
            // The fields, in order, are the current UTC time from DateTime.ToBinary, the feature
            // code, the organization id, the cleaned organization name and a live active user
            // count taken through the service passed in.
            string strSendCount = DateTime.UtcNow.ToBinary() + "|" + ofinfo.FeatureCode + "|" + ofinfo.OrgId.ToString() + "|" + tenant + "|" + UserCount.GetCount(svcAdmin).ToString();

            //Convert the inData to a byte array
            UnicodeEncoding ByteConverter = new UnicodeEncoding();
            // A default UnicodeEncoding gives UTF-16 little-endian, two bytes per character, so a
            // 150-character report becomes 300 bytes.
            byte[] bytSendCount = ByteConverter.GetBytes(strSendCount);

            //Pkcs1Encoding vs OaepEncoding?  Pkcs1.size is smaller
            var crypto = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine());

            //Init the encryption engine
            crypto.Init(true, rsaPubKeyObj);

            //Determine the maximum block size for the encoding used 
            int iInBlockSize = crypto.GetInputBlockSize();
            // PKCS#1 padding shrinks the input block: for a 2048-bit modulus, each block takes 245
            // bytes in and gives 256 bytes out.
            int iOutBlockSize = crypto.GetOutputBlockSize();
            List<byte> ciphertext = new List<byte>();//Where the Encrypted Results will go
            // Each slice is encrypted separately and the outputs are joined; in the 300-byte
            // example, slices of 245 and 55 bytes give 512 bytes of ciphertext, which is 684
            // Base64 characters.
            for (int i = 0; i < bytSendCount.Length; i += iInBlockSize)
            {
                int iChunkSize = Math.Min(iInBlockSize, bytSendCount.Length - i);
                byte[] chunk = crypto.ProcessBlock(bytSendCount, i, iChunkSize); //This is result of the encryption encoding
                // This check keeps the joined output a whole number of fixed-size blocks; a block
                // of any other length aborts the call with an exception.
                if (chunk.Length != iOutBlockSize)
                {
                    throw new Exception("length about..");
                }
                ciphertext.AddRange(chunk);
            }
            //return the encrypted content as a base 64 string
            return Convert.ToBase64String(ciphertext.ToArray());
        }

        /// <summary>
        /// Sends the same organization resources request as Execute_RetrieveOrgInfo through the
        /// service passed in, and returns the active user count from the response.
        /// </summary>
        public static int GetCount(IOrganizationService svcAdmin)
        {
            RetrieveOrganizationResourcesResponse res1 = (RetrieveOrganizationResourcesResponse)svcAdmin.Execute(new RetrieveOrganizationResourcesRequest());
            return res1.OrganizationResources.CurrentNumberOfActiveUsers;
        }
    }
}
