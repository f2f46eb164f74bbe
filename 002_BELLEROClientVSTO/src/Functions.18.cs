using Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    internal partial class Functions
    {
        /// <summary>
        /// Clipboard state of a shared range; None is the default value, so an unset field means no
        /// pending copy or cut.
        /// </summary>
        public enum CutCopy
        {
            None,
            Copy,
            Cut
        }

        private delegate ResponsePutData Delegate1(SSSObj obj);
        private delegate bool Delegate13(string Formula, SSSObj obj);

        private delegate void Delegate10(SSSObj obj);

        private delegate void Delegate11(SSSObj obj);

        /// <summary>
        /// Receives the workbook being closed.
        /// </summary>
        private delegate void Delegate12(Workbook closingWb);
    }
}
