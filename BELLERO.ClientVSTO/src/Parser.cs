/*
 * Rewrites the cell references in a spreadsheet formula string so that a formula moved by a column
 * and row offset points at the correspondingly shifted cells. It returns the "#REF" marker instead
 * when a reference names another sheet or would leave the shared range. ShiftFormula strips the
 * own worksheet name, reads the bounds of the shared range, tokenizes the formula with
 * ExcelFormula, records each A1 reference as a ParserRange and builds old-to-new column and row
 * label maps. ApplyShiftToFormula then splices ShiftCell's rewritten text into each range in turn.
 * ShiftMatrix runs ShiftFormula over every string cell of a 2D array.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace BELLERO.ClientVSTO
{
	/// <summary>
	/// Character span of one A1 reference inside a formula string; start and end are both inclusive
	/// indexes. ApplyShiftToFormula moves spans through the setters after each replacement changes
	/// the text length.
	/// </summary>
	internal class ParserRange
	{
		// Attributes
		private int start;
		private int end;

		// Constructors
		public ParserRange(int s, int e)
		{
			this.start = s;
			this.end = e;
		}

		// Getter & Setter
		public int getStart()
		{
			return start;
		}

		public int getEnd()
		{
			return end;
		}

		public void setStart(int s)
		{
			this.start = s;
		}

		public void setEnd(int e)
		{
			this.end = e;
		}
	}

    /// <summary>
    /// Utilities for shifting Formulas
    /// </summary>
    internal static class Parser
    {
        /// <summary>
        /// Marker returned by ShiftFormula in place of a formula that cannot be shifted;
        /// ShiftMatrix checks results against it by exact string comparison.
        /// </summary>
        public const string outOfSharedZone = "#REF";
        public static object[,] ShiftMatrix(object[,] matrix, object[,] value, int colShift, int rowShift, string range, string workSheetName)
        {
            // matrix_res refers to the same array as matrix, so results are written into the
            // caller's array in place, and the returned array is that same object.
            object[,] matrix_res = matrix;
            // Indexes run from 1 up to and including each dimension's length, so the array must
            // have lower bounds of 1; value, when given, is read at the same indexes.
            for (int currModifCol = 1; currModifCol <= matrix.GetLength(0); currModifCol++)
            {
                for (int currModifRow = 1; currModifRow <= matrix.GetLength(1); currModifRow++)
                {
                    if (matrix[currModifCol, currModifRow] is string)
                    {
                        try
                        {
                            matrix_res[currModifCol, currModifRow] = ShiftFormula((string)matrix[currModifCol, currModifRow], colShift, rowShift, workSheetName, range);
                            // If the formula came back as the marker and a fallback array was
                            // passed, the cell takes the entry at the same position in value
                            // instead of "#REF".
                            if (value != null && ((string)matrix_res[currModifCol, currModifRow]).CompareTo(Parser.outOfSharedZone) == 0)
                            {
                                matrix_res[currModifCol, currModifRow] = value[currModifCol, currModifRow];
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure in ShiftFormula, including exceptions it logs and
                            // rethrows, is logged here and the cell falls back to value's entry or
                            // to the marker; the inner catch turns a failed read of value, such as
                            // an index outside its bounds, into the marker.
                            Logger.Error("ShiftMatrix()", e);
                            try
                            {
                                if(value != null)
                                {
                                    matrix_res[currModifCol, currModifRow] = value[currModifCol, currModifRow];
                                }
                                else
                                {
                                    matrix_res[currModifCol, currModifRow] = outOfSharedZone;
                                }
                            }
                            catch
                            {
                                matrix_res[currModifCol, currModifRow] = outOfSharedZone;
                            }
                           
                        }
                    }
                    else
                    {
                        // Numbers, nulls and other non-string entries are left as they are.
                        matrix_res[currModifCol, currModifRow] = matrix[currModifCol, currModifRow];
                    }

                }
            }

            return matrix_res;
        }        
        /**
		 * Check if the given char is part of A-Z
		 * @param c input char
		 * @return
		 */
        private static bool IsChar(char c)
        {
            // Only uppercase ASCII letters count, so lowercase column letters are not recognized.
            if (c >= 'A' && c <= 'Z')
            {
                return true;
            }
            return false;
        }
		
		/**
		 * Check if the char is numeric (0-9)
		 * @param c input char
		 * @return
		 */
        private static bool IsInt(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return true;
            }
            return false;
        }
		
		/**
		 * Calculate the cell-number 
		 * @param s input is the A1 String
		 * return a double = Cell-number
		 * Do some Math here
		 */
        private static double ConvertA1ToInt(String s)
        {
            // Reads the letters as bijective base 26 from the right: A=1, Z=26, AA=27, and XFD =
            // 24*676 + 6*26 + 4 = 16384. An empty string gives 0.
            double int_value = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int helpInt = Convert.ToInt32(s[(s.Length - i - 1)]) - 'A' + 1;
                int_value += helpInt * Math.Pow(26, i);
            }
            return int_value;
        }
		
		/**
		 * Calculate the A1 label e.g. A3, M5, Z10 from a cell-number (input parameter)
		 * @param num the cell-number
		 * return a string (e.g. A1, B1)
		 */
        private static String ConvertIntToA1(int num)
        {
            // A remainder of 0 stands for Z and borrows one from the quotient. Example 52: 52 % 26
            // = 0 gives Z and n = 52/26 - 1 = 1, then 1 gives A, so "AZ"; 28 gives B then A, so
            // "AB". Zero gives an empty string.
            String A1 = "";
            int mod = -1;
            int n = num;

            while (n != 0)
            {
                mod = n % 26;
                if (mod == 0)
                {
                    n = (n / 26) - 1;
                    char c = 'Z';
                    if (IsChar(c))
                    {
                        A1 = c.ToString() + A1;
                    }
                }
                else
                {
                    n = n / 26;
                    char c = Convert.ToChar(mod + 'A' - 1);
                    if (IsChar(c))
                    {
                        A1 = c.ToString() + A1;
                    }

                }

            }
            return A1;
        }
		
		/**
		 * Calculates, with the given substitutions of the columns and rows of the selected interval the new interval
		 * @param s the interval of the formula, as B10
		 * @param rowSubstitutions the new Rows
		 * @param colSubstitutions the new Columns
		 * @return a string which represents the new interval-string
		 */
        private static String ShiftCell(String s, Dictionary<String,String> rowSubstitutions, Dictionary<String,String> colSubstitutions)
        {
            // Receives one reference span cut out by ApplyShiftToFormula, e.g. "$B$10", and
            // rebuilds each A1 match in it from its prefix, the substituted column and row labels
            // and its suffix. preResultCell holds the text rewritten so far and int_offset the
            // length change so far.
            String resultCell = s;
            String preResultCell = s;
            int int_offset = 0;

            // Compile a regular expression.
            Regex regex = new Regex(@"[$]{0,1}[A-Z]{1,3}[$]{0,1}[0-9]{1,7}");
            foreach (Match result in regex.Matches(s))
            {
                // A1
                string a1 = result.ToString();
                int flag = 0;
                string old_a1 = a1;

                string str3 = "";
                string str4 = "";
                try
                {
                    // Match indexes refer to the original s, so int_offset shifts them into the
                    // already rewritten text when cutting the parts before (str3) and after (str4)
                    // the match.
                    str3 = preResultCell.Substring(0, result.Index + int_offset);
                    str4 = preResultCell.Substring(result.Index + result.Length + int_offset);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in ShiftCell", e);
                    // Exceptions are logged and passed on to the caller; ShiftMatrix catches them
                    // per cell.
                    throw e;
                }


                // Column
                Regex regexCol = new Regex(@"[A-Z]{1,3}");
                foreach (Match resultCol in regexCol.Matches(a1))
                {
                    string str1 = "";
                    string str2 = "";

                    string str5;
                    try
                    {
                        str1 = a1.Substring(0, resultCol.Index);
                        str2 = a1.Substring(resultCol.Index, resultCol.Length);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in ShiftCell2", e);
                        throw e;
                    }
                    
                    // str5 is the text after the column letters. With a leading $, as in "$B$10",
                    // the letters start at index 1, so skipping Length+1 characters gives "$10";
                    // without it, "B10" skips 1 and gives "10". The $ is kept, but the column is
                    // still replaced.
                    if (str1.Contains("$"))
                    {
                        try
                        {
                            str5 = a1.Substring(resultCol.Length + 1);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Exception in ShiftCell4", e);
                            throw e;
                        } 
                    }
                    else
                    {
                        try
                        {
                            str5 = a1.Substring(resultCol.Length);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Exception in ShiftCell3", e);
                            throw e;
                        }
                    }

                    // Columns up to XFD (16384) are replaced through colSubstitutions, which
                    // throws if the label has no entry; a larger label such as "ZZZ" restores the
                    // original text and sets flag, so the row step below keeps it unchanged too.
                    if (ConvertA1ToInt(str2) <= ConvertA1ToInt("XFD") && flag == 0)
                    {
                        a1 = str1 + colSubstitutions[resultCol.ToString()] + str5; 
                    }
                    else
                    {
                        a1 = old_a1;
                        flag = 1;
                    }
                }
                // Row
                Regex regexRow = new Regex("[0-9]{1,7}");
                // Digits are searched in the rewritten a1; column labels contain no digits, so the
                // match is the row number.
                foreach (Match resultRow in regexRow.Matches(a1))
                {
                    string str1 = "";
                    string str2 = "";
                    string str5 = "";

                    try
                    {
                        str1 = a1.Substring(0, resultRow.Index);
                        str2 = a1.Substring(resultRow.Index, resultRow.Length);
                        str5 = a1.Substring(resultRow.Index + resultRow.Length);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in ShiftCell5", e);
                        throw e;
                    }

                    // Rows up to ExcelLimits.ROW_MAX_NUMBER are replaced through rowSubstitutions,
                    // keyed by the digits as written; a larger row, or a flag set by the column
                    // step, keeps the original reference.
                    if (Convert.ToInt32(str2) <= ExcelLimits.ROW_MAX_NUMBER && flag == 0)
                    {

                        a1 = str1 + rowSubstitutions[resultRow.ToString()] + str5;
                    }
                    else
                    {
                        a1 = old_a1;
                        flag = 1;
                    }


                }
                resultCell = str3 + a1 + str4;
                preResultCell = resultCell;
                // Records the total length change for the next match. Example: if "A9" became
                // "A10", the offset is 1, and a later match found at index 3 of s is cut at index
                // 4 of the rewritten text.
                int_offset = preResultCell.Length - s.Length;
            }

            return resultCell;
        }
		
		/**
		 * @param s the formula which should be changed
		 * @param rowSubstitutions the new row-calculation
		 * @param colSubstitutions the new column-calculation
		 * @param intervalsToChange this is an array of intervals
		 * @return the new formula-string
		 */
        private static String ApplyShiftToFormula(String s, Dictionary<String, String> rowSubstitutions, Dictionary<String, String> colSubstitutions, List<ParserRange> intervalsToChange)
        {
            String s_res = s;
            // Each span is cut from the current text with its end inclusive and replaced by
            // ShiftCell's result; s is then updated so the next span is cut from the rewritten
            // text.
            foreach (ParserRange currModifRange in intervalsToChange)
            {
                string str1 = "";
                string str2 = "";
                string str3 = "";

                try
                {
                    str1 = s.Substring(0, currModifRange.getStart());
                    str2 = s.Substring(currModifRange.getStart(), currModifRange.getEnd() - currModifRange.getStart() + 1);
                    str3 = s.Substring(currModifRange.getEnd() + 1);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in ApplyShiftFormula", e);
                    throw e;
                }

                // Shifts the cell
                string str2_res = ShiftCell(str2, rowSubstitutions, colSubstitutions);

                s_res = str1 + str2_res + str3;

                s = s_res;

                int offset = str2_res.Length - str2.Length;
                // Every span, including ones already done, moves by the length change, so the list
                // must be in position order for later spans to stay aligned. Example: "=A9+B9"
                // with row shift 1 and spans 1-2 and 4-5; A9 becomes A10, offset 1, so B9's span
                // becomes 5-6.
                foreach (ParserRange subsequentModifRange in intervalsToChange)
                {
                    subsequentModifRange.setStart(subsequentModifRange.getStart() + offset);
                    subsequentModifRange.setEnd(subsequentModifRange.getEnd() + offset);
                }
            }

            return s_res;
        }

        public static string ShiftFormula(string formulaString, int colShift, int rowShift, string workSheetName)
        {
            // Without a shared range no bounds check is made, so only a reference to another sheet
            // produces the marker.
            return ShiftFormula(formulaString, colShift, rowShift, workSheetName, null);
        }
        public static string ShiftFormula(string formulaString, int colShift, int rowShift, string workSheetName, string sharedRange)
        {
            Dictionary<String,String> rowSubstitutions = new Dictionary<String,String>();
            Dictionary<String,String> colSubstitutions = new Dictionary<String,String>();
            List<ParserRange> intervalsToChange = new List<ParserRange>();

            // rowUp and rowLow are flags marking the end of a letter run and of a digit run while
            // sharedRange is scanned. colUp and rowUp_int end as its smallest column and row,
            // colLow and rowLow_int as its largest; each starts at the opposite limit, XFD
            // (16384), ROW_MAX_NUMBER or 1, so the values read set it.
            int rowUp = 0;
            int rowLow = 0;
            int colUp = (int)ConvertA1ToInt("XFD");
            int colLow = (int)ConvertA1ToInt("A");
            int rowUp_int = ExcelLimits.ROW_MAX_NUMBER;
            int rowLow_int = 1;

            //Remove the WorkSheetName
            Regex regexWS = new Regex(@"![$]{0,1}[A-Z]{1,3}[$]{0,1}[0-9]{1,7}");
            // The pattern finds "!" followed by an A1 reference, which marks a sheet-qualified
            // reference.
            MatchCollection wsNameCollection = regexWS.Matches(formulaString);
            if (wsNameCollection.Count > 0)
            {
                Match[] matchArray = new Match[wsNameCollection.Count];
                wsNameCollection.CopyTo(matchArray, 0);

                // Matches are handled from last to first so that removing text for one match does
                // not move the indexes of the matches before it.
                for (int j = wsNameCollection.Count; j > 0; j--)
                {
                    Match wsMatch = matchArray[j - 1];
                    // The text right before "!" must equal workSheetName; then it and the "!" are
                    // removed, e.g. "=Sheet1!A1" with "Sheet1" becomes "=A1". A "]" before the
                    // name, a different name, or too little text before the "!" gives the marker.
                    if (wsMatch.Index > workSheetName.Length)
                    {
                        if (formulaString.Substring(wsMatch.Index - workSheetName.Length, workSheetName.Length).CompareTo(workSheetName) == 0)
                        {
                            if (formulaString[wsMatch.Index - workSheetName.Length - 1] == ']')
                            {
                                // behind WorkSheetname is a "]"
                                return outOfSharedZone;
                            }
                            formulaString = formulaString.Remove(wsMatch.Index - workSheetName.Length, workSheetName.Length + 1);
                        }
                        else
                        {
                            // NOT SHARED => drop formula
                            return outOfSharedZone;
                        }

                    }
                    else
                    {
                        // NOT SHARED DUE TO A DIFFERENT WORKSHEET => drop formula
                        return outOfSharedZone;
                    }
                }
            }

            // With no shift, the formula is returned after the sheet-name step, so a reference to
            // another sheet still yields the marker.
            if (colShift == 0 && rowShift == 0)
            {
                return formulaString;
            }
            if (sharedRange != null)
            {
                // Give me the shared range
                StringBuilder str = new StringBuilder();
                StringBuilder int_str = new StringBuilder();

                // Example "B2:D5": at '2' the letter run "B" ends and sets colUp = colLow = 2; at
                // ':' the digit run "2" ends and sets both row bounds to 2; at '5', the last
                // character, "D" and "5" are flushed, giving columns 2 to 4 and rows 2 to 5. Any
                // other character, such as "$" or ":", ends a run.
                for (int i = 0; i < sharedRange.Length; i++)
                {
                    if (IsChar(sharedRange[i]))
                    {
                        str.Append(sharedRange[i]);
                    }
                    else if (!IsChar(sharedRange[i]) && str.Length > 0)
                    {
                        rowUp = 1;
                    }

                    if (IsInt(sharedRange[i]))
                    {
                        int_str.Append(sharedRange[i]);
                    }
                    else if (!IsInt(sharedRange[i]) && int_str.Length > 0)
                    {
                        rowLow = 1;
                    }

                    // The last character forces both runs to close, so the final column and row
                    // are counted.
                    if (i == sharedRange.Length - 1)
                    {
                        rowUp = rowLow = 1;
                    }

                    // Comparing the Colum-Positions
                    if (rowUp == 1 && str.Length > 0)
                    {
                        int a1_value = (int)ConvertA1ToInt(str.ToString());
                        if (a1_value < colUp)
                        {
                            colUp = a1_value;
                        }
                        if (a1_value > colLow)
                        {
                            colLow = a1_value;
                        }
                        str = new StringBuilder();
                        rowUp = 0;
                    }
                    //Comparing the Row-Positions
                    if (rowLow == 1 && int_str.Length > 0)
                    {
                        int a1_value = Convert.ToInt32(int_str.ToString());
                        if (a1_value < rowUp_int)
                        {
                            rowUp_int = a1_value;
                        }
                        if (a1_value > rowLow_int)
                        {
                            rowLow_int = a1_value;
                        }
                        int_str = new StringBuilder();
                        rowLow = 0;
                    }
                }
            }

            String formulaString_res = formulaString;

            // The formula is tokenized, and only operand tokens of range subtype are scanned, so
            // references in other tokens are neither checked nor shifted.
            ExcelFormula formula = new ExcelFormula(formulaString);
            int len = formula.Count;

            for (int i = 0; i < len; i++)
            {
                ExcelFormulaToken token = formula[i];
                string value = token.Value;
                if (token.Type == ExcelFormulaTokenType.Operand && token.Subtype == ExcelFormulaTokenSubtype.Range)
                {   
                    // Compile a regular expression.
                    Regex regex = new Regex(@"[$]{0,1}[A-Z]{1,3}[$]{0,1}[0-9]{1,7}");
                    foreach (Match result in regex.Matches(value))
                    {
                        // Each A1 match is recorded as a span in formulaString, offset by the
                        // token's startIndex, with an inclusive end.
                        intervalsToChange.Add(new ParserRange(token.startIndex + result.Index, token.startIndex + result.Index + result.Length - 1));
                        string currentSubstitution = result.ToString();

                        // Colum - like AA/AD/A/XA/XET - 1-3 char-long columns
                        Regex regexCol = new Regex(@"[A-Z]{1,3}");
                        foreach (Match resultCol in regexCol.Matches(currentSubstitution))
                        {
                            // With any negative shift the original column is checked against the
                            // shared bounds, otherwise the shifted one; a column outside them
                            // returns the marker unless it lies at or beyond XFD. Example: shared
                            // "B2:D5", colShift 1, reference "D3": 4 + 1 = 5 exceeds 4, giving
                            // "#REF"; with colShift -1 and rowShift 0, D (4) lies inside and
                            // becomes "C3".
                            if (colShift < 0 || rowShift < 0)
                            {
                                if (sharedRange != null)
                                {
                                    if (ConvertA1ToInt(resultCol.ToString()) < colUp || ConvertA1ToInt(resultCol.ToString()) > colLow)
                                    {
                                        if (ConvertA1ToInt(resultCol.ToString()) < ConvertA1ToInt("XFD"))
                                        {
                                            // Out of shared range => drop formula
                                            return outOfSharedZone;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (sharedRange != null)
                                {
                                    if (ConvertA1ToInt(resultCol.ToString()) + colShift < colUp || ConvertA1ToInt(resultCol.ToString()) + colShift > colLow)
                                    {
                                        if (ConvertA1ToInt(resultCol.ToString()) + colShift < ConvertA1ToInt("XFD"))
                                        {
                                            // Out of shared range => drop formula
                                            return outOfSharedZone;
                                        }
                                    }
                                }
                            }
                            // Calculate which is the new column aka new index
                            String colNum = ConvertIntToA1((int)ConvertA1ToInt(resultCol.ToString()) + colShift);
                            // As an example: You have A1:C1 => Should shift to C1:E1 => (A,C) and (C,E)
                            if (!colSubstitutions.ContainsKey(resultCol.ToString()))
                            {
                                // Only the first occurrence of a label adds an entry, since one
                                // label always maps to one result. ShiftCell looks each reference
                                // up by its original label, so the entries for A and C do not
                                // chain into each other.
                                colSubstitutions.Add(resultCol.ToString(), colNum);
                            }
                        }

                        // Row
                        Regex regexRow = new Regex("[0-9]{1,7}");
                        foreach (Match resultRow in regexRow.Matches(currentSubstitution))
                        {
                            // Rows follow the same rule as columns, with
                            // ExcelLimits.ROW_MAX_NUMBER in place of XFD.
                            if (colShift < 0 || rowShift < 0)
                            {
                                if (sharedRange != null)
                                {
                                    if (Convert.ToInt32(resultRow.ToString()) < rowUp_int || Convert.ToInt32(resultRow.ToString()) > rowLow_int)
                                    {
                                        if (Convert.ToInt32(resultRow.ToString()) < ExcelLimits.ROW_MAX_NUMBER)
                                        {
                                               // Out of shared range => drop formula
                                                return outOfSharedZone;
                                        }
                                            
                                    }
                                }
                            }
                            else
                            {
                                if (sharedRange != null)
                                {
                                    if (Convert.ToInt32(resultRow.ToString()) + rowShift < rowUp_int || Convert.ToInt32(resultRow.ToString()) + rowShift > rowLow_int)
                                    {
                                        if (Convert.ToInt32(resultRow.ToString()) + rowShift < ExcelLimits.ROW_MAX_NUMBER)
                                        {
                                            // Out of shared range => drop formula
                                            return outOfSharedZone;
                                        }
                                    }
                                }
                            }
                            // The new row is the integer sum written as plain digits, e.g. "9"
                            // with rowShift 1 becomes "10"; keys are the digits as they appear,
                            // which is how ShiftCell looks them up.
                            string rowNum = (Convert.ToInt32(resultRow.ToString()) + rowShift).ToString();
                            if (!rowSubstitutions.ContainsKey(resultRow.ToString()))
                            {
                                rowSubstitutions.Add(resultRow.ToString(), rowNum);
                            }
                        }
                    }
                }
            }
            // Do all the formula-parsing - Go into a method
            formulaString_res = ApplyShiftToFormula(formulaString_res, rowSubstitutions, colSubstitutions, intervalsToChange);
            // When no range references were found, intervalsToChange is empty and the formula
            // comes back unchanged apart from the sheet-name removal.
            return formulaString_res;
        }
    }
}
