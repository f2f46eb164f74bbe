using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using BELLERO.Client.Common;

namespace ClientPowerPoint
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
        /// Asks Notify for the last version of the object's view. Notify stores the data file
        /// locally and replies with its name (fileName) and the version (seqNum).
        /// </summary>
        public static PullResponse pull(SSSObj obj)
        {
            Logger.Info("pull(). viewId = " + obj.id + ", view_server = " + obj.view_server);

            PullRequest pullRequest = new PullRequest(obj.id, obj.view_server, new List<string>(), obj.sequenceNumber, obj.type, obj.sharingObj);
            string reply = IPCommunication.doGet(SSSGetType.PULL, JsonConvert.SerializeObject(pullRequest));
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
        /// Tells the server that the object's view was imported. A failure is only logged: the
        /// import itself is done.
        /// </summary>
        public static void eventImport(SSSObj obj)
        {
            try
            {
                Logger.Info("eventImport(). viewId = " + obj.id);
                string reply = IPCommunication.doGet(SSSGetType.EVENT_IMPORT, JsonConvert.SerializeObject(new ImportEvent(obj.id, obj.view_server)));
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Error in eventImport: " + Error.GetMessageException(reply).SSS_ERROR);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in eventImport", e);
            }
        }
    }
}
