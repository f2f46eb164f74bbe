using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    public static partial class Core
    {
        /// <summary>
        /// Subscribes the Excel event handlers of this class to the add-in's application. The
        /// handlers are added only once: callers pair it with RemoveAllEvents around their own
        /// changes to the workbook, so that those changes do not come back as events.
        /// </summary>
        public static void AddAllEvents()
        {
            if (eventHandlersAdded == true)
            {
                return;
            }
            try
            {
                Excel.Application app = Addin._excelApplication;

                app.NewWorkbook += new AppEvents_NewWorkbookEventHandler(UI_NewWorkbook);
                app.SheetSelectionChange += new AppEvents_SheetSelectionChangeEventHandler(UI_SheetSelectionChange);
                app.SheetBeforeDelete += new AppEvents_SheetBeforeDeleteEventHandler(UI_SheetBeforeDelete);
                app.WorkbookActivate += new AppEvents_WorkbookActivateEventHandler(UI_WorkbookActivateEventHandler);
                app.SheetActivate += new AppEvents_SheetActivateEventHandler(UI_SheetActivateEventHandler);
                app.WorkbookOpen += new AppEvents_WorkbookOpenEventHandler(UI_WorkbookOpen);
                app.WorkbookBeforeSave += new AppEvents_WorkbookBeforeSaveEventHandler(UI_WorkbookBeforeSave);
                app.WorkbookAfterSave += new AppEvents_WorkbookAfterSaveEventHandler(UI_WorkbookAfterSave);
                app.WorkbookBeforeClose += new AppEvents_WorkbookBeforeCloseEventHandler(UI_WorkbookClose);
                app.SheetChange += new AppEvents_SheetChangeEventHandler(UI_SheetChange);

                eventHandlersAdded = true;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in AddAllEvents", e);
            }
        }

        /// <summary>
        /// Unsubscribes what AddAllEvents subscribed. At shutdown the chart events go as well.
        /// </summary>
        public static void RemoveAllEvents()
        {
            try
            {
                if (eventHandlersAdded == true)
                {
                    Excel.Application app = Addin._excelApplication;

                    app.NewWorkbook -= new AppEvents_NewWorkbookEventHandler(UI_NewWorkbook);
                    app.SheetSelectionChange -= new AppEvents_SheetSelectionChangeEventHandler(UI_SheetSelectionChange);
                    app.SheetBeforeDelete -= new AppEvents_SheetBeforeDeleteEventHandler(UI_SheetBeforeDelete);
                    app.WorkbookActivate -= new AppEvents_WorkbookActivateEventHandler(UI_WorkbookActivateEventHandler);
                    app.SheetActivate -= new AppEvents_SheetActivateEventHandler(UI_SheetActivateEventHandler);
                    app.WorkbookOpen -= new AppEvents_WorkbookOpenEventHandler(UI_WorkbookOpen);
                    app.WorkbookBeforeSave -= new AppEvents_WorkbookBeforeSaveEventHandler(UI_WorkbookBeforeSave);
                    app.WorkbookAfterSave -= new AppEvents_WorkbookAfterSaveEventHandler(UI_WorkbookAfterSave);
                    app.WorkbookBeforeClose -= new AppEvents_WorkbookBeforeCloseEventHandler(UI_WorkbookClose);
                    app.SheetChange -= new AppEvents_SheetChangeEventHandler(UI_SheetChange);

                    eventHandlersAdded = false;
                }

                if (shuttingDown == true && chartEventHandlersAdded == true)
                {
                    myCommandBars.OnUpdate -= new _CommandBarsEvents_OnUpdateEventHandler(CommandBars_OnUpdate);
                    chartEventHandlersAdded = false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in RemoveAllEvents", e);
            }
        }

        /// <summary>
        /// Follows the active chart for the repair form: from now on every command bar update
        /// copies the name of the active chart into the form (CommandBars_OnUpdate). Added once,
        /// when the first broken chart is selected.
        /// </summary>
        public static void AddChartEvents()
        {
            if (chartEventHandlersAdded == true)
            {
                return;
            }
            try
            {
                myCommandBars = application.CommandBars;
                myCommandBars.OnUpdate += new _CommandBarsEvents_OnUpdateEventHandler(CommandBars_OnUpdate);
                chartEventHandlersAdded = true;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in AddChartEvents", e);
            }
        }
    }
}
