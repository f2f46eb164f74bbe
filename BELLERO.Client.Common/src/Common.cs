/*
 * Shared client constants: the running assembly's version, per-user file paths under the roaming
 * application data folder, the names of a config mutex and signal, and log file names. All fields
 * are static readonly, so they are computed once when the class is first used.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.IO.Pipes;


namespace BELLERO.Client.Common
{
	public static class Common
	{
		public static Version getVersion() {
			try {
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			} catch(Exception e) { // Should not happen ...
				return new Version(99, 99, 99, 99);
			}
		}

		/// <summary>
		/// Combining with ApplicationData makes each path per user.
		/// </summary>
		public static readonly string configfile_path  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpreadSheetSpace.2.0.config");
		/// <summary>
		/// The backslash in the second part places the file inside a subfolder, using the Windows
		/// separator.
		/// </summary>
		public static readonly string license_path     = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALVOZO\\License.lic");
		public static readonly string loginFromInstaller_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpreadSheetSpace.loginFromInstaller");
		public static readonly string loaderUsernameFile_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpreadSheetSpace.username.config");
		/// <summary>
		/// Plain name strings; any code that looks up these objects by name must use the same
		/// values.
		/// </summary>
		public static readonly string configMutexName = "SSS_CONFIGFILE_MUTEX";
		public static readonly string configSignalName = "SSS_CONFIGFILE_SIGNAL";

		/// <summary>
		/// Bare file names with no folder.
		/// </summary>
		public static readonly string clientLogFilename  = "spreadsheetspace_client.log";
		public static readonly string notifyLogFilename  = "spreadsheetspace_notify.log";
		public static readonly string upgradeLogFilename = "spreadsheetspace_upgrade.log";

		public static readonly string tutorialViewId = "1242a78f-e88b-4125-974c-817d2d99ab7d";
		public static readonly string tutorialViewServer = "https://www.viewhost.example:443";
	}
} // namespace
