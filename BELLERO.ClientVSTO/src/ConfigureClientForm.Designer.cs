namespace BELLERO.ClientVSTO {
    using System.ComponentModel;
    using System.Windows.Forms;

    public partial class ConfigureClientForm : Form {
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TabPage proxyConfigurationTabPage;
		private System.Windows.Forms.Label Domain;
		public System.Windows.Forms.TextBox proxyDomainTextBox;
		private System.Windows.Forms.Label password;
		private System.Windows.Forms.Label userName;
		public System.Windows.Forms.TextBox proxyPasswordTextBox;
		public System.Windows.Forms.TextBox proxyUserNameTextBox;
		public System.Windows.Forms.CheckBox useCredentialsCheckBox;
		private System.Windows.Forms.Label port;
		public System.Windows.Forms.NumericUpDown portUpDown;
		public System.Windows.Forms.TextBox proxyTextBox;
		private System.Windows.Forms.Label proxy;
		public System.Windows.Forms.CheckBox useProxy;
		public System.Windows.Forms.ComboBox cultureComboBox;
		private System.Windows.Forms.Label label3;
		public System.Windows.Forms.CheckBox untrusted_cert;
		public System.Windows.Forms.TextBox passwordTextBox;
		public System.Windows.Forms.ComboBox serverAddress;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.TextBox userNameTextBox;
		public System.Windows.Forms.Label label2;
		public System.Windows.Forms.TabPage sssConfigurationTabPage;
		public System.Windows.Forms.TabControl TabConfig;
		public System.Windows.Forms.Label UserNameLabel;
		private System.Windows.Forms.LinkLabel restartNotifyLinkLabel;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button createAccountButton;
		private ToolTip createAccountToolTip;
		private TabPage logTabPage;
		private Button sendLogButton;
		private Button saveLogButton;
		private TabPage networkConfigTabPage;
		public TextBox serverIPAdressTextBox;
		private Label label8;
		public NumericUpDown serverPortNumericUpDown;
		private Label label9;
		public CheckBox useHttps;
		private TabPage ribbonConfigurationTabPage;
		public CheckBox formEnabled;
		private Label formEnableLabel;
		private Label formEnableTitle;
		public CheckBox enableSharingCheckBox;
		private Label label5;
		private Label sharingEnableLabel;
		private TabPage tabEncryption;
		private Button exportPrivateKeyButton;
		private Button importPrivateKeyButton;
		private Label label10;
		private Label label11;
		private TabPage versioningTabPage;
		private Label label7;
		private NumericUpDown sizeVersionNumericUpDown;
		private Label label6;
		private Label versioningEnableTitle;
		public CheckBox enableAutomaticVersionCheckBox;
		public CheckBox enableVersionCheckBox;
		public Button About;
		public Button reset_button;
		public Button cancel_button;
		public Button ok_button;
		private Label label13;
		public CheckBox autoHighlightsEnabled;
		private Label label12;
		public CheckBox enableFullRibbonCheckBox;
		private Label label15;
		private Label label14;
		private Label tspaceDescription;
		public CheckBox tspaceEnabled;
		private Label tspaceTitle;

		protected override void Dispose(bool disposing) {
			if (disposing && (this.components != null)) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigureClientForm));
			this.TabConfig = new System.Windows.Forms.TabControl();
			this.sssConfigurationTabPage = new System.Windows.Forms.TabPage();
			this.createAccountButton = new System.Windows.Forms.Button();
			this.passwordTextBox = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.userNameTextBox = new System.Windows.Forms.TextBox();
			this.UserNameLabel = new System.Windows.Forms.Label();
			this.restartNotifyLinkLabel = new System.Windows.Forms.LinkLabel();
			this.cultureComboBox = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.untrusted_cert = new System.Windows.Forms.CheckBox();
			this.serverAddress = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.proxyConfigurationTabPage = new System.Windows.Forms.TabPage();
			this.Domain = new System.Windows.Forms.Label();
			this.proxyDomainTextBox = new System.Windows.Forms.TextBox();
			this.password = new System.Windows.Forms.Label();
			this.userName = new System.Windows.Forms.Label();
			this.proxyPasswordTextBox = new System.Windows.Forms.TextBox();
			this.proxyUserNameTextBox = new System.Windows.Forms.TextBox();
			this.useCredentialsCheckBox = new System.Windows.Forms.CheckBox();
			this.port = new System.Windows.Forms.Label();
			this.portUpDown = new System.Windows.Forms.NumericUpDown();
			this.proxyTextBox = new System.Windows.Forms.TextBox();
			this.proxy = new System.Windows.Forms.Label();
			this.useProxy = new System.Windows.Forms.CheckBox();
			this.ribbonConfigurationTabPage = new System.Windows.Forms.TabPage();
			this.tspaceDescription = new System.Windows.Forms.Label();
			this.tspaceEnabled = new System.Windows.Forms.CheckBox();
			this.tspaceTitle = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.enableFullRibbonCheckBox = new System.Windows.Forms.CheckBox();
			this.label13 = new System.Windows.Forms.Label();
			this.autoHighlightsEnabled = new System.Windows.Forms.CheckBox();
			this.label12 = new System.Windows.Forms.Label();
			this.sharingEnableLabel = new System.Windows.Forms.Label();
			this.enableSharingCheckBox = new System.Windows.Forms.CheckBox();
			this.label5 = new System.Windows.Forms.Label();
			this.formEnableTitle = new System.Windows.Forms.Label();
			this.formEnableLabel = new System.Windows.Forms.Label();
			this.formEnabled = new System.Windows.Forms.CheckBox();
			this.networkConfigTabPage = new System.Windows.Forms.TabPage();
			this.useHttps = new System.Windows.Forms.CheckBox();
			this.serverIPAdressTextBox = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.serverPortNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.label9 = new System.Windows.Forms.Label();
			this.logTabPage = new System.Windows.Forms.TabPage();
			this.sendLogButton = new System.Windows.Forms.Button();
			this.saveLogButton = new System.Windows.Forms.Button();
			this.tabEncryption = new System.Windows.Forms.TabPage();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.exportPrivateKeyButton = new System.Windows.Forms.Button();
			this.importPrivateKeyButton = new System.Windows.Forms.Button();
			this.versioningTabPage = new System.Windows.Forms.TabPage();
			this.label7 = new System.Windows.Forms.Label();
			this.sizeVersionNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.label6 = new System.Windows.Forms.Label();
			this.versioningEnableTitle = new System.Windows.Forms.Label();
			this.enableAutomaticVersionCheckBox = new System.Windows.Forms.CheckBox();
			this.enableVersionCheckBox = new System.Windows.Forms.CheckBox();
			this.createAccountToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.About = new System.Windows.Forms.Button();
			this.reset_button = new System.Windows.Forms.Button();
			this.cancel_button = new System.Windows.Forms.Button();
			this.ok_button = new System.Windows.Forms.Button();
			this.TabConfig.SuspendLayout();
			this.sssConfigurationTabPage.SuspendLayout();
			this.proxyConfigurationTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.portUpDown)).BeginInit();
			this.ribbonConfigurationTabPage.SuspendLayout();
			this.networkConfigTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.serverPortNumericUpDown)).BeginInit();
			this.logTabPage.SuspendLayout();
			this.tabEncryption.SuspendLayout();
			this.versioningTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.sizeVersionNumericUpDown)).BeginInit();
			this.SuspendLayout();
			// 
			// TabConfig
			// 
			this.TabConfig.Controls.Add(this.sssConfigurationTabPage);
			this.TabConfig.Controls.Add(this.proxyConfigurationTabPage);
			this.TabConfig.Controls.Add(this.ribbonConfigurationTabPage);
			this.TabConfig.Controls.Add(this.networkConfigTabPage);
			this.TabConfig.Controls.Add(this.logTabPage);
			this.TabConfig.Controls.Add(this.tabEncryption);
			this.TabConfig.Controls.Add(this.versioningTabPage);
			resources.ApplyResources(this.TabConfig, "TabConfig");
			this.TabConfig.Name = "TabConfig";
			this.TabConfig.SelectedIndex = 0;
			this.TabConfig.Tag = "TabConfig";
			// 
			// sssConfigurationTabPage
			// 
			this.sssConfigurationTabPage.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.sssConfigurationTabPage.Controls.Add(this.createAccountButton);
			this.sssConfigurationTabPage.Controls.Add(this.passwordTextBox);
			this.sssConfigurationTabPage.Controls.Add(this.label2);
			this.sssConfigurationTabPage.Controls.Add(this.userNameTextBox);
			this.sssConfigurationTabPage.Controls.Add(this.UserNameLabel);
			this.sssConfigurationTabPage.Controls.Add(this.restartNotifyLinkLabel);
			this.sssConfigurationTabPage.Controls.Add(this.cultureComboBox);
			this.sssConfigurationTabPage.Controls.Add(this.label3);
			this.sssConfigurationTabPage.Controls.Add(this.untrusted_cert);
			this.sssConfigurationTabPage.Controls.Add(this.serverAddress);
			this.sssConfigurationTabPage.Controls.Add(this.label1);
			this.sssConfigurationTabPage.Controls.Add(this.label4);
			resources.ApplyResources(this.sssConfigurationTabPage, "sssConfigurationTabPage");
			this.sssConfigurationTabPage.Name = "sssConfigurationTabPage";
			this.sssConfigurationTabPage.Tag = "";
			// 
			// createAccountButton
			// 
			resources.ApplyResources(this.createAccountButton, "createAccountButton");
			this.createAccountButton.FlatAppearance.BorderSize = 0;
			this.createAccountButton.Name = "createAccountButton";
			this.createAccountButton.Tag = "";
			this.createAccountButton.UseVisualStyleBackColor = true;
			this.createAccountButton.Click += new System.EventHandler(this.createAccountButton_Click);
			// 
			// passwordTextBox
			// 
			resources.ApplyResources(this.passwordTextBox, "passwordTextBox");
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.UseSystemPasswordChar = true;
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// userNameTextBox
			// 
			resources.ApplyResources(this.userNameTextBox, "userNameTextBox");
			this.userNameTextBox.Name = "userNameTextBox";
			// 
			// UserNameLabel
			// 
			resources.ApplyResources(this.UserNameLabel, "UserNameLabel");
			this.UserNameLabel.Name = "UserNameLabel";
			// 
			// restartNotifyLinkLabel
			// 
			resources.ApplyResources(this.restartNotifyLinkLabel, "restartNotifyLinkLabel");
			this.restartNotifyLinkLabel.Name = "restartNotifyLinkLabel";
			this.restartNotifyLinkLabel.TabStop = true;
			this.restartNotifyLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked_1);
			// 
			// cultureComboBox
			// 
			this.cultureComboBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.cultureComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			resources.ApplyResources(this.cultureComboBox, "cultureComboBox");
			this.cultureComboBox.FormattingEnabled = true;
			this.cultureComboBox.Name = "cultureComboBox";
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// untrusted_cert
			// 
			resources.ApplyResources(this.untrusted_cert, "untrusted_cert");
			this.untrusted_cert.Name = "untrusted_cert";
			this.untrusted_cert.UseVisualStyleBackColor = true;
			// 
			// serverAddress
			// 
			resources.ApplyResources(this.serverAddress, "serverAddress");
			this.serverAddress.FormattingEnabled = true;
			this.serverAddress.Items.AddRange(new object[] {
            resources.GetString("serverAddress.Items")});
			this.serverAddress.Name = "serverAddress";
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// proxyConfigurationTabPage
			// 
			this.proxyConfigurationTabPage.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.proxyConfigurationTabPage.Controls.Add(this.Domain);
			this.proxyConfigurationTabPage.Controls.Add(this.proxyDomainTextBox);
			this.proxyConfigurationTabPage.Controls.Add(this.password);
			this.proxyConfigurationTabPage.Controls.Add(this.userName);
			this.proxyConfigurationTabPage.Controls.Add(this.proxyPasswordTextBox);
			this.proxyConfigurationTabPage.Controls.Add(this.proxyUserNameTextBox);
			this.proxyConfigurationTabPage.Controls.Add(this.useCredentialsCheckBox);
			this.proxyConfigurationTabPage.Controls.Add(this.port);
			this.proxyConfigurationTabPage.Controls.Add(this.portUpDown);
			this.proxyConfigurationTabPage.Controls.Add(this.proxyTextBox);
			this.proxyConfigurationTabPage.Controls.Add(this.proxy);
			this.proxyConfigurationTabPage.Controls.Add(this.useProxy);
			resources.ApplyResources(this.proxyConfigurationTabPage, "proxyConfigurationTabPage");
			this.proxyConfigurationTabPage.Name = "proxyConfigurationTabPage";
			// 
			// Domain
			// 
			resources.ApplyResources(this.Domain, "Domain");
			this.Domain.Name = "Domain";
			// 
			// proxyDomainTextBox
			// 
			resources.ApplyResources(this.proxyDomainTextBox, "proxyDomainTextBox");
			this.proxyDomainTextBox.Name = "proxyDomainTextBox";
			// 
			// password
			// 
			resources.ApplyResources(this.password, "password");
			this.password.Name = "password";
			// 
			// userName
			// 
			resources.ApplyResources(this.userName, "userName");
			this.userName.Name = "userName";
			// 
			// proxyPasswordTextBox
			// 
			resources.ApplyResources(this.proxyPasswordTextBox, "proxyPasswordTextBox");
			this.proxyPasswordTextBox.Name = "proxyPasswordTextBox";
			this.proxyPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// proxyUserNameTextBox
			// 
			resources.ApplyResources(this.proxyUserNameTextBox, "proxyUserNameTextBox");
			this.proxyUserNameTextBox.Name = "proxyUserNameTextBox";
			// 
			// useCredentialsCheckBox
			// 
			resources.ApplyResources(this.useCredentialsCheckBox, "useCredentialsCheckBox");
			this.useCredentialsCheckBox.Name = "useCredentialsCheckBox";
			this.useCredentialsCheckBox.UseVisualStyleBackColor = true;
			this.useCredentialsCheckBox.CheckedChanged += new System.EventHandler(this.useCredentialsCheckBox_CheckedChanged);
			// 
			// port
			// 
			resources.ApplyResources(this.port, "port");
			this.port.Name = "port";
			// 
			// portUpDown
			// 
			resources.ApplyResources(this.portUpDown, "portUpDown");
			this.portUpDown.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
			this.portUpDown.Name = "portUpDown";
			// 
			// proxyTextBox
			// 
			resources.ApplyResources(this.proxyTextBox, "proxyTextBox");
			this.proxyTextBox.Name = "proxyTextBox";
			// 
			// proxy
			// 
			resources.ApplyResources(this.proxy, "proxy");
			this.proxy.Name = "proxy";
			// 
			// useProxy
			// 
			resources.ApplyResources(this.useProxy, "useProxy");
			this.useProxy.Name = "useProxy";
			this.useProxy.UseVisualStyleBackColor = true;
			this.useProxy.CheckedChanged += new System.EventHandler(this.useProxy_CheckedChanged);
			// 
			// ribbonConfigurationTabPage
			// 
			resources.ApplyResources(this.ribbonConfigurationTabPage, "ribbonConfigurationTabPage");
			this.ribbonConfigurationTabPage.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.ribbonConfigurationTabPage.Controls.Add(this.tspaceDescription);
			this.ribbonConfigurationTabPage.Controls.Add(this.tspaceEnabled);
			this.ribbonConfigurationTabPage.Controls.Add(this.tspaceTitle);
			this.ribbonConfigurationTabPage.Controls.Add(this.label15);
			this.ribbonConfigurationTabPage.Controls.Add(this.label14);
			this.ribbonConfigurationTabPage.Controls.Add(this.enableFullRibbonCheckBox);
			this.ribbonConfigurationTabPage.Controls.Add(this.label13);
			this.ribbonConfigurationTabPage.Controls.Add(this.autoHighlightsEnabled);
			this.ribbonConfigurationTabPage.Controls.Add(this.label12);
			this.ribbonConfigurationTabPage.Controls.Add(this.sharingEnableLabel);
			this.ribbonConfigurationTabPage.Controls.Add(this.enableSharingCheckBox);
			this.ribbonConfigurationTabPage.Controls.Add(this.label5);
			this.ribbonConfigurationTabPage.Controls.Add(this.formEnableTitle);
			this.ribbonConfigurationTabPage.Controls.Add(this.formEnableLabel);
			this.ribbonConfigurationTabPage.Controls.Add(this.formEnabled);
			this.ribbonConfigurationTabPage.Name = "ribbonConfigurationTabPage";
			// 
			// tspaceDescription
			// 
			resources.ApplyResources(this.tspaceDescription, "tspaceDescription");
			this.tspaceDescription.Name = "tspaceDescription";
			// 
			// tspaceEnabled
			// 
			resources.ApplyResources(this.tspaceEnabled, "tspaceEnabled");
			this.tspaceEnabled.Checked = true;
			this.tspaceEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
			this.tspaceEnabled.Name = "tspaceEnabled";
			this.tspaceEnabled.UseVisualStyleBackColor = true;
			// 
			// tspaceTitle
			// 
			this.tspaceTitle.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.tspaceTitle, "tspaceTitle");
			this.tspaceTitle.Name = "tspaceTitle";
			// 
			// label15
			// 
			resources.ApplyResources(this.label15, "label15");
			this.label15.ForeColor = System.Drawing.SystemColors.ControlText;
			this.label15.Name = "label15";
			// 
			// label14
			// 
			this.label14.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.label14, "label14");
			this.label14.Name = "label14";
			// 
			// enableFullRibbonCheckBox
			// 
			resources.ApplyResources(this.enableFullRibbonCheckBox, "enableFullRibbonCheckBox");
			this.enableFullRibbonCheckBox.Name = "enableFullRibbonCheckBox";
			this.enableFullRibbonCheckBox.UseVisualStyleBackColor = true;
			this.enableFullRibbonCheckBox.CheckedChanged += new System.EventHandler(this.enableFullRibbonCheckBox_CheckedChanged);
			// 
			// label13
			// 
			resources.ApplyResources(this.label13, "label13");
			this.label13.Name = "label13";
			// 
			// autoHighlightsEnabled
			// 
			resources.ApplyResources(this.autoHighlightsEnabled, "autoHighlightsEnabled");
			this.autoHighlightsEnabled.Checked = true;
			this.autoHighlightsEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
			this.autoHighlightsEnabled.Name = "autoHighlightsEnabled";
			this.autoHighlightsEnabled.UseVisualStyleBackColor = true;
			// 
			// label12
			// 
			this.label12.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.label12, "label12");
			this.label12.Name = "label12";
			// 
			// sharingEnableLabel
			// 
			resources.ApplyResources(this.sharingEnableLabel, "sharingEnableLabel");
			this.sharingEnableLabel.ForeColor = System.Drawing.SystemColors.ControlText;
			this.sharingEnableLabel.Name = "sharingEnableLabel";
			// 
			// enableSharingCheckBox
			// 
			resources.ApplyResources(this.enableSharingCheckBox, "enableSharingCheckBox");
			this.enableSharingCheckBox.Name = "enableSharingCheckBox";
			this.enableSharingCheckBox.UseVisualStyleBackColor = true;
			// 
			// label5
			// 
			this.label5.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.label5, "label5");
			this.label5.Name = "label5";
			// 
			// formEnableTitle
			// 
			this.formEnableTitle.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.formEnableTitle, "formEnableTitle");
			this.formEnableTitle.Name = "formEnableTitle";
			// 
			// formEnableLabel
			// 
			resources.ApplyResources(this.formEnableLabel, "formEnableLabel");
			this.formEnableLabel.Name = "formEnableLabel";
			// 
			// formEnabled
			// 
			resources.ApplyResources(this.formEnabled, "formEnabled");
			this.formEnabled.Name = "formEnabled";
			this.formEnabled.UseVisualStyleBackColor = true;
			// 
			// networkConfigTabPage
			// 
			this.networkConfigTabPage.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.networkConfigTabPage.Controls.Add(this.useHttps);
			this.networkConfigTabPage.Controls.Add(this.serverIPAdressTextBox);
			this.networkConfigTabPage.Controls.Add(this.label8);
			this.networkConfigTabPage.Controls.Add(this.serverPortNumericUpDown);
			this.networkConfigTabPage.Controls.Add(this.label9);
			resources.ApplyResources(this.networkConfigTabPage, "networkConfigTabPage");
			this.networkConfigTabPage.Name = "networkConfigTabPage";
			// 
			// useHttps
			// 
			resources.ApplyResources(this.useHttps, "useHttps");
			this.useHttps.Name = "useHttps";
			this.useHttps.UseVisualStyleBackColor = true;
			// 
			// serverIPAdressTextBox
			// 
			resources.ApplyResources(this.serverIPAdressTextBox, "serverIPAdressTextBox");
			this.serverIPAdressTextBox.Name = "serverIPAdressTextBox";
			// 
			// label8
			// 
			resources.ApplyResources(this.label8, "label8");
			this.label8.Name = "label8";
			// 
			// serverPortNumericUpDown
			// 
			resources.ApplyResources(this.serverPortNumericUpDown, "serverPortNumericUpDown");
			this.serverPortNumericUpDown.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
			this.serverPortNumericUpDown.Name = "serverPortNumericUpDown";
			// 
			// label9
			// 
			resources.ApplyResources(this.label9, "label9");
			this.label9.Name = "label9";
			// 
			// logTabPage
			// 
			this.logTabPage.Controls.Add(this.sendLogButton);
			this.logTabPage.Controls.Add(this.saveLogButton);
			resources.ApplyResources(this.logTabPage, "logTabPage");
			this.logTabPage.Name = "logTabPage";
			// 
			// sendLogButton
			// 
			resources.ApplyResources(this.sendLogButton, "sendLogButton");
			this.sendLogButton.Name = "sendLogButton";
			this.sendLogButton.UseVisualStyleBackColor = true;
			this.sendLogButton.Click += new System.EventHandler(this.sendLogButton_Click);
			// 
			// saveLogButton
			// 
			resources.ApplyResources(this.saveLogButton, "saveLogButton");
			this.saveLogButton.Name = "saveLogButton";
			this.saveLogButton.UseVisualStyleBackColor = true;
			this.saveLogButton.Click += new System.EventHandler(this.saveLogButton_Click);
			// 
			// tabEncryption
			// 
			this.tabEncryption.Controls.Add(this.label11);
			this.tabEncryption.Controls.Add(this.label10);
			this.tabEncryption.Controls.Add(this.exportPrivateKeyButton);
			this.tabEncryption.Controls.Add(this.importPrivateKeyButton);
			resources.ApplyResources(this.tabEncryption, "tabEncryption");
			this.tabEncryption.Name = "tabEncryption";
			this.tabEncryption.UseVisualStyleBackColor = true;
			// 
			// label11
			// 
			resources.ApplyResources(this.label11, "label11");
			this.label11.Name = "label11";
			// 
			// label10
			// 
			this.label10.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.label10, "label10");
			this.label10.Name = "label10";
			// 
			// exportPrivateKeyButton
			// 
			resources.ApplyResources(this.exportPrivateKeyButton, "exportPrivateKeyButton");
			this.exportPrivateKeyButton.Name = "exportPrivateKeyButton";
			this.exportPrivateKeyButton.UseVisualStyleBackColor = true;
			this.exportPrivateKeyButton.Click += new System.EventHandler(this.exportPrivateKeyButton_Click);
			// 
			// importPrivateKeyButton
			// 
			resources.ApplyResources(this.importPrivateKeyButton, "importPrivateKeyButton");
			this.importPrivateKeyButton.Name = "importPrivateKeyButton";
			this.importPrivateKeyButton.UseVisualStyleBackColor = true;
			this.importPrivateKeyButton.Click += new System.EventHandler(this.importPrivateKeyButton_Click);
			// 
			// versioningTabPage
			// 
			this.versioningTabPage.Controls.Add(this.label7);
			this.versioningTabPage.Controls.Add(this.sizeVersionNumericUpDown);
			this.versioningTabPage.Controls.Add(this.label6);
			this.versioningTabPage.Controls.Add(this.versioningEnableTitle);
			this.versioningTabPage.Controls.Add(this.enableAutomaticVersionCheckBox);
			this.versioningTabPage.Controls.Add(this.enableVersionCheckBox);
			resources.ApplyResources(this.versioningTabPage, "versioningTabPage");
			this.versioningTabPage.Name = "versioningTabPage";
			this.versioningTabPage.UseVisualStyleBackColor = true;
			// 
			// label7
			// 
			resources.ApplyResources(this.label7, "label7");
			this.label7.Name = "label7";
			// 
			// sizeVersionNumericUpDown
			// 
			resources.ApplyResources(this.sizeVersionNumericUpDown, "sizeVersionNumericUpDown");
			this.sizeVersionNumericUpDown.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
			this.sizeVersionNumericUpDown.Name = "sizeVersionNumericUpDown";
			// 
			// label6
			// 
			resources.ApplyResources(this.label6, "label6");
			this.label6.Name = "label6";
			// 
			// versioningEnableTitle
			// 
			this.versioningEnableTitle.BackColor = System.Drawing.SystemColors.ControlLight;
			resources.ApplyResources(this.versioningEnableTitle, "versioningEnableTitle");
			this.versioningEnableTitle.Name = "versioningEnableTitle";
			// 
			// enableAutomaticVersionCheckBox
			// 
			resources.ApplyResources(this.enableAutomaticVersionCheckBox, "enableAutomaticVersionCheckBox");
			this.enableAutomaticVersionCheckBox.Name = "enableAutomaticVersionCheckBox";
			this.enableAutomaticVersionCheckBox.UseVisualStyleBackColor = true;
			// 
			// enableVersionCheckBox
			// 
			resources.ApplyResources(this.enableVersionCheckBox, "enableVersionCheckBox");
			this.enableVersionCheckBox.Name = "enableVersionCheckBox";
			this.enableVersionCheckBox.UseVisualStyleBackColor = true;
			this.enableVersionCheckBox.CheckedChanged += new System.EventHandler(this.enableVersionCheckBox_CheckedChanged);
			// 
			// About
			// 
			resources.ApplyResources(this.About, "About");
			this.About.Name = "About";
			this.About.UseVisualStyleBackColor = true;
			this.About.Click += new System.EventHandler(this.About_Click);
			// 
			// reset_button
			// 
			resources.ApplyResources(this.reset_button, "reset_button");
			this.reset_button.Name = "reset_button";
			this.reset_button.UseVisualStyleBackColor = true;
			this.reset_button.Click += new System.EventHandler(this.reset_button_Click);
			// 
			// cancel_button
			// 
			this.cancel_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.cancel_button, "cancel_button");
			this.cancel_button.Name = "cancel_button";
			this.cancel_button.UseVisualStyleBackColor = true;
			// 
			// ok_button
			// 
			resources.ApplyResources(this.ok_button, "ok_button");
			this.ok_button.Name = "ok_button";
			this.ok_button.UseVisualStyleBackColor = true;
			this.ok_button.Click += new System.EventHandler(this.ok_button_Click);
			// 
			// ConfigureClientForm
			// 
			this.AcceptButton = this.ok_button;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.ControlLight;
			this.CancelButton = this.cancel_button;
			this.Controls.Add(this.About);
			this.Controls.Add(this.reset_button);
			this.Controls.Add(this.cancel_button);
			this.Controls.Add(this.ok_button);
			this.Controls.Add(this.TabConfig);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigureClientForm";
			this.TabConfig.ResumeLayout(false);
			this.sssConfigurationTabPage.ResumeLayout(false);
			this.sssConfigurationTabPage.PerformLayout();
			this.proxyConfigurationTabPage.ResumeLayout(false);
			this.proxyConfigurationTabPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.portUpDown)).EndInit();
			this.ribbonConfigurationTabPage.ResumeLayout(false);
			this.ribbonConfigurationTabPage.PerformLayout();
			this.networkConfigTabPage.ResumeLayout(false);
			this.networkConfigTabPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.serverPortNumericUpDown)).EndInit();
			this.logTabPage.ResumeLayout(false);
			this.tabEncryption.ResumeLayout(false);
			this.tabEncryption.PerformLayout();
			this.versioningTabPage.ResumeLayout(false);
			this.versioningTabPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.sizeVersionNumericUpDown)).EndInit();
			this.ResumeLayout(false);

		}
	}
}
