using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Threading;

namespace CynoZo
{
    /// <summary>
    /// Holds one sync job's connections, table names and work id, and registers that id in a shared
    /// work set so the same job is not run twice; disposing it removes the id again.
    /// </summary>
    class SgUpdateDetails : IDisposable
    {
        public string ServiceInfoKey { get; set; }
        public bool bWorkDone = false;

        public string strGuid = string.Empty;
        public string strDataUser = string.Empty;
        public string strXmlDataSet = string.Empty;
        public string strVersionTable = string.Empty;
        public string strRubricTable = string.Empty;
        public string strVersionRubricsTable = string.Empty;
        public string strScriptSeqTable = string.Empty;
        public string strSubScriptSeqTable = string.Empty;
        public string strWordMasterTable = string.Empty;
        public string strWordDetailsTable = string.Empty;
        public string strMediaDetailsTable = string.Empty;

        private OleDbConnection conSeigal;
        private OleDbConnection conAppDB;
        private OleDbConnection conTorderaDB;

        //Unique workid = "ServiceInfoKey|SgUpdateStatus". This is unique for each thread that is created.
        public string strThreadWorkId = "UnknownId";
        public SgUploadType uploadType;
        public SgUpdateStatus updateStatus;
        private Dictionary<string, ThreadWorkData> workSet = null;

        //Connection string to the Seigal database.
        public string SeigalConnectionString
        {
            get
            {
                if (conSeigal != null)
                    return conSeigal.ConnectionString;
                return string.Empty;
            }
            set
            {
                if ((conSeigal != null) && (conSeigal.State != ConnectionState.Closed))
                    conSeigal.Close();
                // Setting a new string always replaces the connection object; the old one is
                // closed only if it was open and is never disposed here.
                conSeigal = new OleDbConnection(value);
            }
        }

        //Connection string to the application database.
        public string AppDBConnectionString
        {
            get
            {
                if (conAppDB != null)
                    return conAppDB.ConnectionString;
                return string.Empty;
            }
            set
            {
                if ((conAppDB != null) && (conAppDB.State != ConnectionState.Closed))
                    conAppDB.Close();
                conAppDB = new OleDbConnection(value);
            }
        }

        //Connection string to the Tordera update database.
        public string TorderaDBConnectionString
        {
            get
            {
                if (conTorderaDB != null)
                    return conTorderaDB.ConnectionString;
                return string.Empty;
            }
            set
            {
                if ((conTorderaDB != null) && (conTorderaDB.State != ConnectionState.Closed))
                    conTorderaDB.Close();
                conTorderaDB = new OleDbConnection(value);
            }
        }

        public bool IsMsAccessDb()
        {
            // The getter never returns null, so only the file name in the connection string
            // decides this, compared case-insensitively.
            return this.SeigalConnectionString != null&&this.SeigalConnectionString.ToLower().Contains("seigal.accdb");
        }

        //The open connection to the Seigal database.
        public OleDbConnection SeigalConnection
        {
            get
            {
                try
                {
                    // Open failures are swallowed, so callers can get a closed connection back and
                    // must check its State before using it.
                    if ((conSeigal != null) && (conSeigal.State == ConnectionState.Closed))
                        conSeigal.Open();
                }
                catch (System.Exception)
                {
                }
                return conSeigal;
            }
        }

        //The open connection to the application database.
        public OleDbConnection HompStatDBConnection
        {
            get
            {
                try
                {
                    if ((conAppDB != null) && (conAppDB.State == ConnectionState.Closed))
                        conAppDB.Open();
                }
                catch (System.Exception)
                {
                }
                return conAppDB;
            }
        }

        //The open connection to the Tordera update database.
        public OleDbConnection TorderaUpdateDBConnection
        {
            get
            {
                try
                {
                    if ((conTorderaDB != null) && (conTorderaDB.State == ConnectionState.Closed))
                        conTorderaDB.Open();
                }
                catch (System.Exception)
                {
                }
                return conTorderaDB;
            }
        }

        public SgUpdateDetails(string strServiceInfoKey, string strSeigalCon, string strAppDBCon, string strHompUpdateCon, SgUpdateStatus updateStatus, Dictionary<string, ThreadWorkData> workSet)
        {
            this.ServiceInfoKey = strServiceInfoKey;
            this.SeigalConnectionString = strSeigalCon;
            this.AppDBConnectionString = strAppDBCon;
            this.TorderaDBConnectionString = strHompUpdateCon;
            //this.strThreadWorkId should equal "SomeGuid|SgPatientVersionsDownload" or something similar.
            this.updateStatus = updateStatus;
            this.workSet = workSet;
            // The id joins the service key and the status, for example "abc|SgClientQueue", so one
            // service key can have one running job per status.
            this.strThreadWorkId = this.ServiceInfoKey + "|" + this.updateStatus.ToString();
        }

        /// <summary>
        /// Returns true if the work set does not contain this SgUpdateDetails guy, inserts it if it's not there
        /// and returns true if not present.
        /// </summary>
        /// <returns>Whether this is new work or not</returns>
        public bool IsNewWork()
        {
            if (workSet != null)
            {
                // lock the strWorkId in our work set
                lock (workSet)
                {
                    if (true == workSet.ContainsKey(this.strThreadWorkId))
                    {
                        // If there's no thread associated with this, don't treat it as new work.
                        //Though this work might be a duplicate as the same strThreadWorkId is already in the hashset.
                        ThreadWorkData data = workSet[strThreadWorkId];

                        if (data.th != null)
                        {
                            // ok, this is the second run for this dude, let's see if we should kill him
                            TimeSpan tsRunningTime = DateTime.Now - data.startTime;
                            // Only a job that already has a thread and has run for over 30 minutes
                            // is aborted; its entry stays in the set, so this call still returns
                            // false and the job can start again only after the aborted thread's
                            // Dispose removes the id.
                            if (tsRunningTime.TotalMinutes > 30) // He's been running for > 30 minutes. 

                            {
                                // If he's been running for so long, he's probably stuck. Kill him
                                // so we can start another thread later
                                data.th.Abort();
                            }
                        }
                        // This means this is not new work. as it is already present i the hashset
                        return false;
                    }
                    else
                    {
                        // The entry starts with no thread; SetThread fills it in later, so a
                        // duplicate arriving before that is refused but never aborted.
                        workSet.Add(this.strThreadWorkId, new ThreadWorkData(null)); // Adding the workid to the thread set.
                        return true;
                    }
                }
            }
            // A null work set means no tracking, and every job is treated as not new, so it never
            // runs.
            return false;
        }

        //This ThreadWorkData is also associated with a thread. As soon as a seigal thread termination code encounter, we will remove the 
        //strThreadWorkId from hashset.
        public bool SetThread(Thread th)
        {
            // Locked like IsNewWork and Dispose, as other jobs' threads use the same set.
            lock (workSet)
            {
                if (workSet.ContainsKey(this.strThreadWorkId))
                {
                    ThreadWorkData workData = workSet[this.strThreadWorkId];
                    // The original start time is kept, so the 30-minute limit counts from
                    // registration, not from when the thread was attached.
                    workSet[this.strThreadWorkId] = new ThreadWorkData(workData.startTime, th);
                    return true;
                }
                return false;
            }
        }

        public void SetTablesAsNormal()
        {
            this.strVersionTable = "SgPatientVersions";
            this.strRubricTable = "SgRubricMaster";
            this.strVersionRubricsTable = "SgVersionRubrics";
            this.strScriptSeqTable = "SgScriptSequence";
            this.strSubScriptSeqTable = "sgSubScriptSequence";
            this.strWordMasterTable = "SgWordMaster";
            this.strWordDetailsTable = "SgWordDetails";
            this.strMediaDetailsTable = "SgMedia";
        }

        public void SetTablesAsPending()
        {
            this.strVersionTable = "SgPatientVersions_Pending";
            this.strRubricTable = "SgRubricMaster_Pending";
            this.strVersionRubricsTable = "SgVersionRubrics_Pending";
            // The script sequence table has no pending copy, so pending runs share it with normal
            // runs.
            this.strScriptSeqTable = "SgScriptSequence";
            this.strSubScriptSeqTable = "sgSubScriptSequence_Pending";
            this.strWordMasterTable = "SgWordMaster_Pending";
            this.strWordDetailsTable = "SgWordDetails_Pending";
            this.strMediaDetailsTable = "SgMedia_Pending";
        }

        public delegate void MessageLoggingEventHandler(object sender, string strMessage, System.Diagnostics.EventLogEntryType logType);

        //Logging event. An event to which any other class in seigal service can be atached will get triggered on logging a message.
        public event MessageLoggingEventHandler MessageLogging = null;

        public void RaiseMessageLoggingEvent(string strMessage, System.Diagnostics.EventLogEntryType logType)
        {
            //It concats ServiceInfoKey + UpdateStatus + Event string.
            try
            {
                // Listener exceptions are swallowed so that a logging failure never ends the sync
                // job.
                if (MessageLogging != null)
                    MessageLogging(this, ServiceInfoKey + "\r\n\r\n" + this.updateStatus.ToString() + "\r\n\r\n" + strMessage, logType);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The whole cleanup runs under the work-set lock so a new job with the same id cannot
        /// register until the old id is gone.
        /// </summary>
        public void Dispose()
        {
            // Lock the entire set first of all
            lock (workSet)
            {
                string strKey = string.Empty;
                switch (this.updateStatus)
                {
                    case SgUpdateStatus.SgClientDownload:
                        strKey = "SgClientDownload";
                        break;
                    case SgUpdateStatus.SgClientQueue:
                        strKey = "SgClientQueue";
                        break;
                    // SgServerPending resets the "SgExpertDownload" flag, not a flag named after
                    // its own status.
                    case SgUpdateStatus.SgServerPending:
                        strKey = "SgExpertDownload";
                        break;
                    case SgUpdateStatus.SgExpertQueue:
                        strKey = "SgExpertQueue";
                        break;
                    case SgUpdateStatus.SgCheckUpdates:
                        strKey = "SgCheckUpdates";
                        break;
                    // These statuses have no flag, so the empty key skips the reset below.
                    case SgUpdateStatus.SgUpdatesAvailable:
                        break;
                    case SgUpdateStatus.SgPatientVersionsDownload:
                        break;
                    case SgUpdateStatus.SgDictionaryDownload:
                        break;
                }
                if (strKey.Length > 0)
                    SeigalService.ResetKeyFlag(this.ServiceInfoKey, strKey); 

                RaiseMessageLoggingEvent(this.ServiceInfoKey + "\r\n\r\n" + this.updateStatus.ToString() + " Thread Completed!", EventLogEntryType.Information);

         
                // The connections that the getters opened are released with the job.
                foreach (OleDbConnection con in new[] { conSeigal, conAppDB, conTorderaDB })
                    if (con != null)
                        con.Dispose();

                // We need to remove the strThreadWorkId from the set
                workSet.Remove(strThreadWorkId);
            }
        }
    }
}
