/*
 * Checks that a stored license key is signed for this organization, this feature and its own
 * expiration date, and that the date has not passed. It also defines serializable descriptions of
 * assemblies, plugins and steps. ConfirmRegistration or a LicenseKeyStatus constructor runs
 * GetStatus, which uses static state so that only one thread works out the status at a time and
 * threads that waited reuse the last result. DetermineStatus trusts a positive result for ten
 * minutes. Otherwise it reads the newest key record through the organization service and validates
 * it; if that key is not registered, it asks for a newer key, from a caller-supplied source or
 * from a companion record. The outcome is held in Success, Status and ErrorMessage, which
 * ToJSONString serializes.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;


namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Serializable description of an assembly, its plugins and an assembly-level diagnostic flag.
    /// </summary>
    [DataContract]
    public class Assembly
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<Plugin> Plugins { get; set; }

        [DataMember]
        public bool IsDiagnosticMode { get; set; }
    }

    /// <summary>
    /// Serializable plugin entry that keeps its included steps and excluded steps in two separate
    /// lists.
    /// </summary>
    [DataContract]
    public class Plugin
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<Step> Steps { get; set; }

        [DataMember]
        public List<Step> ExcludedSteps { get; set; }
    }

    /// <summary>
    /// Serializable step, identified by id and name and bound to a message name and an entity
    /// logical name, with its own diagnostic flag.
    /// </summary>
    [DataContract]
    public class Step
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string MessageName { get; set; }

        [DataMember]
        public string EntityLogicalName { get; set; }

        [DataMember]
        public bool IsDiagnosticMode { get; set; }
    }

    #region PowerAuth Server Sync license support

    /// <summary>
    /// Thrown by ConfirmRegistration, carrying StatusMessage, when the registration is not
    /// confirmed.
    /// </summary>
    public class NoCurrentRegistrationException : Exception
    {
        public NoCurrentRegistrationException(string strMessage) : base(strMessage) { }
    }


    #region ConfigEntity and LicenseKeyStatus classes
    /// <summary>
    /// Serializable set of four strings: a table name and the names of its id, name and value
    /// fields.
    /// </summary>
    [DataContract]
    public class ConfigEntity
    {
        [DataMember]
        public string IdField { get; set; }

        [DataMember]
        public string NameField { get; set; }

        [DataMember]
        public string ValueField { get; set; }

        [DataMember]
        public string Table { get; set; }
    }


    /// <summary>
    /// Works out the license state in its constructors. Only Success, Status and ErrorMessage are
    /// data members, so they are the only values ToJSONString emits.
    /// </summary>
    [DataContract]
    public class LicenseKeyStatus
    {
        // special flag statuses
        public static readonly string REGISTERED = "REGISTERED";
        /// <summary>
        /// Reported with Success true when no stored key record or key value exists. It is a valid
        /// outcome, not an error.
        /// </summary>
        public static readonly string NOTREGISTERED = "NOTREGISTERED";
        /// <summary>
        /// Reported with Success true when the signature matches but the expiration date is earlier
        /// than the current UTC time.
        /// </summary>
        public static readonly string EXPIRED = "EXPIRED";

        protected bool m_bSuccess = false;
        protected string m_strStatus = null;
        protected string m_strErrorMessage = null;

        // internal values
        protected string m_strLicenseKey = null;

        /// <summary>
        /// Names the table, name field, name value and value field that CheckLicenseKey and
        /// UpdateKeyFromPOExtension query.
        /// </summary>
        protected ConfigEntityInfo m_ceinfoLicenseKey = null;
        protected string m_strFeatureCode = null;

        protected Microsoft.Xrm.Sdk.IPluginExecutionContext zm_ctxt = null;

        protected Guid m_idOrg = Guid.Empty;
        protected string m_strUniqueOrgName = null;

        protected Microsoft.Xrm.Sdk.IOrganizationService m_svc = null;


        /// <summary>
        /// Public RSA key (the first argument is false), built from two unsigned big-endian byte
        /// arrays taken as modulus and exponent. ValidateKeyGetExpirationDateBouncyCastle uses it
        /// to recover the signed digest from a key's signature.
        /// </summary>
        private static readonly RsaKeyParameters parameters = new RsaKeyParameters(false,
            new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String("k6e0dXA7Hyg5q/wFnNhaRXXgLDwWz4JeeGyxf62gheDrhyGpbGcM3QGnqa6KaEyNJqgEuxf3Wrz+12lLHygZaoz2XqCLLq1iS7Isb4hhAKQJ7T7749RUqKpijJ1RawX1Qg/LNIG1Q9yjlFTVwTjJRf3QRs9ZGh1wmz0iO0Q7IBOM458qom+8Rn8Bo2MSV5A4UDtJC2AYvB8oaLzQUMkF6BVA51HRJp2kGS4VWcHACbVSOVD4w68wWl7tLwYqjsVPdSqXl6/EfVftvTGDoF0UShhYaB3uYkbJrv9Q8faNDsEG8MnwXTvWpZJZJaBCvWokRdGjogmU7yDyy7BUn2PQwQ==")),
            new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String("NFkpZzmbCpS6CJhshYLO5ONWf5FSlEl4zNSXtCwrPSKUfn8zKE7u8fs0Hjb/o4yEQtbpsZkb+ty4N13m6xjuaGb3S5sakq0ZFKFFK1BdLPgobPaKusOCW1+ooEE0I2jfA1ldbWWng/196kjVMEGL9x2CJoUACSUeB68mTbbtkY7r5fP7idbKS1tRJWgdeLKr7yJZtP0SbvT29hao2qcbnZVSbzQRoYCs2FBFP9ilMulP80dR9zpowXA9QR5hk2dnuA9Du5JuL9SdWx3S2vngDIvcy0pPy0Guhrm8v/Su4c=")));

        /// <summary>
        /// A positive result is trusted for ten minutes before the key is checked again.
        /// </summary>
        protected static readonly TimeSpan s_tsTrustLastPositiveResult = new TimeSpan(0, 10, 0);
        /// <summary>
        /// Starts at DateTime.MinValue, so the first check in a process always reads and validates
        /// the key.
        /// </summary>
        protected static DateTime s_dtLastPositiveResult = DateTime.MinValue;
        protected static Object s_objLockLastPosResult = new Object();


        /// <summary>
        /// Builds a status from a plugin service provider and throws
        /// NoCurrentRegistrationException, with the StatusMessage text, unless Success is true and
        /// Status is REGISTERED.
        /// </summary>
        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
        {
            LicenseKeyStatus lks = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, pvdr);
            if (!lks.CurrentRegistrationConfirmed)
            {
                throw new NoCurrentRegistrationException(lks.StatusMessage);
            }
        }

        /// <summary>
        /// Same as the overload above, but with the organization id, unique name and service passed
        /// in directly instead of taken from a plugin context.
        /// </summary>
        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, 
            Guid idOrg, string strUniqueOrgName, Microsoft.Xrm.Sdk.IOrganizationService svc)
        {
            LicenseKeyStatus lks = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
            if (!lks.CurrentRegistrationConfirmed)
            {
                throw new NoCurrentRegistrationException(lks.StatusMessage);
            }
        }

        /// <summary>
        /// Validates a given key against the given organization and feature without touching any
        /// stored records. It returns the key's expiration date or throws if the signature does not
        /// match.
        /// </summary>
        public static DateTime ValidateKeyGetExpirationDate(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
        {
            return ValidateKeyGetExpirationDateBouncyCastle(strLicenseKey, idOrg, strUniqueOrgName, strFeatureCode);
        }



        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr) 
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, null);
            GetStatus();
        }
        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode,
            Guid idOrg, string strUniqueOrgName, Microsoft.Xrm.Sdk.IOrganizationService svc)
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
            GetStatus();
        }

        /// <summary>
        /// Same as the provider constructor, but with a caller that UpdateLicenseKeyFromCloud uses
        /// instead of reading the companion record.
        /// </summary>
        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller) 
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, caller);
            GetStatus();
        }

        /// <summary>
        /// Static, so it is shared by every instance in the process, whatever feature code or
        /// config each one checks.
        /// </summary>
        protected static Object s_objDetermineStatusLock = new Object();
        /// <summary>
        /// Last instance to finish DetermineStatus. Threads that had to wait for the lock copy its
        /// three result values.
        /// </summary>
        protected static LicenseKeyStatus s_lksLastResult = null;


        #region Public Properties

        [DataMember]
        public bool Success
        {
            get { return m_bSuccess; }
            // The empty setters give the JSON data-contract serializer the set accessor it
            // expects; any value assigned is discarded.
            set { ; }
        }

        [DataMember]
        public string Status
        {
            get { return m_strStatus; }
            set { ; }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return m_strErrorMessage; }
            set { ; }
        }

        /// <summary>
        /// Needs both a successful check and REGISTERED. A successful check that found no key or an
        /// expired key does not count.
        /// </summary>
        public bool CurrentRegistrationConfirmed { get { return m_bSuccess && m_strStatus == REGISTERED; } }

        /// <summary>
        /// Gives the error text when the check failed, a fixed phrase for NOTREGISTERED or EXPIRED,
        /// and null when the status is registered.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                if(!Success) {
                    return ErrorMessage;
                }
                else if (Status == NOTREGISTERED) {
                    return "Not Registered"; 
                }
                else if(Status == EXPIRED) {
                    return "License has Expired";
                }

                return null;
            }
        }
    
        #endregion Public Properties


        public string ToJSONString()
        {
            using (MemoryStream objMemStream = new MemoryStream())
            {
                // Uses the runtime type, so a derived class would be serialized with its own
                // contract.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(this.GetType());
                serializer.WriteObject(objMemStream, this);

                // Rewinds the stream after writing so the reader starts at the first byte of the
                // JSON.
                objMemStream.Position = 0;
                using (StreamReader objStreamReadr = new StreamReader(objMemStream))
                {
                    return objStreamReadr.ReadToEnd();
                }
            }
        }


        #region Base (WCF) types version of constructor content

        /// <summary>
        /// Takes the organization id and unique name from the plugin execution context and creates
        /// an organization service with a null user id. It also writes a default name value of
        /// "License" into the passed ConfigEntityInfo itself when that value is null.
        /// </summary>
        protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
        {
            m_ceinfoLicenseKey = ceinfoLicenseKey;
            if (m_ceinfoLicenseKey.NameFieldValue == null)
            {
                m_ceinfoLicenseKey.NameFieldValue = "License";
            }
            m_strFeatureCode = strFeatureCode;

            Microsoft.Xrm.Sdk.IOrganizationServiceFactory svcFactory = (Microsoft.Xrm.Sdk.IOrganizationServiceFactory)
                pvdr.GetService(typeof(Microsoft.Xrm.Sdk.IOrganizationServiceFactory));

            Microsoft.Xrm.Sdk.IPluginExecutionContext ctxt = (Microsoft.Xrm.Sdk.IPluginExecutionContext)
                pvdr.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));
            m_idOrg = ctxt.OrganizationId;
            m_strUniqueOrgName = ctxt.OrganizationName;

            m_svc = (Microsoft.Xrm.Sdk.IOrganizationService)svcFactory.CreateOrganizationService(null);

            LicenseKeyCaller = caller;
        }

        /// <summary>
        /// Stores the values exactly as given. No default name value is applied here, and no cloud
        /// caller is set.
        /// </summary>
        protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, Microsoft.Xrm.Sdk.IOrganizationService svc)
        {
            m_ceinfoLicenseKey = ceinfoLicenseKey;
            m_strFeatureCode = strFeatureCode;
            m_idOrg = idOrg;
            m_strUniqueOrgName = strUniqueOrgName;
            m_svc = svc;
            LicenseKeyCaller = null;
        }


        #endregion Base (WCF) types version of constructor content



        protected void GetStatus()
        {
            bool bLockHeld = false;
            try
            {
                // Returns at once with bLockHeld false if another thread holds the lock. This
                // thread then does the full check itself and records itself as the shared last
                // result.
                Monitor.TryEnter(s_objDetermineStatusLock, ref bLockHeld);
                if (bLockHeld)  // we have the lock and we'll be responsible for determining status and recording for other threads
                {
                    DetermineStatus();

                    s_lksLastResult = this;
                    return;
                }

                // another thread has the lock and is responsible for determining status, so we'll
                // just wait for it and grab its results
                Monitor.Enter(s_objDetermineStatusLock, ref bLockHeld);
                if (bLockHeld)
                {
                    if (s_lksLastResult != null)
                    {
                        m_bSuccess = s_lksLastResult.Success;
                        m_strStatus = s_lksLastResult.Status;
                        m_strErrorMessage = s_lksLastResult.ErrorMessage;
                    }
                    else
                    {
                        // Runs only if no result has been recorded yet, for example when the
                        // thread holding the lock left through an exception before assigning
                        // s_lksLastResult.
                        DetermineStatus();
                        s_lksLastResult = this;
                    }
                }
                else
                {
                    m_bSuccess = false;
                    m_strErrorMessage = "Interrupted while trying to determine the licensing status.";
                }
            }
            finally
            {
                // The lock is released only if it was actually acquired, whichever path led here.
                if (bLockHeld)
                {
                    Monitor.Exit(s_objDetermineStatusLock);
                }
            }

        }

        /// <summary>
        /// Exceptions from UpdateLicenseKeyFromCloud are not caught here, so they leave GetStatus
        /// and the constructor. Only CheckLicenseKey turns its own failures into an error status.
        /// </summary>
        protected void DetermineStatus()
        {
            // Skips the key read and signature check entirely while the last positive result is
            // under ten minutes old.
            if (HadRecentPositiveResult())
            {
                m_bSuccess = true;
                m_strStatus = REGISTERED;
            }
            else
            {
                CheckLicenseKey(null);

                if (Status == REGISTERED)
                {
                    SetLastPositiveResult();
                }
                else
                {
                    // the local copy of the license key is not currently registered, so check with the cloud
                    // for an updated registration that extends its expiration date (or even changes its feature code)
                    string strNewLicenseKeyFromCloud = UpdateLicenseKeyFromCloud();

                    // A null key, or the same key string that was just checked, leaves the first
                    // check's status in place.
                    if (strNewLicenseKeyFromCloud != null && strNewLicenseKeyFromCloud != m_strLicenseKey)
                    { // we got a new license key from cloud, so let's check it out
                        CheckLicenseKey(strNewLicenseKeyFromCloud);
                    }

                    if (m_strStatus == REGISTERED)
                    {
                        SetLastPositiveResult();
                    }
                }
            }
            return;
        }

        /// <summary>
        /// With a non-null key it validates that key. With null it loads the newest stored key
        /// first. Any exception, including a signature mismatch or a parse error, gives Success
        /// false with the exception message and a null Status.
        /// </summary>
        protected void CheckLicenseKey(string strLicenseKey)
        {
            try
            {
                if (strLicenseKey != null)
                {
                    m_strLicenseKey = strLicenseKey;
                    // continue to check the given license key for proper signature and set of values, plus whether the Feature Code matches
                }
                else
                {
                    Microsoft.Xrm.Sdk.Query.QueryExpression qe = new Microsoft.Xrm.Sdk.Query.QueryExpression(m_ceinfoLicenseKey.EntityName);
                    qe.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(m_ceinfoLicenseKey.ValueField);
                    qe.Criteria.AddCondition(new Microsoft.Xrm.Sdk.Query.ConditionExpression(
                        m_ceinfoLicenseKey.NameField, Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, m_ceinfoLicenseKey.NameFieldValue));
                    // Sorting newest first makes Entities[0] the record that is kept; the loop
                    // below treats the rest as older duplicates.
                    qe.AddOrder("createdon", Microsoft.Xrm.Sdk.Query.OrderType.Descending);

                    Microsoft.Xrm.Sdk.EntityCollection colRetrieveResults = m_svc.RetrieveMultiple(qe);

                    if (colRetrieveResults.Entities.Count == 0 ||
                        !colRetrieveResults.Entities[0].Contains(m_ceinfoLicenseKey.ValueField))
                    {
                        // A missing record or missing value counts as a successful check with
                        // NOTREGISTERED, so DetermineStatus goes on to try the cloud update.
                        m_bSuccess = true;
                        m_strStatus = NOTREGISTERED;
                        return;
                    }
                    m_strLicenseKey = colRetrieveResults.Entities[0].GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField);
                    if (m_strLicenseKey == null)
                    {
                        m_bSuccess = true;
                        m_strStatus = NOTREGISTERED;
                        return;
                    }

                    // delete any other matching keys, since this one has the latest created date (already retrieved sorted in descending order by CreatedOn)
                    for (int iIndexRec = 1; iIndexRec < colRetrieveResults.Entities.Count; iIndexRec++)
                    {
                        try
                        {
                            m_svc.Delete(m_ceinfoLicenseKey.EntityName, colRetrieveResults.Entities[iIndexRec].Id);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                DateTime dtExpirationDate = ValidateKeyGetExpirationDateBouncyCastle();

                // Now we know the signature checks out against the org id, unique org name and feature code
                m_bSuccess = true;
                // Reaching this line means the signature matched. The date is then compared with
                // UTC now: a date equal to or later than now gives REGISTERED, an earlier one
                // gives EXPIRED.
                m_strStatus = (dtExpirationDate.CompareTo(System.DateTime.UtcNow) >= 0) ? REGISTERED : EXPIRED;
                return;
            }
            catch (Exception ex)
            {
                m_bSuccess = false;
                m_strErrorMessage = ex.Message;
                m_strStatus = null;
            }
            return;
        }
        
        protected DateTime ValidateKeyGetExpirationDateBouncyCastle()
        {
            return ValidateKeyGetExpirationDateBouncyCastle(m_strLicenseKey, m_idOrg, m_strUniqueOrgName, m_strFeatureCode);
        }

        /// <summary>
        /// Rebuilds the signed data from the caller's organization id, unique name and feature code
        /// plus the key's own expiration date. It hashes that data with SHA-512 and compares the
        /// hash with the block recovered from the signature using the public key.
        /// </summary>
        protected static DateTime ValidateKeyGetExpirationDateBouncyCastle(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
        {
            LicenseKey licensekey = new LicenseKey(strLicenseKey);
            LicenseInfo linfo = new LicenseInfo()
            {
                OrgId = idOrg,
                OrgUniqueName = strUniqueOrgName,
                FeatureCode = strFeatureCode,
                ExpirationDate = licensekey.ExpirationDate
            };
            byte[] abytLicenseInfo = linfo.ToByteArray();

            var digest = new Sha512Digest();
            digest.BlockUpdate(abytLicenseInfo, 0, abytLicenseInfo.Length);
            byte[] abytDigest = new byte[digest.GetDigestSize()];
            digest.DoFinal(abytDigest, 0);

            Pkcs1Encoding engine = new Pkcs1Encoding(new RsaEngine());
            engine.Init(false, parameters);

            // With the public key and forEncryption false, this recovers the signed block and
            // removes its PKCS#1 padding. A malformed block throws, which CheckLicenseKey turns
            // into an error status.
            byte[] abytDecryptedSignature = engine.ProcessBlock(licensekey.Signature, 0, licensekey.Signature.Length);

            if (!DigestsAreEqual(abytDigest, abytDecryptedSignature))
            {
                throw new Exception("License key signature does not check against registration key information.");
            }

            return licensekey.ExpirationDate;
        }

        /// <summary>
        /// Compares the two arrays right-aligned over the digest's length. Example: a 64-byte
        /// digest and a 63-byte recovered block give diff 1, so digest[0] must be zero and
        /// digest[1..63] must equal block[0..62].
        /// </summary>
        protected static bool DigestsAreEqual(byte[] abytDigest, byte[] abytDecryptedSignature)
        {
            int diff = abytDigest.Length - abytDecryptedSignature.Length;
            for (int iIndx = 0; iIndx < abytDigest.Length; iIndx++)
            {
                if (iIndx < diff)
                {
                    if (abytDigest[iIndx] != 0)
                    {
                        return false;
                    }
                }
                else
                {
                    if (abytDigest[iIndx] != abytDecryptedSignature[iIndx - diff])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #region Cloud checking methods

        public IGetLicenseKeyFromCloud LicenseKeyCaller { get; set; }

        /// <summary>
        /// With a caller set, it fetches a key and saves whatever the caller returned before
        /// returning it. Without one, it reads the companion record.
        /// </summary>
        protected string UpdateLicenseKeyFromCloud()
        {
            if (LicenseKeyCaller != null)
            {
                string strNewLicenseKeyFromCloud = LicenseKeyCaller.CloudCallGetLicenseKey();
                LicenseKeyCaller.SaveLicenseKey(strNewLicenseKeyFromCloud);
                return strNewLicenseKeyFromCloud;
            }
            else
            {
                return UpdateKeyFromPOExtension();
            }
        }

        /// <summary>
        /// Reads the record whose name is the configured name plus "_cloudkeyUpdate" (for "License"
        /// that is "License_cloudkeyUpdate") and whose value is not null. The value is parsed as a
        /// JSON response, and its LicenseKey is returned.
        /// </summary>
        protected string UpdateKeyFromPOExtension()
        {
            QueryExpression qe = new QueryExpression(m_ceinfoLicenseKey.EntityName);
            qe.ColumnSet = new ColumnSet(m_ceinfoLicenseKey.ValueField);
            qe.Criteria.AddCondition(new ConditionExpression(
                m_ceinfoLicenseKey.NameField, Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, m_ceinfoLicenseKey.NameFieldValue + "_cloudkeyUpdate"));
            qe.Criteria.AddCondition(new ConditionExpression(
                m_ceinfoLicenseKey.ValueField, Microsoft.Xrm.Sdk.Query.ConditionOperator.NotNull));

            Microsoft.Xrm.Sdk.EntityCollection colRetrieveResults = m_svc.RetrieveMultiple(qe);
            // Zero matches and two or more matches both throw. Exactly one companion record must
            // exist.
            if (colRetrieveResults.Entities.Count != 1)
            {
                throw new Exception("Registration Service Response Retrieve got " + colRetrieveResults.Entities.Count.ToString() + " cloud response entities");
            }

            Microsoft.Xrm.Sdk.Entity entCloudResponse = colRetrieveResults.Entities[0];
            if (!entCloudResponse.Contains(m_ceinfoLicenseKey.ValueField))
            {
                throw new Exception("Did not contain response value");
            }

            UpdateKeyResponse updResponse = UpdateKeyResponse.DeserializeJSON(entCloudResponse.GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField));
            if (!updResponse.Success)
            {
                throw new Exception("Registration service responded with an error: " + updResponse.ErrorMessage);
            }

            return updResponse.LicenseKey;


        }


        #endregion Cloud checking methods

        /// <summary>
        /// Uses local time with strict less-than. A success recorded at time t is trusted at t plus
        /// nine minutes but not at t plus ten minutes.
        /// </summary>
        protected static bool HadRecentPositiveResult()
        {
            TimeSpan tsSinceLastPositiveResult;
            lock (s_objLockLastPosResult)
            {
                tsSinceLastPositiveResult = DateTime.Now.Subtract(s_dtLastPositiveResult);
            }
            return tsSinceLastPositiveResult < s_tsTrustLastPositiveResult;
        }

        /// <summary>
        /// Called only after a check ends in REGISTERED. It restarts the ten-minute window for
        /// every instance in the process.
        /// </summary>
        protected static void SetLastPositiveResult()
        {
            lock (s_objLockLastPosResult)
            {
                s_dtLastPositiveResult = DateTime.Now;
            }
        }
    }
    #endregion ConfigEntity and LicenseKeyStatus classes

    #endregion PowerAuth Server Sync license support
}
