using BELLERO.Client.Common;
using System;
using System.IO;
using System.Text;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// The local store of the views shared with Notify: file_path/&lt;user id&gt;/ holds the user's
    /// files (the private key, the view data files), and the data files are read back here.
    /// </summary>
    internal static class FileUtil
    {
        public static readonly string file_path = CommonUtil.file_path;

        /// <summary>
        /// Reads a view data file. Notify stores the data as it was published, in the layout
        /// PutData_Helper sends (0x1f between cells, 0x1e between rows), so the text is turned
        /// back into a 1-based matrix of strings, like Range.Value2, by _DataToMatrix; an empty
        /// file gives one row holding one empty cell.
        /// </summary>
        public static object[,] readCSV(string fileName)
        {
            try
            {
                return Functions._DataToMatrix(File.ReadAllText(fileName, Encoding.UTF8));
            }
            catch (Exception e)
            {
                Logger.Error("Exception in readCSV", e);
                throw e;
            }
        }
    }
}
