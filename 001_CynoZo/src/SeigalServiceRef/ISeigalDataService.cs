using System;
using System.ServiceModel;
using System.Data;

namespace CynoZo.SeigalServiceRef
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "3.0.0.0")]
    [ServiceContract(ConfigurationName = "SeigalServiceRef.ISeigalDataService")]
    public interface ISeigalDataService
    {
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/UploadFromDataSet", ReplyAction = "http://tempuri.org/ISeigalDataService/UploadFromDataSetResponse")]
        SgUploadStatus UploadFromDataSet(DataSet dsSeigal, SeigalServiceType seigalServiceType);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/UploadFromDataTable", ReplyAction = "http://tempuri.org/ISeigalDataService/UploadFromDataTableResponse")]
        SgUploadStatus UploadFromDataTable(DataTable dtPatientVersion, SeigalServiceType seigalServiceType);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/Upload", ReplyAction = "http://tempuri.org/ISeigalDataService/UploadResponse")]
        SgUploadStatus Upload(string strXmlData, SeigalServiceType seigalServiceType);
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/Download", ReplyAction = "http://tempuri.org/ISeigalDataService/DownloadResponse")]
        SgDownloadDetails Download(DateTime dtLastDownloadTime, SeigalServiceType seigalServiceType);
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/Approve", ReplyAction = "http://tempuri.org/ISeigalDataService/ApproveResponse")]
        SgUploadStatus Approve(string strXmlData, SeigalServiceType seigalServiceType);
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/DownloadPending", ReplyAction = "http://tempuri.org/ISeigalDataService/DownloadPendingResponse")]
        SgDownloadDetails DownloadPending(DateTime dtLastDownloadTime, SeigalServiceType seigalServiceType);
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/Reject", ReplyAction = "http://tempuri.org/ISeigalDataService/RejectResponse")]
        SgUploadStatus Reject(string strRejectGuid, SeigalServiceType seigalServiceType);
        

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/CheckForUpdates", ReplyAction = "http://tempuri.org/ISeigalDataService/CheckForUpdatesResponse")]
        SgDownloadDetails CheckForUpdates(DateTime dtLastDownloadTime, int iUpdateType);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/UploadPatientVersionFromDataSet", ReplyAction = "http://tempuri.org/ISeigalDataService/UploadPatientVersionFromDataSetResponse")]
        SgUploadStatus UploadPatientVersionFromDataSet(DataSet dsSeigal);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/UploadPatientVersionFromDataTable", ReplyAction = "http://tempuri.org/ISeigalDataService/UploadPatientVersionFromDataTableResponse")]
        SgUploadStatus UploadPatientVersionFromDataTable(DataTable dtPatientVersion);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/UploadPatientVersionFromXml", ReplyAction = "http://tempuri.org/ISeigalDataService/UploadPatientVersionFromXmlResponse")]
        SgUploadStatus UploadPatientVersionFromXml(string strXmlData);
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/DownloadPatientVersion", ReplyAction = "http://tempuri.org/ISeigalDataService/DownloadPatientVersionResponse")]
        SgDownloadDetails DownloadPatientVersion(DateTime dtLastDownloadTime);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/ApproveVersionFromXml", ReplyAction = "http://tempuri.org/ISeigalDataService/ApproveVersionFromXmlResponse")]
        SgUploadStatus ApproveVersionFromXml(string strXmlData);

        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/DownloadPendingInXml", ReplyAction = "http://tempuri.org/ISeigalDataService/DownloadPendingInXmlResponse")]
        SgDownloadDetails DownloadPendingInXml(DateTime dtLastDownloadTime);
        [OperationContract(Action = "http://tempuri.org/ISeigalDataService/RejectVersionFromGuid", ReplyAction = "http://tempuri.org/ISeigalDataService/RejectVersionFromGuidResponse")]
        SgUploadStatus RejectVersionFromGuid(string strRejectGuid);
    }
        
        
}
