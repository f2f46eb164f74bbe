/*
 * Backs the client settings dialog. The constructors copy Configurator.config into the designer's
 * controls and drop tabs that do not apply to this client or login state, and the CheckedChanged
 * handlers keep dependent controls enabled or cleared in step with their checkbox. The OK handler
 * writes the ribbon preferences back and logs in twice through IPCommunication: first to learn the
 * account id, then with testConfig cleared. When the account changed, it rebuilds and resubscribes
 * every tracked object in the open workbooks. Other buttons export or import the private key file,
 * pack the local logs into a gzip archive, reset the configuration or show the About box.
 */
namespace BELLERO.ClientVSTO {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using static BELLERO.Client.Common.Error;
    using Microsoft.Office.Interop.Excel;
    using BELLERO.Client.Common;
    using Newtonsoft.Json;
    using System.IO.Compression;
    using static BELLERO.Client.Common.CommonUtil;
    using Error = BELLERO.Client.Common.Error;

    public partial class ConfigureClientForm : Form {
    	/// <summary>
    	/// Fills the controls from Configurator.config, then hides tabs: the log and versioning
    	/// tabs always, the network tab unless the client is the add-in, the encryption tab when
    	/// not authenticated, and the ribbon tab when not authenticated or when syncAddin is set.
    	/// </summary>
    	public ConfigureClientForm() {

			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			this.InitializeComponent();

			// Load current configuration
			this.userNameTextBox.Text = Configurator.config.user_name;
			// The stored password is kept encrypted, so it is decrypted before being put in the
			// masked box.
			this.passwordTextBox.Text = CommonUtil.DecryptString(Configurator.config.password);
			if (Configurator.config.baseURI != null) {
				this.serverAddress.Text = Configurator.config.baseURI.ToString();
			} else {
				this.serverAddress.Text = ((Configurator.httpProtocol ? "https://" : "http://") + Configurator.defaultServerAddress + "/orchestrator");
			}


			this.untrusted_cert.Checked = Configurator.config.untrusted_cert;
			// Setting Checked to true raises useProxy_CheckedChanged, which enables the proxy
			// host, port and credentials controls.
			this.useProxy.Checked = Configurator.config.useProxy;
			this.proxyTextBox.Text = Configurator.config.proxy;
			// The designer limits portUpDown to 0..10000, and NumericUpDown throws
			// ArgumentOutOfRangeException for a stored port outside that range.
			this.portUpDown.Value = Configurator.config.port;
			this.useCredentialsCheckBox.Checked = Configurator.config.useCredentials;
			this.proxyUserNameTextBox.Text = Configurator.config.proxy_user_name;
			this.proxyPasswordTextBox.Text = Configurator.config.proxy_password;
			this.proxyDomainTextBox.Text = Configurator.config.proxy_domain;
			// Add cultures
			foreach (Culture c in Configurator.cultures) {
				// Cultures are matched by GetName, so the entry equal to the current culture is
				// skipped here and the config's own instance is appended after the loop. That way
				// IndexOf below finds that exact object, and the current culture always ends up as
				// the last item.
				if (c.GetName() != Configurator.config.culture.GetName()) {
					this.cultureComboBox.Items.Add(c);
				}
			}
			this.cultureComboBox.Items.Add(Configurator.config.culture);
			this.cultureComboBox.SelectedIndex = this.cultureComboBox.Items.IndexOf(Configurator.config.culture);

			// The direct server address fields start empty with port 80 rather than being loaded
			// from the configuration.
			this.serverIPAdressTextBox.Text = "";
			this.serverPortNumericUpDown.Value = 80;
			this.useHttps.Checked = Configurator.config.httpProtocol;

			// The create-account button only gets its icon, hand cursor and tooltip for local
			// authentication with public registration and no user name yet; otherwise it stays as
			// the designer left it.
			if ("LOCAL".Equals(Configurator.config.authenticationType) && Configurator.config.publicRegistration) {
				// User not logged
				if (this.userNameTextBox.Text == null || this.userNameTextBox.Text == "") {
					this.createAccountButton.Image = Icons.newAccount;
					this.createAccountButton.MouseEnter += (s, e) => {
						this.createAccountButton.Cursor = Cursors.Hand;
					};
					this.createAccountButton.MouseLeave += (s, e) => {
						this.createAccountButton.Cursor = Cursors.Arrow;
					};
					this.createAccountToolTip.SetToolTip(this.createAccountButton, Strings.CREATE_NEW_ACCOUNT);
				}
			}

			// For LDAP authentication the user name field is labelled as a corporate id instead.
			if ("LDAP".Equals(Configurator.config.authenticationType)) {
				this.UserNameLabel.Text = Strings.CORPORATE_ID;
			}

			//Remove logTabPage
			this.TabConfig.TabPages.Remove(this.TabConfig.TabPages["logTabPage"]);

			// The network tab is kept only for the add-in client type.
			if (Configurator.clientType != ClientInstance.Addin) {
				this.TabConfig.TabPages.Remove(this.TabConfig.TabPages["networkConfigTabPage"]);
			}

			this.formEnabled.Checked = Configurator.config.formEnabled;
			this.autoHighlightsEnabled.Checked = Configurator.config.autoHighlightsEnabled;

			//Remove versioningTabPage
			this.TabConfig.TabPages.Remove(this.TabConfig.TabPages["versioningTabPage"]);

			this.enableSharingCheckBox.Checked = Configurator.config.sharingEnabled;
			this.enableFullRibbonCheckBox.Checked = Configurator.config.fullRibbonEnabled;

            //Remove tab encryption to notAuthenticated user
            if (!Configurator.isAuthenticated ()) {
				this.TabConfig.TabPages.Remove(this.TabConfig.TabPages["tabEncryption"]);
			}


			if (!Configurator.isAuthenticated () || Configurator.config.syncAddin) {
				this.TabConfig.TabPages.Remove(this.TabConfig.TabPages["ribbonConfigurationTabPage"]);
			}

			// If fullRibbonEnabled was true, the assignment above already raised
			// enableFullRibbonCheckBox_CheckedChanged. A false value fires no event because the
			// box starts unchecked, so both dependent boxes are set here explicitly.
			if (this.enableFullRibbonCheckBox.Checked) {
				this.formEnabled.Enabled = true;
				this.enableSharingCheckBox.Enabled = true;
			}
			else {
				this.formEnabled.Enabled = false;
				this.enableSharingCheckBox.Enabled = false;
			}

			// Without tspaceLink the three controls are hidden, but the stored showTspaceButtons
			// value is still loaded and is written back by the OK handler.
			if (!Configurator.config.tspaceLink) {
				this.tspaceTitle.Visible = false;

				this.tspaceDescription.Visible = false;

				this.tspaceEnabled.Visible = false;
			}

			this.tspaceEnabled.Checked = Configurator.config.showTspaceButtons;
		}

		/// <summary>
		/// When composer is true, loads the same settings as the parameterless constructor. Unlike
		/// it, this one reads baseURI directly, offers account creation for any local
		/// authentication regardless of publicRegistration, removes only the log tab and never sets
		/// the enabled state of the form and sharing boxes itself. With composer false
		/// InitializeComponent is not called, so every control field stays null.
		/// </summary>
		public ConfigureClientForm(bool composer) {
			if (composer) {
				//
				// The InitializeComponent() call is required for Windows Forms designer support.
				//
				this.InitializeComponent();

				// Load current configuration
				this.userNameTextBox.Text = Configurator.config.user_name;
				this.passwordTextBox.Text = CommonUtil.DecryptString(Configurator.config.password);
				this.serverAddress.Text = Configurator.config.baseURI.ToString();
				this.untrusted_cert.Checked = Configurator.config.untrusted_cert;
				this.useProxy.Checked = Configurator.config.useProxy;
				this.proxyTextBox.Text = Configurator.config.proxy;
				this.portUpDown.Value = Configurator.config.port;
				this.useCredentialsCheckBox.Checked = Configurator.config.useCredentials;
				this.proxyUserNameTextBox.Text = Configurator.config.proxy_user_name;
				this.proxyPasswordTextBox.Text = Configurator.config.proxy_password;
				this.proxyDomainTextBox.Text = Configurator.config.proxy_domain;
				// Add cultures
				foreach (Culture c in Configurator.cultures) {
					if (c.GetName() != Configurator.config.culture.GetName()) {
						this.cultureComboBox.Items.Add(c);
					}
				}
				this.cultureComboBox.Items.Add(Configurator.config.culture);
				this.cultureComboBox.SelectedIndex = this.cultureComboBox.Items.IndexOf(Configurator.config.culture);

				this.serverIPAdressTextBox.Text = "";
				this.serverPortNumericUpDown.Value = 80;
				this.useHttps.Checked = Configurator.config.httpProtocol;

				// User not logged
				if (this.userNameTextBox.Text == null || this.userNameTextBox.Text == "") {
					if ("LOCAL".Equals(Configurator.config.authenticationType)) {
						this.createAccountButton.Image = Icons.newAccount;
						this.createAccountButton.MouseEnter += (s, e) => {
							this.createAccountButton.Cursor = Cursors.Hand;
						};
						this.createAccountButton.MouseLeave += (s, e) => {
							this.createAccountButton.Cursor = Cursors.Arrow;
						};
						this.createAccountToolTip.SetToolTip(this.createAccountButton, Strings.CREATE_NEW_ACCOUNT);
					}
				}

				//Remove logTabPage
				this.TabConfig.TabPages.Remove(this.TabConfig.TabPages["logTabPage"]);

				this.formEnabled.Checked = Configurator.config.formEnabled;
				this.autoHighlightsEnabled.Checked = Configurator.config.autoHighlightsEnabled;
				this.enableSharingCheckBox.Checked = Configurator.config.sharingEnabled;
				this.enableFullRibbonCheckBox.Checked = Configurator.config.fullRibbonEnabled;

				if (!Configurator.config.tspaceLink) {
					this.tspaceTitle.Visible = false;

					this.tspaceDescription.Visible = false;

					this.tspaceEnabled.Visible = false;
				}

				this.tspaceEnabled.Checked = Configurator.config.showTspaceButtons;
			}

		}

		/// <summary>
		/// Unchecking clears the proxy host, zeroes the port and unchecks useCredentialsCheckBox.
		/// If that box was checked, this in turn runs useCredentialsCheckBox_CheckedChanged, which
		/// blanks the proxy user, password and domain.
		/// </summary>
		private void useProxy_CheckedChanged(object sender, EventArgs e) {
			if (this.useProxy.Checked) {
				proxyTextBox.Enabled = true;
				portUpDown.Enabled = true;
				useCredentialsCheckBox.Enabled = true;
			} else {
				proxyTextBox.Enabled = false;
				portUpDown.Enabled = false;
				proxyTextBox.Text = "";
				portUpDown.Value = 0;
				useCredentialsCheckBox.Enabled = false;
				useCredentialsCheckBox.Checked = false;
			}
		}

		/// <summary>
		/// The three credential boxes are usable only while the box is checked; unchecking also
		/// empties them.
		/// </summary>
		private void useCredentialsCheckBox_CheckedChanged(object sender, EventArgs e) {
			if (useCredentialsCheckBox.Checked) {
				proxyPasswordTextBox.Enabled = true;
				proxyUserNameTextBox.Enabled = true;
				proxyDomainTextBox.Enabled = true;
			} else {
				proxyPasswordTextBox.Enabled = false;
				proxyUserNameTextBox.Enabled = false;
				proxyDomainTextBox.Enabled = false;
				proxyPasswordTextBox.Text = "";
				proxyUserNameTextBox.Text = "";
				proxyDomainTextBox.Text = "";
			}
		}

		/// <summary>
		/// Reads a version file under the user's application-data folder; its text names the
		/// install subfolder holding the notify executable, which is then started. Nothing happens
		/// when the version file is missing.
		/// </summary>
		private void linkLabel1_LinkClicked_1(object sender, LinkLabelLinkClickedEventArgs e) {
			string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string filePath = Path.Combine(appdata, "ZALVOZO", "SpreadSheetSpace", "SpreadSheetSpace.version");

			if (File.Exists(filePath)) {
				string showPath = File.ReadAllText(filePath);
				string notifyExe = Path.Combine(appdata, "ZALVOZO", "SpreadSheetSpace", showPath, "SpreadSheetSpaceNotify.exe");
				// Under Mono a program runs under its own name through the runtime copy named after it, installed beside it
				string launcher = Path.ChangeExtension(notifyExe, null);
				// Path.ChangeExtension with null strips the extension, so for X.exe the launcher
				// is X in the same folder; when it exists, it is started with the quoted
				// executable path as its argument.
				if (File.Exists(launcher))
					Process.Start(launcher, "\"" + notifyExe + "\"");
				else
					Process.Start(notifyExe);
			}
		}

		/// <summary>
		/// Opens the account-creation address only when no user name is entered and authentication
		/// is LOCAL, the same conditions the constructors check before decorating the button, minus
		/// publicRegistration.
		/// </summary>
		private void createAccountButton_Click(object sender, EventArgs e) {
			if (this.userNameTextBox.Text == null || this.userNameTextBox.Text == "") {
				if ("LOCAL".Equals(Configurator.config.authenticationType)) {
					Process.Start(Configurator.createUserAddress);
				}
			}
		}

		private void saveLogButton_Click(object sender, EventArgs e) {
			try {
				// The dialog result is not checked. A cancelled dialog leaves FileName empty, so
				// no archive is built, but the settings form is closed either way.
				SaveFileDialog saveFileDialog1 = new SaveFileDialog();
				saveFileDialog1.Filter = "gz File|*.gz|Zip File|*.zip";
				saveFileDialog1.Title = "Save an Compressed File";
				saveFileDialog1.ShowDialog();

				// If the file name is not an empty string open it for saving.
				if (saveFileDialog1.FileName != "") {
					// compressLogFile writes the archive into the temp folder and File.Move
					// relocates it; File.Move throws if the destination already exists, which
					// lands in the catch below.
					File.Move(this.compressLogFile(), saveFileDialog1.FileName);
				}
				this.Close();
			} catch (Exception ex) {
				Logger.Error("Error in saveLogButton_Click\n" + ex.Message + "\n" + ex.StackTrace, ex);
				this.TopMost = true;
				Error.HandleException(ex, this);
			}
		}

		private void sendLogButton_Click(object sender, EventArgs e) {
			try {
				string outputFilename = this.compressLogFile();
				if (File.Exists(outputFilename)) {
					File.Delete(outputFilename);
				}
				this.Close();
			} catch (Exception ex) {
				Logger.Error("Error in sendLogButton_Click\n" + ex.Message + "\n" + ex.StackTrace, ex);
				this.TopMost = true;
				Error.HandleException(ex, this);
			}
		}

		/// <summary>
		/// Copies each log that exists in the temp folder into a fresh timestamped subfolder and
		/// reads the copy, then writes all present logs into one gzip file in the temp folder, each
		/// preceded by a header with its file name. The copies are deleted afterwards and the
		/// archive path is returned. Any failure is logged and rethrown to the caller's handler.
		/// </summary>
		private string compressLogFile() {
			string outputFilename = null;
			try {
				Logger.Info("Start compressLogFile");

				string temp_path = System.IO.Path.GetTempPath();
				string fileTemp = "SSS_Log";

				//create temp directory
				string tempDir = temp_path + fileTemp + DateTime.Now.ToString().Replace('/', '-').Replace(':', '.') + "\\";
				if (!Directory.Exists(tempDir)) {
					Directory.CreateDirectory(tempDir);
				}

				string clientLogFilePath = temp_path + Common.clientLogFilename;
				string notifyLogFilePath = temp_path + Common.notifyLogFilename;
				string upgradeLogFilePath = temp_path + Common.upgradeLogFilename;

				outputFilename = System.IO.Path.GetTempPath() + "LogFile_" + DateTime.Now.ToString().Replace('/', '-').Replace(':', '.') + ".gz";

				byte[] clientLogFileContent = null;
				byte[] notifyLogFileContent = null;
				byte[] upgradeLogFileContent = null;

				FileStream clientLogFileStream = null;
				FileStream notifyLogFileStream = null;
				FileStream upgradeLogFileStream = null;

				if (File.Exists(clientLogFilePath)) {
					// The bytes are read from a copy rather than from the live log file; File.Copy
					// without overwrite needs the fresh folder to be empty.
					File.Copy(clientLogFilePath, tempDir + Common.clientLogFilename);
					clientLogFileStream = File.OpenRead(tempDir + Common.clientLogFilename);
					clientLogFileContent = new byte[clientLogFileStream.Length];
					clientLogFileStream.Read(clientLogFileContent, 0, clientLogFileContent.Length);
				}

				if (File.Exists(notifyLogFilePath)) {
					File.Copy(notifyLogFilePath, tempDir + Common.notifyLogFilename);
					notifyLogFileStream = File.OpenRead(tempDir + Common.notifyLogFilename);
					notifyLogFileContent = new byte[notifyLogFileStream.Length];
					notifyLogFileStream.Read(notifyLogFileContent, 0, notifyLogFileContent.Length);
				}

				if(File.Exists(upgradeLogFilePath)) {
					File.Copy(upgradeLogFilePath, tempDir + Common.upgradeLogFilename);
					upgradeLogFileStream = File.OpenRead(tempDir + Common.upgradeLogFilename);
					upgradeLogFileContent = new byte[upgradeLogFileStream.Length];
					upgradeLogFileStream.Read(upgradeLogFileContent, 0, upgradeLogFileContent.Length);
				}

				FileStream outputFileStream = File.Create(outputFilename);
				// Disposing the GZipStream flushes the compressed data and writes the gzip trailer
				// before the streams below are closed.
				using (GZipStream compressing = new GZipStream(outputFileStream, CompressionMode.Compress)) {

					if (clientLogFileContent != null) {
						// Headers are written as UTF-16 code units, two bytes per character from
						// BitConverter.GetBytes(char). For a 7-character name the header is 2+7+2
						// = 11 characters, or 22 bytes, while the log bytes that follow are
						// written unchanged.
						foreach (char c in ("\n\n" + Common.clientLogFilename + "\n\n").ToCharArray()) {
							compressing.Write(System.BitConverter.GetBytes(c), 0, 2);
						}

						compressing.Write(clientLogFileContent, 0, clientLogFileContent.Length);
					}

					if (notifyLogFileContent != null) {
						foreach (char c in ("\n\n" + Common.notifyLogFilename + "\n\n").ToCharArray()) {
							compressing.Write(System.BitConverter.GetBytes(c), 0, 2);
						}

						compressing.Write(notifyLogFileContent, 0, notifyLogFileContent.Length);
					}

					if (upgradeLogFileContent != null) {
						foreach (char c in ("\n\n" + Common.upgradeLogFilename + "\n\n").ToCharArray()) {
							compressing.Write(System.BitConverter.GetBytes(c), 0, 2);
						}

						compressing.Write(upgradeLogFileContent, 0, upgradeLogFileContent.Length);
					}
				}
				// The copy streams must be closed before the cleanup below, since Windows refuses
				// to delete a file with an open handle.
				if (clientLogFileStream != null) {
					clientLogFileStream.Close();
				}
				if (notifyLogFileStream != null) {
					notifyLogFileStream.Close();
				}
				if (upgradeLogFileStream != null) {
					upgradeLogFileStream.Close();
				}
				outputFileStream.Close();

				// temp clean.
				if (Directory.Exists(tempDir)) {
					// Eliminating all files
					foreach (string file in Directory.GetFiles(tempDir)) {
						// Directory.Delete with recursive false needs an empty folder, hence the
						// files are removed one by one first.
						File.Delete(file);
					}
					// Eliminating directory
					Directory.Delete(tempDir, false);
				}

				Logger.Info("Finish compressLogFile");
			} catch (Exception ex) {
				Logger.Error("Error in compressLogFile\n" + ex.Message, ex);
				throw;
			}

			return outputFilename;
		}

		/// <summary>
		/// Needs a logged-in account id. The chosen XML file path is passed through
		/// IPCommunication.doGet, whose reply here is either an SSS_ERROR JSON object or a boolean
		/// string. A cancelled dialog leaves FileName empty and nothing is sent.
		/// </summary>
		private void importPrivateKeyButton_Click(object sender, EventArgs e) {
			try {
				if (Configurator.config.id != null && Configurator.config.id != "") {
					string filePath = System.IO.Path.Combine(FileUtil.file_path, Configurator.config.id, "privateKey.xml");
					OpenFileDialog openFileDialog1 = new OpenFileDialog();
					openFileDialog1.Filter = "Xml File|*.xml";
					openFileDialog1.Title = Strings.LOAD_KEY_TITLE;
					openFileDialog1.ShowDialog();
					// If the file name is not an empty string import it.
					if (openFileDialog1.FileName != "") {
						string result = IPCommunication.doGet(SSSGetType.importPrivateKey, openFileDialog1.FileName);

						if (result.StartsWith("{\"SSS_ERROR\"")) {
							Logger.Error("Error in importPrivateKeyButton_Click");
							DeserializeException(result);
						}
						// bool.Parse accepts True or False in any letter case; any other reply
						// throws FormatException, which the catch turns into the generic import
						// error. Only a successful import closes the form.
						if (bool.Parse(result)) {
							CustomMessageBox MessageBox = new CustomMessageBox(Strings.IMPORT_KEY_FILE_OK, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Information.ToBitmap());
							MessageBox.ShowDialog();
							MessageBox.Dispose();
							this.Close();
						}
						else {
							CustomMessageBox MessageBox = new CustomMessageBox(Strings.ERROR_IMPORT_KEY_FILE, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap());
							MessageBox.ShowDialog();
							MessageBox.Dispose();
						}
					}
				}
				else {
					CustomMessageBox MessageBox = new CustomMessageBox(Strings.ERROR_IMPORT_KEY_FILE_LOGIN, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap());
					MessageBox.ShowDialog();
					MessageBox.Dispose();
				}
			} catch (Exception ex) {
				CustomMessageBox MessageBox = new CustomMessageBox(Strings.ERROR_IMPORT_KEY_FILE, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap());
				MessageBox.ShowDialog();
				MessageBox.Dispose();
				Logger.Error("Exception in importPrivateKeyButton_Click", ex);
			}
		}

		/// <summary>
		/// Copies the account's privateKey.xml from FileUtil.file_path/&lt;id&gt;/ to a chosen
		/// path, overwriting any file there. A missing key file only shows a warning and the form
		/// stays open.
		/// </summary>
		private void exportPrivateKeyButton_Click(object sender, EventArgs e) {
			try {
				if (Configurator.config.id != null && Configurator.config.id != "") {
					string pvkfilePath = System.IO.Path.Combine(FileUtil.file_path, Configurator.config.id, "privateKey.xml");
					if (!File.Exists(pvkfilePath)) {
						CustomMessageBox MessageBoxPvk = new CustomMessageBox(Strings.ERROR_MISSING_KEY_FILE, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Warning.ToBitmap());
						MessageBoxPvk.ShowDialog();
						MessageBoxPvk.Dispose();
					}
					else {
						SaveFileDialog openFileDialog1 = new SaveFileDialog();
						openFileDialog1.Filter = "Xml File|*.xml";
						openFileDialog1.FileName = "sssPrivateKey";
						openFileDialog1.Title = Strings.SAVE_KEY_TITLE;
						// If the file name is not an empty string open it for saving.
						if (openFileDialog1.ShowDialog() == DialogResult.OK && openFileDialog1.FileName != "") {
							File.Copy(pvkfilePath, openFileDialog1.FileName, true);

							CustomMessageBox MessageBox = new CustomMessageBox(Strings.EXPORT_KEY_FILE_OK, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Information.ToBitmap());
							MessageBox.ShowDialog();
							MessageBox.Dispose();
							this.Close();
						}
					}
				}
				else {
					CustomMessageBox MessageBox = new CustomMessageBox(Strings.ERROR_EXPORT_KEY_FILE_LOGIN, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap());
					MessageBox.ShowDialog();
					MessageBox.Dispose();
				}
			} catch (Exception ex) {
				CustomMessageBox MessageBox = new CustomMessageBox(Strings.ERROR_EXPORT_KEY_FILE, Strings.SPREADSHEETSPACE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap());
				MessageBox.ShowDialog();
				MessageBox.Dispose();
				Logger.Error("Exception in exportPrivateKeyButton_Click", ex);
			}
		}

		private void ok_button_Click(object sender, EventArgs e) {
			Core.application.Cursor = XlMousePointer.xlWait;
			// Tracks whether the progress bar is showing, so that finally closes it only if the
			// catch has not already done so.
			bool progressBarOpened = false; ;
			try {
				this.Enabled = false;
				ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_LOGIN);
				progressBarOpened = true;

				// The ribbon preferences are saved before any login work, so they persist even if
				// the login later fails.
				Configurator.config.formEnabled = this.formEnabled.Checked;
				Configurator.config.autoHighlightsEnabled = this.autoHighlightsEnabled.Checked;
				Configurator.config.sharingEnabled = this.enableSharingCheckBox.Checked;
				Configurator.config.fullRibbonEnabled = this.enableFullRibbonCheckBox.Checked;
				Configurator.config.showTspaceButtons = this.tspaceEnabled.Checked;

				Configurator.Save(Configurator.config);

				Addin.InvalidateRibbon();

				// The account id from before this login is kept to detect a change of account
				// below; null means no one was logged in.
				string id = Configurator.config.id;
				string json = null;

				//LOGIN
				ClientLogin login = new ClientLogin(serverAddress.Text, this.serverIPAdressTextBox.Text, this.serverPortNumericUpDown.Value, this.useHttps.Checked, this.useProxy.Checked, this.useCredentialsCheckBox.Checked, this.proxyDomainTextBox.Text, this.untrusted_cert.Checked, this.userNameTextBox.Text, this.passwordTextBox.Text, this.proxyTextBox.Text, this.portUpDown.Value, this.proxyUserNameTextBox.Text, this.proxyPasswordTextBox.Text, (Culture)this.cultureComboBox.SelectedItem);

				json = JsonConvert.SerializeObject(login);
				// This first login request returns the account id for the entered credentials; an
				// SSS_ERROR reply is handed to Error.DeserializeException.
				string result = IPCommunication.doGet(SSSGetType.login, json);

				if (result.StartsWith("{\"SSS_ERROR\"")) {
					Logger.Error("Error performing login");
					Error.DeserializeException(result);
				}

				var loginId = result;

				// Only when switching from one account to another: sharing objects locked
				// automatically rather than manually are unlocked first. If UnlockSharing returns
				// true the method returns, which still runs finally and closes the form without
				// the second login. Then highlights are hidden and each workbook's metadata is
				// saved.
				if (id != null && !id.Equals(loginId)) {
					List<SSSObj> objListLocal = SSSObj.GetObjListInternal();

					if (objListLocal.Count > 0) {
						foreach (SSSObj sssObject in objListLocal) {
							if (sssObject.type == ObjType.SHARING && sssObject.locked && !sssObject.manualLocked) {
								if (RibbonUI.UnlockSharing(sssObject, false))
									return;
							}
						}

						if (Addin.is_highlighted) {
							RibbonUI.HideHighlightsViews();
						}

						foreach (Workbook wb in Core.application.Workbooks) {
							bool saved = wb.Saved;
							Core.SaveWBMetadata(wb, false, true);
							// A workbook that was clean and already has a file path is saved again
							// with alerts off, so storing the metadata does not leave it marked as
							// changed. DisplayAlerts is restored in finally even if Save throws;
							// workbooks never saved (empty Path) are left alone.
							if (saved && wb.Path != "") {
								bool oldValue = Core.application.DisplayAlerts;
								try {
									Core.application.DisplayAlerts = false;
									wb.Save();
								} finally {
									Core.application.DisplayAlerts = oldValue;
								}
							}
						}
					}
				}

				// The second login repeats the request with testConfig false; Configurator.config
				// is then replaced by a fresh Load before the feature lists are fetched.
				login.testConfig = false;
				json = JsonConvert.SerializeObject(login);
				result = IPCommunication.doGet(SSSGetType.login, json);
				if (result.StartsWith("{\"SSS_ERROR\"")) {
					Logger.Error("Error performing login");
					Error.DeserializeException(result);
				}

				Configurator.config = Configurator.Load();

				API.GetGlobalFeatures();
				API.GetUserFeatures();

				// On a first login or a change of account the login is refreshed, the object list
				// is rebuilt from every open workbook under SSSObj.SSSObjListLocker, and each
				// object is resubscribed.
				if (id == null || !id.Equals(loginId)) {
					result = IPCommunication.doGet(SSSGetType.refreshLogin, "");
					if (result.StartsWith("{\"SSS_ERROR\"")) {
						Logger.Error("Error refreshing login");
						Error.DeserializeException(result);
					}

					//Subscribe User Tutorial View
					if (Configurator.serverInstance.ToUpper().Equals("WWW")) {
						if (Core.subscribeTutorialView) {
							string viewSubscriptionSerialized = JsonConvert.SerializeObject(new ViewSubscription(Common.tutorialViewId, Common.tutorialViewServer));
							result = IPCommunication.doGet(SSSGetType.subscribe, viewSubscriptionSerialized);
							if (result.StartsWith("{\"SSS_ERROR\"")) {
								Core.subscribeTutorialView = true;
								Error.ErrorMessage error = Error.GetMessageException(result);
								Logger.Error("Unable to subscribe user to Tutorial View");
								Logger.Error(error.ToString());
							}
							else {
								Core.subscribeTutorialView = false;
								Logger.Info("User correctly subscribed to Tutorial View");
							}
						}
					}

					foreach (Workbook wb in Core.application.Workbooks) {
						lock (SSSObj.SSSObjListLocker) {
							SSSObj.AddSSSObjListInternal(wb);
						}
					}

					List<SSSObj> objList = SSSObj.GetObjListInternal();

					if (objList.Count > 0) {
						foreach (SSSObj objSSS in objList) {
							Functions.protectSheet(objSSS);

							// Personal views that are activated or in integrity violation get an
							// extra view subscription; an SSS_ERROR reply is only logged and the
							// loop goes on.
							if ((objSSS.state == ViewState.ACTIVATED || objSSS.state == ViewState.INTEGRITY_VIOLATED)){
                                if (objSSS.category == ViewCategory.PERSONAL) {
									string viewSubscriptionSerialized = JsonConvert.SerializeObject(new ViewSubscription(objSSS.id, objSSS.view_server));
									result = IPCommunication.doGet(SSSGetType.subscribe, viewSubscriptionSerialized);
									if (result.StartsWith("{\"SSS_ERROR\"")) {
										Logger.Error(Error.GetMessageException(result).ToString());
									}
								}
							}

							ClientSubscribeRequest cpr;
							// Sharing objects subscribe by their coedit sharing id and view
							// server, others by their own id and view server. For a locked sharing
							// object the coedit info is fetched; when no locker is recorded or it
							// is another user, both lock flags are cleared. Any error while
							// fetching is ignored and the flags are kept.
							if (objSSS.type == ObjType.SHARING) {
								cpr = new ClientSubscribeRequest(SSSGetType.clientSubscribe, objSSS.coedit.sharing_id, objSSS.coedit.sharing_viewserver, objSSS.type);
                                if (objSSS.locked) {
                                    try {
                                        var coeditInfo = API.getCoedit(objSSS);
                                        if (coeditInfo != null) {
                                            if ((coeditInfo.locker_id == null) || (coeditInfo.locker_id != Configurator.config.id)) {
                                                objSSS.locked = false;
                                                objSSS.manualLocked = false;
                                            }
                                        }
                                    } catch { }
                                }

							}
							else {
								cpr = new ClientSubscribeRequest(SSSGetType.clientSubscribe, objSSS.id, objSSS.view_server, objSSS.type);
							}

							String cprSer = JsonConvert.SerializeObject(cpr);
							// Each request is queued as a background action and the background
							// thread is triggered at once, one subscription per object.
							Core.AddAction(new Core.ActionSSS(SSSGetType.clientSubscribe, cprSer));
							Core.TriggerBackgroundThreadActions();

							if (objSSS.type == ObjType.FORM) {
								Functions.ActivateForm(objSSS, null);
							}
							else {
								// Editable objects get an empty delta list under their localId,
								// and Dictionary.Add throws if that localId is already present.
								// Editable objects of any type but CELL are also marked for a full
								// update.
								if (objSSS.getPermission() == ViewPermissionType.EDIT) {
									Dictionary<String, List<FileBlob>> memoryDelta = Core.memoryDelta;
									lock (memoryDelta) {
										Core.memoryDelta.Add(objSSS.localId, new List<FileBlob>());
										if (objSSS.type != ObjType.CELL) {
											objSSS.needUpdate = NeedUpdate.FULL;
										}
									}
								}
								else {
									// && binds tighter than ||, so this reads (automatic and READ)
									// or CELL. A non-automatic read-only CELL object is still
									// imported, while a non-automatic read-only object of another
									// type is not.
									if ((objSSS.isAutomatic && objSSS.getPermission() == ViewPermissionType.READ || objSSS.type == ObjType.CELL)) {
										Functions.UpdateImport(objSSS, false, false, true);

									}
								}
							}
						}
					}

					if (Addin.myUserControl != null) {
						Addin.myUserControl.populateSyncTreeView(true, false);
					}
				}
			}
			catch (Exception ex) {
				// The progress bar is closed before the error is reported, and TopMost is set
				// before the form is passed to Error.HandleException.
				ProgressBarHandler.CloseProgressBar();
				progressBarOpened = false;
				Logger.Error("OK_Click Error", ex);
				this.TopMost = true;
				Error.HandleException(ex, this);
			}
			finally {
				if (progressBarOpened) {
					ProgressBarHandler.CloseProgressBar();
				}
				this.Enabled = true;
				// The form closes whether the login succeeded, failed or returned early, and
				// Excel's cursor goes back from the wait cursor set at the start.
				this.Close();
				Core.application.Cursor = XlMousePointer.xlDefault;
			}
		}

		private void About_Click(object sender, EventArgs e) {
			BELLERO.Client.About aboutBox = new BELLERO.Client.About();
			// The label shows the version from Common.getVersion, with _RC appended for
			// release-candidate clients.
			aboutBox.version_label.Text = Strings.VERSION + " " + BELLERO.Client.Common.Common.getVersion().ToString();
			if (Configurator.clientType == ClientInstance.Release_Candidate) {
				aboutBox.version_label.Text += "_RC";
			}
			aboutBox.StartPosition = FormStartPosition.CenterParent;
			aboutBox.ShowDialog();
		}

		/// <summary>
		/// Every tracked object is unprotected, and automatically locked sharing objects are
		/// unlocked first; if UnlockSharing returns true the method returns with nothing reset,
		/// though finally still closes the form. Clean workbooks with a path are re-saved as in the
		/// OK handler. Then the configuration is reset, global features refetched and the login
		/// refreshed; any exception is swallowed.
		/// </summary>
		private void reset_button_Click(object sender, EventArgs e) {
			try {
				List<SSSObj> objListLocal = SSSObj.GetObjListInternal();

				if (objListLocal.Count > 0) {
					foreach (SSSObj sssObject in objListLocal) {
						if (sssObject.type == ObjType.SHARING && sssObject.locked && !sssObject.manualLocked) {
							if (RibbonUI.UnlockSharing(sssObject, false))
								return;
						}
						Functions.unprotectSheet(sssObject);
					}

					if (Addin.is_highlighted) {
						RibbonUI.HideHighlightsViews();
					}

					foreach (Workbook wb in Core.application.Workbooks) {
						bool saved = wb.Saved;
						Core.SaveWBMetadata(wb, false, true);
						if (saved && wb.Path != "") {
							bool oldValue = Core.application.DisplayAlerts;
							try {
								Core.application.DisplayAlerts = false;
								wb.Save();
							} finally {
								Core.application.DisplayAlerts = oldValue;
							}
						}
					}
				}

				Configurator.ResetConfig();

				API.GetGlobalFeatures();

				string result = IPCommunication.doGet(SSSGetType.refreshLogin, "");
				if (result.StartsWith("{\"SSS_ERROR\"")) {
					Logger.Error("Error refreshing login");
					Error.DeserializeException(result);
				}
			} catch {
			} finally {
				this.Close();
			}
		}

		/// <summary>
		/// Checking restores the stored automatic-versioning flag and version limit; unchecking
		/// clears both. The designer caps the limit at 9999, so a larger stored versionLimits makes
		/// the Value assignment throw.
		/// </summary>
		private void enableVersionCheckBox_CheckedChanged(object sender, EventArgs e) {
			if (this.enableVersionCheckBox.Checked) {
				this.enableAutomaticVersionCheckBox.Enabled = true;
				this.enableAutomaticVersionCheckBox.Checked = Configurator.config.autoVersioningEnabled;
				this.sizeVersionNumericUpDown.Enabled = true;
				this.sizeVersionNumericUpDown.Value = Configurator.config.versionLimits;
			} else {
				this.enableAutomaticVersionCheckBox.Enabled = false;
				this.enableAutomaticVersionCheckBox.Checked = false;
				this.sizeVersionNumericUpDown.Enabled = false;
				this.sizeVersionNumericUpDown.Value = 0;
			}
		}

		/// <summary>
		/// The form and sharing options are usable only while the full ribbon is enabled; the
		/// constructor applies the same rule for the initial state.
		/// </summary>
		private void enableFullRibbonCheckBox_CheckedChanged(object sender, EventArgs e) {
			if (this.enableFullRibbonCheckBox.Checked) {
				this.formEnabled.Enabled = true;
				this.enableSharingCheckBox.Enabled = true;
			}
			else {
				this.formEnabled.Enabled = false;
				this.enableSharingCheckBox.Enabled = false;
			}
		}
	}


}
