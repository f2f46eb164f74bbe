using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// ExcelFormula: the tokens of one formula in the A1 notation of Range.Formula, for example
    /// "=SUM(Sheet1!$A$1:B2)*2". Text that does not start with "=" is a constant rather than a
    /// formula and gives no tokens, so a constant that looks like a reference is never shifted.
    /// </summary>
    public class ExcelFormula
    {
        /// <summary>
        /// Error constants Excel writes in formulas, longest first where one starts another.
        /// </summary>
        private static readonly string[] errorConstants = new string[]
        {
            "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA",
            "#SPILL!", "#CALC!", "#FIELD!", "#BLOCKED!", "#CONNECT!", "#BUSY!", "#UNKNOWN!"
        };

        private static readonly Regex numberPattern = new Regex(@"^(\d+(\.\d*)?|\.\d+)([Ee][+-]?\d+)?$");

        /// <summary>
        /// A mantissa followed by "E": the "+" or "-" after it is the exponent's sign, as in 1.5E-3,
        /// not an operator.
        /// </summary>
        private static readonly Regex exponentPattern = new Regex(@"^(\d+(\.\d*)?|\.\d+)[Ee]$");

        private readonly string formula;
        private readonly List<ExcelFormulaToken> tokens = new List<ExcelFormulaToken>();

        // Reading state: the open functions, arrays and parentheses, innermost on top, and where
        // the operand being read started (-1 when none is open).
        private readonly Stack<ExcelFormulaToken> openGroups = new Stack<ExcelFormulaToken>();
        private int operandStart = -1;

        public ExcelFormula(string formula)
        {
            this.formula = formula;
            if (formula != null && formula.Length > 1 && formula[0] == '=')
            {
                Tokenize();
            }
        }

        /// <summary>
        /// Number of tokens, whitespace included.
        /// </summary>
        public int Count
        {
            get { return tokens.Count; }
        }

        public ExcelFormulaToken this[int index]
        {
            get { return tokens[index]; }
        }

        /// <summary>
        /// Reads the formula left to right after the "=". Operands (references, names, numbers,
        /// logical values) run until a character that can only be a separator or an operator;
        /// quoted sheet names and bracketed parts ([Book1], Table1[Col]) are read whole, so the
        /// characters inside them never split an operand.
        /// </summary>
        private void Tokenize()
        {
            int i = 1;
            while (i < formula.Length)
            {
                char c = formula[i];

                if (c == '"')
                {
                    FlushOperand(i);
                    int end = SkipQuoted(i, '"');
                    Add(i, end, ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Text);
                    i = end;
                    continue;
                }
                if (c == '\'')
                {
                    // A quoted sheet name, as in 'My Sheet'!A1, is the start of a reference.
                    if (operandStart < 0)
                        operandStart = i;
                    i = SkipQuoted(i, '\'');
                    continue;
                }
                if (c == '[')
                {
                    if (operandStart < 0)
                        operandStart = i;
                    i = SkipBrackets(i);
                    continue;
                }
                if (c == '#')
                {
                    string error = ErrorConstantAt(i);
                    if (operandStart < 0 && error != null)
                    {
                        Add(i, i + error.Length, ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Error);
                        i += error.Length;
                        continue;
                    }
                    // Inside a reference: Sheet1!#REF! or a spilled range such as A1#.
                    if (operandStart < 0)
                        operandStart = i;
                    i += error != null ? error.Length : 1;
                    continue;
                }
                if ((c == '+' || c == '-') && operandStart >= 0 && exponentPattern.IsMatch(formula.Substring(operandStart, i - operandStart)))
                {
                    i++;
                    continue;
                }
                if (c == ' ' || c == '\n' || c == '\r' || c == '\t')
                {
                    FlushOperand(i);
                    int end = i;
                    while (end < formula.Length && (formula[end] == ' ' || formula[end] == '\n' || formula[end] == '\r' || formula[end] == '\t'))
                        end++;
                    Add(i, end, ExcelFormulaTokenType.Whitespace, ExcelFormulaTokenSubtype.Nothing);
                    i = end;
                    continue;
                }

                switch (c)
                {
                    case '(':
                        OpenParenthesis(i);
                        i++;
                        break;
                    case ')':
                        FlushOperand(i);
                        if (openGroups.Count > 0 && openGroups.Peek().Value != "{")
                        {
                            ExcelFormulaToken group = openGroups.Pop();
                            Add(i, i + 1, group.Type, ExcelFormulaTokenSubtype.Stop);
                        }
                        else
                        {
                            Add(i, i + 1, ExcelFormulaTokenType.Unknown, ExcelFormulaTokenSubtype.Nothing);
                        }
                        i++;
                        break;
                    case '{':
                        // An array constant is read as a function that builds the array: its
                        // items are arguments, "," between columns and ";" between rows.
                        FlushOperand(i);
                        openGroups.Push(Add(i, i + 1, ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start));
                        i++;
                        break;
                    case '}':
                        FlushOperand(i);
                        if (openGroups.Count > 0 && openGroups.Peek().Value == "{")
                        {
                            openGroups.Pop();
                            Add(i, i + 1, ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Stop);
                        }
                        else
                        {
                            Add(i, i + 1, ExcelFormulaTokenType.Unknown, ExcelFormulaTokenSubtype.Nothing);
                        }
                        i++;
                        break;
                    case ',':
                        // Between a function's arguments "," separates them; anywhere else, as in
                        // SUM((A1,C3)), it is the union operator.
                        FlushOperand(i);
                        if (openGroups.Count > 0 && openGroups.Peek().Type == ExcelFormulaTokenType.Function)
                            Add(i, i + 1, ExcelFormulaTokenType.Argument, ExcelFormulaTokenSubtype.Nothing);
                        else
                            Add(i, i + 1, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Union);
                        i++;
                        break;
                    case ';':
                        FlushOperand(i);
                        if (openGroups.Count > 0 && openGroups.Peek().Type == ExcelFormulaTokenType.Function)
                            Add(i, i + 1, ExcelFormulaTokenType.Argument, ExcelFormulaTokenSubtype.Nothing);
                        else
                            Add(i, i + 1, ExcelFormulaTokenType.Unknown, ExcelFormulaTokenSubtype.Nothing);
                        i++;
                        break;
                    case ':':
                        // Inside a reference (A1:B2, A:A, 1:3) the colon is part of the operand;
                        // after a closing parenthesis, as in INDEX(A:A,2):B5, it is the range
                        // operator.
                        if (operandStart >= 0)
                        {
                            i++;
                            break;
                        }
                        Add(i, i + 1, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Range);
                        i++;
                        break;
                    case '%':
                        FlushOperand(i);
                        Add(i, i + 1, ExcelFormulaTokenType.OperatorPostfix, ExcelFormulaTokenSubtype.Math);
                        i++;
                        break;
                    case '&':
                        FlushOperand(i);
                        Add(i, i + 1, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Concatenation);
                        i++;
                        break;
                    case '*':
                    case '/':
                    case '^':
                        FlushOperand(i);
                        Add(i, i + 1, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Math);
                        i++;
                        break;
                    case '<':
                    case '>':
                    case '=':
                        {
                            FlushOperand(i);
                            // "<=", ">=" and "<>" are single comparison operators.
                            int length = (c != '=' && i + 1 < formula.Length && (formula[i + 1] == '=' || (c == '<' && formula[i + 1] == '>'))) ? 2 : 1;
                            Add(i, i + length, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Logical);
                            i += length;
                            break;
                        }
                    case '+':
                    case '-':
                        FlushOperand(i);
                        if (EndsOperand(LastSignificantToken()))
                            Add(i, i + 1, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Math);
                        else if (c == '-')
                            Add(i, i + 1, ExcelFormulaTokenType.OperatorPrefix, ExcelFormulaTokenSubtype.Math);
                        else
                            // A leading "+" changes nothing.
                            Add(i, i + 1, ExcelFormulaTokenType.Noop, ExcelFormulaTokenSubtype.Nothing);
                        i++;
                        break;
                    case '@':
                        if (operandStart >= 0)
                        {
                            i++;
                            break;
                        }
                        // Implicit intersection: @A1:A10 takes the cell on the formula's own row.
                        Add(i, i + 1, ExcelFormulaTokenType.OperatorPrefix, ExcelFormulaTokenSubtype.Intersection);
                        i++;
                        break;
                    default:
                        if (operandStart < 0)
                            operandStart = i;
                        i++;
                        break;
                }
            }
            FlushOperand(formula.Length);

            // A space between two operands is the intersection operator, as in SUM(A1:C3 B2:D4);
            // any other run of spaces or line breaks is only layout.
            for (int t = 0; t < tokens.Count; t++)
            {
                if (tokens[t].Type != ExcelFormulaTokenType.Whitespace)
                    continue;
                ExcelFormulaToken before = t > 0 ? tokens[t - 1] : null;
                ExcelFormulaToken after = t + 1 < tokens.Count ? tokens[t + 1] : null;
                if (EndsOperand(before) && StartsOperand(after))
                {
                    tokens[t].Type = ExcelFormulaTokenType.OperatorInfix;
                    tokens[t].Subtype = ExcelFormulaTokenSubtype.Intersection;
                }
            }
        }

        /// <summary>
        /// "(" right after a name opens that function's arguments; otherwise it opens a
        /// subexpression. A name such as A1:INDEX is split at its last ":" into the reference A1,
        /// the range operator and the function INDEX.
        /// </summary>
        private void OpenParenthesis(int i)
        {
            if (operandStart < 0)
            {
                openGroups.Push(Add(i, i + 1, ExcelFormulaTokenType.Subexpression, ExcelFormulaTokenSubtype.Start));
                return;
            }

            int nameStart = operandStart;
            int colon = formula.LastIndexOf(':', i - 1, i - operandStart);
            if (colon > operandStart)
            {
                FlushOperand(colon);
                Add(colon, colon + 1, ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Range);
                nameStart = colon + 1;
            }
            operandStart = -1;
            openGroups.Push(Add(nameStart, i, ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start));
        }

        /// <summary>
        /// Ends the operand being read at end (exclusive) and classifies it: TRUE/FALSE are
        /// logical, a decimal number is a number, an error constant is an error, and anything else
        /// (a cell, a range, a whole column or row, a sheet-qualified reference, a defined name, a
        /// table reference) is a range.
        /// </summary>
        private void FlushOperand(int end)
        {
            if (operandStart < 0)
                return;

            string text = formula.Substring(operandStart, end - operandStart);
            ExcelFormulaTokenSubtype subtype;
            if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                subtype = ExcelFormulaTokenSubtype.Logical;
            else if (numberPattern.IsMatch(text))
                subtype = ExcelFormulaTokenSubtype.Number;
            else if (Array.Exists(errorConstants, e => e.Equals(text, StringComparison.OrdinalIgnoreCase)))
                subtype = ExcelFormulaTokenSubtype.Error;
            else
                subtype = ExcelFormulaTokenSubtype.Range;

            Add(operandStart, end, ExcelFormulaTokenType.Operand, subtype);
            operandStart = -1;
        }

        private ExcelFormulaToken Add(int start, int end, ExcelFormulaTokenType type, ExcelFormulaTokenSubtype subtype)
        {
            ExcelFormulaToken token = new ExcelFormulaToken(formula.Substring(start, end - start), type, subtype, start);
            tokens.Add(token);
            return token;
        }

        /// <summary>
        /// Returns the index just past the closing quote of the quoted text starting at start; a
        /// doubled quote inside stands for one quote. Unclosed text runs to the end of the formula.
        /// </summary>
        private int SkipQuoted(int start, char quote)
        {
            int i = start + 1;
            while (i < formula.Length)
            {
                if (formula[i] == quote)
                {
                    if (i + 1 < formula.Length && formula[i + 1] == quote)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return formula.Length;
        }

        /// <summary>
        /// Returns the index just past the "]" that closes the "[" at start. Brackets nest, as in
        /// Table1[[#This Row],[Amount]], and "'" escapes the next character of a column name.
        /// </summary>
        private int SkipBrackets(int start)
        {
            int depth = 0;
            int i = start;
            while (i < formula.Length)
            {
                char c = formula[i];
                if (c == '\'')
                {
                    i += 2;
                    continue;
                }
                if (c == '[')
                {
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                    if (depth == 0)
                        return i + 1;
                }
                i++;
            }
            return formula.Length;
        }

        private string ErrorConstantAt(int i)
        {
            foreach (string error in errorConstants)
            {
                if (i + error.Length <= formula.Length && string.Compare(formula, i, error, 0, error.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return error;
            }
            return null;
        }

        private ExcelFormulaToken LastSignificantToken()
        {
            for (int t = tokens.Count - 1; t >= 0; t--)
            {
                if (tokens[t].Type != ExcelFormulaTokenType.Whitespace)
                    return tokens[t];
            }
            return null;
        }

        /// <summary>
        /// True when the token closes a value: an operand, a closing parenthesis or a "%".
        /// </summary>
        private static bool EndsOperand(ExcelFormulaToken token)
        {
            if (token == null)
                return false;
            return token.Type == ExcelFormulaTokenType.Operand
                || (token.Type == ExcelFormulaTokenType.Function && token.Subtype == ExcelFormulaTokenSubtype.Stop)
                || (token.Type == ExcelFormulaTokenType.Subexpression && token.Subtype == ExcelFormulaTokenSubtype.Stop)
                || token.Type == ExcelFormulaTokenType.OperatorPostfix;
        }

        /// <summary>
        /// True when the token opens a value: an operand, a function or an opening parenthesis.
        /// </summary>
        private static bool StartsOperand(ExcelFormulaToken token)
        {
            if (token == null)
                return false;
            return token.Type == ExcelFormulaTokenType.Operand
                || (token.Type == ExcelFormulaTokenType.Function && token.Subtype == ExcelFormulaTokenSubtype.Start)
                || (token.Type == ExcelFormulaTokenType.Subexpression && token.Subtype == ExcelFormulaTokenSubtype.Start);
        }
    }
}
