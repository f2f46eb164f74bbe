/*
 * Describes the outgoing queue's data. OutgoingElement tracks one local view with an ordered
 * linked list of OutgoingOperation items, plus retry, pause and completion counts.
 * OutgoingOperation, when given a push request, builds an initial pending VersionInfo and saves
 * the pending files. QueueItem pairs a View with its retry count.
 */
using BELLERO.Client.Common;
using BELLEROGetType = BELLERO.Client.Common.SSSGetType;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    public class OutgoingElement
    {
        public string localId; // distinguish between same views from multiple users (pull and push with same view id)
        public string viewId;
        public string viewServer;
        public long nextSeqNumAvailable;

        public LinkedList<OutgoingOperation> outgoingOperations;

        public int errorCounter; // number of times that has been retried
        public bool paused;
        public int completedCount;
        public string userId; // to track in which user tenancy is operating
        public OutgoingElement(string localId)
        {
            this.localId = localId;
            viewId = null;
            viewServer = null;
            nextSeqNumAvailable = -1;
            outgoingOperations = new LinkedList<OutgoingOperation>();
            errorCounter = 0;
            paused = false;
            completedCount = 0;
            // Captured once when the element is built, from whichever profile is active at that
            // moment.
            userId = Configurator.ActiveUserProfile.userId; // to track in which user tenancy is operating
        }
    }

    public class OutgoingOperation
    {
        public BELLEROGetType operationType;
        public PushRequest pushRequest;
        public ClientPushResponse pushResponse;
        public VersionInfo versionInfo;
        public ViewSharing viewSharing;
        public bool suspended;
        public bool inProgress;

        /// <summary>
        /// Json.NET calls this constructor when deserializing, so the metadata parsing and the file
        /// saving below also run when an operation is read back from JSON.
        /// </summary>
        [JsonConstructor]
        public OutgoingOperation(BELLEROGetType operationType, PushRequest pushRequest, ViewSharing viewSharing)
        {
            this.operationType = operationType;
            this.pushRequest = pushRequest;
            if (pushRequest != null)
            {
                // Without metadata the type stays VIEW and the last branch is used.
                ExcelType excelType = ExcelType.VIEW;
                if (pushRequest.metadata != null)
                {
                    Metadata metadata = JsonConvert.DeserializeObject<Metadata>(pushRequest.metadata);
                    excelType = metadata.excelType;
                }
                // FORM starts at sequence 1, SNAPSHOT and WORKBOOK at 0, and any other type takes
                // the last file's sequence number. Example: files numbered 3, 4 and 7 give 7.
                if (excelType == ExcelType.FORM) versionInfo = new VersionInfo(null, null, null, null, true, true, default(System.DateTime), 1, Configurator.ActiveUserProfile.UserEmail, null, null, false); //initial intermediate version for form
                else if (excelType == ExcelType.SNAPSHOT || excelType == ExcelType.WORKBOOK) versionInfo = new VersionInfo(null, null, null, null, true, true, default(System.DateTime), 0, Configurator.ActiveUserProfile.UserEmail, null, null, false); //initial intermediate version for snapshot and workbook
                else versionInfo = new VersionInfo (null, null, null, null, true, true, default(System.DateTime), pushRequest.files[pushRequest.files.Count-1].sequenceNumber, Configurator.ActiveUserProfile.UserEmail, null, null, false); //otherwise it is a collaborative session
                versionInfo.pending = true;
                versionInfo.statusCode = -1;
                // Passed by ref, so the saver may replace the VersionInfo built above.
                FileUtil.SavePendingViewFiles(pushRequest, ref versionInfo);
            }
            this.viewSharing = viewSharing;
            suspended = false;
            inProgress = false;
        }
    }

    public class QueueItem
    {
        public View view { get; set; }
        public int retryCount { get; set; }

        public QueueItem(View view, int retryCount)
        {
            this.view = view;
            this.retryCount = retryCount;
        }
    }
}
