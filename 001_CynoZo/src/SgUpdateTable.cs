/*
 * Declares three integer-valued enumerations: states of an update, kinds of downloaded change, and
 * kinds of uploaded content.
 */
using System.Collections.Generic;
using ElveTec.DBManager;
using System.Data.OleDb;

namespace CynoZo
{
    public enum SgUpdateStatus
    {
        SgServerPending = 1,
        SgLocalPending = 2,
        SgServerApprove = 3,
        SgLocalApprove = 4,
        SgServerReject = 5,
        SgLocalReject = 6,
        SgLocalCancel = 7,
        SgClientUpload = 8,
        SgClientDownload = 9,
        SgClientQueue = 10,
        SgExpertQueue = 11,
        SgUpdatesAvailable=12,
        SgPatientVersionsDownload=13,
        SgDictionaryDownload=14,
        SgCheckUpdates=15,

    }

    public enum SgDownloadStatus
    {
        New = 1,
        Modified = 2,
        Delete = 3,
    }

    public enum SgUploadType
    {
        /// <summary>
        /// Zero is the default of any unassigned SgUploadType, so an uninitialised value reads as
        /// Invalid.
        /// </summary>
        Invalid=0,
        /// <summary>
        /// Values one to five follow the same numbering as SeigalServiceType.
        /// </summary>
        PatientVersion = 1,
        Dictionary = 2,
        Cases=3,
        Media=4,
        Rubric = 5,
        ScriptSequence = 6,
    }
}
