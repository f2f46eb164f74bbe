/*
 * Provides a shared output folder path under the user's roaming application data, ending in a
 * separator.
 */
using System;
using System.IO;

namespace BELLERO.Client.Common
{
    public class IPUtil
    {
        public IPUtil() 
        {
        }

        public static readonly string output_file_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALVOZO\\SpreadSheetSpace\\OutputFiles\\");
    }
}
