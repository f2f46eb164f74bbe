/*
 * Declares private delegate types on the partial Functions class, one for each method shape it
 * needs to pass around or invoke indirectly. Most take the SSSObj being worked on, along with the
 * tables, pull responses, names or worksheet data involved. The pairs Save/RestoreFiltersAndOrder
 * and GetHiddenColumns/RehideColumns mirror each other: what one returns, the other takes back.
 */
using BELLERO.Client;
using BELLERO.Client.Common;
using static BELLERO.Client.Common.Error;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        #region Method delegates
        private delegate void HandleDeleted_Delegate(SSSObj obj, bool throw_exception);
        private delegate void Delegate6();
        private delegate void Delegate5(bool overwrite);

        private delegate int GetDataUI_Delegate(SSSObj obj, object[,] values, List<SSSArea> areas, string data);
        private delegate void MoveTablesFromFullsheet_Helper_Delegate(SSSObj obj, Dictionary<string, Table> tables, bool isManual);
        /// <summary>
        /// The optional propagation parameter is part of the delegate type, so a call through this
        /// delegate that leaves it out passes true.
        /// </summary>
        private delegate void RestoreTablesToFullsheet_Helper_Delegate(SSSObj obj, Dictionary<string, Table> tables, PullResponse newView, bool propagation = true);
        private delegate void GetTableFromMetadata_Delegate(SSSObj obj, Dictionary<string, Table> tables, string tableMetadata);
        private delegate void PutXLS_HelperUI_Delegate(SSSObj obj, PullResponse newWorkbook);
        /// <summary>
        /// Both trailing flags default to true when invoked through the delegate, so a caller only
        /// spells them out to turn propagation or the animation lock off.
        /// </summary>
        private delegate int GetDataUI_FS_Delegate(SSSObj obj, PullResponse newView, bool isSelective, bool configureNewObject, Dictionary<string, Table> tables, bool propagation = true, bool lockAnimation = true);

        /// <summary>
        /// Returns the workbook's contents as raw bytes; copy_filename and dest_filename are passed
        /// through to whatever method is bound.
        /// </summary>
        private delegate byte[] GetWorkbook_Delegate(SSSObj obj, Workbook wb, string copy_filename, string dest_filename);

        private delegate void PopulateSyncTreeView_Delegate(bool expandActiveWorkbook, bool changeMode = false);
        private delegate void UpdateIcon_Delegate(SSSObj obj, string icon, bool expand, long timestamp);
        /// <summary>
        /// names and conflictNames are separate lists, and overrideExistingNames chooses what
        /// happens when a name already exists in the workbook.
        /// </summary>
        private delegate void RestoreNames_Delegate(SSSObj obj, List<NamedRange> names, List<NamedRange> conflictNames, bool overrideExistingNames, bool lockAnimation = true);

        /// <summary>
        /// Each tuple holds one autofilter's settings keyed by column index; SaveFiltersAndOrder_Delegate reads them
        /// and RestoreFiltersAndOrder_Delegate writes them back, so both must keep the same tuple layout.
        /// </summary>
        private delegate void RestoreFiltersAndOrder_Delegate(Worksheet worksheet, Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>> settings);
        private delegate Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>> SaveFiltersAndOrder_Delegate(Worksheet worksheet);

        private delegate void RehideColumns_Delegate(Worksheet worksheet, List<int> hiddenColumns);
        /// <summary>
        /// Returns column indexes in the form RehideColumns_Delegate takes, so the two can bracket
        /// an operation that unhides columns.
        /// </summary>
        private delegate List<int> GetHiddenColumns_Delegate(Worksheet worksheet);
        #endregion
    }
}
