/*
 * Declares private delegate types, nested in the partial Functions class, whose signatures take an
 * SSSObj or a closing Excel Workbook.
 */
using Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    internal partial class Functions
    {
        private delegate ResponsePutData PutDataUI_Delegate(SSSObj obj);
        private delegate bool IsOutOfRangeFormula_Delegate(string Formula, SSSObj obj);

        private delegate void protectSheet_Helper_Delegate(SSSObj obj);

        private delegate void unprotectSheet_Helper_Delegate(SSSObj obj);

        /// <summary>
        /// Workbook here resolves through the Excel interop using directive.
        /// </summary>
        private delegate void HandleUpdateMenus_Delegate(Workbook closingWb);
    }
}
