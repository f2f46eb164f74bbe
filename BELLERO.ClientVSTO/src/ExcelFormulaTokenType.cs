/*
 * Ten explicitly numbered kinds of formula token, 0 to 9.
 */
using System.Windows.Forms;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// ExcelFormulaTokenType
    /// </summary>
    public enum ExcelFormulaTokenType
    {
        /// <summary>
        /// Noop is zero and thus the default value; Unknown closes the range at 9.
        /// </summary>
        Noop = 0,
        Operand = 1,
        Function = 2,
        Subexpression = 3,
        Argument = 4,
        OperatorPrefix = 5,
        OperatorInfix = 6,
        OperatorPostfix = 7,
        Whitespace = 8,
        Unknown = 9
    }
}
