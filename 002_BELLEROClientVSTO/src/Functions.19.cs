using SpreadSheetSpaceCommon;
using SpreadsheetSpace.Client.Common;
using SpreadsheetSpace.Client.Common.SelectiveSync;
using SpreadsheetSpace.Common.Entities;
using SpreadsheetSpace.Common.Interfaces;
using BELLERO.Client;
using BELLERO.Client.Common;
using static BELLERO.Client.Common.Error;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using BELLERO.Client.Office;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        /// <summary>
        /// Flags enum: Both is the bitwise union of Export and Import, so test membership with
        /// HasFlag or a mask rather than equality.
        /// </summary>
        public enum OriginalValue
        {
            None = 0,
            Export = 1 << 0,
            Import = 1 << 1,
            Both = Export | Import
        }


        #region Method delegates
        /// <summary>
        /// Delegate signatures used to marshal calls with these shapes; changing a parameter list
        /// breaks every invoke that binds to it.
        /// </summary>
        private delegate void Delegate7(SSSObj obj, bool throw_exception);
        private delegate void Delegate6();
        private delegate void Delegate5(bool overwrite);

        private delegate int Delegate2(SSSObj obj, object[,] values, List<SSSArea> areas, string data);
        private delegate void Delegate3(SSSObj obj, Dictionary<string, Table> tables, bool isManual);
        private delegate void Delegate4(SSSObj obj, Dictionary<string, Table> tables, PullResponse newView, bool propagation = true);
        private delegate void Delegate42(SSSObj obj, Dictionary<string, Table> tables, string tableMetadata);
        private delegate void Delegate43(SSSObj obj, PullResponse newWorkbook);
        /// <summary>
        /// The defaulted trailing parameters still have to be passed explicitly when invoked
        /// through DynamicInvoke.
        /// </summary>
        private delegate int Delegate99(SSSObj obj, PullResponse newView, bool isSelective, bool configureNewObject, Dictionary<string, Table> tables, bool propagation = true, bool lockAnimation = true);

        private delegate byte[] Delegate8(SSSObj obj, Workbook wb, string copy_filename, string dest_filename);

        private delegate void Delegate20(bool expandActiveWorkbook, bool changeMode = false);
        private delegate void Delegate21(SSSObj obj, string icon, bool expand, long timestamp);
        private delegate void Delegate22(SSSObj obj, List<NamedRange> names, List<NamedRange> conflictNames, bool overrideExistingNames, bool lockAnimation = true);

        /// <summary>
        /// Each tuple holds one autofilter's settings keyed by column index; Delegate23 reads them
        /// and Delegate24 writes them back, so both must keep the same tuple layout.
        /// </summary>
        private delegate void Delegate24(Worksheet worksheet, Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>> settings);
        private delegate Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>> Delegate23(Worksheet worksheet);

        private delegate void Delegate26(Worksheet worksheet, List<int> hiddenColumns);
        private delegate List<int> Delegate25(Worksheet worksheet);
        #endregion
    }
}
