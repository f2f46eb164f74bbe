using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using BELLERO.Client.Common;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ClientPowerPoint
{
    /// <summary>
    /// The add-in's start, in the order the VSTO loader runs it: it is made with the PowerPoint
    /// application, asked for its ribbon (CreateRibbonExtensibilityObject), started (Startup) and,
    /// when PowerPoint closes, shut down (Shutdown). It holds the state the rest of the add-in reads.
    /// </summary>
    public class ThisAddIn
    {
        public static PowerPoint.Application _pptApplication = null;

        /// <summary>
        /// Presentation last opened, created or activated in PowerPoint, kept by the event handlers
        /// (Core); null once it is closed.
        /// </summary>
        public static PowerPoint.Presentation ActivePresentation = null;

        /// <summary>
        /// Connected to the Notify component (IPCommunication).
        /// </summary>
        public static bool notify_status = false;

        /// <summary>
        /// The server accepted the login sent through Notify.
        /// </summary>
        public static bool login_status = false;

        /// <summary>
        /// Whether the task pane is shown, carried from one document window to the next: a custom
        /// task pane belongs to one window, and each presentation has its own.
        /// </summary>
        public static bool VisiblePane = false;

        public static CustomTaskPane ctp = null;

        public static SSSTaskPane myUserControl = null;

        /// <summary>
        /// The ribbon object given to Office, and the loaded ribbon Office gives back to its onLoad
        /// callback.
        /// </summary>
        public static RibbonUI ribbon = null;
        public static IRibbonUI ribbonUI = null;

        public ThisAddIn(PowerPoint.Application application)
        {
            _pptApplication = application;
        }

        /// <summary>
        /// Asked by Office before Startup: the object that gives the ribbon XML and its callbacks.
        /// </summary>
        public IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            ribbon = new RibbonUI();
            return ribbon;
        }

        /// <summary>
        /// The task pane control and its custom task pane for the active window first, then the
        /// core (configuration, language, log, PowerPoint events, background thread). A
        /// presentation already open when the add-in starts becomes the active one.
        /// </summary>
        public void Startup()
        {
            myUserControl = new SSSTaskPane();
            myUserControl.reCreateSSSTaskpane();

            Core.Init(_pptApplication, Dispatcher.CurrentDispatcher);

            try
            {
                ActivePresentation = _pptApplication.ActivePresentation;
            }
            catch (COMException)
            {
                // No presentation is open yet.
                ActivePresentation = null;
            }
            myUserControl.populateSyncTreeView(true);
            ribbon.refreshToolbar(ActivePresentation != null);
        }

        /// <summary>
        /// Core stops its events, the Notify connection and the background thread; then the task
        /// pane goes.
        /// </summary>
        public void Shutdown()
        {
            Core.Shutdown();

            if (ctp != null)
            {
                ctp.Dispose();
                ctp = null;
            }
        }

        /// <summary>
        /// Applies the language of the settings to the add-in's strings; the ribbon is redrawn with
        /// them (Culture.Apply calls the menu delegate).
        /// </summary>
        public static void UpdateRibbonLanguage()
        {
            Configurator.menuInvalidateDelegate = new Configurator.MenuInvalidateDelegateType(InvalidateRibbon);
            if (Configurator.config != null && Configurator.config.culture != null)
            {
                Configurator.config.culture.Apply();
            }
            else
            {
                InvalidateRibbon();
            }
        }

        /// <summary>
        /// Redraws the ribbon, so that its callbacks are asked again for labels and states.
        /// </summary>
        public static void InvalidateRibbon()
        {
            try
            {
                if (ribbonUI != null)
                {
                    ribbonUI.Invalidate();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in InvalidateRibbon", e);
            }
        }
    }
}
