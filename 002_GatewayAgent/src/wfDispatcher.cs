using System.ServiceModel;

/// <summary>
/// The server's dispatcher WCF service (/webservices/wfdispatcher.svc). An attachment is streamed
/// with UploadAttBegin, UploadAtt and UploadAttEnd before the SendMessage that names it, which then
/// carries a one-byte placeholder in its place.
/// </summary>
[ServiceContract]
[ServiceKnownType(typeof(byte[]))]
public interface wfDispatcher
{
    [OperationContract]
    long AuthenticateGateway(long type, string user);

    [OperationContract]
    string SendMessage(string userId, string senderName, string senderCompany, string subject, string notes,
        string billingCode, string schedule, int priority, bool held, bool notifySuccess, bool notifyFail,
        bool coverPage, string[] trackLabels, string[] trackValues, string[] names, string[] companies,
        string[] addresses, bool[] isRaw, bool[] isEmail, string[] notifyAddresses, bool[] msf, bool[] mss,
        string[] docNames, string[] docPaths, object[] docBytes, bool[] isMerge);

    [OperationContract]
    void UploadAttBegin(long length);

    [OperationContract]
    void UploadAtt(byte[] buffer, int count);

    [OperationContract]
    void UploadAttEnd();
}

public interface wfDispatcherChannel : wfDispatcher, IClientChannel
{
}
