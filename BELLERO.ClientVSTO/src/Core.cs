/*
 * Holds the add-in's shared runtime state and its Excel event handlers. That state is the Excel
 * application and WPF dispatcher handed over by Init, a background worker woken through three wait
 * handles, a locked first-in first-out queue of server actions, and memoryDelta, the per-object
 * buffers of pending INIT and DELTA blobs. Init loads configuration and logging and then starts
 * the worker, which runs Functions.Background on a trigger or an hourly timeout, and
 * Functions.PerformActions when actions are signalled. The workbook handlers restore, rebind, save
 * and drop linked objects as workbooks open, activate, save and close, sending some requests
 * synchronously and queuing others through AddAction and TriggerBackgroundThreadActions.
 * UI_SheetChange turns edits in linked ranges into blobs in memoryDelta and wakes the worker, and
 * handlers that write to the workbook detach the event handlers around those writes.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

using BELLERO.Client.Common;
using Newtonsoft.Json;
using FarPoint.Win.Spread;
using System.Drawing;
using System.Net.Security;
using System.Linq.Expressions;

namespace BELLERO.ClientVSTO
{
    public static partial class Core
    {
        /// <summary>
        /// Wrapper for the GET_ADDRESSBOOK reply, which getAddressBook deserializes with Json.NET.
        /// Only its contactList is read, and the rest of the reply is ignored.
        /// </summary>
        public class contacts
        {
            public AddressBookContact[] contactList;

            /// <summary>
            /// With no parameterless constructor, Json.NET builds the object through this one and
            /// matches the parameter name to the reply's property name without regard to case. A
            /// reply lacking that property passes null here.
            /// </summary>
            public contacts(AddressBookContact[] contactList)
            {
                this.contactList = contactList;
            }
        }

        /// <summary>
        /// One address book entry as the server sends it. getAddressBook flattens firstName,
        /// lastName and emailAddress into text, while AddressBookForm reads emailAddress directly
        /// for the members of a ticked group.
        /// </summary>
        public class AddressBookContact
        {
            public string owner;
            public string firstName;
            public string lastName;
            public string emailAddress;

            /// <summary>
            /// Json.NET creates each contact through this constructor as well. A contact whose
            /// emailAddress is null makes ToLower throw, so the whole reply then fails to
            /// deserialize and the error reaches the caller of getAddressBook or getContactGroups.
            /// </summary>
            public AddressBookContact(string owner, string firstName, string lastName, string emailAddress)
            {
                this.owner = owner;
                this.firstName = firstName;
                this.lastName = lastName;
                // Email addresses are stored in lower case so that comparisons with the user name
                // do not depend on case.
                this.emailAddress = emailAddress.ToLower();
            }
        }

        /// <summary>
        /// Wrapper for the GET_CONTACT_GROUPS reply. getContactGroups returns its groupList as it
        /// stands, which is null when the reply carries no such property.
        /// </summary>
        public class group
        {
            /// <summary>
            /// Filled by Json.NET from the reply's groupList property. It stays null when that
            /// property is missing, and AddressBookForm checks for that before listing groups.
            /// </summary>
            public AddressBookGroupObj[] groupList;

            public group(AddressBookGroupObj[] groupList)
            {
                this.groupList = groupList;
            }
        }

        /// <summary>
        /// A named contact group with its members. The member list may be null after
        /// deserialization, and AddressBookForm then skips the group when it adds recipients.
        /// </summary>
        public class AddressBookGroupObj
        {
            public string owner;
            public string name;
            /// <summary>
            /// Declared as a List, and Json.NET fills it from the reply's JSON array of contacts
            /// just as it would an array.
            /// </summary>
            public List<AddressBookContact> contactList;

            public AddressBookGroupObj(string owner, string name, List<AddressBookContact> contactList)
            {
                this.owner = owner;
                this.name = name;
                this.contactList = contactList;
            }
        }

        /// <summary>
        /// One unit of work for the worker's action pass. AddAction appends it to actionQueue, and
        /// getFirstAction takes it off the front in the same order.
        /// </summary>
        public class ActionSSS
        {
            /// <summary>
            /// Names the request, so the action pass can tell which server call the payload in obj
            /// belongs to.
            /// </summary>
            public SSSGetType type;
            /// <summary>
            /// The callers here store a JSON string: a serialized ClientUnsubscribeRequest for
            /// UNSUBSCRIBE_VIEW, or a serialized ClientSubscribeRequest for CLEAN_SUBSCRIBE_VIEW.
            /// </summary>
            public object obj;

            public ActionSSS(SSSGetType type, object obj)
            {
                this.type = type;
                this.obj = obj;
            }
        }

        /// <summary>
        /// Error codes as Excel reports them for error cells through COM.
        /// </summary>
        public enum CVErrEnum : int
        {
            ErrDiv0 = -2146826281,
            ErrNA = -2146826246,
            ErrName = -2146826259,
            ErrNull = -2146826288,
            ErrNum = -2146826252,
            ErrRef = -2146826265,
            ErrValue = -2146826273,
            /// <summary>
            /// -1 is not one of the listed error codes. getXLCVErr falls back to this member, so
            /// any unlisted int is reported as "ErrUnknown".
            /// </summary>
            ErrUnknown = -1,
        }

        /// <summary>
        /// Manual reset. Once QuitBackgroundThread sets it, it stays signalled, so each later
        /// WaitAny in the worker returns index 0 and the loop ends.
        /// </summary>
        private static System.Threading.ManualResetEvent _quitEvent;
        /// <summary>
        /// Auto reset. Several TriggerBackgroundThread calls made before the worker waits again
        /// collapse into one periodic pass, and WaitAny clears the event when it returns it.
        /// </summary>
        private static AutoResetEvent _doEvent;
        /// <summary>
        /// Auto reset like _doEvent. Many actions signalled in a row before the worker waits lead
        /// to a single index-2 wake-up.
        /// </summary>
        private static AutoResetEvent _doActionsEvent;

        /// <summary>
        /// Created and started by Init and joined by Shutdown. Join is called without a null check,
        /// so Shutdown relies on Init having run first.
        /// </summary>
        private static System.Threading.Thread backgroundThread = null;

        /// <summary>
        /// Milliseconds, passed to Thread.Sleep. After a periodic pass that failed with any
        /// exception other than a rejected call, the worker pauses 10000 ms (ten seconds) before it
        /// waits again.
        /// </summary>
        private const int BACKGROUND_ERROR_INTERVAL = 10000;
        /// <summary>
        /// Milliseconds. A RejectedCallException pauses the worker only 200 ms before its next
        /// wait.
        /// </summary>
        private const int BACKGROUND_REJECTED_INTERVAL = 200;
        /// <summary>
        /// Seconds, turned into a TimeSpan by FromSeconds. With 3600 s, WaitAny times out after one
        /// hour without a trigger, and the periodic work runs then.
        /// </summary>
        private const int TIMEOUT_SPREADSHEETSTOCK = 3600;

        /// <summary>
        /// Public lock object. getFirstAction, getCountAction and AddAction all take it, and any
        /// other code that touches actionQueue has to take it as well to keep the queue consistent.
        /// </summary>
        public static object ActionQueueLocker = new object();
        /// <summary>
        /// First in, first out. AddAction appends at the end and getFirstAction removes from the
        /// front, so actions are handed out in the order they were queued.
        /// </summary>
        public static LinkedList<ActionSSS> actionQueue = new LinkedList<ActionSSS>();

        /// <summary>
        /// Assigned by Init. The handlers, the animation switches and cleanContextMenu read Excel
        /// through this field, while AddAllEvents and RemoveAllEvents subscribe on
        /// Addin._excelApplication instead.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Application application = null;

        /// <summary>
        /// The dispatcher handed to Init. Dispatch and TestDispatch queue delegates on it, so the
        /// delegate runs on that dispatcher's thread while the calling thread waits for it.
        /// </summary>
        public static System.Windows.Threading.Dispatcher dispatcher;

        /// <summary>
        /// Excel 2007 grid size: 1048576 rows by 16384 columns. UI_SheetChange uses the row count
        /// to recognise a whole-sheet selection.
        /// </summary>
        public const int rows2007 = 1048576;
        /// <summary>
        /// colsLimits starts at this value, as rowsLimits starts at rows2007.
        /// </summary>
        public const int cols2007 = 16384;

        public delegate void SwitchDelegateType(bool is_on);
        public delegate void SelectDelegateType(List<SSSObj> list);

        public static SwitchDelegateType switchDelegate;
        public static SelectDelegateType selectDelegate;

        public static int rowsLimits = Core.rows2007;
        public static int colsLimits = Core.cols2007;
        /// <summary>
        /// The preview limits start at 500 rows by 100 columns, far below the grid limits above
        /// them. All four limits are public and can be changed at run time.
        /// </summary>
        public static int rowsPreviewLimits = 500;
        public static int colsPreviewLimits = 100;

        public const int descriptionLimit = 25;

        /// <summary>
        /// This file in the user's roaming application data folder holds the inactive state read at
        /// startup.
        /// </summary>
        public static string inactivefile_path = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SpreadSheetSpace.inactive");

        public static SSSObj selectedChartObj = null;
        /// <summary>
        /// Written by CommandBars_OnUpdate on each command bar update while chart events are
        /// attached. It holds the last chart read there, or null when no chart was active at that
        /// update.
        /// </summary>
        public static Excel.Chart activeChart = null;

        /// <summary>
        /// Cell values read through Interop come back as int only for error cells. Numbers come
        /// back as double, so any int is treated as an error code.
        /// </summary>
        public static bool IsXLCVErr(object obj)
        {
            // For example, a cell holding 5 reads back as the double 5.0 and gives false, while a
            // cell showing a division error reads back as the int held by ErrDiv0 and gives true.
            if (obj is int)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches one specific code, meaning a boxed int equal to whichError. A double with the
        /// same numeric value gives false, because the is-int test fails first.
        /// </summary>
        public static bool IsXLCVErr(object obj, CVErrEnum whichError)
        {
            if (obj is int && (int)obj == (int)whichError)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an error code to its enum name. Unknown codes give "ErrUnknown", and a non-int
        /// argument throws on the cast.
        /// </summary>
        public static string getXLCVErr(object obj)
        {
            // The switch covers every member except ErrUnknown, which stays the default for
            // anything not listed.
            CVErrEnum val = CVErrEnum.ErrUnknown;
            // This unboxes to int. A boxed int works, but a boxed double, a string or null throws
            // here before any case is tried.
            switch((int)obj)
            {
                case (int)CVErrEnum.ErrDiv0:
                    val = CVErrEnum.ErrDiv0;
                    break;
                case (int)CVErrEnum.ErrNA:
                    val = CVErrEnum.ErrNA;
                    break;
                case (int)CVErrEnum.ErrName:
                    val = CVErrEnum.ErrName;
                    break;
                case (int)CVErrEnum.ErrNull:
                    val = CVErrEnum.ErrNull;
                    break;
                case (int)CVErrEnum.ErrNum:
                    val = CVErrEnum.ErrNum;
                    break;
                case (int)CVErrEnum.ErrRef:
                    val = CVErrEnum.ErrRef;
                    break;
                case (int)CVErrEnum.ErrValue:
                    val = CVErrEnum.ErrValue;
                    break;
                default:
                    val = CVErrEnum.ErrUnknown;
                    break;
            }

            // Enum ToString gives the member name. A code equal to ErrNA gives "ErrNA", and an int
            // such as 7 gives "ErrUnknown".
            return val.ToString();
        }

        /// <summary>
        /// Startup runs in a fixed order: store the host objects and delegates, set up
        /// configuration and logging, read the inactive state, signal configuration ready, create
        /// the wait handles, start the worker, refresh the menus and load the action names. The
        /// wait handles are created before the thread starts, because the worker reads them as soon
        /// as it runs.
        /// </summary>
        public static void Init(Microsoft.Office.Interop.Excel.Application p_application, System.Windows.Threading.Dispatcher p_dispatcher, SwitchDelegateType p_switchDelegate, SelectDelegateType p_selectDelegate, Configurator.MenuInvalidateDelegateType p_menuInvalidateDelegate)
        {
            // Dispatch refuses all work while shuttingDown is true, so the flag is cleared before
            // anything else runs here.
            shuttingDown = false;

            // The host's Excel application. Every handler here reads it, so none of them may run
            // before Init has assigned it.
            application = p_application;
            dispatcher = p_dispatcher;

            switchDelegate = p_switchDelegate;
            selectDelegate = p_selectDelegate;

            // Configurator keeps the menu invalidation delegate in a static field of its own
            // rather than in Core.
            Configurator.menuInvalidateDelegate = p_menuInvalidateDelegate;

            Configurator.Init();

            Logger.Init();

            Logger.Info("Init SpreadSheetSpace Addin");

            RibbonUI.ReadInactiveFile();

            // Configuration is signalled as ready before the worker starts, so the worker does not
            // run against an unloaded configuration.
            Configurator.configSignal.Set();

            Logger.Info("Starting background thread");

            // Starts unsignalled. Only QuitBackgroundThread sets it.
            _quitEvent = new System.Threading.ManualResetEvent(false);
            // The auto-reset events start signalled, so the worker runs once immediately after
            // startup.
            _doEvent = new AutoResetEvent(true);
            _doActionsEvent = new AutoResetEvent(true);

            // ParameterizedThreadStart passes a state object, and BackgroundThreadMain does not
            // use it.
            backgroundThread = new Thread(new ParameterizedThreadStart(BackgroundThreadMain));
            // A background thread does not keep the process alive on its own. Shutdown still waits
            // for it explicitly with Join.
            backgroundThread.IsBackground = true;
            backgroundThread.Name = "SSS.BackgroundThread";
            backgroundThread.Start();

            Logger.Info("Done");

            // The menus are refreshed only once the worker is already running.
            RibbonUI.UpdateMenus();

            // checkTSpaceLinkPaste and UI_SheetChange classify the last Excel action by looking up
            // the undo list's first entry in Functions.excelLanguageActions.
            Functions.initExcelLanguageActions();
        }

        /// <summary>
        /// True means the next DisableAllExcelAnimations call captures the current settings before
        /// turning them off. That call clears it, and EnableAllExcelAnimations sets it again.
        /// </summary>
        private static bool firstDisableAllExcelAnimations = true;
        /// <summary>
        /// Each backup starts as true. An EnableAllExcelAnimations with no earlier disable
        /// therefore turns all six settings on.
        /// </summary>
        private static bool backupScreenUpdating = true;
        private static bool backupEnableEvents = true;
        private static bool backupEnableAnimations = true;
        private static bool backupEnableSound = true;
        private static bool backupEnableLivePreview = true;
        private static bool backupDisplayAlerts = true;

        /// <summary>
        /// Restores the settings saved by the first disable and re-arms that capture. Each setting
        /// is restored independently, so one failure does not block the others.
        /// </summary>
        public static void EnableAllExcelAnimations()
        {
            // There is no nesting count. After two disables, a single enable already restores
            // every setting.
            try
            {
                try
                {
                    application.ScreenUpdating = backupScreenUpdating;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction ScreenUpdating", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    application.EnableEvents = backupEnableEvents;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction EnableEvents", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    application.EnableAnimations = backupEnableAnimations;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction EnableAnimations", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    application.EnableSound = backupEnableSound;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction EnableSound", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    application.EnableLivePreview = backupEnableLivePreview;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction EnableLivePreview", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    application.DisplayAlerts = backupDisplayAlerts;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction DisplayAlerts", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }
                try
                {
                    // Re-arms the capture, so the next disable records whatever the user's
                    // settings are at that point.
                    firstDisableAllExcelAnimations = true;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in EnableAllExcelAnimations on instruction Backup", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in EnableAllExcelAnimations", e);
            }
        }

        /// <summary>
        /// Suppresses screen and event updates. The previous Excel settings are captured only on
        /// the first call after an enable, so nested disable calls do not overwrite the saved state
        /// with false.
        /// </summary>
        public static void DisableAllExcelAnimations()
        {
            try
            {
                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        // If reading a setting throws, the assignment below it is skipped as well.
                        // That setting then keeps its current value, and its backup keeps the
                        // older one.
                        backupScreenUpdating = application.ScreenUpdating;
                    }
                    application.ScreenUpdating = false;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on instruction ScreenUpdating", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }


                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        backupEnableEvents = application.EnableEvents;
                    }
                    application.EnableEvents = false;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on instruction EnableEvents", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        backupEnableAnimations = application.EnableAnimations;
                    }
                    application.EnableAnimations = false;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on instruction EnableAnimations", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        backupEnableSound = application.EnableSound;
                    }
                    application.EnableSound = false;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on instruction EnableSound", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        backupEnableLivePreview = application.EnableLivePreview;
                    }
                    application.EnableLivePreview = false;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on instruction EnableLivePreview", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        backupDisplayAlerts = application.DisplayAlerts;
                    }
                    application.DisplayAlerts = false;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on instruction DisplayAlerts", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

                try
                {
                    if (firstDisableAllExcelAnimations)
                    {
                        // Cleared only after all six settings have been read, because each block
                        // above checks the flag separately.
                        firstDisableAllExcelAnimations = false;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisableAllExcelAnimations on backup", e);
                    Logger.Error("Inner exception: " + e.InnerException?.ToString());
                }

            }
            catch (Exception e)
            {
                Logger.Error("Exception in DisableAllExcelAnimations", e);
            }
        }

        /// <summary>
        /// Shutdown order: events and menus are removed first, then IPC is stopped, then the worker
        /// is told to quit and joined. The join blocks until the current background pass ends.
        /// </summary>
        public static void Shutdown()
        {
            Logger.Info("Shutting down.");
            DateTime before = DateTime.Now;
            // Set first, so that a Dispatch from the worker returns null instead of queuing work,
            // while Shutdown is about to wait for that worker.
            shuttingDown = true;

            // With shuttingDown already true, RemoveAllEvents also detaches the chart OnUpdate
            // handler.
            RemoveAllEvents();
            // Removes the add-in's context menu entries while Excel's command bars are still
            // reachable, before IPC and the worker are stopped.
            cleanContextMenu();

            Logger.Info("1/3 Sending a shutdown request to IPCommunication Thread");
            IPCommunication.Shutdown();

            Logger.Info("2/3 Sending a quit event to backgroundThread");
            QuitBackgroundThread();

            Logger.Info("3/3 Waiting for the backgroundThread to terminate");
            // Join has no timeout, so this returns only once the worker's current pass has
            // finished and its loop has seen the quit event.
            backgroundThread.Join();

            DateTime after = DateTime.Now;

            Logger.Info("Done");
            // Seconds and Milliseconds are components, not totals, so a run of 61.5 s logs as
            // "1.500 sec".
            Logger.Info("Shutting down terminated in "
              + (after - before).Seconds + "."
              + (after - before).Milliseconds + " sec");
        }

        /// <summary>
        /// Removes the add-in's entries from the Cell and List Range Popup context menus. A bar
        /// whose tag walk fails is reset instead, which returns it to Excel's default contents.
        /// Every error is swallowed, so shutdown continues whatever happens here.
        /// </summary>
        private static void cleanContextMenu()
        {
            try
            {
                // Refreshes the shared myCommandBars field, which is still null if AddChartEvents
                // never ran.
                myCommandBars = application.CommandBars;
                if (!resetCommandBar(myCommandBars["Cell"], "SSS_MENU_ITEM"))
                {
                    myCommandBars["Cell"].Reset();
                }
                if (!resetCommandBar(myCommandBars["List Range Popup"], "SSS_MENU_ITEM"))
                {
                    myCommandBars["List Range Popup"].Reset();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes controls whose tag starts with the given prefix. It returns false on any COM
        /// failure, and the caller then resets the whole bar.
        /// </summary>
        private static bool resetCommandBar(CommandBar commandBar, string tag)
        {
            try
            {
                // Any tag that begins with the prefix matches. cleanContextMenu's "SSS_MENU_ITEM"
                // therefore removes every control whose tag starts with those characters.
                foreach (CommandBarControl control in commandBar.Controls)
                {
                    if (control.Tag.StartsWith(tag))
                    {
                        control.Delete(Type.Missing);
                    }
                }
                return true;
            }
            catch
            {
                // Returns false on the first COM failure. Controls deleted before the failure stay
                // deleted, and the caller then resets the whole bar.
                return false;
            }
            finally
            {
                // Forcing collection releases COM references to the enumerated controls.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Runs a delegate on the UI dispatcher and blocks until it completes. During shutdown it
        /// returns null without running anything, so callers must handle a null result.
        /// </summary>
        public static object Dispatch(System.Delegate callback, object parameter = null, params object[] parameters)
        {
            if (shuttingDown == true)
            {
                Logger.Info("Dispatch(): return null,  shuttingDown=true");
                return null;
            }

            // BeginInvoke passes parameter and the params array on to the delegate and returns at
            // once. The waiting happens below.
            System.Windows.Threading.DispatcherOperation op = dispatcher.BeginInvoke(
              System.Windows.Threading.DispatcherPriority.Normal, // normal priority
              callback, parameter, parameters);

            try
            {
                try
                {
                    // Blocks the calling thread until the delegate has run on the dispatcher's
                    // thread, or until it fails.
                    op.Wait();
                }
                catch (Exception e) when (e is NotImplementedException || e is InvalidOperationException)
                {
                    // Mono's WindowsBase queues the operation but has no Wait (it throws
                    // InvalidOperationException instead when the dispatcher's thread already runs
                    // the operation): the operation runs when the dispatcher's thread pumps its
                    // queue, so its status is awaited. A shutdown stops the pumping (Shutdown
                    // joins this thread): null, as above.
                    while ((op.Status == System.Windows.Threading.DispatcherOperationStatus.Pending || op.Status == System.Windows.Threading.DispatcherOperationStatus.Executing) && !shuttingDown)
                        Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                // The wait failed, so the operation is aborted and the exception is rethrown to
                // the caller.
                op.Abort();
                Logger.Error("Dispatch(): Aborting " + callback.GetType().ToString(), e);
                throw;
            }

            // A delegate with no return value leaves Result null, the same value the shutdown case
            // returns.
            return op.Result;
        }

        /// <summary>
        /// Same as Dispatch, but without the shuttingDown check and without the status-polling
        /// fallback. Any failure of Wait aborts the operation and is rethrown.
        /// </summary>
        public static object TestDispatch(System.Delegate callback, object parameter, params object[] parameters)
        {
            System.Windows.Threading.DispatcherOperation op = dispatcher.BeginInvoke(
              System.Windows.Threading.DispatcherPriority.Normal, // normal priority
              callback, parameter, parameters);

            try
            {
                op.Wait();
            }
            catch (Exception e)
            {
                op.Abort();
                Logger.Error("TestDispatch(): Aborting " + callback.GetType().ToString(), e);
                throw;
            }

            return op.Result;
        }

        /// <summary>
        /// Wakes the worker for one periodic pass at index 1. It has no effect on queued actions.
        /// </summary>
        public static void TriggerBackgroundThread()
        {
            _doEvent.Set();
        }

        /// <summary>
        /// Wakes the worker at index 2 to run the queued actions. The callers here call it after
        /// one or more AddAction calls.
        /// </summary>
        public static void TriggerBackgroundThreadActions()
        {
            _doActionsEvent.Set();
        }

        /// <summary>
        /// Called by Shutdown before it joins the worker. The event stays set from then on.
        /// </summary>
        public static void QuitBackgroundThread()
        {
            _quitEvent.Set();
        }

        /// <summary>
        /// Background worker. Index 0 quits, index 1 or the one-hour timeout runs the periodic
        /// work, and index 2 drains the action queue. All work is skipped while the ribbon toggle
        /// is off.
        /// </summary>
        private static void BackgroundThreadMain(object state)
        {
            Logger.Info("Background Thread running");
            bool doSleep, doSleepReject;
            // WaitAny returns the lowest index among the signalled handles. A quit is therefore
            // taken ahead of pending work, and periodic work ahead of queued actions.
            WaitHandle[] waitHandles = new WaitHandle[] { _quitEvent, _doEvent , _doActionsEvent};
            TimeSpan timeout = TimeSpan.FromSeconds(TIMEOUT_SPREADSHEETSTOCK);

            while (true)
            {
                // Both flags are cleared on each loop, so a back-off follows only the pass that
                // actually failed.
                doSleep = doSleepReject = false;
                try
                {
                    // Waits until one handle is signalled or the hour passes. Only the handle
                    // returned is reset, so if both triggers are set, the next WaitAny returns the
                    // other one at once.
                    int idx = WaitHandle.WaitAny(waitHandles, timeout);

                    switch (idx)
                    {
                        case 0: //quit triggered
                            Logger.Info("Background Thread is quitting");
                            // Returning ends the thread, which releases Shutdown's Join.
                            return; // quiting
                        case 1: //do triggered
                        // The timeout makes the periodic work run at least once every 3600 seconds
                        // even when nothing signals it.
                        case WaitHandle.WaitTimeout:
                            // With the toggle off, the signal is still consumed, because the
                            // auto-reset event was cleared by WaitAny. The work waits for the next
                            // trigger or timeout.
                            if (RibbonUI.on)
                            {
                                try
                                {
                                    // Functions.Background runs on this worker thread, not on the
                                    // dispatcher's thread.
                                    Functions.Background();
                                }
                                catch (Exception e)
                                {
                                    if (e is System.Threading.ThreadAbortException)
                                    {
                                        Logger.Info("BackgroundThreadMain(): Received an abort request. Shutting down.");
                                        return; // quit
                                    }
                                    else if (e is RejectedCallException)
                                    {
                                        // A RejectedCallException takes the short back-off and any
                                        // other exception takes the ten-second one. Either way the
                                        // loop goes on.
                                        doSleepReject = true;
                                        Logger.Error("BackgroundThreadMain(): Error (sleeping BACKGROUND_REJECTED_INTERVAL)", e);
                                    }
                                    else
                                    {
                                        doSleep = true;
                                        Logger.Error("BackgroundThreadMain(): Error (sleeping BACKGROUND_ERROR_INTERVAL)", e);
                                    }
                                }

                                // The sleep happens outside any wait. Triggers set meanwhile stay
                                // signalled on their auto-reset events and are picked up by the
                                // next WaitAny.
                                try
                                {
                                    if (doSleep == true)
                                    {
                                        Thread.Sleep(BACKGROUND_ERROR_INTERVAL);
                                    }
                                    if (doSleepReject == true)
                                    {
                                        Thread.Sleep(BACKGROUND_REJECTED_INTERVAL);
                                    }
                                }
                                catch (Exception)
                                {
                                    // do nothing
                                }
                            }
                            break;
                        case 2:
                            // Actions run only while the toggle is on. When it is off they stay in
                            // actionQueue until a later index-2 wake-up finds it on.
                            if (RibbonUI.on)
                            {
                                // There is no back-off here. A failure goes to the outer catch, is
                                // logged, and the loop waits again at once.
                                Functions.PerformActions();
                            }
                            break;
                        default:
                            // For three handles WaitAny returns 0 to 2 or WaitTimeout. This throw
                            // is caught by the outer catch and logged like any other error.
                            throw new InvalidOperationException("The index " + idx + " was not expected in WaitHandle.WaitAny");
                    }
                }
                catch (Exception e)
                {
                    // Catching everything keeps the worker alive. Only a quit, or an abort during
                    // Background, leaves the loop.
                    Logger.Error("Background Thread error", e);
                }
            }
        }

        /// <summary>
        /// Returns each contact as "first,last,email". An error reply is passed to the error
        /// deserializer before parsing.
        /// </summary>
        public static string[] getAddressBook()
        {
            string[] addressBook = null;
            Logger.Info("retrieve addressBook for current user");

            // Called synchronously on the caller's thread. AddressBookForm makes this call in its
            // constructor, so the dialog is built only after the reply arrives.
            string wsReply = IPCommunication.doGet(SSSGetType.GET_ADDRESSBOOK, "");
            
            if (wsReply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving addressbook");
                BELLERO.Client.Common.Error.DeserializeException(wsReply);
            }
            Logger.Info("getAddressBook done().");
            if (wsReply != null)
            {
                // A reply without contactList leaves this null, and reading Length below then
                // throws to the caller.
                AddressBookContact[] addContacts = JsonConvert.DeserializeObject<contacts>(wsReply).contactList;
                addressBook = new string[addContacts.Length];
                for (int i = 0; i < addContacts.Length; i++)
                {
                    addressBook[i] = addContacts[i].firstName + "," + addContacts[i].lastName + "," + addContacts[i].emailAddress.ToLower();
                }
            }
            Logger.Info("getAddressBook -> " + addressBook);
            return addressBook;
        }

        public static AddressBookGroupObj[] getContactGroups()
        {
            AddressBookGroupObj[] contactGroups = null;
            Logger.Info("retrieve contactGroups for current user");

            // Same round trip as getAddressBook, with the GET_CONTACT_GROUPS request and an empty
            // payload.
            string wsReply = IPCommunication.doGet(SSSGetType.GET_CONTACT_GROUPS, "");
            if (wsReply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error retrieving contact groups");
                BELLERO.Client.Common.Error.DeserializeException(wsReply);
            }

            Logger.Info("getContactGroups done().");
            if (wsReply != null)
            {
                // The groups are returned as deserialized, members included, so AddressBookForm
                // needs no second request to collect a group's addresses.
                contactGroups = JsonConvert.DeserializeObject<group>(wsReply).groupList;
            }

            Logger.Info("getContactGroups returnin groups.");
            return contactGroups;
        }

        /// <summary>
        /// Removes and returns the oldest queued action, or null when the queue is empty. All queue
        /// access goes through ActionQueueLocker.
        /// </summary>
        public static ActionSSS getFirstAction()
        {
            lock (ActionQueueLocker)
            {
                if (actionQueue.Count == 0)
                {
                    return null;
                }
                ActionSSS ret = actionQueue.First.Value;
                actionQueue.RemoveFirst();
                return ret;
            }
        }

        /// <summary>
        /// The count is read under the lock, but it can change as soon as the lock is released.
        /// </summary>
        public static int getCountAction()
        {
            lock (ActionQueueLocker)
            {
                return actionQueue.Count;
            }
        }

        /// <summary>
        /// Only appends to the queue. The hourly timeout runs the periodic work, not the actions,
        /// so an action waits until something calls TriggerBackgroundThreadActions.
        /// </summary>
        public static void AddAction(ActionSSS action)
        {
            lock (ActionQueueLocker)
            {
                actionQueue.AddLast(action);
            }
        }

        private static CommandBarPopup popup;
        private static CommandBarPopup popupTable;
        /// <summary>
        /// Set false by Init and true by Shutdown. Dispatch and RemoveAllEvents behave differently
        /// while it is true.
        /// </summary>
        private static bool shuttingDown = false;
        private static Range rightClickTargetRange;
        /// <summary>
        /// Shared by UI_NewWorkbook and UI_WorkbookOpen. Whichever event comes first can show the
        /// welcome form, and the other then skips it for the rest of the session.
        /// </summary>
        public static bool welcomeFormShown = false;
        public static bool subscribeTutorialView = false;

        /// <summary>
        /// Pending changes per object localId, holding INIT snapshots and DELTA blobs. The list is
        /// filled under a lock on this dictionary.
        /// </summary>
        public static Dictionary<string, List<FileBlob>> memoryDelta = new Dictionary<string, List<FileBlob>>();

        private class CustomCommandButton
        {
            public CommandBarButton button { get; set; }
            public _CommandBarButtonEvents_ClickEventHandler clickHandler { get; set; }
        }

        /// <summary>
        /// Guards AddAllEvents and RemoveAllEvents, which makes repeated calls harmless. A second
        /// add or remove returns without touching Excel's event lists.
        /// </summary>
        private static bool eventHandlersAdded = false;
        /// <summary>
        /// Set by AddChartEvents and cleared only when RemoveAllEvents runs during shutdown.
        /// CommandBars_OnUpdate does nothing while it is false.
        /// </summary>
        private static bool chartEventHandlersAdded = false;
        private static List<CustomCommandButton> buttons = new List<CustomCommandButton>();
        private static Dictionary<int, SSSObj> buttons2object = new Dictionary<int, SSSObj>();
        /// <summary>
        /// Shared by AddChartEvents, RemoveAllEvents and cleanContextMenu. AddChartEvents and
        /// cleanContextMenu both reassign it from application.CommandBars.
        /// </summary>
        private static CommandBars myCommandBars = null;

        /// <summary>
        /// Queues an unsubscribe for every object in the workbook, signals the worker, then stores
        /// and removes the objects. All of this is done under the list lock so that the set is
        /// consistent.
        /// </summary>
        public static void SaveWBMetadata(Microsoft.Office.Interop.Excel.Workbook wb, bool addMarketImage = false, bool updateMenus = true)
        {
            try
            {
                Logger.Info("DBG: saving metadata for WB: " + wb.Name);
                // The list stays locked until the objects are stored and removed, so other
                // handlers cannot see the workbook half processed.
                lock (SSSObj.SSSObjListLocker)
                {
                    // Only this workbook's objects are unsubscribed and stored. Objects of other
                    // open workbooks stay in the list untouched.
                    List<SSSObj> sssObjectsList = SSSObj.GetWbObjListInternal(wb);

                    foreach (SSSObj obj in sssObjectsList)
                    {
                        // Sheets are unprotected before the metadata is written, so the saved file
                        // is not left protected by the add-in.
                        Functions.unprotectSheet(obj);
                        // Each request carries the object's view id and view server. It is
                        // serialized to JSON at once, so the queued action does not depend on the
                        // object that is about to be removed.
                        string json = JsonConvert.SerializeObject(new ClientUnsubscribeRequest(SSSGetType.UNSUBSCRIBE_VIEW, obj.id, obj.view_server));
                        AddAction(new ActionSSS(SSSGetType.UNSUBSCRIBE_VIEW, json));
                    }
                    // The worker may start on the queue while the list is still locked here, since
                    // the queued requests already hold everything they need.
                    TriggerBackgroundThreadActions();
                    // UI_WorkbookClose passes updateMenus false and refreshes the menus itself
                    // once the close handling is done.
                    SSSObj.SaveAndRemoveSSSObjListInternal(wb, updateMenus);
                }
                Logger.Info("DBG: metadata saved for WB: " + wb.Name);
            }
            catch (Exception e)
            {
                Logger.Error("Error in Workbook close", e);
                // Rethrown after logging. In UI_WorkbookClose this skips the save and the clean-up
                // that follow, and the error lands in that handler's catch.
                throw e;
            }
        }

        /// <summary>
        /// Walks dependent cells recursively using Excel's precedent-arrow navigation. Each
        /// worksheet's arrows are shown once, tracked in wss, and cleared only by the outer call,
        /// which passes close as true.
        /// </summary>
        public static List<Range> ListDependents(Excel.Range sourceRange, bool close, List<Excel.Worksheet> wss)
        {
            if (wss == null)
            {
                wss = new List<Excel.Worksheet>();
            }

            // ShowDependents draws the tracer arrows that NavigateArrow follows, so a sheet's
            // arrows must be shown before cells on it are navigated.
            if (!wss.Contains(sourceRange.Worksheet))
            {
                Logger.Debug("ShowDependents 1/2");
                sourceRange.Worksheet.UsedRange.ShowDependents(false);
                Logger.Debug("ShowDependents 2/2");
                wss.Add(sourceRange.Worksheet);
            }

            string cellName = "";

            // Merged cells are compared by their whole merge area, because navigation returns to
            // that address.
            if (sourceRange.MergeCells == true)
            {
                cellName = sourceRange.Worksheet.Name + "!" + sourceRange.MergeArea.get_Address();
            }
            else
            {
                cellName = sourceRange.Worksheet.Name + "!" + sourceRange.get_Address();
            }
            // i is the arrow number, starting at 1. For each arrow the link number also starts
            // again at 1.
            int i = 1;
            List<Range> ret = new List<Range>();
            while (true)
            {
                string linkName = null;
                int linkNumber = 1;
                // Arrows are walked by arrow index i and link index until navigation returns the
                // source cell itself, which ends the list. An exception also ends the inner walk.
                while (true)
                {
                    try
                    {
                        Logger.Debug("sourceRange: " + sourceRange.get_Address() + " - linkNumber: " + linkNumber + " - arrowNumber: " + i);
                        // The first argument, false, asks NavigateArrow for dependents rather than
                        // precedents. linkNumber++ moves on to the next link for the next try.
                        Excel.Range dependentRange = (Excel.Range)sourceRange.NavigateArrow(false, i, linkNumber++);
                        // Built as sheet name plus address text, the same form as cellName, so the
                        // return to the source cell is recognised by string comparison.
                        linkName = dependentRange.Worksheet.Name + "!" + dependentRange.get_Address();
                        if (cellName == linkName)
                        {
                            break;
                        }
                        ret.Add(dependentRange);
                        // Dependents of a dependent follow right after it, depth first. A cell
                        // reached along two paths is listed once per path. Passing false keeps the
                        // inner call from clearing arrows, and the shared wss stops any sheet's
                        // arrows from being drawn twice.
                        ret.AddRange(ListDependents(dependentRange, false, wss));
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception: ", e);
                        break;
                    }
                }
                // The outer loop ends only when the inner walk stopped at the source cell. A walk
                // stopped by an exception moves on to the next arrow number.
                if (cellName == linkName)
                {
                    break;
                }
                i++;
            }
            // Only the outermost call passes close as true, so the arrows stay visible until the
            // whole walk is done.
            if (close)
            {
                foreach (Excel.Worksheet ws in wss)
                {
                    ws.ClearArrows();
                }
            }

            return ret;
        }

        /// <summary>
        /// A chart becoming active enables the repair form and fills in the chart name.
        /// </summary>
        private static void CommandBars_OnUpdate()
        {
            if (chartEventHandlersAdded == true)
            {
                try
                {
                    // application.ActiveChart is null when no chart is active. The form then keeps
                    // whatever name it showed last.
                    activeChart = application.ActiveChart;
                    if (activeChart != null)
                    {
                        // The repair form must exist. If it does not, or any COM call fails, the
                        // empty catch below swallows the error and the update passes silently.
                        RibbonUI.repairChartForm.chartNameTextBox.Text = activeChart.Name;
                        RibbonUI.repairChartForm.ok.Enabled = true;
                    }
                }
                catch (Exception)
                { }
            }
        }

        private static void UI_NewWorkbook(Excel.Workbook Wb)
        {
            // Unlike the other workbook handlers, this one does not check Error.eventMask first.
            try
            {
                // The welcome form is shown at most once per session, and only when the user has
                // not turned it off.
                if (welcomeFormShown == false && Configurator.config.GetNotAskAgain(Config.TypeNotAskAgain.Welcome) == false)
                {
                    welcomeFormShown = true;
                    WelcomeForm welcomeform = new WelcomeForm();
                    welcomeform.welcomeLabel.Text = BELLERO.Client.Common.Strings.WELCOME_LABEL;
                    // shouldOpenTutorial is acted on only when the form closes with OK.
                    if (welcomeform.ShowDialog() == DialogResult.OK)
                    {
                        if (welcomeform.shouldOpenTutorial == true)
                        {
                            Functions.OpenTutorialFile();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures here are logged at Info level, not as errors.
                Logger.Info("UI_NewWorkbook() error", e);
            }
        }

        /// <summary>
        /// Refreshes the cut and copy state on every selection change. Paste handling in
        /// UI_SheetChange needs to know whether a move or a duplicate is in progress.
        /// </summary>
        private static void UI_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            try
            {
                // Most handlers here check Error.eventMask first. While it is true they return
                // without doing anything.
                if (BELLERO.Client.Common.Error.eventMask == true)
                {
                    return;
                }
                List<SSSObj> currentSSSObjectsList = null;
                lock (SSSObj.SSSObjListLocker)
                {
                    currentSSSObjectsList = SSSObj.GetObjListInternal();
                    if (currentSSSObjectsList == null || currentSSSObjectsList.Count == 0)
                    {
                        // With no linked objects in the session, the cut and copy state is not
                        // tracked and the menus are not refreshed.
                        return;
                    }
                }

                // Any CutCopyMode other than copy or cut, including no active marquee, sets None.
                if (application.CutCopyMode == XlCutCopyMode.xlCopy)
                {
                    Functions.cutCopyValue = Functions.CutCopy.Copy;
                }
                else if (application.CutCopyMode == XlCutCopyMode.xlCut)
                {
                    Functions.cutCopyValue = Functions.CutCopy.Cut;
                }
                else
                {
                    Functions.cutCopyValue = Functions.CutCopy.None;
                }

                RibbonUI.UpdateMenus();
            }
            catch (Exception e)
            {
                Logger.Error("UI_SheetSelectionChange() error", e);
            }
        }

        private static void UI_SheetBeforeDelete(object Sh)
        {
            try
            {
                Logger.Info("UI_SheetBeforeDelete.");
                if (Addin.myUserControl != null)
                {
                    // Only the tree view is refreshed. The sheet's objects stay in the list, and
                    // UI_SheetActivateEventHandler later drops those whose worksheet can no longer
                    // be read.
                    Addin.myUserControl.populateSyncTreeView(true, false);
                }
            }
            catch (Exception e1)
            {
                Logger.Error("Exception in UI_SheetBeforeDelete", e1);
            }
        }

        /// <summary>
        /// Turns a pasted or dropped view link into a subscribed, linked object anchored at the
        /// target cell. It does nothing in sync mode or when link handling is off in the
        /// configuration.
        /// </summary>
        private static void checkTSpaceLinkPaste(object sheet, Excel.Range target)
        {
            if (Configurator.config.syncAddin || !Configurator.config.tspaceLink)
            {
                return;
            }
            try
            {
                // Control 128 in the command bars is taken here as the undo split dropdown. Its
                // first entry is compared with the localized action names to recognise a paste or
                // drag-and-drop.
                CommandBarComboBox commandBarComboBox = (CommandBarComboBox)((_CommandBars)application.CommandBars).FindControl(MsoControlType.msoControlSplitDropdown, 128, Type.Missing, false);
                // The combo box is indexed to read its first entry. Any COM error while reading it
                // ends in the catch at the end, which only logs.
                string excelAction = commandBarComboBox[1];
                if (excelAction != null && Functions.excelLanguageActions.ContainsKey(excelAction) && (Functions.excelLanguageActions[excelAction] == ExcelAction.PASTE || Functions.excelLanguageActions[excelAction] == ExcelAction.DRAG_AND_DROP))
                {
                    Logger.Debug("Paste or DragAndDrop event detected!");
                    // A plain text value, or any hyperlink in the target, is enough to go on and
                    // test for a link.
                    if (target.Value2 is string || target.Hyperlinks.Count > 0)
                    {
                        // The three patterns accept http or https, the configured server host with
                        // its dots escaped, an optional port, and one of three detail paths. The
                        // view id is the last capture group.
                        string regexStringMarketView = @"^https*://" + Configurator.defaultServerAddress.Replace(".", "\\.") + @"(?::[0-9]+)*/marketplace/detail/([A-Za-z0-9]+)";
                        string regexStringWebView = @"^https*://" + Configurator.defaultServerAddress.Replace(".", "\\.") + @"(?::[0-9]+)*/tspace/detail/([A-Za-z0-9]+)";
                        string regexString = @"^https*://" + Configurator.defaultServerAddress.Replace(".", "\\.") + @"(?::[0-9]+)*/t-space/detail/([A-Za-z0-9]+)";
                        // A multi-cell target returns an array from Value2, not a string. Its text
                        // is then treated as empty, so only a hyperlink can match.
                        string cellContent = target.Value2 is string ? target.Value2 : "";

                        string linkAddress = null;

                        try
                        {
                            if (target.Hyperlinks.Count > 0)
                            {
                                // Only the first hyperlink of the target is examined. A failure to
                                // read it leaves linkAddress null, and only the cell text is
                                // tried.
                                linkAddress = target.Hyperlinks[1].Address;
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // The cell text is tried before any hyperlink address, and within each
                        // source the web view path is tried first, then the t-space path, then the
                        // marketplace path.
                        Match m = Regex.Match(cellContent, "^(" + regexStringWebView + ")");
                        if (!m.Success)
                        {
                            m = Regex.Match(cellContent, "^(" + regexString + ")");
                        }
                        if (!m.Success)
                        {
                            m = Regex.Match(cellContent, "^(" + regexStringMarketView + ")");
                        }
                        if(!m.Success && linkAddress != null)
                        {
                            m = Regex.Match(linkAddress, "^(" + regexStringWebView + ")");
                            if (!m.Success)
                            {
                                m = Regex.Match(linkAddress, "^(" + regexString + ")");
                            }
                            if (!m.Success)
                            {
                                m = Regex.Match(linkAddress, "^(" + regexStringMarketView + ")");
                            }
                        }

                        if (m.Success)
                        {
                            if (Configurator.isAuthenticated())
                            {
                                Logger.Debug("Pasting a TSpace link!");
                                // The last group is used because each pattern is wrapped in an
                                // extra outer group. The view id is therefore always the final
                                // group.
                                ViewObj viewObj = API.GetPublishedViewDetail(m.Groups[m.Groups.Count - 1].Value);
                                if (viewObj == null)
                                {
                                    // A null detail returns before the cell is cleared, so the
                                    // pasted text stays in the cell.
                                    return;
                                }

                                CustomMessageBox custMsgBox;
                                DialogResult result;
                                // Only marketplace categories ask for confirmation before
                                // importing. Other views are imported straight away.
                                if (viewObj.category == ViewCategory.MARKET_NORMAL_VIEW
                                    || viewObj.category == ViewCategory.MARKET_INTERVAL_VIEW
                                    || viewObj.category == ViewCategory.MARKET_SHEET_VIEW
                                    || viewObj.category == ViewCategory.MARKET_CHART_VIEW)
                                {
                                    custMsgBox = new CustomMessageBox(BELLERO.Client.Common.Strings.TSPACE_IMPORT_CONFIRM.Replace("$VIEW_DESCRIPTION$", viewObj.description),
                                        BELLERO.Client.Common.Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, System.Drawing.SystemIcons.Question.ToBitmap(), false);
                                    custMsgBox.ShowDialog();
                                    result = custMsgBox.dialog;
                                    if (result != DialogResult.Yes)
                                    {
                                        // The box is disposed on both answers. Answering No
                                        // returns with the link text still in the cell.
                                        custMsgBox.Dispose();
                                        Logger.Debug("User choose not to import tspace view");
                                        return;
                                    }
                                    custMsgBox.Dispose();
                                }
                                
                                // The pasted link text is removed before the view is placed at
                                // this cell.
                                target.Clear();

                                Logger.Debug(viewObj.ToString());
                                string serializedData = null;
                                string wsReply = "";

                                //detect in current subscribers
                                bool subscribe = true;
                                // If the user is already among the view's permission holders, the
                                // subscribe call is skipped. Otherwise the user is subscribed and
                                // added locally with read permission.
                                foreach (UserPermissionObj userPerm in viewObj.usersPermissionObj)
                                {
                                    // The user matches either by mail, ignoring case, or by exact
                                    // LDAP user name. A match on either skips the subscribe call.
                                    if (userPerm.user.mail.ToLower() == Configurator.config.user_name.ToLower() || userPerm.user.ldap_username == Configurator.config.user_name)
                                    {
                                        subscribe = false;
                                        break;
                                    }
                                }
                                if (subscribe == true)
                                {
                                    serializedData = JsonConvert.SerializeObject(new ViewSubscription(viewObj.id, viewObj.view_server));
                                    // Sent synchronously on the thread handling the event, so
                                    // Excel waits for the reply.
                                    wsReply = IPCommunication.doGet(SSSGetType.SUBSCRIBE_VIEW, serializedData);
                                    if (wsReply.StartsWith("{\"SSS_ERROR\""))
                                    {
                                        Logger.Error(BELLERO.Client.Common.Error.GetMessageException(wsReply).ToString());
                                        CustomMessageBox custMessageBox = new CustomMessageBox(BELLERO.Client.Common.Strings.TSPACE_SUBSCRIBE_ERROR,
                                            BELLERO.Client.Common.Strings.GENERIC_ERROR, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap(), false);
                                        custMessageBox.ShowDialog();
                                        custMessageBox.Dispose();
                                        // The cell has already been cleared by this point, so a
                                        // failed subscription leaves it empty.
                                        return;
                                    }

                                    UserPermissionObj addPermissionObj = new UserPermissionObj(
                                        new UserBase(Configurator.config.id,null,null,
                                          Configurator.config.user_name, null),
                                        new UserPermissionWs(Configurator.config.user_name, ViewPermissionType.READ));
                                    // The view object is updated locally with a READ entry for the
                                    // current user, instead of being fetched again from the
                                    // server.
                                    viewObj.usersPermissionObj.Add(addPermissionObj);
                                }
                                
                                SSSObj obj = new SSSObj(viewObj);
                                // Size sentinels: -1 by -1 marks a whole-sheet view anchored at
                                // A1, and 0 by 0 marks a chart anchored at the paste cell. Any
                                // other size is a range placed at the paste cell, starting from
                                // the remote A1.
                                if (obj.cols == -1 && obj.rows == -1)
                                {
                                    obj.partialType = PartialType.FULL_SHEET;
                                    obj.firstRow = 1;
                                    obj.firstCol = 1;
                                }
                                else if (obj.rows == 0 && obj.cols == 0)
                                {
                                    obj.partialType = PartialType.CHART;
                                    obj.firstRow = target.Row;
                                    obj.firstCol = target.Column;
                                    obj.ws = sheet as Microsoft.Office.Interop.Excel.Worksheet;
                                }
                                else
                                {
                                    obj.partialType = PartialType.INTERVAL;
                                    obj.firstRow = target.Row;
                                    obj.firstCol = target.Column;
                                    obj.firstRemoteRow = 1;
                                    obj.firstRemoteCol = 1;
                                }
                                // For example, a 10-row by 4-column view pasted at C5 becomes an
                                // INTERVAL at row 5, column 3. It reads the remote range from row
                                // 1, column 1, with remoteRows 10 and remoteCols 4.
                                obj.remoteCols = obj.cols;
                                obj.remoteRows = obj.rows;
                                // Objects created from a pasted link start as manual.
                                obj.isAutomatic = false;
                                // The worksheet is assigned after the type branch, so chart and
                                // range objects both end up on the pasted sheet.
                                obj.ws = sheet as Microsoft.Office.Interop.Excel.Worksheet;

                                // Functions.ConfigureInObject receives the object with its type,
                                // anchor, remote size and worksheet already set.
                                Functions.ConfigureInObject(obj);

                                // Authentication is checked again before the tree view is
                                // refreshed.
                                if (Configurator.isAuthenticated())
                                {
                                    Addin.myUserControl.populateSyncTreeView(true, false);
                                }
                            }
                            else
                            {
                                CustomMessageBox custMessageBox = new CustomMessageBox(BELLERO.Client.Common.Strings.USER_LOG_TSPACE,
                                    BELLERO.Client.Common.Strings.GENERIC_ERROR, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap(), false);
                                custMessageBox.ShowDialog();
                                custMessageBox.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception during checkTSpaceLinkPaste: ", e);
            }
        }

        /// <summary>
        /// Tracks the active workbook and rebinds objects whose workbook can no longer be reached
        /// to the newly active sheet.
        /// </summary>
        public static void UI_WorkbookActivateEventHandler(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            try
            {
                if (BELLERO.Client.Common.Error.eventMask == true)
                {
                    return;
                }
                // With a chart sheet active, Addin.ActiveWorksheet keeps its old value.
                // ActiveWorkbook is updated either way.
                if (Wb.ActiveSheet is Microsoft.Office.Interop.Excel.Worksheet)
                {
                    Addin.ActiveWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)Wb.ActiveSheet;
                }
                Addin.ActiveWorkbook = Wb;

                try
                {
                    // A failed taskpane rebuild is logged, and the handler carries on.
                    Addin.myUserControl.reCreateSSSTaskpane();
                }
                catch (Exception e)
                {
                    Logger.Error("Error recreating taskpane in workbook activate event handler", e);
                }

                lock (SSSObj.SSSObjListLocker)
                {
                    List<SSSObj> sssObjectsList = SSSObj.GetObjListInternal();
                    if (sssObjectsList == null || sssObjectsList.Count == 0)
                    {
                        // Returning here also skips the tree, highlight, menu and ribbon refresh
                        // below.
                        return;
                    }

                    foreach (SSSObj sssObj in sssObjectsList)
                    {
                        try
                        {
                            // Reading Parent throws when the sheet or chart no longer exists. Only
                            // that failure triggers the rebinding.
                            if (sssObj.wsChart == null)
                            {
                                Microsoft.Office.Interop.Excel.Workbook temp = (Microsoft.Office.Interop.Excel.Workbook)sssObj.ws.Parent;
                            }
                            else
                            {
                                Microsoft.Office.Interop.Excel.Workbook temp = (Microsoft.Office.Interop.Excel.Workbook)sssObj.wsChart.Parent;
                            }
                        }
                        catch
                        {
                            Logger.Info("moved " + sssObj.description + "(localid: " + sssObj.localId + " viewid: " + sssObj.id + " viewserver:" + sssObj.view_server + ") to workbook: " + Wb.Name);
                            // Only the worksheet reference changes. The object's stored row and
                            // column position is kept as it was.
                            sssObj.ws = (Microsoft.Office.Interop.Excel.Worksheet)Wb.ActiveSheet;
                        }
                    }
                }

                if (Addin.myUserControl != null)
                {
                    // The workbook's node in the tree is expanded before the tree is repopulated
                    // below.
                    Addin.myUserControl.expandWorkbookNode(Wb);
                }

                if (Wb != null && Configurator.config.autoHighlightsEnabled)
                {                    
                    // Highlights are drawn on the newly active sheet only when auto highlights are
                    // on in the configuration.
                    RibbonUI.HighlightsViews(Wb.ActiveSheet);
                }
                    
                if (Addin.myUserControl != null)
                {
                    Addin.myUserControl.populateSyncTreeView(true, false);
                }
                RibbonUI.UpdateMenus(null);
                Addin.InvalidateRibbon();
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UI_WorkbookActivateEventHandler", e);
            }
        }

        /// <summary>
        /// Records the active sheet and repairs objects whose worksheet reference is stale. Objects
        /// found on this sheet are rebound to it, and the rest are unsubscribed and removed.
        /// </summary>
        private static void UI_SheetActivateEventHandler(object Sh)
        {
            try
            {
                // Highlights are hidden on every activation and drawn again at the end only when
                // auto highlights are on.
                RibbonUI.HideHighlightsViews();
                Excel.Worksheet worksheetMetadata = null;
                Excel.Chart chartSh = null;
                // Chart sheets keep their metadata on a very hidden worksheet, created on first
                // use. Events are suspended while it is added, so its own activation is not
                // handled.
                if (Sh is Excel.Chart)
                {
                    chartSh = (Excel.Chart)Sh;
                    // For a chart sheet only the active workbook changes. Addin.ActiveWorksheet
                    // keeps pointing at the last worksheet.
                    Addin.ActiveWorkbook = (Excel.Workbook)chartSh.Parent;
                    try
                    {
                        try
                        {
                            // The Worksheets indexer throws when no sheet has that name, which
                            // leads to the catch that creates the sheet.
                            worksheetMetadata = (Excel.Worksheet)Addin.ActiveWorkbook.Worksheets["SSS_WSCHART_METADATA"];
                        }
                        catch
                        {
                            Core.RemoveAllEvents();
                            worksheetMetadata = (Excel.Worksheet)Addin.ActiveWorkbook.Worksheets.Add();
                            worksheetMetadata.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                            worksheetMetadata.Name = "SSS_WSCHART_METADATA";
                        }
                    }
                    finally
                    {
                        // AddAllEvents also runs when the metadata sheet already existed and
                        // events were never removed. Its added-flag check then makes it return at
                        // once.
                        Core.AddAllEvents();
                    }
                }
                else
                {
                    Addin.ActiveWorksheet = (Excel.Worksheet)Sh;
                    worksheetMetadata = Addin.ActiveWorksheet;
                    Addin.ActiveWorkbook = (Excel.Workbook)Addin.ActiveWorksheet.Parent;
                }

                lock (SSSObj.SSSObjListLocker)
                {
                    // The objects whose metadata lives on this worksheet, or on the hidden
                    // metadata sheet for a chart sheet, give the set of localIds that may be
                    // rebound.
                    List<SSSObj> sssObjectsListTemp = SSSObj.GetWsObjList(worksheetMetadata);
                    Dictionary<string, string> localids = new Dictionary<string, string>();

                    foreach (SSSObj obj in sssObjectsListTemp)
                    {
                        // On a chart sheet, only objects belonging to that chart are rebound.
                        if (Sh is Excel.Chart)
                        {
                            if (obj.chartName == chartSh.Name)
                            {
                                // Dictionary.Add throws on a repeated localId, which ends the
                                // handler through the outer catch.
                                localids.Add(obj.localId, "");
                            }
                        }
                        else
                        {
                            localids.Add(obj.localId, "");
                        }
                    }
                    
                    List<SSSObj> sssObjectsList = SSSObj.GetObjListInternal();
                    if (sssObjectsList == null || sssObjectsList.Count == 0)
                    {
                        return;
                    }

                    // The loop runs backwards because objects may be removed from the list during
                    // iteration.
                    for (int i = sssObjectsList.Count; i > 0; i--)
                    {
                        try
                        {
                            // Reading the name throws when the COM worksheet is gone. That is how
                            // a stale reference is detected.
                            string temp = sssObjectsList[i - 1].ws.Name;
                        }
                        catch
                        {
                            // A stale object whose localId is in the set is moved onto this sheet.
                            // Any other stale object is treated as gone.
                            if (localids.ContainsKey(sssObjectsList[i-1].localId))
                            {
                                sssObjectsList[i-1].ws = worksheetMetadata;
                            }
                            else
                            {
                                string json_serialized_null = JsonConvert.SerializeObject(
                                    new ClientUnsubscribeRequest(SSSGetType.UNSUBSCRIBE_VIEW, sssObjectsList[i - 1].id, sssObjectsList[i - 1].view_server));
                                // Sent synchronously, unlike the queued unsubscribes of
                                // SaveWBMetadata. An error reply is only logged, and the object is
                                // removed anyway.
                                string wsReplyUnsubscribe = IPCommunication.doGet(SSSGetType.UNSUBSCRIBE_VIEW, json_serialized_null);
                                if (wsReplyUnsubscribe.StartsWith("{\"SSS_ERROR\""))
                                {
                                    Logger.Error(BELLERO.Client.Common.Error.GetMessageException(wsReplyUnsubscribe).ToString());
                                }
                                SSSObj.RemoveSSSObjInternal(sssObjectsList[i - 1]);
                            }
                        }
                    }
                }

                if (Addin.myUserControl != null)
                {
                    Addin.myUserControl.populateSyncTreeView(true, false);
                }

                if (Sh != null && Configurator.config.autoHighlightsEnabled == true)
                {
                    RibbonUI.HighlightsViews(Sh);
                }
                RibbonUI.UpdateMenus();
                Addin.InvalidateRibbon();
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UI_SheetActivateEventHandler", e);
            }
        }

        /// <summary>
        /// Restores linked objects stored in an opened workbook. It also activates a pending
        /// marketplace view recorded in document properties, then queues clean resubscribe requests
        /// for the background worker.
        /// </summary>
        public static void UI_WorkbookOpen(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            try
            {
                if (BELLERO.Client.Common.Error.eventMask == true)
                {
                    return;
                }
                Logger.Info("UI_WorkbookOpen()");
                
                if (welcomeFormShown == false && Configurator.config.GetNotAskAgain(Config.TypeNotAskAgain.Welcome) == false)
                {
                    welcomeFormShown = true;
                    WelcomeForm welcomeform = new WelcomeForm();
                    welcomeform.welcomeLabel.Text = BELLERO.Client.Common.Strings.WELCOME_LABEL;
                    if (welcomeform.ShowDialog() == DialogResult.OK)
                    {
                        if (welcomeform.shouldOpenTutorial == true)
                        {
                            Functions.OpenTutorialFile();
                        }
                    }
                }

                lock (SSSObj.SSSObjListLocker)
                {
                    // The list is changed under SSSObjListLocker, as with the other changes to it
                    // in these handlers.
                    SSSObj.AddSSSObjListInternal(Wb);
                }
                if (Wb.ActiveSheet is Microsoft.Office.Interop.Excel.Worksheet)
                {
                    Addin.ActiveWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)Wb.ActiveSheet;
                }
                Addin.ActiveWorkbook = Wb;


                List<SSSObj> sssObjectsList = null;

                // Custom document properties are stored with the workbook, so the marketplace
                // fields remain until this handler deletes them.
                Microsoft.Office.Core.DocumentProperties wbProperties = (Microsoft.Office.Core.DocumentProperties)Wb.CustomDocumentProperties;

                try
                {
                    bool hasMarketView = false;
                    string viewId = "";
                    string viewServer = "";
                    string shapeName = "";
                    // The three marketplace properties must all exist. If any lookup throws, the
                    // workbook is treated as having no pending marketplace view.
                    try
                    {
                        // The DocumentProperties indexer throws for a missing name. A missing
                        // property also stops the later ones from being read, and hasMarketView
                        // stays false.
                        viewId = (string)wbProperties["SSS_Market_View_Id"].Value;
                        viewServer = (string)wbProperties["SSS_Market_View_Server"].Value;
                        shapeName = (string)wbProperties["SSS_Market_Picture_Name"].Value;
                        hasMarketView = true;
                    }
                    catch
                    {
                        //do nothing
                    }

                    if (hasMarketView == true)
                    {
                        Logger.Info("Marketplace activation view in UI_WorkbookOpen");
                        string json_serialized = JsonConvert.SerializeObject(new BELLERO.Client.Common.ViewObj(viewId, null, null, 0, viewServer));
                        string wsReply = IPCommunication.doGet(BELLERO.Client.Common.SSSGetType.GET_TSPACE_VIEW, json_serialized);
                        if (wsReply.StartsWith("{\"SSS_ERROR\""))
                        {
                            Logger.Error("Error in GET_TSPACE_VIEW");
                            BELLERO.Client.Common.Error.DeserializeException(wsReply);
                        }

                        // If deserializing the reply throws, the catch below logs it, and the
                        // properties stay for the next open.
                        SSSObj newObj = new SSSObj(JsonConvert.DeserializeObject<BELLERO.Client.Common.ViewObj>(wsReply));
                        // A marketplace view is always placed on the first sheet at A1, whatever
                        // its type.
                        newObj.ws = (Microsoft.Office.Interop.Excel.Worksheet)Wb.Sheets[1];
                        if (newObj.cols == -1 && newObj.rows == -1)
                        {
                            newObj.partialType = PartialType.FULL_SHEET;
                            newObj.firstRow = 1;
                            newObj.firstCol = 1;
                        }
                        else if (newObj.rows == 0 && newObj.cols == 0)
                        {
                            newObj.partialType = PartialType.CHART;
                            newObj.firstRow = 1;
                            newObj.firstCol = 1;
                        }
                        else
                        {
                            newObj.partialType = PartialType.INTERVAL;
                            newObj.firstRow = 1;
                            newObj.firstCol = 1;
                            newObj.firstRemoteRow = 1;
                            newObj.firstRemoteCol = 1;
                        }
                        newObj.remoteCols = newObj.cols;
                        newObj.remoteRows = newObj.rows;
                        newObj.isAutomatic = false;

                        // When the user is not authenticated, the reply stays empty and therefore
                        // does not look like an error. The import then still runs without a
                        // subscription.
                        wsReply = "";
                        if (Configurator.isAuthenticated())
                        {
                            string serializedData = JsonConvert.SerializeObject(new ViewSubscription(newObj.id, newObj.view_server));
                            wsReply = IPCommunication.doGet(SSSGetType.SUBSCRIBE_VIEW, serializedData);
                        }
                        if (wsReply.StartsWith("{\"SSS_ERROR\""))
                        {
                            Logger.Error(((BELLERO.Client.Common.Error.GetMessageException(wsReply)).ToString()));
                        }
                        else
                        {
                            Functions.UpdateImport(newObj, false, true, true);

                            // Removes the shape whose name was stored in the picture-name
                            // property, matched by exact name on the first sheet.
                            foreach (Microsoft.Office.Interop.Excel.Shape shape in newObj.ws.Shapes)
                            {
                                if (shape.Name.Equals(shapeName))
                                {
                                    shape.Delete();
                                }
                            }
                            // The properties are deleted only after a successful import, so a
                            // failed activation is retried on the next open.
                            wbProperties["SSS_Market_View_Id"].Delete();
                            wbProperties["SSS_Market_View_Server"].Delete();
                            wbProperties["SSS_Market_Picture_Name"].Delete();

                            lock (SSSObj.SSSObjListLocker)
                            {
                                // The new object joins the list only after a successful import.
                                SSSObj.AddSSSObjListInternal(newObj);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception in TSpace activation view" ,ex);
                }

                lock (SSSObj.SSSObjListLocker)
                {
                    sssObjectsList = SSSObj.GetObjListInternal();
                    if (sssObjectsList == null || sssObjectsList.Count == 0)
                    {
                        // When the session has no linked objects at all, the handler ends here,
                        // before the menus are refreshed.
                        return;
                    }
                }

                RibbonUI.UpdateMenus(null);

                List<ClientSubscribeRequest> unsyncDataList = new List<ClientSubscribeRequest>();

                // Only this workbook's objects are walked. Each one may be resubscribed,
                // refreshed, given a delta buffer, or queued for a clean subscribe.
                foreach (SSSObj sssObj in SSSObj.GetWbObjListInternal(Wb))
                {
                    try
                    {
                        // The sheet is unprotected, ignoring any failure, and then protected
                        // again, so the protection applied matches the object's current state.
                        Functions.unprotectSheet(sssObj);
                    }
                    catch
                    {
                    }
                    Functions.protectSheet(sssObj);

                    // Only objects whose stored state is FAIL or SUCCESS are considered for the
                    // synchronous resubscribe below.
                    if (sssObj.state == ViewState.FAIL || sssObj.state == ViewState.SUCCESS)
                    {
                        // Imported normal views get a synchronous subscribe here. On success they
                        // fall through to the checks below and, unless their permission is
                        // unknown, also get the queued clean subscribe.
                        if (sssObj.category == ViewCategory.IMPORTED_NORMAL_VIEW)
                        {
                            string serializedData = JsonConvert.SerializeObject(new ViewSubscription(sssObj.id, sssObj.view_server));
                            string wsReply = IPCommunication.doGet(SSSGetType.SUBSCRIBE_VIEW, serializedData);
                            if (wsReply.StartsWith("{\"SSS_ERROR\""))
                            {
                                Logger.Error((BELLERO.Client.Common.Error.GetMessageException(wsReply)).ToString());
                                continue;
                            }

                            //check user is not in the subscriber list before updateimport
                            //otherwise notification may be triggered
                            if (sssObj.owner.mail.ToLower() != Configurator.config.user_name.ToLower() 
                                && sssObj.owner.mail != Configurator.config.user_name)
                            {
                                Functions.UpdateImport(sssObj, false, true, true);
                            }

                            foreach (Microsoft.Office.Interop.Excel.Shape shape in sssObj.ws.Shapes)
                            {
                                // Shapes named SSS_Download_Image on the object's sheet are
                                // deleted once the resubscribe has succeeded.
                                if (shape.Name.Equals("SSS_Download_Image"))
                                {
                                    shape.Delete();
                                }
                            }

                        }
                    }

                    // Objects whose permission is unknown are not resubscribed. Sharing objects in
                    // that state lose any lock they held.
                    if (sssObj.getPermission() == ViewPermissionType.UNKNOWN)
                    {
                        if (sssObj.type == ObjType.SHARING)
                        {
                            sssObj.locked = false;
                            sssObj.manualLocked = false;
                        }
                        continue;
                    }

                    ClientSubscribeRequest subscribeRequest;

                    if (sssObj.type == ObjType.SHARING)
                    {
                        // Sharing objects are subscribed by their coedit sharing id and view
                        // server, not by the view id.
                        subscribeRequest = new ClientSubscribeRequest(SSSGetType.CLEAN_SUBSCRIBE_VIEW, sssObj.coedit.sharing_id, sssObj.coedit.sharing_viewserver, sssObj.type);

                        if (sssObj.locked == true)
                        {
                            try
                            {
                                // A server lookup made synchronously. If it throws or returns
                                // null, the stored lock is kept as it is.
                                Sharing s = API.getCoedit(sssObj);
                                if (s != null)
                                {
                                    // A stored lock is kept only if the server still reports this
                                    // user as the locker.
                                    if (s.locker_id == null || s.locker_id != Configurator.config.id)
                                    {
                                        sssObj.locked = false;
                                        sssObj.manualLocked = false;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        subscribeRequest = new ClientSubscribeRequest(SSSGetType.CLEAN_SUBSCRIBE_VIEW, sssObj.id, sssObj.view_server, sssObj.type);
                    }

                    // Each object that passed the permission check gets one clean subscribe
                    // request. TOP and READ objects are included, because they are added here
                    // before their continue.
                    unsyncDataList.Add(subscribeRequest);

                    // TOP objects are subscribed and their form is opened, but they get no delta
                    // buffer.
                    if (sssObj.type == ObjType.TOP)
                    {
                        // ActivateForm is called with a null second argument. The continue then
                        // skips the permission handling below.
                        Functions.ActivateForm(sssObj, null);
                        continue;
                    }

                    // READ objects get their delta buffer here and skip the UpdateImport call
                    // below.
                    if (sssObj.getPermission() == ViewPermissionType.READ)
                    {
                        lock (memoryDelta)
                        {
                            // Read-permission objects get an empty delta buffer, which
                            // UI_SheetChange later relies on finding. Non-cube objects are also
                            // marked for a full first send. Dictionary.Add throws if the same
                            // localId is opened twice, and the outer catch then ends the open
                            // handling.
                            memoryDelta.Add(sssObj.localId, new List<FileBlob>());
                            // Cube objects keep their current needUpdate. Only other types are set
                            // to FULL.
                            if (sssObj.type != ObjType.CUB_VIEW_MDX) sssObj.needUpdate = NeedUpdate.FULL;
                        }

                        continue;
                    }
                    else
                    {
                        if ((sssObj.isAutomatic && sssObj.getPermission() == ViewPermissionType.WRITE) ||
                            sssObj.type == ObjType.CUB_VIEW_MDX)
                        {
                            // Automatic objects with write permission, and every cube object, are
                            // passed to Functions.UpdateImport right away.
                            Functions.UpdateImport(sssObj, false, false, true);
                        }
                    }
                }

                if (Addin.myUserControl != null)
                {
                    Addin.myUserControl.populateSyncTreeView(true, false);
                }

                if (Wb != null && Configurator.config.autoHighlightsEnabled == true)
                {
                    RibbonUI.HighlightsViews(Wb.ActiveSheet);
                }

                // Subscriptions are queued rather than sent here, so opening a workbook does not
                // wait on the network.
                if (unsyncDataList.Count > 0)
                {
                    // Each request is serialized to JSON and queued in order. One trigger
                    // afterwards wakes the worker for all of them.
                    foreach (ClientSubscribeRequest unsyncData in unsyncDataList)
                    {
                        string json2 = JsonConvert.SerializeObject(unsyncData);
                        AddAction(new ActionSSS(SSSGetType.CLEAN_SUBSCRIBE_VIEW, json2));
                    }
                    TriggerBackgroundThreadActions();
                }
            }
            catch (Exception e)
            {
                Logger.Info("UI_WorkbookOpen() error", e);
            }
        }

        /// <summary>
        /// Highlights are hidden before saving so that they are not stored in the file.
        /// </summary>
        private static void UI_WorkbookBeforeSave(Excel.Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            try
            {
                // This runs only when highlights are currently shown, and this handler does not
                // draw them again after the save.
                if (Addin.is_highlighted == true)
                {
                    RibbonUI.HideHighlightsViews();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UI_WorkbookBeforeSave", e);
            }

        }

        /// <summary>
        /// After a successful save, the linked object list is written into the workbook and the
        /// workbook is saved once more. Events are off so this second save does not trigger the
        /// handler again.
        /// </summary>
        private static void UI_WorkbookAfterSave(Excel.Workbook Wb, bool Success)
        {
            try
            {
                Logger.Info("UI_WorkbookAfterSave.");
                if (BELLERO.Client.Common.Error.eventMask == true)
                {
                    return;
                }
                // A failed save leaves the metadata unwritten and the workbook as it was.
                if (Success == true)
                {
                    if (Addin.myUserControl != null)
                    {
                        Addin.myUserControl.populateSyncTreeView(true, false);
                    }

                    lock (SSSObj.SSSObjListLocker)
                    {
                        SSSObj.SaveSSSObjListInternal(Wb);
                    }

                    RemoveAllEvents();
                    try
                    {
                        string path = Wb.FullName;
                        // The final true in the SaveAs call is its Local argument, so the CSV is
                        // written with Excel's local settings, such as the local list separator.
                        if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        {
                            application.DisplayAlerts = false;
                            ((Microsoft.Office.Interop.Excel._Workbook)Wb).SaveAs(path, Microsoft.Office.Interop.Excel.XlFileFormat.xlCSV, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, true);
                            application.DisplayAlerts = true;
                        }
                        else
                        {
                            Wb.Save();
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        // Reattached in finally, even when the save throws and the empty catch
                        // swallows the error.
                        AddAllEvents();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UI_WorkbookAfterSave", e);
            }
        }

        /// <summary>
        /// Unlocks sharing objects, saves their metadata, and saves or discards the workbook
        /// itself. Setting Cancel stops Excel from closing.
        /// </summary>
        private static void UI_WorkbookClose(Excel.Workbook Wb, ref bool Cancel)
        {
            try
            {
                if (BELLERO.Client.Common.Error.eventMask == true)
                {
                    return;
                }

                CustomMessageBox custMsgBox;
                string newPath = "";
                // Path is empty for a workbook never saved, and the Saved branch below uses that
                // to skip writing metadata.
                string currentPath = Wb.Path;


                List<SSSObj> sssObjectsList = SSSObj.GetWbObjListInternal(Wb);

                foreach (SSSObj s in sssObjectsList)
                {
                    // Automatic locks are released on close. The user can cancel, and that cancels
                    // the close too. Manual locks are kept.
                    if (s.type == ObjType.SHARING && s.locked == true && s.manualLocked == false)
                    {
                        // UnlockSharing returns true when the user cancels. Cancel then keeps the
                        // workbook open, and nothing else is done.
                        bool wasCancelled = RibbonUI.UnlockSharing(s, false);
                        if (wasCancelled)
                        {
                            Cancel = true;
                            return;
                        }
                    }
                }

                if (sssObjectsList.Count > 0)
                {
                    // Highlights are hidden before any save below, so they do not end up in the
                    // file.
                    if (Addin.is_highlighted)
                    {
                        RibbonUI.HideHighlightsViews();
                    }
                }

                // Saved true means Excel sees no unsaved changes. The add-in still saves once more
                // when linked objects need their metadata written.
                if (Wb.Saved == true)
                {
                    // A workbook that was never saved has an empty Path, and nothing is persisted
                    // for it.
                    if (currentPath != "" && sssObjectsList.Count > 0)
                    {
                        // The metadata is written into the workbook and the views are unsubscribed
                        // before saving, so the file on disk carries the link data.
                        SaveWBMetadata(Wb, false, false);
                        // The finally restores this value, overriding the CSV branch's own reset
                        // to true.
                        bool previousAlert = application.DisplayAlerts;
                        try
                        {
                            application.DisplayAlerts = false;
                            Core.RemoveAllEvents();
                            string path = Wb.FullName;
                            // CSV files are rewritten with SaveAs in CSV format rather than Save,
                            // and alerts are off so that Excel asks no format questions.
                            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                            {
                                application.DisplayAlerts = false;
                                ((Microsoft.Office.Interop.Excel._Workbook)Wb).SaveAs(path, Microsoft.Office.Interop.Excel.XlFileFormat.xlCSV, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, true);
                                application.DisplayAlerts = true;
                            }
                            else
                            {
                                Wb.Save();
                            }
                        }
                        finally
                        {
                            application.DisplayAlerts = previousAlert;
                            Core.AddAllEvents();
                        }
                    }
                }
                else
                {
                    // The add-in asks its own Yes/No/Cancel question. After Yes it saves and after
                    // No it sets Saved, so Excel has nothing left to ask.
                    custMsgBox = new CustomMessageBox(Strings.EXCEL_SAVE_STRING_QUESTION.Replace("$WB_NAME$", Wb.Name),
                        "Microsoft Excel", MessageBoxButtons.YesNoCancel, System.Drawing.SystemIcons.Warning.ToBitmap(), false);


                    custMsgBox.ShowDialog();
                    if (custMsgBox.dialog == DialogResult.Cancel)
                    {
                        Cancel = true;
                        custMsgBox.Dispose();
                        return;
                    }
                    else if (custMsgBox.dialog == DialogResult.Yes)
                    {
                        custMsgBox.Dispose();
                        // FullName equals Name only for a workbook never saved to disk, so a
                        // target path must be chosen first. An empty file name counts as cancel.
                        if (Wb.FullName == Wb.Name)
                        {
                            SaveFileDialog sf = new SaveFileDialog();
                            sf.Filter = Strings.EXCEL_SAVE_STRING;
                            sf.Title = "Save as Excel File";
                            // The dialog's result is not checked. Only an empty FileName counts as
                            // cancel.
                            sf.ShowDialog();

                            if (sf.FileName != "")
                            {
                                newPath = sf.FileName;
                            }
                            else
                            {
                                Cancel = true;
                                return;
                            }

                            // Metadata is written only once a path has been chosen, so cancelling
                            // the dialog keeps the objects in the list.
                            SaveWBMetadata(Wb, false, false);

                            bool previousAlert = application.DisplayAlerts;
                            try
                            {
                                // Events stay attached during this SaveAs, unlike the other saves
                                // in this handler.
                                application.DisplayAlerts = false;
                                ((Microsoft.Office.Interop.Excel._Workbook)Wb).SaveAs(newPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            }
                            finally
                            {
                                application.DisplayAlerts = previousAlert;
                            }
                        }
                        else
                        {
                            // Same save as the Saved branch, for a workbook that already has a
                            // path on disk.
                            SaveWBMetadata(Wb, false, false);
                            bool previousAlert = application.DisplayAlerts;
                            try
                            {
                                application.DisplayAlerts = false;
                                RemoveAllEvents();
                                string path = Wb.FullName;
                                if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                                {
                                    application.DisplayAlerts = false;
                                    ((Microsoft.Office.Interop.Excel._Workbook)Wb).SaveAs(path, Microsoft.Office.Interop.Excel.XlFileFormat.xlCSV, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, true);
                                    application.DisplayAlerts = true;
                                }
                                else
                                {
                                    Wb.Save();
                                }
                            }
                            finally
                            {
                                application.DisplayAlerts = previousAlert;
                                AddAllEvents();
                            }
                        }
                    }
                    else
                    {
                        // Choosing No drops the linked objects without saving. Marking the
                        // workbook as saved stops Excel from asking again.
                        custMsgBox.Dispose();
                        SSSObj.RemoveSSSObjListInternal(Wb);
                        Wb.Saved = true;
                    }
                }

                // Runs after every branch that does not cancel, with the closing workbook passed
                // in.
                RibbonUI.UpdateMenus(Wb);
                // Cleared because the workbook is closing. The next activation event sets them
                // again.
                Addin.ActiveWorkbook = null;
                Addin.ActiveWorksheet = null;

                if (Addin.myUserControl != null)
                {
                    Addin.myUserControl.removeNode(Wb, null);
                }

                if (Addin.ctp != null)
                {
                    // Remembers whether the custom task pane was visible. With no pane, it is
                    // recorded as hidden.
                    Addin.Visible2013 = Addin.ctp.Visible;
                }
                else
                {
                    Addin.Visible2013 = false;
                }
            }
            catch (Exception e1)
            {
                Logger.Error("UI_WorkbookClose_NEW() error", e1);
            }

        }

        /// <summary>
        /// Reacts to each cell change on a worksheet. It first collects the linked objects on the
        /// changed sheet, for protection and paste handling, and the automatic objects the user
        /// sends, for propagation. Protection, cut, copy and edit checks run through Functions,
        /// then a pasted view link is looked for, and then changed cells are turned into blobs in
        /// memoryDelta and the worker is woken. Event handlers are detached throughout.
        /// </summary>
        private static void UI_SheetChange(object Sh, Range Target)
        {

            if (BELLERO.Client.Common.Error.eventMask == true)
            {
                return;
            }
            // Changes on chart sheets are ignored, because views are tracked by worksheet.
            if (!(Sh is Worksheet))
            {
                return;
            }

            List<SSSObj> sssObjectsList = null;
            List<SSSObj> sssObjectsToProtect = null;
            List<SSSObj> sssObjectsLockSharing = null;
            bool mustCheckProtection = false;
            bool mustCheckLockSharing = false;

            // The object list is read under the lock. The two working lists are built here and
            // used after the lock has been released.
            lock (SSSObj.SSSObjListLocker)
            {
                sssObjectsList = SSSObj.GetObjListInternal();
                // With no linked objects in the session, the only remaining work is detecting a
                // pasted view link.
                if (sssObjectsList == null || sssObjectsList.Count == 0)
                {
                    try
                    {
                        // The return inside the try still runs the finally, so the handlers are
                        // reattached on every path.
                        RemoveAllEvents();
                        checkTSpaceLinkPaste(Sh, Target);
                        return;
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        AddAllEvents();
                    }
                }

                sssObjectsToProtect = new List<SSSObj>();

                sssObjectsLockSharing = new List<SSSObj>();

                foreach (SSSObj s in sssObjectsList)
                {
                    // Sharing objects are left out of protection here, because their edits are
                    // governed by the lock check instead.
                    if (s.ws == Sh && s.type != ObjType.SHARING)
                    {
                        sssObjectsToProtect.Add(s);
                        // Set when at least one non-sharing object lives on the changed sheet.
                        mustCheckProtection = true;
                    }
                    // Only automatic objects the user sends (D) propagate local edits through the
                    // background worker.
                    if (s.isAutomatic == true && s.getPermission() == ViewPermissionType.D)
                    {
                        sssObjectsLockSharing.Add(s);
                        mustCheckLockSharing = true;
                    }
                }
            }

            // The protection and propagation work runs only when a linked object is on this sheet,
            // or is automatic and sent by the user, or a pending cut exists. Otherwise only link
            // paste detection runs.
            if (mustCheckProtection || mustCheckLockSharing || Functions.FirstCut == true)
            {
                CommandBarComboBox excelEventComboBox = null;
                bool shouldUpdateOrHandle = true;

                try
                {
                    // Events are suspended while the handlers write back into cells, so that their
                    // own edits do not re-enter this handler. The finally block always turns them
                    // back on.
                    RemoveAllEvents();
                    // The undo split dropdown is read once and used both for the protection checks
                    // and for the action text of propagation.
                    excelEventComboBox = application.CommandBars.FindControl(Microsoft.Office.Core.MsoControlType.msoControlSplitDropdown, 128, Type.Missing, false) as CommandBarComboBox;

                    //LOCK SHARING CHECK
                    if (mustCheckProtection || Functions.FirstCut == true)
                    {
                        Logger.Info("UI_SheetChange() Protection check");


                        // HandleLockSharing runs first. A false result stops all further cut, copy
                        // and edit handling as well as propagation for this change.
                        if (excelEventComboBox.accChildCount > 0)
                        {
                            // Reached only when the undo list has entries. With an empty list none
                            // of these checks run, and shouldUpdateOrHandle stays true.
                            shouldUpdateOrHandle = Functions.HandleLockSharing(Sh, Target, sssObjectsToProtect);
                            if (shouldUpdateOrHandle)
                            {
                                string actionText = excelEventComboBox[1];

                                //CUT PASTE CHECK
                                if (Functions.excelLanguageActions.ContainsKey(actionText) && ((Functions.excelLanguageActions[actionText] == ExcelAction.PASTE && Functions.cutCopyValue == Functions.CutCopy.Cut)
                                    || Functions.excelLanguageActions[actionText] == ExcelAction.DRAG_AND_DROP))
                                {
                                    // A paste after a cut, or any drag-and-drop whatever the cut
                                    // and copy state, is handled as a move.
                                    shouldUpdateOrHandle = Functions.HandleCutPaste(Sh, Target, sssObjectsToProtect);
                                    if(shouldUpdateOrHandle)
                                    {
                                        if (Addin.myUserControl != null)
                                        {
                                            Addin.myUserControl.populateSyncTreeView(true, false);
                                        }
                                    }
                                }
                                //COPY PASTE CHECK
                                else if (Functions.excelLanguageActions.ContainsKey(actionText) && Functions.excelLanguageActions[actionText] == ExcelAction.PASTE && Functions.cutCopyValue == Functions.CutCopy.Copy)
                                {
                                    // A paste after a copy is handled as a duplicate.
                                    shouldUpdateOrHandle = Functions.HandleCopyPaste(Sh, Target, sssObjectsToProtect);
                                }
                                else
                                {
                                    // Every other action, typing included, goes to EditProtect
                                    // together with its undo text.
                                    shouldUpdateOrHandle = Functions.EditProtect(Sh, Target, actionText, sssObjectsToProtect);
                                }
                            }
                        }
                    }

                    //TSPACE PASTE CHECK
                    if (shouldUpdateOrHandle == true)
                    {
                        // Runs even when no protection check ran. Only a false result from the
                        // checks above skips it.
                        checkTSpaceLinkPaste(Sh, Target);
                    }

                    //MARK CELLS PROPAGATION
                    if (shouldUpdateOrHandle && mustCheckLockSharing)
                    {
                        Logger.Info("UI_SheetChange() Propagation check");
                        lock (SSSObj.SSSObjListLocker)
                        {
                            // The selection is captured before any handling so it can be restored
                            // at the end, because the handlers may move the selection.
                            Excel.Range currentSelectedRange = (Excel.Range)application.Selection;
                            
                            List<Range> previousTargets = null;
                            previousTargets = new List<Range>();
                            // Target areas are copied up front, because a multi-area paste must be
                            // checked area by area against each view's range.
                            foreach (Range r in Target.Areas)
                            {
                                previousTargets.Add(r);
                            }
                            // RangeSelection gives the selected cells even when a drawing object
                            // is selected. It is read once, before any object is processed.
                            Excel.Range currentSelectedRangeBeforeActions = application.ActiveWindow.RangeSelection;

                            string actionText = "";
                            // The undo list's first entry names the last Excel action. When the
                            // list is empty, the action text stays empty and no language action
                            // matches.
                            if(excelEventComboBox.accChildCount > 0)
                            {
                                actionText = excelEventComboBox[1];
                            }

                            foreach (SSSObj sssObj in sssObjectsLockSharing)
                            {
                                if (Functions.excelLanguageActions.ContainsKey(actionText))
                                {
                                    // Only a clear or a delete can force a full snapshot here.
                                    // Other actions leave forceFullAnyway as it is.
                                    if (Functions.excelLanguageActions[actionText] == ExcelAction.CLEAR || Functions.excelLanguageActions[actionText] == ExcelAction.DELETE)
                                    {
                                        // A selection address of "$1:$1048576" means every row of
                                        // the sheet is selected. A clear or delete over the whole
                                        // sheet on a full-sheet view cannot be expressed as a cell
                                        // change, so the full snapshot path below is forced for
                                        // this object.
                                        if (  currentSelectedRangeBeforeActions.get_Address(RowAbsolute: true, ColumnAbsolute: true, ReferenceStyle: XlReferenceStyle.xlA1)
                                            .Equals("$1:$"+Core.rows2007) && sssObj.ws == Target.Worksheet && sssObj.partialType == PartialType.FULL_SHEET)
                                        {
                                            sssObj.forceFullAnyway = true;
                                        }
                                    }
                                }

                                if (sssObj.type != ObjType.CUB_VIEW_MDX)
                                {
                                    // Every object in this list is automatic, so the worker is
                                    // woken whenever Functions.CheckUpdate returns true.
                                    if (Functions.CheckUpdate(sssObj, true) && sssObj.isAutomatic)
                                    {
                                        //WE ACTIVATE BACKGROUND THREAD JOB
                                        TriggerBackgroundThread();
                                    }
                                }
                                else
                                {
                                    // The table insert path runs only for cube tables that are not
                                    // already waiting for a full snapshot and have fewer than 10
                                    // pending deltas.
                                    if (sssObj.is_table && sssObj.needUpdate != NeedUpdate.FULL && sssObj.deltaCount < 10)
                                    {
                                        // For example, if sssObj.rows was 8 and GetRange now
                                        // reports 10 rows while Target is 2 rows high, 10 - 8 = 2
                                        // and the change is taken as an insert. With Target 3 rows
                                        // high, the object would be marked FULL instead.
                                        int old_rows_count = sssObj.rows;
                                        Range tableRange = sssObj.GetRange(false);
                                        bool inside = false;

                                        foreach (Range top_range in previousTargets)
                                        {
                                            // Intersect returns null when the area and the table
                                            // do not overlap. Areas on another worksheet are
                                            // skipped before it is called.
                                            if (tableRange.Worksheet == top_range.Worksheet && ((Excel._Application)(Sh as Worksheet).Application).Intersect(tableRange, top_range) != null)
                                            {
                                                // The rows are treated as inserted only when the
                                                // table grew by exactly the number of changed rows.
                                                // Any other size change marks the object for a full
                                                // snapshot instead.
                                                if ((tableRange.Rows.Count - old_rows_count) == Target.Rows.Count)
                                                {
                                                    // The inserted block spans the changed rows across
                                                    // every column of the table, not just the edited
                                                    // cells. For example, a 5-column table with Target
                                                    // at row 12, 2 rows high, sends rows 12 to 13 by 5
                                                    // columns.
                                                    Range insertedRange = sssObj.ws.Range[sssObj.ws.Cells[Target.Row, tableRange.Column], sssObj.ws.Cells[Target.Row + Target.Rows.Count - 1, tableRange.Column + tableRange.Columns.Count - 1]];
                                                    object[,] formulaToSend;

                                                    if (insertedRange.Rows.Count == 1 && insertedRange.Columns.Count == 1)
                                                    {
                                                        // A single cell read gives a scalar rather than an
                                                        // array, so a 1-based 1x1 array is built by hand.
                                                        // This matches the shape and indexing of the
                                                        // multi-cell reads below.
                                                        formulaToSend = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

                                                        // Sheet, sharing, formula-exporting chart and cube
                                                        // views, and read-permission ranges, are sent as
                                                        // formulas shifted so that references become
                                                        // relative to the view's top-left cell. All other
                                                        // objects send only their computed values.
                                                        if (sssObj.type == ObjType.VIEW_SHEET
                                                            || sssObj.type == ObjType.SHARING
                                                            || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                            || sssObj.type == ObjType.CUB_VIEW_MDX
                                                            || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                            && sssObj.getPermission() == ViewPermissionType.READ))
                                                        {
                                                            // Shifting by -(firstCol-1) and -(firstRow-1) moves
                                                            // the view's origin to A1. For example, a view
                                                            // starting at C5 shifts references by -2 columns and
                                                            // -4 rows.
                                                            formulaToSend[1, 1] = Parser.ShiftFormula(insertedRange.Formula.ToString(), (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObj.ws.Name, insertedRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                                                        }
                                                        else
                                                        {
                                                            // Excel returns error cells as int codes. They are
                                                            // turned into their enum names, such as "ErrDiv0",
                                                            // so that the error state travels as text.
                                                            if (IsXLCVErr(tableRange.Value2))
                                                            {
                                                                formulaToSend[1, 1] = Core.getXLCVErr(insertedRange.Value2);
                                                            }
                                                            else
                                                            {
                                                                formulaToSend[1, 1] = insertedRange.Value2;
                                                                if (IsXLCVErr(formulaToSend[1, 1]))
                                                                {
                                                                    formulaToSend[1, 1] = Core.getXLCVErr(formulaToSend[1, 1]);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (sssObj.type == ObjType.VIEW_SHEET
                                                            || sssObj.type == ObjType.SHARING
                                                            || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                            || sssObj.type == ObjType.CUB_VIEW_MDX
                                                            || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                            && sssObj.getPermission() == ViewPermissionType.READ))
                                                        {
                                                            object[,] formula_temp = (object[,])insertedRange.Formula;
                                                            object[,] value_temp = (object[,])insertedRange.Value2;
                                                            // ShiftMatrix gets both the formulas and the values
                                                            // of the block, with the same shift that moves the
                                                            // view's first cell to A1.
                                                            formulaToSend = Parser.ShiftMatrix(formula_temp, value_temp, (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, insertedRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1), sssObj.ws.Name);
                                                        }
                                                        else
                                                        {
                                                            formulaToSend = (object[,])insertedRange.Value2;
                                                            // Interop arrays are 1-based, so these loops run
                                                            // from 1 to GetLength inclusive.
                                                            for (int i = 1; i <= formulaToSend.GetLength(0); ++i)
                                                            {
                                                                for (int j = 1; j <= formulaToSend.GetLength(1); ++j)
                                                                {
                                                                    if (IsXLCVErr(formulaToSend[i, j]))
                                                                    {
                                                                        formulaToSend[i, j] = Core.getXLCVErr(formulaToSend[i, j]);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Serializes the matrix into the text form used by
                                                    // both deltas and snapshots.
                                                    string valueToSend = Functions._MatrixToData(formulaToSend);
                                                    var temp_builder = new StringBuilder();
                                                    // A table insertion delta uses column 0 and the
                                                    // table's row count before the insert as its header.
                                                    // The receiver therefore appends the new rows after
                                                    // the old last row rather than writing at a cell
                                                    // offset.
                                                    temp_builder.Append(0);
                                                    temp_builder.Append('\u001C');
                                                    // With the 8-row table above, the header reads 0,
                                                    // U+001C, 8, U+001C, followed by the serialized
                                                    // rows.
                                                    temp_builder.Append(old_rows_count);
                                                    temp_builder.Append('\u001C');
                                                    temp_builder.Append(valueToSend);

                                                    // The delta text is UTF-8 encoded and then Base64
                                                    // encoded before it goes into the blob.
                                                    string sssDataBase64Encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(temp_builder.ToString()));

                                                    List<FileBlob> sssLogUpdates = null;

                                                    FileBlob logUpdate = new FileBlob(null, 0, sssDataBase64Encoded, FileType.DELTA);

                                                    lock (memoryDelta)
                                                    {
                                                        if (memoryDelta.TryGetValue(sssObj.localId, out sssLogUpdates) == false)
                                                        {
                                                            Logger.Error("memoryDelta.TryGetValue not found for localId= " + sssObj.localId);
                                                        }
                                                        // Appended after any earlier blobs, so the buffer
                                                        // keeps deltas in the order the edits happened.
                                                        sssLogUpdates.Add(logUpdate);
                                                        sssObj.needUpdate = NeedUpdate.DELTA;
                                                    }
                                                    // deltaCount drives the switch to full snapshots
                                                    // once it reaches 10.
                                                    sssObj.deltaCount++;
                                                    inside = true;
                                                }
                                                else
                                                {
                                                    // A single intersecting area that is not a clean
                                                    // insert makes the whole change fall back to a full
                                                    // snapshot, and the remaining areas are skipped.
                                                    inside = false;
                                                    sssObj.needUpdate = NeedUpdate.FULL;
                                                    // The break leaves the remaining areas unchecked.
                                                    // inside stays false, so the table hash below is not
                                                    // recomputed.
                                                    break;
                                                }
                                            }
                                        }

                                        // After an accepted table insert, the hash is recomputed
                                        // over the whole table so that later snapshot comparisons
                                        // start from the new content. The continue then skips the
                                        // generic delta path for this object.
                                        if (inside == true)
                                        {
                                            object[,] formulaToHash;

                                            if (tableRange.Rows.Count == 1 && tableRange.Columns.Count == 1)
                                            {
                                                formulaToHash = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

                                                if (sssObj.type == ObjType.VIEW_SHEET
                                                    || sssObj.type == ObjType.SHARING
                                                    || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                    || sssObj.type == ObjType.CUB_VIEW_MDX
                                                    || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                    && sssObj.getPermission() == ViewPermissionType.READ))
                                                {
                                                    formulaToHash[1, 1] = Parser.ShiftFormula(tableRange.Formula.ToString(), (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObj.ws.Name, tableRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                                                }
                                                else
                                                {
                                                    if (IsXLCVErr(tableRange.Value2))
                                                    {
                                                        formulaToHash[1, 1] = Core.getXLCVErr(tableRange.Value2);
                                                    }
                                                    else
                                                    {
                                                        formulaToHash[1, 1] = tableRange.Value2;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (sssObj.type == ObjType.VIEW_SHEET
                                                    || sssObj.type == ObjType.SHARING
                                                    || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                    || sssObj.type == ObjType.CUB_VIEW_MDX
                                                    || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                    && sssObj.getPermission() == ViewPermissionType.READ))
                                                {
                                                    object[,] formula_temp = (object[,])tableRange.Formula;
                                                    object[,] value_temp = (object[,])tableRange.Value2;
                                                    formulaToHash = Parser.ShiftMatrix(formula_temp, value_temp, (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, tableRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1), sssObj.ws.Name);
                                                }
                                                else
                                                {
                                                    formulaToHash = (object[,])tableRange.Value2;
                                                    for (int i = 1; i <= formulaToHash.GetLength(0); ++i)
                                                    {
                                                        for (int j = 1; j <= formulaToHash.GetLength(1); ++j)
                                                        {
                                                            if (IsXLCVErr(formulaToHash[i, j]))
                                                            {
                                                                formulaToHash[i, j] = Core.getXLCVErr(formulaToHash[i, j]);
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Hashing the same serialized form that a full
                                            // snapshot sends lets the next full check detect when
                                            // nothing has changed.
                                            string md5 = CommonUtil.getMd5Hash(Functions._MatrixToData(formulaToHash));
                                            sssObj.hash = md5;
                                            if (sssObj.isAutomatic)
                                            {
                                                //WE ACTIVATE BACKGROUND THREAD JOB
                                                TriggerBackgroundThread();
                                            }
                                            continue;
                                        }
                                    }

                                    // This code, like the table path above, sits in the else
                                    // branch of the CUB_VIEW_MDX test, so it runs for cube views
                                    // only.
                                    Range sssObjRange = sssObj.GetRange(false);
                                    // The per-cell delta path. It is skipped for tables, for
                                    // objects already marked FULL, and when a full snapshot is
                                    // forced. Cube views keep producing deltas past 10, while
                                    // other types stop at 10 and fall through to the full path.
                                    if (!sssObj.forceFullAnyway && sssObj.is_table == false && sssObj.needUpdate != NeedUpdate.FULL)
                                    {
                                        // Inside this cube-only branch the type test is true, so
                                        // cell deltas keep coming whatever deltaCount is.
                                        if (sssObj.deltaCount < 10 || sssObj.type == ObjType.CUB_VIEW_MDX)
                                        {
                                            foreach (Range top_range in previousTargets)
                                            {
                                                // Each area of a multi-area change that overlaps the
                                                // view adds its own delta blob and raises deltaCount
                                                // by one.
                                                if (sssObjRange.Worksheet == top_range.Worksheet)
                                                {
                                                    Range intersection = ((Excel._Application)(Sh as Worksheet).Application).Intersect(sssObjRange, top_range);
                                                    // An area with no overlap adds nothing for this
                                                    // object.
                                                    if (intersection != null)
                                                    {
                                                        object[,] formulaToSend;

                                                        if (intersection.Rows.Count == 1 && intersection.Columns.Count == 1)
                                                        {
                                                            formulaToSend = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

                                                            if (sssObj.type == ObjType.VIEW_SHEET || sssObj.type == ObjType.SHARING || sssObj.type == ObjType.CUB_VIEW_MDX || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true) || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW) && sssObj.getPermission() == ViewPermissionType.READ))
                                                            {
                                                                formulaToSend[1, 1] = Parser.ShiftFormula(intersection.Formula.ToString(), (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObj.ws.Name, sssObjRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                                                            }
                                                            else
                                                            {
                                                                if (IsXLCVErr(intersection.Value2))
                                                                {
                                                                    formulaToSend[1, 1] = Core.getXLCVErr(intersection.Value2);
                                                                }
                                                                else
                                                                {
                                                                    formulaToSend[1, 1] = intersection.Value2;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (sssObj.type == ObjType.VIEW_SHEET 
                                                                || sssObj.type == ObjType.SHARING 
                                                                || (sssObj.type == ObjType.VIEW_CHART 
                                                                && sssObj.exportFormula == true) 
                                                                || sssObj.type == ObjType.CUB_VIEW_MDX 
                                                                || ((sssObj.type == ObjType.VIEW_INTERVAL 
                                                                || sssObj.type == ObjType.VIEW) 
                                                                && sssObj.getPermission() == ViewPermissionType.READ))
                                                            {
                                                                object[,] formula_temp = (object[,])intersection.Formula;
                                                                object[,] value_temp = (object[,])intersection.Value2;
                                                                formulaToSend = Parser.ShiftMatrix(formula_temp, value_temp, (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObjRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1),
                                                                    sssObj.ws.Name);
                                                            }
                                                            else
                                                            {
                                                                formulaToSend = (object[,])intersection.Value2;

                                                                for (int i = 1; i <= formulaToSend.GetLength(0); ++i)
                                                                {
                                                                    for (int j = 1; j <= formulaToSend.GetLength(1); ++j)
                                                                    {
                                                                        if (IsXLCVErr(formulaToSend[i, j]))
                                                                        {
                                                                            formulaToSend[i, j] = Core.getXLCVErr(formulaToSend[i, j]);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        string valueToSend = Functions._MatrixToData(formulaToSend);

                                                        var temp_builder = new StringBuilder();
                                                        // Delta header offsets are zero-based and relative
                                                        // to the view's top-left cell. For example, a view
                                                        // at C5 and an edited cell at E7 give col 2 and row
                                                        // 5-3... the row is 7-5 = 2, so the header is
                                                        // "2␜2␜data".
                                                        int locale_col = intersection.Column - sssObj.firstCol;
                                                        int locale_row = intersection.Row - sssObj.firstRow;
                                                        // Delta payload layout: column offset, U+001C, row
                                                        // offset, U+001C, serialized matrix. The whole
                                                        // string is then UTF-8 encoded and Base64 encoded.
                                                        temp_builder.Append(locale_col);
                                                        temp_builder.Append('\u001C');
                                                        temp_builder.Append(locale_row);
                                                        temp_builder.Append('\u001C');
                                                        temp_builder.Append(valueToSend);

                                                        string sssDataBase64Encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(temp_builder.ToString()));

                                                        List<FileBlob> sssLogUpdates = null;
                                                        FileBlob logUpdate = new FileBlob(null, 0, sssDataBase64Encoded, FileType.DELTA);

                                                        lock (memoryDelta)
                                                        {
                                                            if (memoryDelta.TryGetValue(sssObj.localId, out sssLogUpdates) == false)
                                                            {
                                                                Logger.Error("memoryDelta.TryGetValue not found for localId= " + sssObj.localId);
                                                            }
                                                            sssLogUpdates.Add(logUpdate);
                                                            sssObj.needUpdate = NeedUpdate.DELTA;
                                                        }
                                                        sssObj.deltaCount++;

                                                        //IN CASE THE RANGE IS OUTSIDE THE LAST AREA (LIKE FULL COLUMNS)
                                                        if (RibbonUI.IsFullSheet(sssObjRange))
                                                        {
                                                            // The whole-sheet range is narrowed to A1 through
                                                            // UsedRange before hashing, so the hash matches what
                                                            // a full snapshot of the same content would produce.
                                                            sssObjRange = sssObj.ws.Range[sssObj.ws.Cells[1, 1], sssObj.ws.UsedRange];
                                                            // lastRowCount and lastColCount take the size from
                                                            // A1 to the end of the used range. For a UsedRange
                                                            // ending at D20 that is 20 rows and 4 columns.
                                                            sssObj.lastRowCount = sssObjRange.Rows.Count;
                                                            sssObj.lastColCount = sssObjRange.Columns.Count;
                                                        }

                                                        // The hash is taken over the whole view after each
                                                        // area. A later full check of unchanged content then
                                                        // matches it and queues no snapshot.
                                                        object[,] formulaToRemove;

                                                        if (sssObjRange.Rows.Count == 1 && sssObjRange.Columns.Count == 1)
                                                        {
                                                            formulaToRemove = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

                                                            if (sssObj.type == ObjType.VIEW_SHEET
                                                                || sssObj.type == ObjType.SHARING
                                                                || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                                || sssObj.type == ObjType.CUB_VIEW_MDX
                                                                || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                                && sssObj.getPermission() == ViewPermissionType.READ))
                                                            {
                                                                formulaToRemove[1, 1] = Parser.ShiftFormula(sssObjRange.Formula.ToString(), (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObj.ws.Name, sssObjRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                                                            }
                                                            else
                                                            {
                                                                if (IsXLCVErr(sssObjRange.Value2))
                                                                {
                                                                    formulaToRemove[1, 1] = Core.getXLCVErr(sssObjRange.Value2);
                                                                }
                                                                else
                                                                {
                                                                    formulaToRemove[1, 1] = sssObjRange.Value2;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (sssObj.type == ObjType.VIEW_SHEET
                                                                || sssObj.type == ObjType.SHARING
                                                                || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                                || sssObj.type == ObjType.CUB_VIEW_MDX
                                                                || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                                && sssObj.getPermission() == ViewPermissionType.READ))
                                                            {
                                                                object[,] formula_temp = (object[,])sssObjRange.Formula;
                                                                object[,] value_temp = (object[,])sssObjRange.Value2;
                                                                formulaToRemove = Parser.ShiftMatrix(formula_temp, value_temp, (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObjRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1), sssObj.ws.Name);
                                                            }
                                                            else
                                                            {
                                                                formulaToRemove = (object[,])sssObjRange.Value2;
                                                                for (int i = 1; i <= formulaToRemove.GetLength(0); ++i)
                                                                {
                                                                    for (int j = 1; j <= formulaToRemove.GetLength(1); ++j)
                                                                    {
                                                                        if (IsXLCVErr(formulaToRemove[i, j]))
                                                                        {
                                                                            formulaToRemove[i, j] = Core.getXLCVErr(formulaToRemove[i, j]);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        string md5 = CommonUtil.getMd5Hash(Functions._MatrixToData(formulaToRemove));

                                                        sssObj.hash = md5;

                                                        if (sssObj.isAutomatic)
                                                        {
                                                            //WE ACTIVATE BACKGROUND THREAD JOB
                                                            TriggerBackgroundThread();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Full snapshot path. It runs for non-cube views and cube
                                    // tables that are marked FULL or have reached 10 deltas, and
                                    // for any object with forceFullAnyway set. Plain cube views
                                    // never reach it by delta count, because their deltas are
                                    // unbounded above.
                                    if (((sssObj.type != ObjType.CUB_VIEW_MDX || sssObj.is_table) && (sssObj.needUpdate == NeedUpdate.FULL || sssObj.deltaCount >= 10)) || sssObj.forceFullAnyway)
                                    {
                                        //FULL
                                        if (RibbonUI.IsFullSheet(sssObjRange))
                                        {
                                            // For a full-sheet view, the snapshot is taken from A1
                                            // to the end of UsedRange rather than the whole grid.
                                            // For example, UsedRange ending at D20 gives a 20 by 4
                                            // matrix instead of 1048576 by 16384 cells.
                                            sssObjRange = sssObj.ws.Range[sssObj.ws.Cells[1, 1], sssObj.ws.UsedRange];
                                        }

                                        object[,] formula_temp_2;

                                        if (sssObjRange.Rows.Count == 1 && sssObjRange.Columns.Count == 1)
                                        {
                                            formula_temp_2 = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

                                            if (sssObj.type == ObjType.VIEW_SHEET
                                                || sssObj.type == ObjType.SHARING
                                                || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                || sssObj.type == ObjType.CUB_VIEW_MDX
                                                || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                && sssObj.getPermission() == ViewPermissionType.READ))
                                            {
                                                formula_temp_2[1, 1] = Parser.ShiftFormula(sssObjRange.Formula.ToString(), (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObj.ws.Name, sssObjRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                                            }
                                            else
                                            {
                                                if (IsXLCVErr(sssObjRange.Value2))
                                                {
                                                    formula_temp_2[1, 1] = Core.getXLCVErr(sssObjRange.Value2);
                                                }
                                                else
                                                {
                                                    formula_temp_2[1, 1] = sssObjRange.Value2;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (sssObj.type == ObjType.VIEW_SHEET
                                                || sssObj.type == ObjType.SHARING
                                                || (sssObj.type == ObjType.VIEW_CHART && sssObj.exportFormula == true)
                                                || sssObj.type == ObjType.CUB_VIEW_MDX
                                                || ((sssObj.type == ObjType.VIEW_INTERVAL || sssObj.type == ObjType.VIEW)
                                                && sssObj.getPermission() == ViewPermissionType.READ))
                                            {
                                                object[,] formula_temp = (object[,])sssObjRange.Formula;
                                                object[,] value_temp = (object[,])sssObjRange.Value2;
                                                formula_temp_2 = Parser.ShiftMatrix(formula_temp, value_temp, (sssObj.firstCol - 1) * -1, (sssObj.firstRow - 1) * -1, sssObjRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1), sssObj.ws.Name);
                                            }
                                            else
                                            {
                                                formula_temp_2 = (object[,])sssObjRange.Value2;
                                                for (int i = 1; i <= formula_temp_2.GetLength(0); ++i)
                                                {
                                                    for (int j = 1; j <= formula_temp_2.GetLength(1); ++j)
                                                    {
                                                        if (IsXLCVErr(formula_temp_2[i, j]))
                                                        {
                                                            formula_temp_2[i, j] = Core.getXLCVErr(formula_temp_2[i, j]);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The snapshot size is remembered so later changes can
                                        // tell whether the shape of the range has changed.
                                        sssObj.lastRowCount = formula_temp_2.GetLength(0);
                                        sssObj.lastColCount = formula_temp_2.GetLength(1);
                                        // The same serialized text is hashed next and, when the
                                        // hash differs, sent as the INIT payload.
                                        string valueToSend = Functions._MatrixToData(formula_temp_2);

                                        string md5 = CommonUtil.getMd5Hash(valueToSend);

                                        // The snapshot is queued only when its MD5 differs from
                                        // the last known hash. A change that leaves the content
                                        // identical sends nothing, but forceFullAnyway is still
                                        // reset below.
                                        if (sssObj.hash != md5)
                                        {
                                            // A new INIT snapshot restarts the delta count at 1,
                                            // so the following nine cell changes can go out as
                                            // deltas before the next snapshot. This count is
                                            // always below 10 here, so non-cube objects get DELTA.
                                            sssObj.deltaCount = 1;
                                            sssObj.hash = md5;

                                            List<FileBlob> suffixHashMap = null;

                                            lock (memoryDelta)
                                            {
                                                if (memoryDelta.TryGetValue(sssObj.localId, out suffixHashMap) == false)
                                                {
                                                    Logger.Error("memoryDelta.TryGetValue not found for localId= " + sssObj.localId);
                                                }
                                                if (sssObj.type != ObjType.CUB_VIEW_MDX)
                                                {
                                                    if (sssObj.deltaCount < 10)
                                                    {
                                                        sssObj.needUpdate = NeedUpdate.DELTA;
                                                    }
                                                    else
                                                    {
                                                        sssObj.needUpdate = NeedUpdate.FULL;
                                                    }
                                                }
                                                else
                                                {
                                                    // Cube objects take this branch, so after a snapshot
                                                    // they are marked DELTA whatever their delta count.
                                                    sssObj.needUpdate = NeedUpdate.DELTA;
                                                }
                                                // Deltas recorded before this snapshot are dropped.
                                                // The INIT blob replaces the whole pending history, so
                                                // the list holds exactly one snapshot.
                                                suffixHashMap.Clear();                                                

                                                // The INIT payload is the serialized matrix alone,
                                                // Base64 over UTF-8, without the offset header that
                                                // delta blobs carry.
                                                string formula = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(valueToSend));

                                                FileBlob itemEx = new FileBlob(null, 0, formula, FileType.INIT);
                                                // After the Clear the buffer holds only this INIT
                                                // blob, and later cell deltas are appended after it.
                                                suffixHashMap.Add(itemEx);
                                            }

                                            //WE ACTIVATE BACKGROUND THREAD JOB
                                            if (sssObj.isAutomatic == true)
                                            {
                                                TriggerBackgroundThread();
                                            }
                                        }

                                        sssObj.forceFullAnyway = false;
                                    }
                                }
                            }
                            // The selection captured at the start of propagation is selected again
                            // once every object has been handled.
                            if (currentSelectedRange != null)
                            {
                                currentSelectedRange.Select();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged, and the finally below still reattaches the handlers.
                    Logger.Error("UI_SheetChange() error", e);
                }
                finally
                {
                    AddAllEvents();
                }

            }
            else
            {
                // This branch is for a change with no linked object on the sheet, none sent
                // automatically and no pending cut. Only the link paste check runs, with the
                // handlers detached as above.
                try
                {
                    RemoveAllEvents();
                    checkTSpaceLinkPaste(Sh, Target);
                }
                catch (Exception)
                {

                }
                finally
                {
                    AddAllEvents();
                }
            }
        }
    }
}
