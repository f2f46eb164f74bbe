/*
 * Twelve explicitly numbered subtypes for formula tokens, 0 to 11, refining the token type.
 */
using System;
using System.Windows.Forms;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// ExcelFormulaTokenSubtype
    /// </summary>
    public enum ExcelFormulaTokenSubtype
    {
        /// <summary>
        /// Nothing is zero, so an unset subtype reads as Nothing.
        /// </summary>
        Nothing = 0,
        Start = 1,
        Stop = 2,
        Text = 3,
        Number = 4,
        Logical = 5,
        Error = 6,
        Range = 7,
        Math = 8,
        Concatenation = 9,
        Intersection = 10,
        Union = 11
    }
}
