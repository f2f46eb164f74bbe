using System.Runtime.InteropServices;

namespace BELLERO.Client.AddinConnector
{
    partial class Program
    {
        /// <summary>
        /// The Excel Window object that AccessibleObjectFromWindow hands back for an "EXCEL7" window.
        /// </summary>
        [ComImport, Guid("00020893-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        public interface ExcelWindow
        {
        }
    }
}
