using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Lists the user's contacts and contact groups. On OK the addresses of the ticked contacts and
    /// of every member of the ticked groups are appended to the recipients of the form that opened
    /// it (ExportWBForm or the publish dialog's ConfigureOutObjectForm), skipping addresses already
    /// there. The contacts are read from the server in the constructor.
    /// </summary>
    public partial class AddressBookForm : Form
    {
        private Form parent;
        private List<string> contactEmails = new List<string>();
        private List<Core.AddressBookGroupObj> groups = new List<Core.AddressBookGroupObj>();

        public AddressBookForm(Form parent)
        {
            InitializeComponent();
            this.parent = parent;
            this.Text = Strings.SPREADSHEETSPACE;
            okButton.Text = Strings.OK;
            cancelButton.Text = Strings.CANCEL;

            // Each contact comes as "first,last,email".
            string[] addressBook = Core.getAddressBook();
            if (addressBook != null)
            {
                foreach (string contact in addressBook)
                {
                    string[] fields = contact.Split(',');
                    string email = fields[fields.Length - 1];
                    string name = fields.Length >= 3 ? (fields[0] + " " + fields[1]).Trim() : "";
                    contactEmails.Add(email);
                    contactsListBox.Items.Add(name == "" ? email : name + " <" + email + ">");
                }
            }

            Core.AddressBookGroupObj[] contactGroups = Core.getContactGroups();
            if (contactGroups != null)
            {
                foreach (Core.AddressBookGroupObj group in contactGroups)
                {
                    groups.Add(group);
                    groupsListBox.Items.Add(group.name);
                }
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                string recipients = GetRecipients();
                List<string> present = new List<string>();
                foreach (string to in recipients.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    present.Add(to.Trim().ToLower());
                }

                List<string> selected = new List<string>();
                foreach (int i in contactsListBox.CheckedIndices)
                {
                    selected.Add(contactEmails[i]);
                }
                foreach (int i in groupsListBox.CheckedIndices)
                {
                    if (groups[i].contactList == null)
                        continue;
                    foreach (Core.AddressBookContact contact in groups[i].contactList)
                    {
                        selected.Add(contact.emailAddress);
                    }
                }

                // Same separator as the "add sender" buttons of the two dialogs.
                foreach (string email in selected)
                {
                    if (present.Contains(email.ToLower()))
                        continue;
                    present.Add(email.ToLower());
                    recipients = recipients.Equals("") ? email : recipients + "; " + email;
                }
                SetRecipients(recipients);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in AddressBookForm okButton_Click", ex);
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private string GetRecipients()
        {
            if (parent is ExportWBForm)
                return ((ExportWBForm)parent).recipient.Text;
            return GetPublishRecipients();
        }

        private void SetRecipients(string recipients)
        {
            if (parent is ExportWBForm)
                ((ExportWBForm)parent).recipient.Text = recipients;
            else
                SetPublishRecipients(recipients);
        }

        // The publish dialog's recipients live in its WPF control. They are reached in methods of
        // their own so that the ExportWBForm path never loads the WPF types.
        private string GetPublishRecipients()
        {
            return ((ConfigureOutObjectForm)parent).ui.recipientTextBox.Text;
        }

        private void SetPublishRecipients(string recipients)
        {
            ((ConfigureOutObjectForm)parent).ui.recipientTextBox.Text = recipients;
        }
    }
}
