using System.ServiceModel;

[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(ConfigurationName = "IRegister")]
public interface IRegister
{
    [OperationContract(Action = "http://tempuri.org/IRegister/Retrieve", ReplyAction = "http://tempuri.org/IRegister/RetrieveResponse")]
    RetrieveResponse Retrieve(RetrieveRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Retrieve", ReplyAction = "http://tempuri.org/IRegister/RetrieveResponse")]
    System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Submit", ReplyAction = "http://tempuri.org/IRegister/SubmitResponse")]
    SubmitResponse Submit(SubmitRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Submit", ReplyAction = "http://tempuri.org/IRegister/SubmitResponse")]
    System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Unsubscribe", ReplyAction = "http://tempuri.org/IRegister/UnsubscribeResponse")]
    UnsubscribeResponse Unsubscribe(UnsubscribeRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Unsubscribe", ReplyAction = "http://tempuri.org/IRegister/UnsubscribeResponse")]
    System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/GetLicenseKey", ReplyAction = "http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/GetLicenseKey", ReplyAction = "http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request);
}
