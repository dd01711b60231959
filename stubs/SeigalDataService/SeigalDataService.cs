// STAND-IN for the remote Seigal data server, which can't be had here. It hosts the contract from
// CynoZo.exe, ISeigalDataService, with ServiceHost at the client address of CynoZo.exe.config (or
// the address given as its argument) and answers from what it was sent: Upload keeps the XML as
// pending data of its service type, Approve as approved data, each with the time it came (empty
// XML fails); Download returns the approved data newer than the given time, DownloadPending the
// pending data; Reject drops the pending data; CheckForUpdates answers the time of newer approved
// data. The operations that CynoZo never calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using CynoZo.SeigalServiceRef;

namespace SeigalDataService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class SeigalDataService : ISeigalDataService
    {
        #region private fields

        private readonly Dictionary<SeigalServiceType, SgDownloadDetails> pending = new Dictionary<SeigalServiceType, SgDownloadDetails>();
        private readonly Dictionary<SeigalServiceType, SgDownloadDetails> approved = new Dictionary<SeigalServiceType, SgDownloadDetails>();

        #endregion

        #region entry point

        /// <summary>
        /// Serves until Enter is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            string strAddress = args.Length > 0 ? args[0] : ClientAddress();
            using (ServiceHost host = Host(new SeigalDataService(), strAddress))
            {
                Console.WriteLine("SeigalDataService stand-in listening on " + strAddress + ". Press Enter to stop.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Opens a host for the service at the address.
        /// </summary>
        public static ServiceHost Host(SeigalDataService service, string strAddress)
        {
            ServiceHost host = new ServiceHost(service, new Uri(strAddress));
            host.AddServiceEndpoint(typeof(ISeigalDataService), new BasicHttpBinding(), string.Empty);
            host.Open();
            return host;
        }

        private static string ClientAddress()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(ISeigalDataService).Assembly.Location);
            return ServiceModelSectionGroup.GetSectionGroup(config).Client.Endpoints[0].Address.ToString();
        }

        #endregion

        #region operations CynoZo calls

        public SgUploadStatus Upload(string strXmlData, SeigalServiceType seigalServiceType)
        {
            return Keep(pending, strXmlData, seigalServiceType);
        }

        public SgUploadStatus Approve(string strXmlData, SeigalServiceType seigalServiceType)
        {
            return Keep(approved, strXmlData, seigalServiceType);
        }

        public SgUploadStatus Reject(string strRejectGuid, SeigalServiceType seigalServiceType)
        {
            return new SgUploadStatus { IsSuccess = pending.Remove(seigalServiceType) };
        }

        public SgDownloadDetails Download(DateTime dtLastDownloadTime, SeigalServiceType seigalServiceType)
        {
            return Newer(approved, dtLastDownloadTime, seigalServiceType);
        }

        public SgDownloadDetails DownloadPending(DateTime dtLastDownloadTime, SeigalServiceType seigalServiceType)
        {
            return Newer(pending, dtLastDownloadTime, seigalServiceType);
        }

        public SgDownloadDetails CheckForUpdates(DateTime dtLastDownloadTime, int iUpdateType)
        {
            return new SgDownloadDetails { DownloadTime = Newer(approved, dtLastDownloadTime, (SeigalServiceType)iUpdateType).DownloadTime };
        }

        #endregion

        #region operations CynoZo never calls

        public SgUploadStatus UploadFromDataSet(DataSet dsSeigal, SeigalServiceType seigalServiceType) { throw new NotSupportedException(); }
        public SgUploadStatus UploadFromDataTable(DataTable dtPatientVersion, SeigalServiceType seigalServiceType) { throw new NotSupportedException(); }
        public SgUploadStatus UploadPatientVersionFromDataSet(DataSet dsSeigal) { throw new NotSupportedException(); }
        public SgUploadStatus UploadPatientVersionFromDataTable(DataTable dtPatientVersion) { throw new NotSupportedException(); }
        public SgUploadStatus UploadPatientVersionFromXml(string strXmlData) { throw new NotSupportedException(); }
        public SgDownloadDetails DownloadPatientVersion(DateTime dtLastDownloadTime) { throw new NotSupportedException(); }
        public SgUploadStatus ApproveVersionFromXml(string strXmlData) { throw new NotSupportedException(); }
        public SgDownloadDetails DownloadPendingInXml(DateTime dtLastDownloadTime) { throw new NotSupportedException(); }
        public SgUploadStatus RejectVersionFromGuid(string strRejectGuid) { throw new NotSupportedException(); }

        #endregion

        #region private methods

        private static SgUploadStatus Keep(Dictionary<SeigalServiceType, SgDownloadDetails> store, string strXmlData, SeigalServiceType seigalServiceType)
        {
            if (string.IsNullOrEmpty(strXmlData))
                return new SgUploadStatus { IsSuccess = false };
            store[seigalServiceType] = new SgDownloadDetails { XmlData = strXmlData, DownloadTime = DateTime.UtcNow };
            return new SgUploadStatus { IsSuccess = true };
        }

        /// <summary>
        /// The kept data when it is newer than the given time; else no data, with the given time.
        /// </summary>
        private static SgDownloadDetails Newer(Dictionary<SeigalServiceType, SgDownloadDetails> store, DateTime dtLastDownloadTime, SeigalServiceType seigalServiceType)
        {
            SgDownloadDetails details;
            if (store.TryGetValue(seigalServiceType, out details) && details.DownloadTime > dtLastDownloadTime.ToUniversalTime())
                return details;
            return new SgDownloadDetails { XmlData = string.Empty, DownloadTime = dtLastDownloadTime };
        }

        #endregion
    }
}
