/*
 * Holds one autofilter condition: a field, two criteria and an Excel filter operator.
 */
using Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    public class CustomFilter
    {
        public object Field;
        public object Criteria1;
        public XlAutoFilterOperator Operator;
        public object Criteria2;
    }
}
