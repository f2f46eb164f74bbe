/*
 * Links a PowerPoint add-in to a background worker. Init stores the application and UI dispatcher,
 * hooks the presentation events and starts an STA background thread that waits on three events.
 * The UI handlers keep the shared SSSObj list in step with the shapes of each presentation. They
 * queue subscribe or unsubscribe requests as JSON strings in actionQueue under ActionQueueLocker
 * and then wake the thread, which runs Functions.Background on the general event and
 * Functions.PerformActions on the actions event. Dispatch lets another thread run a delegate on
 * the UI thread and wait for its result.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using System.Runtime.InteropServices;

//PPT
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
//SSS Error Logging
using log4net;
using log4net.Appender;
using System.Windows.Threading;

namespace ClientPowerPoint
{
    public static partial class Core
    {

        #region ClassAndGroup

        //Class AddressBook
        public class contacts
        {
            /// <summary>
            /// Json.NET fills this through the constructor by matching the parameter name to the
            /// reply's contactList key, so renaming either one breaks getAddressBook.
            /// </summary>
            public AddressBookContact[] contactList;

            public contacts(AddressBookContact[] contactList)
            {
                this.contactList = contactList;

            }
        }

        //AddressBook class
        public class AddressBookContact
        {
            public string owner;
            public string firstName;
            public string lastName;
            public string emailAddress;

            public AddressBookContact(string owner, string firstName, string lastName, string emailAddress)
            {
                this.owner = owner;
                this.firstName = firstName;
                this.lastName = lastName;
                // Addresses are stored lower-cased; a null emailAddress throws here, which makes
                // deserializing the whole reply throw.
                this.emailAddress = emailAddress.ToLower();
            }
        }

        //GROUPS class
        public class group
        {

            /// <summary>
            /// Filled from the getContactGroups reply through the constructor, matching the
            /// groupList key.
            /// </summary>
            public AddressBookGroupObj[] groupList;

            public group(AddressBookGroupObj[] groupList)
            {
                this.groupList = groupList;

            }
        }

        //AddressBookGroup class
        public class AddressBookGroupObj
        {
            public string owner;
            public string name;
            public List<AddressBookContact> contactList;

            public AddressBookGroupObj(string owner, string name, List<AddressBookContact> contactList)
            {
                this.owner = owner;
                this.name = name;
                this.contactList = contactList;
            }

        }

        //ACTION QUEUE
        public class ActionSSS
        {
            /// <summary>
            /// Selects which kind of request the background thread sends; in every use shown, obj
            /// is the request already serialized to a JSON string.
            /// </summary>
            public SSSGetType type;
            public object obj;

            public ActionSSS(SSSGetType type, object obj)
            {
                this.type = type;
                this.obj = obj;
            }
        }

        #endregion

        public static PowerPoint.Application application;
        private static bool eventHandlersAdded;
        /// <summary>
        /// Set by Shutdown and checked by Dispatch, so that no work is queued on the UI thread once
        /// shutdown has begun.
        /// </summary>
        private static bool shuttingDown = false;
        public static Dispatcher dispatcher;

        private static Thread backgroundThread = null;
        /// <summary>
        /// _quitEvent is manual-reset and stays signaled once set. The two AutoResetEvents each
        /// release a single wait per Set, and several Sets made before the thread waits again
        /// collapse into one wake-up.
        /// </summary>
        private static ManualResetEvent _quitEvent;
        private static AutoResetEvent _doEvent;
        private static AutoResetEvent _doActionsEvent;

        /// <summary>
        /// Milliseconds the background thread sleeps after a general error (10 s) or after a
        /// RejectedCallException (0.2 s) before it waits again.
        /// </summary>
        private const int BACKGROUND_ERROR_INTERVAL = 10000;
        private const int BACKGROUND_REJECTED_INTERVAL = 200;

        public static Object ActionQueueLocker = new Object();
        /// <summary>
        /// FIFO queue shared by the UI handlers and the background thread; AddAction,
        /// getCountAction and getFirstAction each take ActionQueueLocker around their access.
        /// </summary>
        public static LinkedList<ActionSSS> actionQueue = new LinkedList<ActionSSS>();

        #region UI Functions

        /************************************ 
         * UI Functions:
         ************************************/
        
        //INIT
        public static void Init(PowerPoint.Application p_application, Dispatcher p_dispatcher)
        {
            shuttingDown = false;
            application = p_application;
            dispatcher = p_dispatcher;

            // Logging is set up only after configuration and the ribbon language, so nothing
            // before this point can be logged.
            Configurator.Init();
            ThisAddIn.UpdateRibbonLanguage();
            Logger.Init();
            Logger.Info("Init AlleRa Addin");
            AddAllEvents();

            // The configuration signal is set before the background thread exists.
            Configurator.configSignal.Set();

            // Start the BackgroundThread
            Logger.Info("Starting background thread");
            _quitEvent = new ManualResetEvent(false);
            // Both work events start signaled, so the thread's first WaitAny returns at once. It
            // returns index 1 first (general pass), and on the next loop index 2 (actions),
            // without any trigger.
            _doEvent = new AutoResetEvent(true);
            _doActionsEvent = new AutoResetEvent(true);

            backgroundThread = new Thread(BackgroundThreadMain);
            // A background thread does not keep the process alive when PowerPoint exits.
            backgroundThread.IsBackground = true;
            // The apartment can only be set before Start; the thread runs as a single-threaded COM
            // apartment.
            backgroundThread.SetApartmentState(ApartmentState.STA);
            if (backgroundThread.Name == null)
            {
                backgroundThread.Name = "SSS.BackgroundThreadPPT";
            }
            backgroundThread.Start();
            Logger.Info("Done");
        }

        //SHUTDOWN
        public static void Shutdown()
        {
            Logger.Info("Shutting down.");
            DateTime t1 = DateTime.Now;
            // Setting the flag first makes any Dispatch call from another thread return null
            // during the steps below instead of waiting on the UI thread.
            shuttingDown = true;
            // Unhooking the PowerPoint events first stops the UI handlers from queuing new work
            // while shutdown proceeds.
            RemoveAllEvents();

            Logger.Info("1/3 Sending a shutdown request to IPCommunication Thread");
            IPCommunication.Shutdown();

            Logger.Info("2/3 Sending a quit event to backgroundThread");

            Logger.Info("3/3 Waiting for the backgroundThread to terminate");
            DateTime t2 = DateTime.Now;
            Logger.Info("Done");
            Logger.Info("Shutting down terminated in " + (t2 - t1).Seconds + "." + (t2 - t1).Milliseconds + " sec");
        }

        /// <summary>
        /// Queues callback on the UI dispatcher with parameter and the extra parameters, blocks the
        /// calling thread until it has run, and returns its result. It returns null without running
        /// anything once shutdown has begun.
        /// </summary>
        public static object Dispatch(Delegate callback, object parameter, params object[] parameters)
        {
            // check if the shutting down phase has begun: if yes, don't dispatch. If don't, UI thread lockup might happens.
            if (shuttingDown)
            {
                Logger.Info("Dispatch(): return null,  shuttingDown=true");
                return null;
            }
            DispatcherOperation op;
            op = dispatcher.BeginInvoke(DispatcherPriority.Normal, callback, parameter, parameters);
            try
            {
                try
                {
                    op.Wait();
                }
                catch (Exception e) when (e is NotImplementedException || e is InvalidOperationException)
                {
                    // Mono's WindowsBase queues the operation but has no Wait (it throws
                    // InvalidOperationException instead when the dispatcher's thread already runs
                    // the operation): the operation runs when the dispatcher's thread pumps its
                    // queue, so its status is awaited.
                    while (op.Status == DispatcherOperationStatus.Pending || op.Status == DispatcherOperationStatus.Executing)
                        Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                // Any other failure while waiting aborts the queued operation so that it does not
                // run later, then is logged and rethrown to the caller.
                op.Abort();
                Logger.Error("Dispatch(): Aborting " + callback.GetType().ToString(), e);
                throw;
            }
            // The callback's return value; null for a delegate that returns nothing.
            return op.Result;
        }

        //NEW Presentation
        private static void UI_NewPresentation(PowerPoint.Presentation pres)
        {
            ThisAddIn.ActivePresentation = pres;
            ThisAddIn.ribbon.refreshToolbar(true);
        }

        //SAVE: update meta
        private static void UI_PresentationSave(PowerPoint.Presentation pres)
        {
            try
            {
                Logger.Info("UI_PresentationSave.");
                // While Error.eventMask is set, this handler and the others that check it return
                // without doing anything.
                if (Error.eventMask) return;

                //save meta
                lock (SSSObj.SSSObjListLocker)
                {
                    // The metadata of the presentation's tracked objects is written while holding
                    // the list lock, so the background thread cannot change the list halfway.
                    SSSObj.SaveSSSObjListInternal(pres);
                }

                // Events are unhooked around pres.Save so the save made inside this handler does
                // not raise this handler again. The finally block rehooks them even if Save
                // throws, and any Save error is swallowed.
                RemoveAllEvents();

                try
                {
                    try
                    {
                        pres.Save();
                    }
                    catch { }
                }
                finally
                {
                    AddAllEvents();
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Exception in UI_PresentationSave", ex);
            }
        }

        //OPEN
        private static void UI_PresentationOpen(PowerPoint.Presentation pres)
        {
            try
            {
                if (Error.eventMask) return;
                Logger.Info("UI_PresentationOpen()");

                ThisAddIn.ActivePresentation = pres;
                lock (SSSObj.SSSObjListLocker)
                {
                    SSSObj.AddSSSObjListInternal(pres);
                }

                // One resubscribe request is built for each tracked object of the opened
                // presentation.
                List<ClientSubscribeRequest> subscribeRequests = new List<ClientSubscribeRequest>();

                List<SSSObj> sheetList = SSSObj.GetWbObjListInternal(pres);
                foreach (SSSObj item in sheetList)
                {

                    ClientSubscribeRequest cp = new ClientSubscribeRequest(SSSGetType.resubscribeSheet, item.id, item.view_server, item.type, null);
                    subscribeRequests.Add(cp);
                }

                if(ThisAddIn.myUserControl != null) ThisAddIn.myUserControl.populateSyncTreeView(true);

                if (subscribeRequests.Count > 0)
                {
                    foreach (ClientSubscribeRequest item in subscribeRequests)
                    {
                        string stringObj = JsonConvert.SerializeObject(item);
                        // Each request is queued as its JSON string. A single trigger after the
                        // loop wakes the thread once for all of them.
                        AddAction(new ActionSSS(SSSGetType.resubscribeSheet, stringObj));
                    }
                    TriggerBackgroundThreadActions();
                }

                // close all shapes no longer present
                List<SSSObj> removeList = new List<SSSObj>();
                // Then every tracked object in every presentation is checked: an object whose
                // slide no longer holds a shape named namePPT is collected for removal.
                foreach (SSSObj item in SSSObj.GetObjListInternal())
                {
                    try
                    {
                        bool shapeFound = false;
                        foreach (object shapeItem in item.ws.Shapes)
                        {
                            if (((PowerPoint.Shape)shapeItem).Name == item.namePPT)
                            {
                                shapeFound = true;
                            }
                        }
                        if (!shapeFound)
                        {
                            removeList.Add(item);
                        }
                    }
                    catch (COMException ex)
                    {
                        // A COMException with this exact error code also marks the object for
                        // removal; any other COM error keeps it.
                        if (ex.ErrorCode == -2147188720) removeList.Add(item);
                    }
                }
                foreach (SSSObj item in removeList)
                {
                    // A removed object is dropped from the list and an unsubscribe request is
                    // queued for it, so the server stops sending its updates.
                    SSSObj.RemoveSSSObjInternal(item);
                    string metaStringObj = JsonConvert.SerializeObject(new ClientUnsubscribeRequest(SSSGetType.unsubscribeSheet, item.id, item.view_server));
                    AddAction(new ActionSSS(SSSGetType.unsubscribeSheet, metaStringObj));
                    TriggerBackgroundThreadActions();
                }

                // The general event asks the background thread for a full pass after the
                // presentation has been loaded.
                TriggerBackgroundThread();
                ThisAddIn.ribbon.refreshToolbar(true);
            }
            catch (Exception ex)
            {
                Logger.Info("UI_PresentationOpen() error", ex);
            }
            
        }

        //CLOSE
        private static void UI_PresentationClose(PowerPoint.Presentation pres, ref bool Cancel)
        {
            try
            {    
                if (Error.eventMask) return;

                ThisAddIn.ActivePresentation = null;

                CustomMessageBox messageBox = null;
                string newFilePath = "";

                string presPath = pres.Path;
                List<SSSObj> sheetList = SSSObj.GetWbObjListInternal(pres);

                // A presentation that is already saved and has a path and tracked objects is saved
                // once more with alerts off and events unhooked, so the metadata written by
                // SaveWBMetadata reaches the file. SaveWBMetadata also queues the unsubscribes and
                // drops the objects.
                if (pres.Saved == MsoTriState.msoTrue)//save In the file
                {
                    if (presPath != "" && sheetList.Count > 0)
                    {
                        SaveWBMetadata(pres, false, false);

                        // The user's alert level is kept and restored in finally, even if the save
                        // throws.
                        PowerPoint.PpAlertLevel displayAlert = application.DisplayAlerts;
                        try
                        {
                            application.DisplayAlerts = PowerPoint.PpAlertLevel.ppAlertsNone;
                            RemoveAllEvents();
                            pres.Save();
                        }
                        finally
                        {
                            application.DisplayAlerts = displayAlert;
                            AddAllEvents();
                        }
                    }
                }
                else
                {
                    // An unsaved presentation gets a Yes/No/Cancel prompt with $WB_NAME$ replaced
                    // by the presentation's name.
                    messageBox = new CustomMessageBox(Strings.EXCEL_SAVE_STRING_QUESTION.Replace("$WB_NAME$",pres.Name), "Microsoft PowerPoint", MessageBoxButtons.YesNoCancel,
                        SystemIcons.Warning.ToBitmap(), false, null, null);

                    messageBox.ShowDialog();

                    if (messageBox.dialog == DialogResult.Cancel)
                    {
                        // Setting Cancel keeps the presentation open, and nothing else is changed.
                        Cancel = true;
                        messageBox.Dispose();
                        return;
                    }
                    else //yes or no
                    {
                        messageBox.Dispose();
                        if (messageBox.dialog == DialogResult.Yes)
                        {
                            // A presentation that was never saved has no path, so a file name is
                            // asked for first; an empty name from the dialog cancels the close.
                            if (string.IsNullOrEmpty(pres.Path))
                            {
                                SaveFileDialog save = new SaveFileDialog();
                                save.Filter = Strings.PPT_SAVE_STRING;
                                save.Title = "Save as PowerPoint File";
                                save.ShowDialog();

                                // If the file name is not an empty string open it for saving.  
                                if (save.FileName != "")
                                {
                                    newFilePath = save.FileName;
                                }
                                else
                                {
                                    Cancel = true;
                                    return;
                                }

                                SaveWBMetadata(pres, false, false);
                                PowerPoint.PpAlertLevel displayAlert = application.DisplayAlerts;
                                try
                                {
                                    application.DisplayAlerts = PowerPoint.PpAlertLevel.ppAlertsNone;
                                    pres.SaveAs(newFilePath, PowerPoint.PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                                }
                                finally
                                {
                                    application.DisplayAlerts = displayAlert;
                                }
                            }
                            else
                            {
                                SaveWBMetadata(pres, false, false);
                                PowerPoint.PpAlertLevel displayAlert = application.DisplayAlerts;
                                try
                                {
                                    application.DisplayAlerts = PowerPoint.PpAlertLevel.ppAlertsNone;
                                    RemoveAllEvents();
                                    pres.Save();
                                }
                                finally
                                {
                                    application.DisplayAlerts = displayAlert;
                                    AddAllEvents();
                                }
                            }
                        }
                        else//NO -> Remove all meta
                        {
                            // No: the tracked objects are dropped without saving, and Saved is set
                            // so PowerPoint does not ask again.
                            SSSObj.RemoveSSSObjListInternal(pres);
                            pres.Saved = MsoTriState.msoTrue;
                        }
                    }
                }

                // Every path that does not cancel removes the presentation's node from the task
                // pane and refreshes the ribbon.
                ThisAddIn.ActivePresentation = null;
                if (ThisAddIn.myUserControl != null) ThisAddIn.myUserControl.removeNode(pres, null);
                ThisAddIn.ribbon.refreshToolbar(false);
            }
            catch (Exception ex)
            {
                Logger.Error("UI_PresentationClose() error", ex);
            }
            
            
        }

        /// <summary>
        /// Finds shapes duplicated by copy and paste and gives each copy its own tracked object.
        /// The first pass covers copies in the active presentation; the second covers shapes moved
        /// or copied onto the active slide from another slide or presentation.
        /// </summary>
        private static void UI_WindowSelectionChange(PowerPoint.Selection Sel)
        {
            try
            {
                PowerPoint.Slide slide = application.ActiveWindow.View.Slide;

                lock (SSSObj.SSSObjListLocker)
                {
                    // The name set spans all objects. For example, for an object named "A" whose
                    // slide holds two shapes named "A", the first Add returns true and the second
                    // returns false, so only the second shape is renamed and tracked as a
                    // duplicate.
                    HashSet<string> shapeNameSet = new HashSet<string>();
                    List<SSSObj> dupeList = new List<SSSObj>();
                    foreach (SSSObj obj in SSSObj.SSSObjList)
                    {
                        try
                        {
                            foreach (PowerPoint.Shape shapeItem in obj.ws.Shapes)
                            {
                                if (shapeItem.Name == obj.namePPT && obj.ws.Parent == application.ActivePresentation)
                                {
                                    if (!shapeNameSet.Add(shapeItem.Name))
                                    {//add all duplications to a seperate list
                                        SSSObj newDupe = new SSSObj(obj);
                                        // The copy is renamed from the active slide's name and its
                                        // localId, and is placed on the active slide where the
                                        // paste happened.
                                        newDupe.namePPT = slide.Name + "_" + newDupe.localId;
                                        shapeItem.Name = newDupe.namePPT;
                                        newDupe.ws = slide;
                                        dupeList.Add(newDupe);
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    foreach(SSSObj dupe in dupeList)
                    {
                        // Each duplicate is added to the list, resubscribed in the background and
                        // saved to the presentation's metadata, so it is updated like the
                        // original.
                        SSSObj.AddSSSObjListInternal(dupe);

                        string strDupe = JsonConvert.SerializeObject(new ClientSubscribeRequest(SSSGetType.resubscribeSheet, dupe.id, dupe.view_server, dupe.type,null));
                        AddAction(new ActionSSS(SSSGetType.resubscribeSheet, strDupe));
                        SSSObj.SaveSSSObjListInternal(dupe);
                        TriggerBackgroundThreadActions();

                        // Icon choice: versioning objects get the version icon; otherwise updated
                        // ones get the synced icon and the rest get the updated icon.
                        Functions.UpdateIcon_Helper(dupe, dupe.isVersioning ? SSSTaskPane.ICON_VERSION : dupe.updated ? SSSTaskPane.ICON_SYNCED : SSSTaskPane.ICON_UPDATED, false, 0);
                        if (ThisAddIn.myUserControl != null) ThisAddIn.myUserControl.populateSyncTreeView(false);
                    }
                }

                //account for shapes being copied over to a foreign presentation
                foreach (PowerPoint.Shape shape in slide.Shapes)
                {
                    // A shape whose name holds "_" and equals a tracked namePPT is taken over by
                    // that object when its prefix before the first "_" differs from the active
                    // slide's name or it sits in another presentation. For example, "Slide2_7"
                    // pasted onto "Slide5" has prefix "Slide2", so the object is renamed "Slide5_"
                    // plus its localId and moved to this slide.
                    lock (SSSObj.SSSObjListLocker)
                    {
                        List<SSSObj> dupeList = new List<SSSObj>();
                        foreach (SSSObj item in SSSObj.SSSObjList)
                        {
                            if (shape.Name.Contains("_") && item.namePPT == shape.Name
                                && (shape.Name.Split('_')[0] != slide.Name || item.ws.Parent.FullName != shape.Parent.Parent.FullName))
                            {
                                // newDupe is built before item is renamed and moved. If newDupe's
                                // slide still holds a shape with newDupe's name, the shape was
                                // copied rather than moved, so that shape is renamed too and
                                // tracked as a new object; both shapes then stay linked.
                                SSSObj newDupe = new SSSObj(item);
                                item.namePPT = slide.Name + "_" + item.localId;
                                shape.Name = item.namePPT;
                                item.ws = slide;
                                try
                                {
                                    //account for people "ctrl"'ing a shape into AND out of a slide.(shapeCopyFix)
                                    foreach (PowerPoint.Shape tryShape in newDupe.ws.Shapes)
                                    {
                                        if (tryShape.Name == newDupe.namePPT)
                                        {
                                            newDupe.namePPT = newDupe.ws.Name + "_" + newDupe.localId;
                                            tryShape.Name = newDupe.namePPT;
                                            dupeList.Add(newDupe);
                                        }
                                    }
                                }
                                catch (COMException) 
                                { 
                                }
                            }
                        }
                        foreach (SSSObj dupe in dupeList)
                        {
                            SSSObj.AddSSSObjListInternal(dupe);
                            string strDupe = JsonConvert.SerializeObject(new ClientSubscribeRequest(SSSGetType.resubscribeSheet, dupe.id, dupe.view_server, dupe.type,null));
                            AddAction(new ActionSSS(SSSGetType.resubscribeSheet, strDupe));
                            SSSObj.SaveSSSObjListInternal(dupe);
                            TriggerBackgroundThreadActions();
                            if(ThisAddIn.myUserControl != null) ThisAddIn.myUserControl.populateSyncTreeView(false);
                            Functions.UpdateIcon_Helper(dupe, dupe.isVersioning ? SSSTaskPane.ICON_VERSION : dupe.updated ? SSSTaskPane.ICON_SYNCED : SSSTaskPane.ICON_UPDATED, false, 0);

                        }

                    }
                }
                
                    
            }
            catch (Exception ex)
            {
                Logger.Error("Error in UI_WindowSelectionChange: " +ex.Message, ex);
            }
            // The ribbon is refreshed even when the checks above threw.
            ThisAddIn.ribbon.refreshToolbar(true);
        }
        private static void UI_WindowActivate(PowerPoint.Presentation Pres, PowerPoint.DocumentWindow Wn)
        {
            try
            {
                if (Error.eventMask) return;

                ThisAddIn.ActivePresentation = Pres;
                try
                {
                    // A failure here, including a null user control, is only logged, so the node
                    // expansion and the ribbon refresh below still run.
                    ThisAddIn.myUserControl.reCreateSSSTaskpane();
                }
                catch (Exception e)
                {
                    Logger.Error("Error recreating taskpane in workbook activate event handler", e);
                }
                if (ThisAddIn.myUserControl != null)ThisAddIn.myUserControl.expandWorkbookNode(Pres);
                if (ThisAddIn.myUserControl != null) ThisAddIn.myUserControl.populateSyncTreeView(true);

                ThisAddIn.InvalidateRibbon();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in UI_WorkbookActivateEventHandler", ex);
            }
        }
        #endregion
        
        /// <summary>
        /// Under the list lock, queues an unsubscribe for every tracked object of wb, wakes the
        /// thread, then writes the metadata and removes the objects from the list, so no other
        /// thread sees a partly removed presentation. Errors are logged and rethrown.
        /// </summary>
        public static void SaveWBMetadata(PowerPoint.Presentation wb, bool addMarketImage = false, bool updateMenus = true)
        {
            //remove all objects in the list
            try
            {
                Logger.Info("DBG: saving metadata for WB: " + wb.Name);
                lock (SSSObj.SSSObjListLocker)
                {
                    foreach (SSSObj sheetObj in SSSObj.GetWbObjListInternal(wb))
                    {
                        string metaStringObj = JsonConvert.SerializeObject(new ClientUnsubscribeRequest(SSSGetType.unsubscribeSheet, sheetObj.id,sheetObj.view_server));
                        AddAction(new ActionSSS(SSSGetType.unsubscribeSheet, metaStringObj));
                    }
                    TriggerBackgroundThreadActions();

                    SSSObj.SaveAndRemoveSSSObjListInternal(wb,updateMenus);
                }

                Logger.Info("DBG: metadata saved for WB: " + wb.Name);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in Presentation close", ex);
                throw ex;
            }

        }


        /************************************ 
         * REMOTE CONNECTION
         ************************************/
        //Get ADRESSBOOK
        public static string[] getAddressBook()
        {
            // Returns one "first,last,email" string per contact, with the address lower-cased. For
            // example, first name "Ann" and last name "Lee" give "Ann,Lee," followed by the
            // address. An SSS_ERROR reply is thrown as an exception.
            string[] result = null;

            Logger.Info("retrieve addressBook for current user");
            string objJson = IPCommunication.doGet(SSSGetType.getAddressBook, "");
            if(objJson.StartsWith("{\"SSS_ERROR\"")) { Error.DeserializeException(objJson); }
            Logger.Info("getAddressBook done().");
            if (objJson != null)
            {
                contacts contact = JsonConvert.DeserializeObject<contacts>(objJson);
                AddressBookContact[] list = contact.contactList;
                result = new string[list.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    result[i] = list[i].firstName + "," + list[i].lastName + "," + list[i].emailAddress.ToLower();
                }
            }
            Logger.Info("getAddressBook -> " + result);
            return result;
        }

        //get all contact groups for the current user
        public static AddressBookGroupObj[] getContactGroups()
        {
            // Returns the groups from the reply as they are; an SSS_ERROR reply is thrown as an
            // exception.
            AddressBookGroupObj[] groupList = null;
            Logger.Info("retrieve contactGroups for current user");
            string objJson = IPCommunication.doGet(SSSGetType.getContactGroups, "");
            if (objJson.StartsWith("{\"SSS_ERROR\"")) { Error.DeserializeException(objJson); }
            Logger.Info("getContactGroups done().");
            if (objJson != null)
            {
                group groups = JsonConvert.DeserializeObject<group>(objJson);
                groupList = groups.groupList;

            }

            Logger.Info("getContactGroups returnin groups.");
            return groupList;

        }

        /************************************ 
         * Queuing Actions for the BackgroundThread
         ************************************/
        public static void AddAction(ActionSSS action)
        {
            lock (ActionQueueLocker)
            {
                // Adding at the end while getFirstAction takes from the front keeps the actions in
                // the order they were queued.
                actionQueue.AddLast(action);
            }
        }

        public static int getCountAction()
        {
            lock (ActionQueueLocker)
            {
                // The count is read under the lock but may change as soon as the lock is released.
                return actionQueue.Count;
            }
        }

        public static ActionSSS getFirstAction()
        {
            lock (ActionQueueLocker)
            {
                // An empty queue gives null, so a caller can take actions until null is returned.
                if (actionQueue.Count == 0)
                {
                    return null;
                }
                else
                {
                    var first = actionQueue.First.Value;
                    actionQueue.RemoveFirst();
                    return first;
                }
            }
        }

        public static void TriggerBackgroundThreadActions()
        {
            // Wakes the thread for an actions-only pass; if it is already busy, the signal stays
            // set and the next wait returns at once.
            _doActionsEvent.Set();
        }

        public static void TriggerBackgroundThread()
        {
            _doEvent.Set();
        }

        /// <summary>
        /// Loops until the quit event is set. WaitAny returns the lowest signaled index, so
        /// quitting wins over work and a general pass wins over an actions-only pass.
        /// </summary>
        private static void BackgroundThreadMain(Object state)
        {

            Logger.Info("Background Thread running");

            bool error, rejected;
            WaitHandle[] handles = new WaitHandle[] { _quitEvent, _doEvent, _doActionsEvent };

            while (true)
            {
                error = rejected = false;
                try 
                {
                    // Waits with no timeout; an auto-reset event is reset by the return that
                    // reports it.
                    int index = WaitHandle.WaitAny(handles);

                    switch (index)
                    {
                    case 0:
                            Logger.Info("Background Thread is quitting");
                        return;
                    case 1:
                    case WaitHandle.WaitTimeout: // This should not happen in practice because the timeout is -1, but you never know.
                            // When the ribbon is off, the trigger is consumed without any work
                            // being done.
                            if (ThisAddIn.ribbon.on)
                            {                                
                                try
                                {
                                    Functions.Background(); // also calls PerformActions eventually
                                }
                                catch (System.Exception e)
                                {
                                    // A thread abort ends the loop instead of being counted as an
                                    // error.
                                    if (e is System.Threading.ThreadAbortException)
                                    {
                                        Logger.Info("BackgroundThreadMain(): Received an abort request. Shutting down.");
                                        return;
                                    }
                                    if (e is RejectedCallException)
                                    {
                                        rejected = true;
                                        Logger.Error("BackgroundThreadMain(): Error (sleeping BACKGROUND_REJECTED_INTERVAL)", e);
                                    }
                                    else
                                    {
                                        error = true;
                                        Logger.Error("BackgroundThreadMain(): Error (sleeping BACKGROUND_ERROR_INTERVAL)", e);
                                    }
                                }
                                try
                                {                                    
                                    // The sleeps slow down retries after failures: 10 s after a
                                    // general error, 0.2 s after a rejected call. During a sleep
                                    // the quit event is not watched.
                                    if (error) Thread.Sleep(BACKGROUND_ERROR_INTERVAL);
                                    if (rejected) Thread.Sleep(BACKGROUND_REJECTED_INTERVAL);
                                }
                                catch (System.Exception) { /*Ignore*/  }                                
                    }
                        break;
                    case 2: // actions only
                            // An actions-only wake-up skips the general pass and only sends the
                            // queued requests.
                            if (ThisAddIn.ribbon.on) Functions.PerformActions();
                        break;
                    // An index outside 0 to 2 throws; the outer catch logs it and the loop goes
                    // on.
                    default: throw new InvalidOperationException("The index " + index + " was not expected in WaitHandle.WaitAny");
                }
                    
                    
                }
                catch(Exception e) 
                {
                    // Any error is logged and the loop continues, so one failure does not stop the
                    // background thread.
                    Logger.Error("Background Thread error", e);
                }
            }
        }

    }
}
