using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Excel = Microsoft.Office.Interop.Excel;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// The add-in's start, in the order the VSTO loader runs it: it is made with the Excel
    /// application, asked for its ribbon (CreateRibbonExtensibilityObject), started (Startup) and,
    /// when Excel closes, shut down (Shutdown). It holds the state the rest of the add-in reads.
    /// </summary>
    public class Addin
    {
        public static Excel.Application _excelApplication = null;

        /// <summary>
        /// Workbook and worksheet last activated in Excel, kept by the event handlers (Core).
        /// </summary>
        public static Excel.Workbook ActiveWorkbook = null;
        public static Excel.Worksheet ActiveWorksheet = null;

        /// <summary>
        /// Connected to the Notify component (IPCommunication); requests are refused until then.
        /// </summary>
        public static bool notify_status = false;

        /// <summary>
        /// The server accepted the login sent through Notify.
        /// </summary>
        public static bool login_status = false;

        /// <summary>
        /// The linked areas are highlighted in the sheet (hidden again before saving).
        /// </summary>
        public static bool is_highlighted = false;

        /// <summary>
        /// Whether the task pane is shown, carried from one document window to the next: Excel
        /// 2013 gives each workbook its own window, and a custom task pane belongs to one window.
        /// </summary>
        public static bool Visible2013 = false;

        public static CustomTaskPane ctp = null;

        public static SSSTaskPane myUserControl = null;

        /// <summary>
        /// The ribbon object given to Office, and the loaded ribbon Office gives back to its onLoad
        /// callback.
        /// </summary>
        public static RibbonUI ribbon = null;
        public static IRibbonUI ribbonUI = null;

        public Addin(Excel.Application application)
        {
            _excelApplication = application;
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
        /// The task pane control is made first: Functions binds static delegates to its methods
        /// when it is first touched, and Core.Init already touches it. Then the custom task pane
        /// for the active window, the core (configuration, log, background thread, menus), and the
        /// Excel events.
        /// </summary>
        public void Startup()
        {
            myUserControl = new SSSTaskPane();
            myUserControl.reCreateSSSTaskpane();

            Core.Init(_excelApplication, Dispatcher.CurrentDispatcher,
                new Core.SwitchDelegateType(Switch),
                new Core.SelectDelegateType(Select),
                new Configurator.MenuInvalidateDelegateType(InvalidateRibbon));

            Core.AddAllEvents();

            ActiveWorkbook = _excelApplication.ActiveWorkbook;
            if (_excelApplication.ActiveSheet is Excel.Worksheet)
            {
                ActiveWorksheet = (Excel.Worksheet)_excelApplication.ActiveSheet;
            }
            myUserControl.populateSyncTreeView(true, false);
        }

        /// <summary>
        /// Core stops its events, context menus, Notify connection and background thread; then the
        /// task pane goes.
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

        /// <summary>
        /// Core switching the add-in on or off: switched off, its task pane is closed.
        /// </summary>
        private static void Switch(bool is_on)
        {
            if (!is_on && ctp != null)
            {
                ctp.Visible = false;
            }
            InvalidateRibbon();
        }

        /// <summary>
        /// Core pointing at objects: the task pane shows them.
        /// </summary>
        private static void Select(List<SSSObj> list)
        {
            if (myUserControl != null)
            {
                myUserControl.selectNodes(list);
            }
        }
    }
}
