namespace A {

    using System.Diagnostics;
    using System;

    internal class AssemblyInfoAttribute : global::System.Attribute {
        public AssemblyInfoAttribute(string str) {
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="Retrieve", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class RetrieveRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    
    public RetrieveRequest() {
    }
    
    public RetrieveRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo) {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="RetrieveResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class RetrieveResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults RetrieveResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    
    public RetrieveResponse() {
    }
    
    public RetrieveResponse(TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults RetrieveResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        this.RetrieveResult = RetrieveResult;
        this.err = err;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="Submit", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
    public string strEula;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
    public string strServerUrl;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
    public string strUserCountEncrypted;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
    public string strOrgFriendlyName;
    
    public SubmitRequest() {
    }
    
    public SubmitRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata, string strEula, string strServerUrl, string strUserCountEncrypted, string strOrgFriendlyName) {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
        this.regdata = regdata;
        this.strEula = strEula;
        this.strServerUrl = strServerUrl;
        this.strUserCountEncrypted = strUserCountEncrypted;
        this.strOrgFriendlyName = strOrgFriendlyName;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults SubmitResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    
    public SubmitResponse() {
    }
    
    public SubmitResponse(TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults SubmitResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        this.SubmitResult = SubmitResult;
        this.err = err;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitCRMCredentials", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitCRMCredentialsRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public TelriNia.Xrm.PowerPack.RegistrationService.CRMLoginCredentials crmcredsdata;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
    public string strUserCountEncrypted;
    
    public SubmitCRMCredentialsRequest() {
    }
    
    public SubmitCRMCredentialsRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.CRMLoginCredentials crmcredsdata, string strUserCountEncrypted) {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
        this.crmcredsdata = crmcredsdata;
        this.strUserCountEncrypted = strUserCountEncrypted;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitCRMCredentialsResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitCRMCredentialsResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public string SubmitCRMCredentialsResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    
    public SubmitCRMCredentialsResponse() {
    }
    
    public SubmitCRMCredentialsResponse(string SubmitCRMCredentialsResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        this.SubmitCRMCredentialsResult = SubmitCRMCredentialsResult;
        this.err = err;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="Unsubscribe", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UnsubscribeRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    
    public UnsubscribeRequest() {
    }
    
    public UnsubscribeRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo) {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="UnsubscribeResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UnsubscribeResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.Status UnsubscribeResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    
    public UnsubscribeResponse() {
    }
    
    public UnsubscribeResponse(TelriNia.Xrm.PowerPack.RegistrationService.Status UnsubscribeResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        this.UnsubscribeResult = UnsubscribeResult;
        this.err = err;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="GetLicenseKey", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class GetLicenseKeyRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public string strUserCount;
    
    public GetLicenseKeyRequest() {
    }
    
    public GetLicenseKeyRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, string strUserCount) {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
        this.strUserCount = strUserCount;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="GetLicenseKeyResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class GetLicenseKeyResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public string GetLicenseKeyResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    
    public GetLicenseKeyResponse() {
    }
    
    public GetLicenseKeyResponse(string GetLicenseKeyResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        this.GetLicenseKeyResult = GetLicenseKeyResult;
        this.err = err;
    }
}

namespace A {
    
    
    internal class StringTable {

        internal static readonly byte[] Data;

        static StringTable () {
            if (Data == null) {
                string resourcePath = "UG93ZXJPYmplY3RzLlhybS5Qb3dlclBhY2suUG93ZXJBZG1pblRvb2xCZWx0LkV4dGVuc2lvbnMk";
                byte[] data = System.Convert.FromBase64String(resourcePath);
                resourcePath = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath);
                Data = ResourceReader.Read(97L, stream);
            }
        }

        internal static string GetString(int offset) {
            int length = 0;
            if ((StringTable.Data[offset] & 0x80) == 0) {
                length = StringTable.Data[offset];

                offset = offset + 1;
            }
            else if ((StringTable.Data[offset] & 0x40) == 0) {
                length = (StringTable.Data[offset] & (~0x80)) << 8;
                length = length | StringTable.Data[offset + 1];

                offset = offset + 2;
            }
            else {
                length = (StringTable.Data[offset] & (~0xc0)) << 24;
                length = length | StringTable.Data[offset + 1] << 16;
                length = length | StringTable.Data[offset + 2] << 8;
                length = length | StringTable.Data[offset + 3];

                offset = offset + 4;
            }
            if (length < 1) {
                return string.Empty;
            }
            System.Text.UnicodeEncoding encoding = new System.Text.UnicodeEncoding();

            return System.String.Intern(encoding.GetString(StringTable.Data, offset, length));
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class RegisterClient : System.ServiceModel.ClientBase<IRegister>, IRegister {
    
    public RegisterClient() {
    }
    
    public RegisterClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public RegisterClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public RegisterClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public RegisterClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    RetrieveResponse IRegister.Retrieve(RetrieveRequest request) {
        return base.Channel.Retrieve(request);
    }
    
    public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults Retrieve(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        RetrieveRequest inValue = new RetrieveRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        RetrieveResponse retVal = ((IRegister)(this)).Retrieve(inValue);
        err = retVal.err;
        return retVal.RetrieveResult;
    }
    
    public System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request) {
        return base.Channel.RetrieveAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    SubmitResponse IRegister.Submit(SubmitRequest request) {
        return base.Channel.Submit(request);
    }
    
    public TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults Submit(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata, string strEula, string strServerUrl, string strUserCountEncrypted, string strOrgFriendlyName, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        SubmitRequest inValue = new SubmitRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        inValue.regdata = regdata;
        inValue.strEula = strEula;
        inValue.strServerUrl = strServerUrl;
        inValue.strUserCountEncrypted = strUserCountEncrypted;
        inValue.strOrgFriendlyName = strOrgFriendlyName;
        SubmitResponse retVal = ((IRegister)(this)).Submit(inValue);
        err = retVal.err;
        return retVal.SubmitResult;
    }
    
    public System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request) {
        return base.Channel.SubmitAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    SubmitCRMCredentialsResponse IRegister.SubmitCRMCredentials(SubmitCRMCredentialsRequest request) {
        return base.Channel.SubmitCRMCredentials(request);
    }
    
    public string SubmitCRMCredentials(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.CRMLoginCredentials crmcredsdata, string strUserCountEncrypted, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        SubmitCRMCredentialsRequest inValue = new SubmitCRMCredentialsRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        inValue.crmcredsdata = crmcredsdata;
        inValue.strUserCountEncrypted = strUserCountEncrypted;
        SubmitCRMCredentialsResponse retVal = ((IRegister)(this)).SubmitCRMCredentials(inValue);
        err = retVal.err;
        return retVal.SubmitCRMCredentialsResult;
    }
    
    public System.Threading.Tasks.Task<SubmitCRMCredentialsResponse> SubmitCRMCredentialsAsync(SubmitCRMCredentialsRequest request) {
        return base.Channel.SubmitCRMCredentialsAsync(request);
    }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    UnsubscribeResponse IRegister.Unsubscribe(UnsubscribeRequest request) {
        return base.Channel.Unsubscribe(request);
    }
    
    public TelriNia.Xrm.PowerPack.RegistrationService.Status Unsubscribe(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        UnsubscribeRequest inValue = new UnsubscribeRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        UnsubscribeResponse retVal = ((IRegister)(this)).Unsubscribe(inValue);
        err = retVal.err;
        return retVal.UnsubscribeResult;
    }
    
    public System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request) {
        return base.Channel.UnsubscribeAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    GetLicenseKeyResponse IRegister.GetLicenseKey(GetLicenseKeyRequest request) {
        return base.Channel.GetLicenseKey(request);
    }
    
    public string GetLicenseKey(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, string strUserCount, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        GetLicenseKeyRequest inValue = new GetLicenseKeyRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        inValue.strUserCount = strUserCount;
        GetLicenseKeyResponse retVal = ((IRegister)(this)).GetLicenseKey(inValue);
        err = retVal.err;
        return retVal.GetLicenseKeyResult;
    }
    
    public System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request) {
        return base.Channel.GetLicenseKeyAsync(request);
    }
}

namespace Org.BouncyCastle.Security {
    #pragma warning disable
    using System;
    
    public class GeneralSecurityException : Exception {

        public GeneralSecurityException() {
        }
        
        public GeneralSecurityException(
            string  message) : base(message)
        {
        }
        
        public GeneralSecurityException(
            string      message,
            Exception   exception) : base(message, exception)
        {
        }
    }
    #pragma warning restore
}

namespace Org.BouncyCastle.Security {
    #pragma warning disable
    using System;
    
    public class InvalidKeyException : KeyException {

        public InvalidKeyException() {
        }
        
        public InvalidKeyException(
            string  message) : base(message)
        {
        }
        
        public InvalidKeyException(
            string      message,
            Exception   exception) : base(message, exception)
        {
        }
    }
    #pragma warning restore
}

namespace Org.BouncyCastle.Security {
    #pragma warning disable
    using System;
    
    public class KeyException : GeneralSecurityException {

        public KeyException() {
        }
        
        public KeyException(
            string  message) : base(message)
        {
        }
        
        public KeyException(
            string      message,
            Exception   exception) : base(message, exception)
        {
        }
    }
    #pragma warning restore
}

namespace A {
    
    
    internal class ResourceReader {

        private static readonly System.Object SyncRoot;

        private static readonly int DecryptCapacity;

        private static readonly int InflateCapacity;

        private static readonly System.IO.MemoryStream DecryptBuffer;

        private static readonly System.IO.MemoryStream InflateBuffer;

        private static readonly byte Marker;

        static ResourceReader () {
            ResourceReader.DecryptBuffer = null;
            ResourceReader.InflateBuffer = null;
            ResourceReader.DecryptCapacity = int.MaxValue;
            ResourceReader.InflateCapacity = int.MinValue;
            ResourceReader.DecryptBuffer = new System.IO.MemoryStream(0);
            ResourceReader.InflateBuffer = new System.IO.MemoryStream(0);
            ResourceReader.SyncRoot = new System.Object();
        }
        
        private static string GetSimpleName(System.Reflection.Assembly assembly) {
            string publicKey = assembly.FullName;

            int startToken = publicKey.IndexOf(',');

            if (startToken >= 0) publicKey = publicKey.Substring(0, startToken); 

            return publicKey;
        }

        private static byte[] GetPublicKeyToken(System.Reflection.Assembly assembly) {
            try {
                string publicKey = assembly.FullName;

                int startToken = publicKey.IndexOf("PublicKeyToken=");
                if (startToken < 0) {
                    startToken = publicKey.IndexOf("publickeytoken=");
                }

                if (startToken < 0) return null;

                startToken += 15;

                if (publicKey[startToken] == 'n' || publicKey[startToken] == 'N') return null;

                string publicKeyTokenHex = publicKey.Substring(startToken, 16);

                long publicKeyToken = System.Int64.Parse(publicKeyTokenHex, System.Globalization.NumberStyles.HexNumber);
                byte[] publicKeyBytes = System.BitConverter.GetBytes(publicKeyToken);

                System.Array.Reverse(publicKeyBytes);
                return publicKeyBytes;
            }
            catch { }
            return null;
        }

        internal static byte[] ReadLocked(System.IO.Stream stream) {
            lock (ResourceReader.SyncRoot) {
                return ResourceReader.Decode(97L, stream);
            }
        }

        internal static byte[] Read(long magic, System.IO.Stream stream) {
            try {
                return ResourceReader.ReadLocked(stream);
            }
            catch (System.Security.HostProtectionException ) {
                return ResourceReader.Decode(97, stream);
            }
        }

        internal static byte[] Decode(long magic, System.IO.Stream stream) {
            System.IO.Stream result = stream;
            System.IO.MemoryStream memoryStream = null;

            ushort bitFlags = 0;
            int fixBit = stream.ReadByte();
            bitFlags = (ushort)~fixBit;

            for (int i = 1; i < 3; i++) {
                stream.ReadByte();
            }

            if ((bitFlags & 2) != 0) {
                System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();

                byte[] iv = new byte[8];
                stream.Read(iv, 0, 8);
                des.IV = iv;

                byte[] keyBytes = new byte[8];
                stream.Read(keyBytes, 0, 8);

                bool allZero = true;
                foreach (byte keyByte in keyBytes) if (keyByte != 0) {
                    allZero = false;
                    break;
                }

                if (allZero) keyBytes = ResourceReader.GetPublicKeyToken(System.Reflection.Assembly.GetExecutingAssembly());

                des.Key = keyBytes;
                if (ResourceReader.DecryptBuffer == null) if (ResourceReader.DecryptCapacity == int.MaxValue) ResourceReader.DecryptBuffer.Capacity = (int)stream.Length; else ResourceReader.DecryptBuffer.Capacity = ResourceReader.DecryptCapacity;
                ResourceReader.DecryptBuffer.Position = 0L;

                System.Security.Cryptography.ICryptoTransform decryptor = des.CreateDecryptor();
                int inputBlockSize = decryptor.InputBlockSize;

                byte[] buffer = new byte[decryptor.OutputBlockSize];

                byte[] inputBuffer = new byte[decryptor.InputBlockSize];

                int position = (int)stream.Position;
                for (; position + inputBlockSize < stream.Length; position += inputBlockSize) {
                    stream.Read(inputBuffer, 0, inputBlockSize);
                    int written = decryptor.TransformBlock(inputBuffer, 0, inputBlockSize, buffer, 0);
                    ResourceReader.DecryptBuffer.Write(buffer, 0, written);
                }

                stream.Read(inputBuffer, 0, (int)(stream.Length - position));

                byte[] finalBlock = decryptor.TransformFinalBlock(inputBuffer, 0, (int)(stream.Length - position));
                ResourceReader.DecryptBuffer.Write(finalBlock, 0, finalBlock.Length);

                result = ResourceReader.DecryptBuffer;
                result.Position = 0L;

                memoryStream = ResourceReader.DecryptBuffer;
            }

            if ((bitFlags & 8) != 0) {
                try {
                    if (ResourceReader.InflateBuffer == null) if (ResourceReader.InflateCapacity == int.MinValue) ResourceReader.InflateBuffer.Capacity = (int)result.Length * 2; else ResourceReader.InflateBuffer.Capacity = ResourceReader.InflateCapacity;
                    ResourceReader.InflateBuffer.Position = 0L;

                    System.IO.Compression.DeflateStream defStream = new System.IO.Compression.DeflateStream(result, System.IO.Compression.CompressionMode.Decompress);

                    int size = 1000;
                    byte[] chunk = new byte[size];
                    int read;

                    do {
                        read = defStream.Read(chunk, 0, size);
                        if (read > 0) ResourceReader.InflateBuffer.Write(chunk, 0, read);
                    } while(read >= size);

                    memoryStream = ResourceReader.InflateBuffer;
                }
                catch (System.Exception ) {
                }
            }

            if (memoryStream != null) return memoryStream.ToArray();

            byte[] fileBytes = new byte[stream.Length - stream.Position];

            stream.Read(fileBytes, 0, fileBytes.Length);

            return fileBytes;
        }
    }
}
