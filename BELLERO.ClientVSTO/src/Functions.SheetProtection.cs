/*
 * Sends spreadsheet ranges to a tips-calculation service and locks or unlocks whole-sheet shared
 * objects in Excel. The calculation copies the cell values into zero-based arrays, wraps them with
 * the configured user name in a JSON body and returns the service's text reply. The protect and
 * unprotect entry points run their helper directly on the dispatcher thread and otherwise hand it
 * to Core.Dispatch through a cached delegate. The "all" variants apply these to every object from
 * SSSObj.GetObjListInternalSafe. The remaining fields hold shared static state for cut and copy
 * and the delegates used when dispatching.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Runtime.CompilerServices;
using Microsoft.SqlServer.Server;
using System.Threading;



namespace BELLERO.ClientVSTO
{
    partial class Functions
    {

        #region New functions

        /// <summary>
        /// Returns the service reply on success, or "An error has occurred" when either range is
        /// null or anything throws. A single-cell range also ends in that message, because its
        /// Value2 is a scalar and the cast to object[,] fails.
        /// </summary>
        public static string tipsCalculation(Range range_people, Range range_transactions)
        {
            string result;
            string username = Configurator.config.user_name;
            try
            {
                if (range_people == null || range_transactions == null)
                {
                    result = "An error has occurred";
                }
                else
                {
                    // Value2 of a multi-cell range is an object[,] whose indexes start at 1 in
                    // both dimensions.
                    object[,] people = (object[,])range_people.Value2;
                    object[,] transactions = (object[,])range_transactions.Value2;

                    object[,] user = new object[1, 1] { { username } };

                    // Copying from flat index 1 (the first element of the 1-based array) into a
                    // new array of the same shape gives a zero-based copy with the same row-major
                    // order. A 3x2 range yields six values copied into a [3,2] array.
                    object[,] clean_people = new object[people.GetLength(0), people.GetLength(1)];
                    Array.Copy(people, 1, clean_people, 0, people.GetLength(0) * people.GetLength(1));

                    object[,] clean_transactions = new object[transactions.GetLength(0), transactions.GetLength(1)];
                    Array.Copy(transactions, 1, clean_transactions, 0, transactions.GetLength(0) * transactions.GetLength(1));

                    // The user name is wrapped as a 1x1 array so that all three entries share the
                    // object[,] value type of the dictionary.
                    Dictionary<string, object[,]> body_object = new Dictionary<string, object[,]>();
                    body_object.Add("user", user);
                    body_object.Add("people", clean_people);
                    body_object.Add("transactions", clean_transactions);

                    string body_str = Newtonsoft.Json.JsonConvert.SerializeObject(body_object, Formatting.Indented);
                        
                    result = IPCommunication.doGet(SSSGetType.TIPS_CALCULATION, body_str);
                    // An error reply is only logged here. It is still returned as the result, so
                    // the cell shows the raw error JSON.
                    if (result.StartsWith("{\"SSS_ERROR\""))
                    {
                        Logger.Error(BELLERO.Client.Common.Error.GetMessageException(result).ToString());
                    }
                }
                
            }
            catch
            {
                result = "An error has occurred";
            }
            return result;
        }


        #endregion

        #region ExcelAPI

        /// <summary>
        /// Holds a hyperlink's position as row and column offsets together with its address,
        /// sub-address, tooltip and display text.
        /// </summary>
        private class HyperlinkInfo
        {
            public int RowOffset { get; set; }
            public int ColOffset { get; set; }
            public string Address { get; set; }
            public string SubAddress { get; set; }
            public string ScreenTip { get; set; }
            public string TextToDisplay { get; set; }
        }
       
        #endregion
        
        /// <summary>
        /// Describes a rectangular block by its first row and column and its size in rows and
        /// columns.
        /// </summary>
        public class SSSArea
        {
            public int firstRow;
            public int firstCol;
            public int rows;
            public int cols;

            public SSSArea(int firstRow, int firstCol, int rows, int cols)
            {
                this.firstRow = firstRow;
                this.firstCol = firstCol;
                this.rows = rows;
                this.cols = cols;
            }
        }



        /// <summary>
        /// Each delegate is created once, when the class is first initialized, and is reused for
        /// every dispatch.
        /// </summary>
        private static GetTableFromMetadata_Delegate GetTableFromMetadata_Callback = new GetTableFromMetadata_Delegate(GetTableFromMetadata);

        private static GetWorkbook_Delegate GetWorkbook_Callback = new GetWorkbook_Delegate(GetWorkbook);

        private static PutXLS_HelperUI_Delegate PutXLS_HelperUICallback = new PutXLS_HelperUI_Delegate(PutXLS_HelperUI);

        private static GetDataUI_Delegate GetDataUICallback = new GetDataUI_Delegate(GetDataUI);

        private static GetDataUI_FS_Delegate GetDataUI_FS_Callback = new GetDataUI_FS_Delegate(GetDataUI_FS);

        private static IsOutOfRangeFormula_Delegate IsOutOfRangeFormulaCallback =
            new IsOutOfRangeFormula_Delegate(IsOutOfRangeFormula);

        private static PutDataUI_Delegate PutDataUICallback = new PutDataUI_Delegate(PutDataUI);

        private static MoveTablesFromFullsheet_Helper_Delegate MoveTablesFromFullsheet_Helper_Callback =
            new MoveTablesFromFullsheet_Helper_Delegate(MoveTablesFromFullsheet_Helper);

        private static RestoreTablesToFullsheet_Helper_Delegate RestoreTablesToFullsheet_Helper_Callback =
            new RestoreTablesToFullsheet_Helper_Delegate(RestoreTablesToFullsheet_Helper);

        private static SaveFiltersAndOrder_Delegate SaveFiltersAndOrder_Callback =
            new SaveFiltersAndOrder_Delegate(SaveFiltersAndOrderHelper);

        private static RestoreFiltersAndOrder_Delegate RestoreFiltersAndOrder_Callback =
            new RestoreFiltersAndOrder_Delegate(RestoreFiltersAndOrder);

        private static GetHiddenColumns_Delegate GetHiddenColumns_Callback =
            new GetHiddenColumns_Delegate(GetHiddenColumnsHelper);

        private static RehideColumns_Delegate RehideColumns_Callback =
            new RehideColumns_Delegate(RehideColumns);

        private static RestoreNames_Delegate RestoreNames_Callback = new RestoreNames_Delegate(RestoreNames);

        /// <summary>
        /// These bind to the Addin.myUserControl instance that exists when this class is
        /// initialized, so that control must already be created by then.
        /// </summary>
        private static PopulateSyncTreeView_Delegate PopulateSyncTreeView_Callback =
            new PopulateSyncTreeView_Delegate(Addin.myUserControl.populateSyncTreeView);

        private static HandleUpdateMenus_Delegate HandleUpdateMenusCallback =
            new HandleUpdateMenus_Delegate(RibbonUI.UpdateMenus);

        private static UpdateIcon_Delegate UpdateIcon_Callback =
            new UpdateIcon_Delegate(Addin.myUserControl.UpdateIcon);

        private static HandleDeleted_Delegate HandleDeletedCallback = new HandleDeleted_Delegate(HandleDeleted);


        #region version 2.0

        #region cutting and copying

        public enum OriginalValue
        {
            None,
            Israeli,
            English
        }
        /// <summary>
        /// The public static fields below are shared by all callers and keep their values between
        /// cut, copy and paste operations.
        /// </summary>
        public static OriginalValue Original = OriginalValue.None;

        public static bool FirstCut = false;
        public static bool ErrorCut = false;
        public static List<CutObj> originalObjects = new List<CutObj>();

        /// <summary>
        /// Pairs an object with a row and column shift. Both shifts default to 0 when they are left
        /// out.
        /// </summary>
        public class CutObj
        {
            public SSSObj obj;
            public int diffRows;
            public int diffColumns;

            public CutObj(SSSObj obj, int diffRows = 0, int diffColumns = 0)
            {
                this.obj = obj;
                this.diffRows = diffRows;
                this.diffColumns = diffColumns;
            }
        }

        public enum CutCopy
        {
            None,
            Cut,
            Copy,
            PasteCut,
            PasteCopy,
            ContextCut,
            ContextTemplate,
            UpdateP,
            DeleteCopy
        }
        public static CutCopy cutCopyValue = CutCopy.None;
            


        #endregion
        #region protect sheet

        private static protectSheet_Helper_Delegate protectSheet_Helper_Callback = new protectSheet_Helper_Delegate(protectSheet_Helper);

        private static unprotectSheet_Helper_Delegate unprotectSheet_Helper_Callback = new unprotectSheet_Helper_Delegate(unprotectSheet_Helper);

        public static void protectSheet(SSSObj obj)
        {
            try
            {
                // Sheet changes must run on the dispatcher's thread. Calls from any other thread
                // are forwarded through Core.Dispatch with the cached delegate.
                if (System.Threading.Thread.CurrentThread == Core.dispatcher.Thread)
                {
                    protectSheet_Helper(obj);
                }
                else
                {
                    Core.Dispatch(protectSheet_Helper_Callback, obj);
                }

            }
            catch (Exception e)
            {
                Logger.Error("Exception in protectSheet", e);
                throw e;
            }
        }

        /// <summary>
        /// Protection is applied only to FULL_SHEET objects that are neither VIEW permission nor
        /// PARAMETERS. Every other object is left untouched.
        /// </summary>
        public static void protectSheet_Helper(SSSObj obj)
        {

            try
            {
                // Only whole-sheet shares are locked. Sheets the user sends from (VIEW) and
                // parameter sheets stay unprotected.
                if (obj.partialType == PartialType.FULL_SHEET && obj.getPermission() != ViewPermissionType.VIEW && obj.type != ObjType.PARAMETERS)
                {

                    /**
                     * The part that unblocks the columns in the table is because the protection does not work if there is a filter in the auto filter.
                     * Unfortunately it turns out that protection attributes are stored in column level. (There is a property in the columns).
                     */                
                    foreach (ListObject lo in obj.ws.ListObjects)
                    {
                        // This must come before Protect. Cells that remain locked inside a table
                        // would block its filter once the sheet is locked.
                        lo.Range.Locked = false;
                    }

                    // The arguments follow Worksheet.Protect's order. Drawing objects, contents
                    // and scenarios are protected, and UserInterfaceOnly is true so that code can
                    // still edit the sheet. Formatting columns and rows, sorting, filtering and
                    // pivot tables are allowed. Formatting cells, inserting, hyperlinks and
                    // deleting are not allowed.
                    obj.ws.Protect("<SHEET_PROTECTION_PASSWORD>", true, true, true, true, false, true, true, false, false, false, false, false, true, true, true);


                    // This lets the user work the AutoFilter arrows on the protected sheet. It is
                    // set after Protect.
                    obj.ws.EnableAutoFilter = true;
                }

            }
            catch (Exception e)
            {
                Logger.Error("Exception in protectSheet", e);
                throw e;
            }
        }



        public static void unprotectSheet(SSSObj obj)
        {
            try
            {
                if (System.Threading.Thread.CurrentThread == Core.dispatcher.Thread)
                {
                    unprotectSheet_Helper(obj);
                }
                else
                {
                    Core.Dispatch(unprotectSheet_Helper_Callback, obj);
                }

            }
            catch (Exception e)
            {
                Logger.Error("Exception in unprotectSheet", e);
                throw e;
            }
        }

        public static void unprotectSheet_Helper(SSSObj obj)
        {

            try
            {
                // Unlike protection, this check ignores permission and object type. Any full-sheet
                // object whose sheet currently has protected contents is unprotected, and a sheet
                // that is already unprotected is skipped.
                if (obj.partialType == PartialType.FULL_SHEET && obj.ws.ProtectContents)
                {
                    obj.ws.Unprotect("<SHEET_PROTECTION_PASSWORD>");
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in unprotectSheet", e);
                throw e;
            }

        }

        public static void unprotectAllSheet()
        {
            try
            {
                // The exception raised by the first object that fails ends the loop and is only
                // logged here, so any later objects are not processed.
                List<SSSObj> objList = SSSObj.GetObjListInternalSafe();

                foreach (SSSObj obj in objList)
                {
                    unprotectSheet(obj);
                }

            }
            catch (Exception e)
            {
                Logger.Error("Exception in unprotectAllSheet", e);
            }
        }

        /// <summary>
        /// This has the same per-object flow as unprotectAllSheet. The protection rules in
        /// protectSheet_Helper decide which sheets are actually locked.
        /// </summary>
        public static void protectAllSheet()
        {
            try
            {
                List<SSSObj> objList = SSSObj.GetObjListInternalSafe();

                foreach (SSSObj obj in objList)
                {
                    protectSheet(obj);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in protectAllSheet", e);
            }
        }

        #endregion

        #endregion


    }

}
