/*
 * Holds one Excel AutoFilter condition: the field, two criteria and the operator joining them.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace ClientPowerPoint
{
    public class CustomFilter
    {
        public object Field;
        public object Criteria1;
        public Excel.XlAutoFilterOperator Operator;
        public object Criteria2;


    }
}
