namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// ExcelFormulaToken
    /// </summary>
    public class ExcelFormulaToken
    {
        /// <summary>
        /// Position of the token's first character in the formula text that was tokenized, so
        /// formula.Substring(startIndex, Value.Length) is the token itself.
        /// </summary>
        public readonly int startIndex;

        /// <summary>
        /// Create a new token from its text as it stands in the formula.
        /// </summary>
        public ExcelFormulaToken(string value, ExcelFormulaTokenType type, ExcelFormulaTokenSubtype subtype, int startIndex)
        {
            Value = value;
            Type = type;
            Subtype = subtype;
            this.startIndex = startIndex;
        }

        /// <summary>
        /// The token's text exactly as written: a reference keeps its sheet name and "$" signs, a
        /// text constant keeps its quotes, and a function's Start token holds the function name
        /// without the "(" that follows it.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Type and subtype can change after the token is read: a space between two operands turns
        /// out to be the intersection operator only once the next token is known.
        /// </summary>
        public ExcelFormulaTokenType Type { get; internal set; }

        public ExcelFormulaTokenSubtype Subtype { get; internal set; }
    }
}
