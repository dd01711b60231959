using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using CynoZo.SeigalServiceRef;
using ElveTec.ExceptionManager;

namespace CynoZo
{
    /// <summary>
    /// Windows service that polls the shared settings file ServiceInfo.ini and runs each flagged sync
    /// job once, on its own thread, against the Seigal data service. mono-service and a debug host
    /// take the same path: the IDebuggableService calls run the ServiceBase handlers.
    /// </summary>
    public class SeigalService : ServiceBase, IDebuggableService
    {
        #region private fields

        /// <summary>
        /// Full path of ServiceInfo.ini, from the ServiceInfoPath setting, relative to the exe's folder.
        /// </summary>
        private static readonly string strServiceInfoPath = Path.Combine(
            Path.GetDirectoryName(typeof(SeigalService).Assembly.Location),
            ConfigurationManager.AppSettings["ServiceInfoPath"]);

        /// <summary>
        /// The flag entries of a section and the status each starts; SgUpdateDetails.Dispose maps
        /// the status back to its flag.
        /// </summary>
        private static readonly KeyValuePair<string, SgUpdateStatus>[] flags =
        {
            new KeyValuePair<string, SgUpdateStatus>("SgClientDownload", SgUpdateStatus.SgClientDownload),
            new KeyValuePair<string, SgUpdateStatus>("SgClientQueue", SgUpdateStatus.SgClientQueue),
            new KeyValuePair<string, SgUpdateStatus>("SgExpertDownload", SgUpdateStatus.SgServerPending),
            new KeyValuePair<string, SgUpdateStatus>("SgExpertQueue", SgUpdateStatus.SgExpertQueue),
            new KeyValuePair<string, SgUpdateStatus>("SgCheckUpdates", SgUpdateStatus.SgCheckUpdates),
        };

        /// <summary>
        /// Work ids of the running jobs, shared by every SgUpdateDetails of this service.
        /// </summary>
        private readonly Dictionary<string, ThreadWorkData> workSet = new Dictionary<string, ThreadWorkData>();

        private System.Timers.Timer timer;
        private ServiceControllerStatus status = ServiceControllerStatus.Stopped;

        #endregion

        #region ctors

        public SeigalService()
        {
            ServiceName = "SeigalService";
            CanPauseAndContinue = true;
        }

        #endregion

        #region public members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the state of the service; a change raises PropertyChanged.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                return status;
            }
            private set
            {
                if (status == value)
                    return;
                status = value;
                OnPropertyChanged();
            }
        }

        public void Start(string[] args)
        {
            OnStart(args);
        }

        public void StopService()
        {
            OnStop();
        }

        public void Pause()
        {
            OnPause();
        }

        public void Continue()
        {
            OnContinue();
        }

        /// <summary>
        /// Writes "0" to the flag entry of the section, so the job runs once per raise.
        /// </summary>
        public static void ResetKeyFlag(string serviceInfoKey, string key)
        {
            new IniFile(strServiceInfoPath).WriteEntryValue(serviceInfoKey, key, "0");
        }

        #endregion

        #region service handlers

        protected override void OnStart(string[] args)
        {
            timer = new System.Timers.Timer(double.Parse(ConfigurationManager.AppSettings["PollInterval"], CultureInfo.InvariantCulture));
            timer.Elapsed += (sender, e) => Poll();
            timer.Start();
            Status = ServiceControllerStatus.Running;
        }

        protected override void OnPause()
        {
            timer.Stop();
            Status = ServiceControllerStatus.Paused;
        }

        protected override void OnContinue()
        {
            timer.Start();
            Status = ServiceControllerStatus.Running;
        }

        protected override void OnStop()
        {
            timer.Dispose();
            Status = ServiceControllerStatus.Stopped;
        }

        #endregion

        #region private methods

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every section of ServiceInfo.ini is a ServiceInfoKey; each of its flags set to "1"
        /// starts one job.
        /// </summary>
        private void Poll()
        {
            IniFile iniFile = new IniFile(strServiceInfoPath);
            foreach (string strServiceInfoKey in iniFile.GetSectionNames())
            {
                foreach (KeyValuePair<string, SgUpdateStatus> flag in flags)
                {
                    if (strServiceInfoKey.Length > 0 && iniFile.GetEntryValue(strServiceInfoKey, flag.Key, "0") == "1")
                        StartJob(iniFile, strServiceInfoKey, flag.Value);
                }
            }
        }

        private void StartJob(IniFile iniFile, string strServiceInfoKey, SgUpdateStatus updateStatus)
        {
            SgUpdateDetails job = new SgUpdateDetails(strServiceInfoKey,
                iniFile.GetEntryValue(strServiceInfoKey, "SeigalConnectionString", string.Empty),
                iniFile.GetEntryValue(strServiceInfoKey, "AppDBConnectionString", string.Empty),
                iniFile.GetEntryValue(strServiceInfoKey, "TorderaDBConnectionString", string.Empty),
                updateStatus, workSet);

            // A job that is still running keeps its id; disposing this one would remove it.
            if (!job.IsNewWork())
                return;

            Enum.TryParse(iniFile.GetEntryValue(strServiceInfoKey, "uploadType", string.Empty), out job.uploadType);
            job.strGuid = iniFile.GetEntryValue(strServiceInfoKey, "strGuid", string.Empty);
            job.strXmlDataSet = iniFile.GetEntryValue(strServiceInfoKey, "strXmlDataSet", string.Empty);
            job.MessageLogging += (sender, strMessage, logType) => EventLog.WriteEntry(strMessage, logType);

            Thread th = new Thread(() => RunJob(job));
            job.SetThread(th);
            th.Start();
        }

        /// <summary>
        /// Calls the one data service operation that the job's status names, logs the answer and
        /// disposes the job, which resets its flag.
        /// </summary>
        private static void RunJob(SgUpdateDetails job)
        {
            try
            {
                if (job.updateStatus == SgUpdateStatus.SgServerPending)
                    job.SetTablesAsPending();
                else
                    job.SetTablesAsNormal();

                // A plain cast, as the comment on SgUploadType describes.
                SeigalServiceType serviceType = (SeigalServiceType)job.uploadType;
                IniFile iniFile = new IniFile(strServiceInfoPath);
                DateTime dtLastDownloadTime;
                DateTime.TryParse(iniFile.GetEntryValue(job.ServiceInfoKey, "LastDownloadTime", string.Empty),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dtLastDownloadTime);

                ChannelFactory<ISeigalDataService> factory;
                // Mono reads the endpoint configuration unsafely when two jobs start at once.
                lock (flags)
                    factory = new ChannelFactory<ISeigalDataService>("BasicHttpBinding_ISeigalDataService");
                try
                {
                    ISeigalDataService client = factory.CreateChannel();
                    string strAnswer;
                    switch (job.updateStatus)
                    {
                        case SgUpdateStatus.SgClientDownload:
                            strAnswer = SaveDownload(iniFile, job.ServiceInfoKey, client.Download(dtLastDownloadTime, serviceType));
                            break;
                        case SgUpdateStatus.SgServerPending:
                            strAnswer = SaveDownload(iniFile, job.ServiceInfoKey, client.DownloadPending(dtLastDownloadTime, serviceType));
                            break;
                        case SgUpdateStatus.SgClientQueue:
                            strAnswer = "Upload " + UploadResult(client.Upload(job.strXmlDataSet, serviceType));
                            break;
                        case SgUpdateStatus.SgExpertQueue:
                            strAnswer = job.strGuid.Length > 0
                                ? "Reject " + UploadResult(client.Reject(job.strGuid, serviceType))
                                : "Approve " + UploadResult(client.Approve(job.strXmlDataSet, serviceType));
                            break;
                        default:
                            SgDownloadDetails updates = client.CheckForUpdates(dtLastDownloadTime, (int)serviceType);
                            strAnswer = "Updates available: " + (updates.DownloadTime > dtLastDownloadTime);
                            break;
                    }
                    job.bWorkDone = true;
                    job.RaiseMessageLoggingEvent(strAnswer, EventLogEntryType.Information);
                }
                finally
                {
                    factory.Abort();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.GetInstance().Publish(ex);
                job.RaiseMessageLoggingEvent(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                job.Dispose();
            }
        }

        /// <summary>
        /// Writes the download's time and data into the section, where the desktop side reads them.
        /// </summary>
        private static string SaveDownload(IniFile iniFile, string strServiceInfoKey, SgDownloadDetails details)
        {
            iniFile.WriteEntryValue(strServiceInfoKey, "LastDownloadTime", details.DownloadTime.ToString("o", CultureInfo.InvariantCulture));
            iniFile.WriteEntryValue(strServiceInfoKey, "strXmlDataSet", details.XmlData ?? string.Empty);
            return "Downloaded data of " + details.DownloadTime.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string UploadResult(SgUploadStatus uploadStatus)
        {
            return uploadStatus.IsSuccess ? "succeeded" : "failed";
        }

        #endregion
    }
}
