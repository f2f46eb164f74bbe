using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// The add-in's side of the server calls. Every request goes to the Notify component through
    /// IPCommunication.doGet, and a reply that starts with the SSS_ERROR key is turned into an
    /// exception by Error.DeserializeException, as the other doGet callers do.
    /// </summary>
    class API
    {
        /// <summary>
        /// Reports a usage event to the server log. The request is serialized here, so doGet passes
        /// it through as it stands. A failure is only logged: logging never stops the caller.
        /// </summary>
        public static void RemoteLoggerAPI(CommonUtil.ServerCodeLog code, string id, string msg)
        {
            try
            {
                Logger.Info("RemoteLoggerAPI(). code = " + code + " (" + (int)code + "), id = " + id + ", " + msg);

                Dictionary<string, object> logMessage = new Dictionary<string, object>();
                logMessage.Add("code", (int)code);
                logMessage.Add("viewId", id);
                logMessage.Add("message", msg);
                logMessage.Add("user", Configurator.config.user_name);

                string request = JsonConvert.SerializeObject(new GenericRequest(SSSGetType.addLogMessageToServer, JsonConvert.SerializeObject(logMessage)));
                string reply = IPCommunication.doGet(SSSGetType.addLogMessageToServer, request);
                if (reply != null && reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("RemoteLoggerAPI(): " + Error.GetMessageException(reply).SSS_ERROR);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in RemoteLoggerAPI", e);
            }
        }

        /// <summary>
        /// Asks Notify for the last version of the object's view. Notify stores the files locally
        /// and replies with their names: the data file in fileName and the optional files
        /// (template, tableMetadata, versionMetadata) in optionalFileName.
        /// </summary>
        public static PullResponse pull(SSSObj obj, bool getTemplate, bool getTableMetadata, bool getVersionMetadata, bool refreshView)
        {
            Logger.Info("pull(). viewId = " + obj.id + ", view_server = " + obj.view_server);

            // The optional file names are those Notify asks the view server for.
            List<string> optionalFilenameList = new List<string>();
            if (getTemplate)
            {
                optionalFilenameList.Add("template");
            }
            if (getTableMetadata)
            {
                optionalFilenameList.Add("tableMetadata");
            }
            if (getVersionMetadata)
            {
                optionalFilenameList.Add("versionMetadata");
            }

            PullRequest pullRequest = new PullRequest(obj.id, obj.view_server, optionalFilenameList, obj.sequenceNumber, obj.type, obj.sharingObj, refreshView);
            string reply = IPCommunication.doGet(SSSGetType.pull, JsonConvert.SerializeObject(pullRequest));
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error in pull. viewId: " + obj.id + " view_server: " + obj.view_server);
                Error.DeserializeException(reply);
            }

            PullResponse pullResponse = PullResponse.Deserialize(reply);
            Logger.Info("pull() done. seqNum = " + pullResponse.seqNum);
            return pullResponse;
        }

        /// <summary>
        /// The sharing the object belongs to, with its owner and the user holding its lock.
        /// </summary>
        public static Sharing getCoedit(SSSObj obj)
        {
            Logger.Info("getCoedit(). viewId = " + obj.id);

            string sharingId = obj.coedit != null ? obj.coedit.sharing_id : null;
            string sharingViewServer = obj.coedit != null ? obj.coedit.sharing_viewserver : null;
            ViewSharing viewSharing = new ViewSharing(sharingId, sharingViewServer, Configurator.config.id, obj.id, obj.view_server);

            string reply = IPCommunication.doGet(SSSGetType.GET_COEDIT, JsonConvert.SerializeObject(viewSharing));
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving sharing. viewId: " + obj.id + " view_server: " + obj.view_server);
                Error.DeserializeException(reply);
            }
            return JsonConvert.DeserializeObject<Sharing>(reply);
        }

        /// <summary>
        /// Reads the server-wide features and applies them to the configuration.
        /// </summary>
        public static void GetGlobalFeatures()
        {
            Logger.Info("GetGlobalFeatures()");
            string reply = IPCommunication.doGet(SSSGetType.GLOBAL_FEATURES, "");
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving global features");
                Error.DeserializeException(reply);
            }
            Config.SetGlobalFeature(JsonConvert.DeserializeObject<List<Feature>>(reply));
            Logger.Info("GetGlobalFeatures() done");
        }

        /// <summary>
        /// Reads the features of the logged-in user and applies them to the configuration.
        /// </summary>
        public static void GetUserFeatures()
        {
            Logger.Info("GetUserFeatures()");
            string reply = IPCommunication.doGet(SSSGetType.USER_FEATURES, "");
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving user features");
                Error.DeserializeException(reply);
            }
            Config.SetUserFeature(JsonConvert.DeserializeObject<List<Feature>>(reply));
            Logger.Info("GetUserFeatures() done");
        }

        /// <summary>
        /// The form's current view, with its permissions and state.
        /// </summary>
        public static ViewObj getForm(ViewObj view)
        {
            Logger.Info("getForm(). viewId = " + view.id);
            string reply = IPCommunication.doGet(SSSGetType.GET_FORM, JsonConvert.SerializeObject(view));
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving form. viewId: " + view.id + " viewServer: " + view.view_server);
                Error.DeserializeException(reply);
            }
            return JsonConvert.DeserializeObject<ViewObj>(reply);
        }

        /// <summary>
        /// The view published on the marketplace under marketId, or null when it cannot be read;
        /// the caller then gives up quietly.
        /// </summary>
        public static ViewObj GetPublishedViewDetail(string marketId)
        {
            Logger.Info("GetPublishedViewDetail(). marketId = " + marketId);
            string reply = IPCommunication.doGet(SSSGetType.PUBLISHED_VIEW_DETAIL, marketId);
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving published view detail: " + Error.GetMessageException(reply).SSS_ERROR);
                return null;
            }
            return JsonConvert.DeserializeObject<ViewObj>(reply);
        }
    }
}
