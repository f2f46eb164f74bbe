/*
 * Connects or disconnects Excel COM add-ins whose description starts with a given prefix, in each
 * running Excel main window that has a workbook child window. Alternatively, with the single
 * argument shutdown_notify, it kills the notify and upgrade helper processes of the current
 * session. Main checks the arguments and calls ActivateInstances. ActivateInstances walks
 * top-level XLMAIN windows with FindWindowEx, finds an EXCEL7 child through EnumChildWindows and
 * EnumChildProc, and gets that child's Excel Window object through AccessibleObjectFromWindow. It
 * then walks the application's COMAddIns and sets Connect on each match; any exception is printed
 * and turned into exit code -1.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BELLERO.Client.AddinConnector
{
    partial class Program
    {
        [DllImport("User32")]
        public static extern int GetClassName(int hWnd,
            StringBuilder lpClassName, int nMaxCount);

        [DllImport("User32")]
        public static extern bool EnumChildWindows(int hWndParent,
            EnumChildCallback lpEnumFunc, ref int lParam);

        [DllImport("User32")]
        public static extern int FindWindowEx(int hwndParent, int hwndChildAfter,
            string lpszClass, int missing);

        public delegate bool EnumChildCallback(int hwnd, ref int lParam);

        /// <summary>
        /// Reads each child window's class name and copies the handle into lParam when it is
        /// EXCEL7; returning true keeps enumeration going, so if several children match, the last
        /// one visited is the one kept.
        /// </summary>
        public static bool EnumChildProc(int hwnd, ref int lParam)
        {
            // The 128-character buffer holds the class name plus its terminator, which is ample
            // for the six-character name compared below.
            StringBuilder sClassName = new StringBuilder(128);
            GetClassName(hwnd, sClassName, 128);

            if (sClassName.ToString() == "EXCEL7")
                lParam = hwnd;

            return true;
        }

        [DllImport("Oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(int hwnd,
            uint dwObjectID, byte[] riid,
            ref Window ptr);

        /// <summary>
        /// For every matching add-in, Connect is set to isConnect; the prefix test is StartsWith on
        /// the add-in's Description, so an empty Description never matches a non-empty prefix.
        /// </summary>
        internal static void ActivateInstances( string prefix, bool isConnect )
        {
            int hwnd = 0;

            do
            {
                // Passing the previous handle as hwndChildAfter resumes the search after it, so
                // starting from 0 visits each XLMAIN window once and a return of 0 ends the loop.
                hwnd = FindWindowEx(0, hwnd, "XLMAIN", 0);

                if (0 != hwnd)
                {
                    // Reset for each main window so a child found in an earlier window is not
                    // reused when this window has no EXCEL7 child.
                    int hwndChild = 0;
                    Program.EnumChildCallback cb = new Program.EnumChildCallback(Program.EnumChildProc);
                    EnumChildWindows(hwnd, cb, ref hwndChild);

                    if (0 != hwndChild)
                    {
                        uint OBJID_NATIVEOM = 0xFFFFFFF0;
                        Guid IID_ExcelWindow = new Guid("{00020893-0000-0000-C000-000000000046}");
                        Window ptr = null;

                        int hr = AccessibleObjectFromWindow(hwndChild, OBJID_NATIVEOM,
                            IID_ExcelWindow.ToByteArray(), ref ptr);

                        // A non-negative HRESULT means success; on failure this window is skipped
                        // silently.
                        if (hr >= 0)
                        {
                            // The add-ins are read through the application that owns the window
                            // object obtained above.
                            Microsoft.Office.Interop.Excel.Application app = ptr.Application;
                            // COM collections are 1-based, so the loop runs from 1 to cnt
                            // inclusive; the count is read once, before the loop starts.
                            int cnt = app.COMAddIns.Count;
                            for (int i = 1; i <= cnt; i++)
                            {
                                Microsoft.Office.Core.COMAddIns addins = app.COMAddIns;
                                // Item takes its index by ref object, so the int is boxed into a
                                // local first.
                                object index = i;
                                Microsoft.Office.Core.COMAddIn addin = addins.Item(ref index);
                                if (addin.Description.StartsWith(prefix))
                                {
                                    Console.WriteLine("Found");

                                    if (isConnect)
                                        addin.Connect = true;
                                    else
                                        addin.Connect = false;
                                }
                            }
                        }
                    }
                }
            }
            while (0 != hwnd);
        }

        [STAThread]
        static int Main(string[] args)
        {
            // shutdown_notify mode touches no add-ins and always returns 0, even when a process
            // does not exit in time.
            if (args.Length == 1 && args[0].Equals("shutdown_notify"))
            {
                var notifyPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var currentProcess = Process.GetCurrentProcess();

                var sessionId = currentProcess.SessionId;
                // Filtering by SessionId limits the kill to processes in the same session as this
                // one.
                var notifyProcesses = Process.GetProcessesByName("SpreadSheetSpaceNotify").Where(process => process.SessionId == sessionId).ToArray();
                int killedProcessesCount = 0;
                foreach (var notifyProcess in notifyProcesses)
                {
                    notifyProcess.Kill();

                    // Waits up to 20 seconds per process; only processes that actually exit are
                    // counted, for example 2 killed with 1 timing out prints Closed 1.
                    if (!notifyProcess.WaitForExit(20000))
                    {
                        Console.WriteLine("Failed");
                    }
                    else
                    {
                        killedProcessesCount++;
                    }
                }
                Console.WriteLine("Closed " + killedProcessesCount);

                var upgradeProcesses = Process.GetProcessesByName("SpreadSheetSpaceUpgrade").Where(process => process.SessionId == sessionId).ToArray();
                foreach (var upgradeProcess in upgradeProcesses)
                {
                    upgradeProcess.Kill();

                    if (!upgradeProcess.WaitForExit(20000))
                    {
                        Console.WriteLine("Failed");
                    }
                }

                return (0);
            }

            // Requires exactly two arguments, a non-empty prefix, and the action spelled exactly
            // connect or disconnect.
            if ((args.Length != 2) || (args[0].Length < 1) ||
                ((!args[1].Equals("connect") && (!args[1].Equals("disconnect")))))
            {
                Console.Error.WriteLine(
                    "Usage: AddinConnector.exe ADDIN_DESC_PREFIX ACTION\r\n" +
                    "       ACTION = { connect | disconnect }\r\n" +
                    "or:\r\n" +
                    "       AddinLoader.exe shutdown_notify");
                return (-1);
            }

            try
            {
                ActivateInstances( args[0], args[1].Equals("connect") ? true : false );
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message + "," + ex.StackTrace);
                return (-1);
            }

            return (0);
        }
    }
}
