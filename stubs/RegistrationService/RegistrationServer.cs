// Stand-in for the registration web service (IRegister), self-hosted on 127.0.0.1 with WCF
// BasicHttpBinding. It is a licence server, so it refuses every call with a fault.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace RegistrationService
{
    // Mono's dispatcher sends a fault raised in an operation as an internal error unless exception
    // details are included, so they are: the refusal's text is what reaches the caller.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class RegistrationServer : IRegister, IDisposable
    {
        public const string Refusal = "The registration service refuses this request.";
        private readonly ServiceHost _host;

        public RegistrationServer(int port)
        {
            Address = "http://127.0.0.1:" + port + "/Register";
            _host = new ServiceHost(this);
            _host.AddServiceEndpoint(typeof(IRegister), new BasicHttpBinding(), Address);
            _host.Open();
        }

        public string Address { get; }

        /// <summary>The operations called, in order.</summary>
        public List<string> Calls { get; } = new List<string>();

        public static int Main(string[] args)
        {
            using (var server = new RegistrationServer(args.Length > 0 ? int.Parse(args[0]) : 8766))
            {
                Console.WriteLine("Registration service stand-in on " + server.Address);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose()
        {
            _host.Close();
        }

        public RetrieveResponse Retrieve(RetrieveRequest request) { return Refuse<RetrieveResponse>("Retrieve"); }
        public Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request) { return Task.FromResult(Retrieve(request)); }
        public SubmitResponse Submit(SubmitRequest request) { return Refuse<SubmitResponse>("Submit"); }
        public Task<SubmitResponse> SubmitAsync(SubmitRequest request) { return Task.FromResult(Submit(request)); }
        public SubmitCRMCredentialsResponse SubmitCRMCredentials(SubmitCRMCredentialsRequest request) { return Refuse<SubmitCRMCredentialsResponse>("SubmitCRMCredentials"); }
        public Task<SubmitCRMCredentialsResponse> SubmitCRMCredentialsAsync(SubmitCRMCredentialsRequest request) { return Task.FromResult(SubmitCRMCredentials(request)); }
        public UnsubscribeResponse Unsubscribe(UnsubscribeRequest request) { return Refuse<UnsubscribeResponse>("Unsubscribe"); }
        public Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request) { return Task.FromResult(Unsubscribe(request)); }
        public GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request) { return Refuse<GetLicenseKeyResponse>("GetLicenseKey"); }
        public Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request) { return Task.FromResult(GetLicenseKey(request)); }

        /// <summary>
        /// Every operation faults with the same Refusal text whatever the request, so no call here
        /// returns a response as the real IRegister operations do.
        /// </summary>
        private T Refuse<T>(string operation)
        {
            lock (Calls) Calls.Add(operation);
            throw new FaultException(Refusal);
        }
    }
}
