using BELLERO.Client.Common;
using Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Workbook name copied out of Excel so its text can be edited when sheets are renamed or
    /// shifted.
    /// </summary>
    class NamedRange
    {
        public string name;
        public string nameLocal;
        public string refersTo;
        public string refersToLocal;

        /// <summary>
        /// Create a new NamedRange object.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="nameLocal"></param>
        /// <param name="refersTo"></param>
        /// <param name="refersToLocal"></param>
        public NamedRange(String name, String nameLocal, String refersTo, String refersToLocal)
        {
            this.name = name;
            this.nameLocal = nameLocal;

            this.refersTo = refersTo;
            this.refersToLocal = refersToLocal;
        }
        /// <summary>
        /// Copy constructor; copies all four strings.
        /// </summary>
        public NamedRange(NamedRange name)
        {
            this.name = name.name;
            this.nameLocal = name.nameLocal;

            this.refersTo = name.refersTo;
            this.refersToLocal = name.refersToLocal;
        }

        /// <summary>
        /// Update from the oldName to the newName the name of worksheets referred in this namedRange object
        /// </summary>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        public void UpdateWorksheetName(String oldName, String newName)
        {
            // Matches a sheet prefix at the start of a sheet-scoped name, quoted ('Old'!) or
            // unquoted (Old!). Escape keeps dots or brackets in sheet names literal.
            Regex quotedSheetRegex = new Regex("^('" + Regex.Escape(oldName) + "'!)");
            Regex unquotedSheetRegex = new Regex("^(" + Regex.Escape(oldName) + "!)");

            if (quotedSheetRegex.IsMatch(this.name) || unquotedSheetRegex.IsMatch(this.name))
            {
                // Both the quoted and the unquoted prefix are replaced with the quoted new name.
                this.name = unquotedSheetRegex.Replace(quotedSheetRegex.Replace(this.name, "'" + newName + "'!"), "'" + newName + "'!");
            }

            if (quotedSheetRegex.IsMatch(this.nameLocal) || unquotedSheetRegex.IsMatch(this.nameLocal))
            {
                this.nameLocal = unquotedSheetRegex.Replace(quotedSheetRegex.Replace(this.nameLocal, "'" + newName + "'!"), "'" + newName + "'!");
            }

            // In formulas the quoted form may appear anywhere.
            quotedSheetRegex = new Regex("('" + Regex.Escape(oldName) + "')!");
            // Unquoted names count only after a character that cannot be part of a sheet name,
            // such as = or (, so "MyOld!A1" is not taken as "Old!A1". The preceding character is
            // kept through $1.
            unquotedSheetRegex = new Regex("([^\\s\\.\\-,\\^°A-Za-zÀ-ÖØ-öø-ÿ0-9_§$%&@#'])(" + Regex.Escape(oldName) + ")!");

            if (quotedSheetRegex.IsMatch(this.refersTo))
            {
                this.refersTo = quotedSheetRegex.Replace(this.refersTo, "'" + newName + "'!");
            }
            else if (unquotedSheetRegex.IsMatch(this.refersTo))
            {
                // The new name is always written quoted, which stays valid if it has spaces, for
                // example =Old!A1 becomes ='New Name'!A1.
                this.refersTo = unquotedSheetRegex.Replace(this.refersTo, "$1'" + newName + "'!");
            }

            if (quotedSheetRegex.IsMatch(this.refersToLocal))
            {
                this.refersToLocal = quotedSheetRegex.Replace(this.refersToLocal, "'" + newName + "'!");
            }
            else if (unquotedSheetRegex.IsMatch(this.refersToLocal))
            {
                this.refersToLocal = unquotedSheetRegex.Replace(this.refersToLocal, "$1'" + newName + "'!");
            }
        }

        /// <summary>
        /// Update from the oldName to the newName the name of worksheets referred in the namedRange objects contained into the list
        /// </summary>
        /// <param name="list"></param>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        public static void UpdateWorksheetName(List<NamedRange> list, String oldName, String newName)
        {
            foreach (NamedRange nr in list)
            {
                nr.UpdateWorksheetName(oldName, newName);
            }
        }

        /// <summary>
        /// Check if the list contains the nameLocal specified
        /// </summary>
        /// <param name="list"></param>
        /// <param name="nameLocal"></param>
        /// <returns></returns>
        public static Boolean ContainsName(List<NamedRange> list, string nameLocal)
        {
            // Compares only the part after the last '!', so "Sheet1!Total" and "Total" count as
            // the same name.
            string newNameLocal = nameLocal.Contains("!") ? nameLocal.Substring(nameLocal.LastIndexOf("!") + 1) : nameLocal;

            if (list.Any(namedRange => namedRange.nameLocal.Contains("!") ? 
                namedRange.nameLocal.Substring(namedRange.nameLocal.LastIndexOf("!") + 1).Equals(newNameLocal) :
                namedRange.nameLocal.Equals(newNameLocal)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shift the range referred by refersToLocal by the given offset and update the references of this NamedRange
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="objRowIndex"></param>
        /// <param name="objColIndex"></param>
        /// <returns></returns>
        public Boolean OffsetNamedRange(Worksheet ws, int objRowIndex, int objColIndex)
        {
            try
            {
                // Drops the sheet prefix, resolves the address on ws and shifts it, for example
                // $A$1 shifted by (2,1) gives $B$3.
                Excel.Range targetRange = ws.Range[refersToLocal.Substring(refersToLocal.LastIndexOf("!") + 1), Type.Missing].get_Offset(objRowIndex, objColIndex);
                // A throwaway name with a GUID-based identifier lets Excel build both RefersTo and
                // RefersToLocal for the shifted range. The leading underscore keeps the identifier
                // valid, since it must not start with a digit.
                Excel.Name namedRange = ws.Names.Add("_" + System.Guid.NewGuid().ToString().Replace("-", string.Empty), targetRange,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                // Both formula forms are taken before the temporary name is deleted.
                this.refersTo = namedRange.RefersTo.ToString();
                this.refersToLocal = namedRange.RefersToLocal.ToString();

                if (namedRange != null)
                {
                    namedRange.Delete();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to offset named range: " + name + " (local: " + nameLocal + ") referring to: " + refersTo + " (local: " + refersToLocal + ")", e);
                return false;
            }

        }

        /// <summary>
        /// Return a list containing the objNames to delete comparing objNames with the list of namedRange
        /// </summary>
        /// <param name="objNamesList"></param>
        /// <param name="newNamesList"></param>
        /// <returns>The entry needs to be a string that is a list of named range join by : </returns>
        public static List<string> getNamedRangeToRemove(string objNamesList, List<NamedRange> newNamesList)
        {
            List<string> toRemoveList = new List<string>();
            if (objNamesList != null)
            {
                // Names are joined with ':', so a name containing ':' would be split.
                string[] objectNamesLocalArray = objNamesList.Split(':');
                foreach (string objectNameLocal in objectNamesLocalArray)
                {
                    if (!ContainsName(newNamesList, objectNameLocal))
                    {
                        toRemoveList.Add(objectNameLocal);
                    }
                }
            }
            return toRemoveList;
        }

        /// <summary>
        /// Space-separated text for logging; the local name appears in parentheses only when it
        /// differs.
        /// </summary>
        public static string ToString(List<NamedRange> list)
        {
            string names = "";
            foreach (NamedRange namedRange in list)
            {
                if (namedRange.name.Equals(namedRange.nameLocal))
                {
                    names += namedRange.name + " ";
                }
                else
                {
                    names += namedRange.name + " (" + namedRange.nameLocal + ") ";
                }
            }
            return names;
        }
    }
}
