/*
 * Collects the settings for sharing part of the active Excel workbook as one object kind chosen by
 * ObjType, inside the WinForms form held in ParentForm. The constructor reads the current
 * selection into range, chartObject or wsChart and sets up the visible panels for the kind. The
 * range and sub-area pickers, RangeBox_TextChanged and the scheduling controls then update that
 * shared state as the user edits. RangeBox_TextChanged is the only place that computes isTable,
 * table and isFullSheet, and validation and sub-area handling both branch on them. OkButton_Click
 * runs ValidateSchedulingOptions (forms only) and ValidateForm, then builds scheduling options and
 * per-recipient co-edit sub-areas from the controls. It hands everything to
 * Functions.ConfigureOutObject and closes the host form unless the call returns -2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using BELLERO.ClientVSTO;
using Microsoft.Win32;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using BELLERO.Client.Common.Resources;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Interaction logic for ConfigureOutObjectFormNew_UI.xaml
    /// </summary>
    public partial class ConfigureOutObjectFormNew_UI : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The WinForms window tied to this control. Its TopMost flag is switched off while a
        /// progress bar or the address book is being prepared, and turned back on before this
        /// control's dialogs show. Calling Close on it ends the dialog from Cancel, from a finished
        /// submit and from the error path of OkButton_Click.
        /// </summary>
        public Form ParentForm { get; set; }

        /// <summary>
        /// Target cells, filled from the selection at start-up or by the range picker. It stays
        /// null when a chart is the target or the selection has several areas. ValidateForm rejects
        /// a null or multi-area range unless a chart was captured for a snapshot or view.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range range;
        /// <summary>
        /// Embedded chart chosen as the target. It is set only for SNAPSHOT and VIEW, when a chart
        /// or one of its parts was selected.
        /// </summary>
        public Microsoft.Office.Interop.Excel.ChartObject chartObject;
        /// <summary>
        /// Set when the active sheet is itself a chart sheet. In that case range stays null in a
        /// new control and the range-related controls are hidden.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Chart wsChart;
        /// <summary>
        /// Sub-range passed along with range to Functions.ConfigureOutObject. It is reset to range
        /// each time range is chosen, and UnlockedRangeButton_Click only narrows it to an area
        /// lying wholly inside range.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range unlockedRange;
        /// <summary>
        /// True when Functions.isTableRange reports the typed range as a table range, recomputed by
        /// RangeBox_TextChanged. It makes sub-areas use lists of column names and feeds the
        /// hidden-cell and external-reference checks.
        /// </summary>
        public bool isTable = false;
        /// <summary>
        /// True only when the typed range spans every row and every column of its worksheet. It
        /// hides the sub-area option and changes how hidden cells and tables are checked in
        /// ValidateForm.
        /// </summary>
        public bool isFullSheet = false;
        /// <summary>
        /// When isTable is true, the first list object on the sheet that intersects the typed
        /// range; otherwise null.
        /// </summary>
        public Microsoft.Office.Interop.Excel.ListObject table;
        /// <summary>
        /// Share kind passed to the constructor; panel choices, checks, progress text and success
        /// messages all branch on it.
        /// </summary>
        public ObjType type;

        /// <summary>
        /// Builds the dialog for one share kind. ParentForm must be set before InitializeComponent,
        /// because InitializeUI and ConfigureFormByType use it right away. InitializeUI can throw
        /// LanlerioException when the selection is not usable, so the caller has to handle a
        /// failure to construct.
        /// </summary>
        public ConfigureOutObjectFormNew_UI(ObjType type, string senderEmail, Form parentForm)
        {
            ParentForm = parentForm;
            InitializeComponent();
            this.type = type;
            InitializeUI(type, senderEmail);
        }

        /// <summary>
        /// Sets the title and the kind-specific controls, fills the sender box, then lays out the
        /// range panels and reads the selection. ConfigureFormByType must run before
        /// InitializeExcelObjects, because the latter collapses the range panels for a chart
        /// target, and running them the other way round would make those panels visible again.
        /// Exceptions from InitializeExcelObjects pass straight out to the constructor.
        /// </summary>
        private void InitializeUI(ObjType type, string senderEmail)
        {
            string formTitle = "";

            // Both optional panels start collapsed and are reopened only for FORM (scheduling) and
            // OUTBOUND (co-edit sub-areas).
            schedulePanel.Visibility = Visibility.Collapsed;
            coeditSubAreas.Visibility = Visibility.Collapsed;
            switch (type)
            {
                case ObjType.VIEW:
                    formTitle = Strings.CONFIGURE_MANUAL_EXPOSE_LABEL;
                    // The sender box becomes editable only for VIEW with the overlay feature on;
                    // OkButton_Click then takes the sender from this box instead of the active
                    // profile.
                    if (Configurator.userFeature.overlay == true)
                    {
                        senderTextBox.IsReadOnly = false;
                    }
                    break;
                case ObjType.FORM:
                    formTitle = Strings.CONFIGURE_PREPARE_FORM_LABEL;
                    schedulePanel.Visibility = Visibility.Visible;
                    // A new form's due date defaults to one day after now, and the weekly day
                    // boxes and day of month are synced to it. For example, a due date on a
                    // Tuesday the 14th ticks only the Tuesday box and puts 14 in the day-of-month
                    // box.
                    dueDate.SelectedDate = DateTime.Now.AddDays(1);
                    UpdateWeeklyCheckboxes();
                    UpdateMonthlyDay();
                    break;
                case ObjType.COEDIT:
                    formTitle = Strings.CONFIGURE_SHARE_WORKSHEET_LABEL;
                    break;
                case ObjType.SNAPSHOT:
                    formTitle = Strings.CONFIGURE_SNAPSHOT_LABEL;
                    break;
                case ObjType.SYNC:
                    formTitle = Strings.CONFIGURE_SYNC_WORKSHEET_LABEL;
                    break;
                case ObjType.OUTBOUND:
                    formTitle = Strings.CONFIGURE_COEDIT_WORKSHEET_LABEL;
                    coeditSubAreas.Visibility = Visibility.Visible;
                    break;
                default:
                    formTitle = "";
                    break;
            }

            typeLabel.Text = formTitle;
            senderTextBox.Text = senderEmail;

            ConfigureFormByType(type);
            InitializeExcelObjects();

            // Recipients can be typed only when the address book type is "LOCAL" and the address
            // book feature is on; in every other case the box is read-only. IsReadOnly blocks only
            // typing, so AddSenderToRecipient_Click can still write to the box.
            if (Configurator.userFeature.addressbookType != "LOCAL" || Configurator.userFeature.addressbook == false)
            {
                recipientTextBox.IsReadOnly = true;
            }
        }

        /// <summary>
        /// Reads the active workbook's selection into range, chartObject or wsChart. Any failure in
        /// this method, including a missing workbook, becomes
        /// LanlerioException(PARTIAL_RANGE_ERROR), and range is reset to null.
        /// </summary>
        private void InitializeExcelObjects()
        {
            try
            {
                // The workbook comes from Core.application here, while the range helpers further
                // down use Addin._excelApplication.
                Microsoft.Office.Interop.Excel.Workbook wb = Core.application.ActiveWorkbook;

                if (wb == null)
                {
                    Logger.Error("Exception in ConfigureOutObject");
                    throw new Exception();
                }
                Microsoft.Office.Interop.Excel.Chart elementChart = null;
                bool chartSelected = false;
                // Only a worksheet selection is inspected. A chart sheet is handled below, and any
                // other sheet type leaves all three targets unset.
                if (wb.ActiveSheet is Microsoft.Office.Interop.Excel.Worksheet)
                {
                    // The selection is read late-bound through dynamic, so its COM type is tested
                    // with is before use.
                    dynamic object_selected = ((dynamic)wb.ActiveSheet).Application.Selection;

                    if (object_selected is Microsoft.Office.Interop.Excel.ChartObject || object_selected is Microsoft.Office.Interop.Excel.Chart || object_selected is Microsoft.Office.Interop.Excel.ChartArea || object_selected is Microsoft.Office.Interop.Excel.PlotArea || object_selected is Microsoft.Office.Interop.Excel.ChartTitle)
                    {
                        // Chart selections become the target only for SNAPSHOT and VIEW. For other
                        // kinds chartSelected stays false and the selection reaches the Range
                        // conversion below, which fails for a chart part and ends in the catch as
                        // PARTIAL_RANGE_ERROR.
                        if (type == ObjType.SNAPSHOT || type == ObjType.VIEW)
                        {
                            if (object_selected is Microsoft.Office.Interop.Excel.ChartObject)
                            {
                                chartObject = object_selected;
                            }
                            else if (object_selected is Microsoft.Office.Interop.Excel.PlotArea)
                            {
                                // A plot area, chart area or title reports its chart as Parent.
                                // The chart's own Parent, the embedding ChartObject, is taken
                                // further down.
                                elementChart = (Microsoft.Office.Interop.Excel.Chart)object_selected.Parent;
                            }
                            else if (object_selected is Microsoft.Office.Interop.Excel.ChartArea)
                            {
                                elementChart = (Microsoft.Office.Interop.Excel.Chart)object_selected.Parent;
                            }
                            else if (object_selected is Microsoft.Office.Interop.Excel.ChartTitle)
                            {
                                elementChart = (Microsoft.Office.Interop.Excel.Chart)object_selected.Parent;
                            }
                            else if (object_selected is Microsoft.Office.Interop.Excel.Chart)
                            {
                                elementChart = object_selected;
                            }

                            if (elementChart != null)
                            {
                                chartObject = elementChart.Parent;
                            }
                            // The chart becomes the only target: wsChart and range are cleared,
                            // and the range, formula and automatic controls are hidden because
                            // they apply only to cell ranges.
                            wsChart = null;
                            range = null;

                            automaticCheckBox.Visibility = Visibility.Collapsed;
                            rangePanel.Visibility = Visibility.Collapsed;
                            exportFormulasCheckBox.Visibility = Visibility.Collapsed;
                            unlockedRangePanel.Visibility = Visibility.Collapsed;

                            // A chart shared as a VIEW shows an extra warning label; a SNAPSHOT
                            // does not.
                            if (type == ObjType.VIEW)
                            {
                                chartWarningLabel.Visibility = Visibility.Visible;
                            }
                            chartSelected = true;
                        }
                    }
                    else if (object_selected is Microsoft.Office.Interop.Excel.Rectangle)
                    {
                        // A rectangle shape is rejected for snapshots and views. For other kinds
                        // it falls through to the Range conversion, which fails and reaches the
                        // catch.
                        if (type == ObjType.SNAPSHOT || type == ObjType.VIEW)
                        {
                            Logger.Error("not supported chart");
                            throw new LanlerioException(Strings.PARTIAL_RANGE_ERROR);
                        }
                    }

                    // A selection with more than one area leaves range unchanged instead of
                    // failing, and ValidateForm reports it later as VALIDATION_MULTIPLE_RANGE.
                    if (chartSelected == false)
                    {
                        Microsoft.Office.Interop.Excel.Range range_selected = object_selected;
                        if (range_selected.Areas.Count == 1)
                        {
                            this.range = range_selected;
                        }
                    }
                }
                else if (wb.ActiveSheet is Microsoft.Office.Interop.Excel.Chart)
                {
                    // A chart sheet is taken as wsChart for every kind, and ValidateForm accepts
                    // it as the target only for SNAPSHOT and VIEW.
                    this.wsChart = wb.ActiveSheet;
                    automaticCheckBox.Visibility = Visibility.Collapsed;
                    rangePanel.Visibility = Visibility.Collapsed;
                    exportFormulasCheckBox.Visibility = Visibility.Collapsed;
                    unlockedRangePanel.Visibility = Visibility.Collapsed;

                    if (type == ObjType.VIEW)
                    {
                        chartWarningLabel.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception except)
            {
                // The LanlerioException thrown for a rectangle is caught here too and replaced by
                // a new one with the same message.
                Logger.Error("Error initializing Excel objects", except);
                range = null;
                throw new LanlerioException(Strings.PARTIAL_RANGE_ERROR);
            }

            // The unlocked area defaults to the whole target range, so for a chart target both are
            // null.
            unlockedRange = range;
            UpdateRangeDisplay();
        }

        /// <summary>
        /// Shows range and unlockedRange as addresses in the two boxes. It is called after every
        /// change to either field in this class, so the boxes follow the fields.
        /// </summary>
        private void UpdateRangeDisplay()
        {
            ClientUtil.ShowRangeAddress(range, rangeBox_WinForm_Placeholder());
            ClientUtil.ShowRangeAddress(unlockedRange, unlockedRangeBox_WinForm_Placeholder());

            rangeBox.Text = GetRangeAddress(range);
            unlockedRangeBox.Text = GetRangeAddress(unlockedRange);
        }

        /// <summary>
        /// Returns the absolute external A1 address, which carries the workbook and sheet name, for
        /// example "[Book.xlsx]Sheet1!$A$1:$B$2", so GetRangeFromFullAddress can later turn the
        /// text back into a range. A null range or a COM failure gives an empty string.
        /// </summary>
        private string GetRangeAddress(Microsoft.Office.Interop.Excel.Range r)
        {
            if (r == null) return "";
            try
            {
                return r.get_Address(true, true, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true);
            }
            catch
            {
                return "";
            }
        }

        private System.Windows.Forms.TextBox rangeBox_WinForm_Placeholder()
        {
            return new System.Windows.Forms.TextBox();
        }

        private System.Windows.Forms.TextBox unlockedRangeBox_WinForm_Placeholder()
        {
            return new System.Windows.Forms.TextBox();
        }

        /// <summary>
        /// Sets the default layout (range panel shown; unlocked panel, formulas box and automatic
        /// box hidden) and then adds the pieces each kind needs. Any error, including a null
        /// ParentForm, is only logged, so the layout may be left partly applied.
        /// </summary>
        private void ConfigureFormByType(ObjType type)
        {
            try
            {
                // The host form is kept above other windows while the dialog is open.
                ParentForm.TopMost = true;
                automaticCheckBox.Visibility = Visibility.Collapsed;
                rangePanel.Visibility = Visibility.Visible;
                unlockedRangePanel.Visibility = Visibility.Collapsed;
                exportFormulasCheckBox.Visibility = Visibility.Collapsed;

                switch (type)
                {
                    case ObjType.VIEW:
                        // Only VIEW and SYNC offer the export-formulas option.
                        exportFormulasCheckBox.Visibility = Visibility.Visible;
                        break;
                    case ObjType.FORM:
                        // Only FORM shows the automatic box, so AutomaticCheckBox_Changed is
                        // normally reached for forms.
                        automaticCheckBox.Visibility = Visibility.Visible;
                        break;
                    case ObjType.SYNC:
                        // SYNC hides the range picker and keeps the formulas option.
                        rangePanel.Visibility = Visibility.Collapsed;
                        exportFormulasCheckBox.Visibility = Visibility.Visible;
                        break;
                    // OUTBOUND, like COEDIT and SNAPSHOT, keeps only the default range panel.
                    case ObjType.OUTBOUND:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in configureFormByType()", ex);
            }
        }

        /// <summary>
        /// Recomputes isTable, table and isFullSheet from the text in the range box and decides
        /// whether the co-edit sub-area option is offered. ValidateForm, the sub-area buttons and
        /// OkButton_Click all read these three fields.
        /// </summary>
        private void RangeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An address that cannot be resolved, such as a partial one typed by hand, makes
            // GetRangeFromFullAddress throw. That is logged and treated like a null result.
            Microsoft.Office.Interop.Excel.Range selectedRange = null;
            try
            {
                selectedRange = GetRangeFromFullAddress(Addin._excelApplication, rangeBox.Text);
            }
            catch (Exception ex)
            {
                Logger.Error("Error resolving range address", ex);
            }

            // Any edit to the range clears the sub-area option, so sub-areas have to be switched
            // on again for the new range.
            enableCoeditSubAreas.IsChecked = false;

            // An unresolved address hides the sub-area option and leaves isTable, table and
            // isFullSheet at their previous values.
            if (selectedRange == null)
            {
                enableCoeditSubAreas.Visibility = Visibility.Collapsed;
                return;
            }

            isTable = Functions.isTableRange(selectedRange.Worksheet, selectedRange);
            if (isTable == true)
            {
                var ws = selectedRange.Worksheet;
                // When several tables intersect the range, only the first in ListObjects order is
                // kept. ValidateForm's own scan for several tables runs only when isTable is
                // false.
                table = ws.ListObjects.Cast<ListObject>().FirstOrDefault(t => Addin._excelApplication.Intersect(t.Range, selectedRange) != null);
            }
            else
            {
                table = null;
            }
            // A whole-column selection such as A:A matches the sheet's row count but not its
            // column count, so it is not a full sheet.
            isFullSheet = selectedRange.Rows.Count == selectedRange.Worksheet.Rows.Count && selectedRange.Columns.Count == selectedRange.Worksheet.Columns.Count;

            // Sub-areas are offered for any resolved range that is not the whole sheet.
            bool showEnableCoeditSubAreas = (isFullSheet == false);

            enableCoeditSubAreas.Visibility = showEnableCoeditSubAreas ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces range with the picked range and resets the unlocked area to the same range,
        /// discarding an earlier narrower choice. If the prompt returns null, both fields become
        /// null. A thrown exception is only logged and leaves both fields as they were.
        /// </summary>
        private void RangeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                range = ClientUtil.PromptForRangeAddress(ParentForm, Strings.MSGBOX_TITLE, Strings.SELECT_RANGE);
                unlockedRange = range;
                UpdateRangeDisplay();
            }
            catch (Exception ex)
            {
                Logger.Error("Error selecting range", ex);
            }
        }

        /// <summary>
        /// Accepts the picked area only if every one of its cells lies inside range: the
        /// intersection must exist and hold as many cells as the pick. For example, with range
        /// A1:D10, B2:C3 intersects in 4 of 4 cells and is taken, while C2:E3 intersects only in
        /// C2:D3, 4 of 6 cells, and is ignored. A rejected or cancelled pick, or a null main range,
        /// changes nothing and shows no message.
        /// </summary>
        private void UnlockedRangeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Range unlockedRange = ClientUtil.PromptForRangeAddress(ParentForm, Strings.MSGBOX_TITLE, Strings.SELECT_RANGE);
                
                // Validate that unlocked range is within the main range
                if (range != null && unlockedRange != null)
                {
                    // Intersect across two different worksheets raises an error, which lands in
                    // the catch and is only logged.
                    var intersection = range.Worksheet.Application.Intersect(range, unlockedRange);
                    if (intersection != null && intersection.Count == unlockedRange.Count)
                    {
                        this.unlockedRange = unlockedRange;
                        UpdateRangeDisplay();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error selecting unlocked range", ex);
            }
        }

        /// <summary>
        /// Appends the sender to the recipient list with a "; " separator, or puts it in the box
        /// when the list is empty. The presence test is a plain case-sensitive substring check, so
        /// the sender is not added when its exact text already appears anywhere in the list.
        /// </summary>
        private void AddSenderToRecipient_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!recipientTextBox.Text.Contains(senderTextBox.Text))
                {
                    if (string.IsNullOrEmpty(recipientTextBox.Text))
                    {
                        recipientTextBox.Text = senderTextBox.Text;
                    }
                    else
                    {
                        recipientTextBox.Text += "; " + senderTextBox.Text;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error adding sender to recipient", ex);
            }
        }

        /// <summary>
        /// Shows the progress bar while AddressBookForm is constructed, then closes it before
        /// showing the address book modally. TopMost is off while the bar is up and back on before
        /// ShowDialog. The finally block repeats the cursor reset, the progress bar close and
        /// TopMost, so the host form returns to its normal state after a failure at any step. On
        /// success the progress bar is closed twice.
        /// </summary>
        private void AddressBook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ParentForm.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                ParentForm.TopMost = false;

                ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_ADDRESSBOOK);

                AddressBookForm addressBookForm = new AddressBookForm(ParentForm);
                addressBookForm.StartPosition = FormStartPosition.CenterParent;
                
                ProgressBarHandler.CloseProgressBar();
                ParentForm.TopMost = true;

                addressBookForm.ShowDialog();
                ParentForm.Cursor = System.Windows.Forms.Cursors.Default;
            }
            catch (Exception ex)
            {
                // Errors are logged and passed to Error.HandleException with the host form as
                // owner, and the finally block then restores the form.
                Logger.Error("Error opening address book", ex);
                BELLERO.Client.Common.Error.HandleException(ex, ParentForm);
            }
            finally
            {
                ParentForm.Cursor = System.Windows.Forms.Cursors.Default;
                ProgressBarHandler.CloseProgressBar();
                ParentForm.TopMost = true;
            }
        }

        /// <summary>
        /// For kinds other than FORM, ticking the box without the useAutomatic feature unticks it
        /// again and shows an upgrade notice. Any other ticking shows the data warning, and
        /// unticking shows nothing.
        /// </summary>
        private void AutomaticCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (automaticCheckBox.IsChecked == true && type != ObjType.FORM && Configurator.userFeature.useAutomatic == false)
                {
                    // The box is unticked before the notice appears, so it does not stay ticked
                    // for an account without the feature.
                    automaticCheckBox.IsChecked = false;

                    // The notice gets a mailto link only when supportMail is set. The address is
                    // lowercased and the subject is percent-escaped with Uri.EscapeDataString;
                    // with supportMail null the link is null.
                    string supportEmailLink = Configurator.userFeature.supportMail != null ? "mailto:" + Configurator.userFeature.supportMail.ToLower() + "?Subject=" + Uri.EscapeDataString(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.UpgradeAccountEmailSubject) : null;
                    CustomMessageBox upgradeAccount = new CustomMessageBox(Strings.UPGRADE_YOUR_ACCOUNT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false, supportEmailLink);
                    upgradeAccount.ShowDialog();
                }
                else if (automaticCheckBox.IsChecked == true)
                {
                    CustomMessageBox warning = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                    warning.ShowDialog();
                    warning.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in automaticCheckBox_CheckedChanged", ex);
            }
        }

        private void RecipientTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the options panel for the recurrence chosen, read from the item's Tag, and shows
        /// the end-of-recurrence panel for "Weekly", "Monthly" and "Annual". Any other tag,
        /// including "None" or no selection at all, hides all of them.
        /// </summary>
        private void RecurrenceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while the control is still being built can arrive before
            // these named panels are assigned, so the handler returns until all four exist.
            if (weeklyOptionsPanel == null || monthlyOptionsPanel == null || annualOptionsPanel == null || endRecurrencePanel == null)
                return;

            var selectedItem = recurrenceComboBox.SelectedItem as ComboBoxItem;
            string recurrenceType = selectedItem?.Tag?.ToString();

            weeklyOptionsPanel.Visibility = Visibility.Collapsed;
            monthlyOptionsPanel.Visibility = Visibility.Collapsed;
            annualOptionsPanel.Visibility = Visibility.Collapsed;
            endRecurrencePanel.Visibility = Visibility.Visible;

            switch (recurrenceType)
            {
                case "Weekly":
                    weeklyOptionsPanel.Visibility = Visibility.Visible;
                    break;
                case "Monthly":
                    monthlyOptionsPanel.Visibility = Visibility.Visible;
                    break;
                case "Annual":
                    annualOptionsPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    endRecurrencePanel.Visibility = Visibility.Collapsed;
                    break;
            }

            // When no end date has been picked yet, it defaults to one month after the due date. A
            // later change of the due date does not move it.
            if (!endByDate.SelectedDate.HasValue && dueDate.SelectedDate.HasValue)
            {
                endByDate.SelectedDate = dueDate.SelectedDate.Value.AddMonths(1);
            }
        }

        /// <summary>
        /// Rejects any typed text that contains a non-digit, so a minus sign or a letter cannot be
        /// typed into the box.
        /// </summary>
        private void RepeatInterval_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Forces the interval to a whole number of at least 1. "0" becomes "1", and an empty box
        /// or text that does not parse as an int, such as a number too large for int, also becomes
        /// "1". The caret moves to the end after each rewrite. Setting Text raises TextChanged
        /// again, but "1" passes both tests, so the rewriting stops there.
        /// </summary>
        private void RepeatInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null)
            {
                if (int.TryParse(textBox.Text, out int value))
                {
                    if (value < 1)
                    {
                        textBox.Text = "1";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                }
                else
                {
                    textBox.Text = "1";
                    textBox.CaretIndex = textBox.Text.Length;
                }
            }
        }

        /// <summary>
        /// Clamps the day of month to 1..31: "0" becomes "1", "45" becomes "31", and empty or
        /// non-numeric text becomes "1". The bound is 31 for every month, the same range that
        /// ValidateSchedulingOptions checks.
        /// </summary>
        private void DayOfMonth_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null)
            {
                if (int.TryParse(textBox.Text, out int value))
                {
                    if (value < 1)
                    {
                        textBox.Text = "1";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                    else if (value > 31)
                    {
                        textBox.Text = "31";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                }
                else
                {
                    textBox.Text = "1";
                    textBox.CaretIndex = textBox.Text.Length;
                }
            }
        }

        /// <summary>
        /// Each change of the due date resets the weekly day boxes and the day of month to match
        /// the new date, overwriting choices the user made.
        /// </summary>
        private void DueDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWeeklyCheckboxes();
            UpdateMonthlyDay();
        }

        /// <summary>
        /// Returns early while no date is set or before dayOfMonthTextBox exists, so it can run
        /// from InitializeUI and from the date handler in either order.
        /// </summary>
        private void UpdateMonthlyDay()
        {
            if (!dueDate.SelectedDate.HasValue || dayOfMonthTextBox == null)
                return;

            DateTime selectedDate = dueDate.SelectedDate.Value;
            int dayOfMonth = selectedDate.Day;
            dayOfMonthTextBox.Text = dayOfMonth.ToString();
        }

        /// <summary>
        /// Leaves exactly one weekday box ticked: the due date's own day. The mondayCheckBox null
        /// test stands in for all seven boxes, which are used together.
        /// </summary>
        private void UpdateWeeklyCheckboxes()
        {
            if (!dueDate.SelectedDate.HasValue || mondayCheckBox == null)
                return;

            DateTime selectedDate = dueDate.SelectedDate.Value;
            DayOfWeek dayOfWeek = selectedDate.DayOfWeek;

            // Uncheck all day checkboxes
            mondayCheckBox.IsChecked = false;
            tuesdayCheckBox.IsChecked = false;
            wednesdayCheckBox.IsChecked = false;
            thursdayCheckBox.IsChecked = false;
            fridayCheckBox.IsChecked = false;
            saturdayCheckBox.IsChecked = false;
            sundayCheckBox.IsChecked = false;

            // Check the appropriate day checkbox
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    mondayCheckBox.IsChecked = true;
                    break;
                case DayOfWeek.Tuesday:
                    tuesdayCheckBox.IsChecked = true;
                    break;
                case DayOfWeek.Wednesday:
                    wednesdayCheckBox.IsChecked = true;
                    break;
                case DayOfWeek.Thursday:
                    thursdayCheckBox.IsChecked = true;
                    break;
                case DayOfWeek.Friday:
                    fridayCheckBox.IsChecked = true;
                    break;
                case DayOfWeek.Saturday:
                    saturdayCheckBox.IsChecked = true;
                    break;
                case DayOfWeek.Sunday:
                    sundayCheckBox.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Checks the FORM scheduling inputs in order and stops at the first problem, marking the
        /// related controls with a red border and showing one message. All error borders are
        /// cleared first, so earlier marks disappear even when scheduling is off and the method
        /// returns true at once.
        /// </summary>
        private bool ValidateSchedulingOptions()
        {
            ClearErrorState(dueDate);
            ClearErrorState(dueHour);
            ClearErrorState(dueMinute);
            ClearErrorState(endByDate);
            ClearErrorState(repeatWeeklyInterval);
            ClearErrorState(dayOfMonthTextBox);
            ClearErrorState(repeatMonthlyInterval);
            ClearErrorState(repeatAnnualInterval);

            if (enableSchedulingOptions.IsChecked != true)
            {
                return true;
            }

            DateTime localDueDateTime;
            try
            {
                // The due moment is the picked date combined with the hour and minute shown in the
                // two combo boxes. A missing date or a missing combo selection throws here and is
                // reported by the catch as an invalid due date.
                DateTime dueDateValue = dueDate.SelectedDate.Value;
                int dueHourValue = int.Parse(((ComboBoxItem)dueHour.SelectedItem).Content.ToString());
                int dueMinuteValue = int.Parse(((ComboBoxItem)dueMinute.SelectedItem).Content.ToString());
                localDueDateTime = new DateTime(dueDateValue.Year, dueDateValue.Month, dueDateValue.Day, dueHourValue, dueMinuteValue, 0);

                // The due moment must be strictly later than the local clock; a time equal to now
                // fails.
                if (localDueDateTime <= DateTime.Now)
                {
                    SetErrorState(dueDate);
                    SetErrorState(dueHour);
                    SetErrorState(dueMinute);
                    new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_DueDateInFuture, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                    return false;
                }
            }
            catch
            {
                SetErrorState(dueDate);
                new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_ValidDueDate, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            // No selection counts as "None", which skips every recurrence check.
            var recTag = (recurrenceComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
            if (recTag != "None")
            {
                if (recTag == "Weekly")
                {
                    if (!int.TryParse(repeatWeeklyInterval.Text, out int wv) || wv < 1)
                    {
                        SetErrorState(repeatWeeklyInterval);
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_WeeklyInterval, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                    // At least one weekday must be ticked. This case shows a message but marks no
                    // border.
                    if (mondayCheckBox.IsChecked != true && tuesdayCheckBox.IsChecked != true && wednesdayCheckBox.IsChecked != true && thursdayCheckBox.IsChecked != true && fridayCheckBox.IsChecked != true && saturdayCheckBox.IsChecked != true && sundayCheckBox.IsChecked != true)
                    {
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_WeeklyDaySelection, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                }
                else if (recTag == "Monthly")
                {
                    if (!int.TryParse(repeatMonthlyInterval.Text, out int mv) || mv < 1)
                    {
                        SetErrorState(repeatMonthlyInterval);
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_MonthlyInterval, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                    // Same 1..31 range that DayOfMonth_TextChanged enforces; 31 is accepted
                    // whatever the month.
                    if (!int.TryParse(dayOfMonthTextBox.Text, out int dm) || dm < 1 || dm > 31)
                    {
                        SetErrorState(dayOfMonthTextBox);
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_MonthlyDay, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                }
                else if (recTag == "Annual")
                {
                    if (!int.TryParse(repeatAnnualInterval.Text, out int av) || av < 1)
                    {
                        SetErrorState(repeatAnnualInterval);
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_AnnualInterval, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                }

                // Only the end-by-date choice has checks; any other end choice is accepted as it
                // is.
                if (endDateRadioButton.IsChecked == true)
                {
                    if (endByDate.SelectedDate == null)
                    {
                        SetErrorState(endByDate);
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_EndDateSelection, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                    // The end date is compared by date only, so an end date on the due day itself
                    // passes.
                    if (endByDate.SelectedDate.Value.Date < localDueDateTime.Date)
                    {
                        SetErrorState(endByDate);
                        new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_EndDateAfterDueDate, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Marks a control with a 1-pixel red border set as local values, which take precedence
        /// over any border from its style until ClearErrorState runs.
        /// </summary>
        private void SetErrorState(System.Windows.Controls.Control control)
        {
            control.BorderBrush = System.Windows.Media.Brushes.Red;
            control.BorderThickness = new System.Windows.Thickness(1);
        }

        /// <summary>
        /// ClearValue removes the local border values, so the control falls back to its style or
        /// default border.
        /// </summary>
        private void ClearErrorState(System.Windows.Controls.Control control)
        {
            control.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            control.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
        }

        /// <summary>
        /// Checks in a fixed order: recipients, description, target range, sheet protection, hidden
        /// cells, and external references. The first failure shows its message and returns false. A
        /// "No" answer to a hidden-cells prompt throws LanlerioAbortException instead, which
        /// OkButton_Click's catch handles.
        /// </summary>
        private bool ValidateForm()
        {
            // Only these three controls are reset here; ValidateSchedulingOptions resets the
            // scheduling controls.
            ClearErrorState(recipientTextBox);
            ClearErrorState(descriptionTextBox);
            ClearErrorState(rangeButton);

            if (string.IsNullOrWhiteSpace(recipientTextBox.Text))
            {
                SetErrorState(recipientTextBox);
                new CustomMessageBox(Strings.VALIDATION_RECIPIENT, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            string[] recipients = recipientTextBox.Text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (recipients.Length == 0)
            {
                SetErrorState(recipientTextBox);
                new CustomMessageBox(Strings.VALIDATION_RECIPIENT, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            foreach (string recipient in recipients)
            {
                // Each address is trimmed and lowercased before Configurator.IsValidEmail, and the
                // first failure stops the loop.
                bool isValid = Configurator.IsValidEmail(recipient.Trim().ToLower());
                if (isValid == false)
                {
                    SetErrorState(recipientTextBox);
                    new CustomMessageBox(Strings.VALIDATION_RECIPIENT, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                    return false;
                }
            }

            // A FORM goes to exactly one recipient.
            if (type == ObjType.FORM && recipients.Length > 1)
            {
                SetErrorState(recipientTextBox);
                new CustomMessageBox(Strings.VALIDATION_RECIPIENT_FORM, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            if (string.IsNullOrWhiteSpace(descriptionTextBox.Text))
            {
                SetErrorState(descriptionTextBox);
                new CustomMessageBox(Strings.VALIDATION_DESCRIPTION, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            Microsoft.Office.Interop.Excel.Worksheet ws = null;

            // An embedded chart or a chart sheet stands in for the range only for SNAPSHOT and
            // VIEW. Because && binds tighter than ||, the test reads as (snapshot or view with
            // chartObject) or (snapshot or view with wsChart). Every other case needs a
            // single-area range.
            var isRangeAvailable = (type == ObjType.SNAPSHOT || type == ObjType.VIEW) && chartObject != null || (type == ObjType.SNAPSHOT || type == ObjType.VIEW) && wsChart != null;
            if (isRangeAvailable == false)
            {
                if (this.range == null || this.range.Areas.Count != 1)
                {
                    SetErrorState(rangeButton);
                    new CustomMessageBox(Strings.VALIDATION_MULTIPLE_RANGE, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                    return false;
                }
                else
                {
                    // When the range was not detected as a table and is not the whole sheet, the
                    // sheet's tables are scanned, and a range that touches two or more of them is
                    // rejected with MULTIPLE_TABLE_ERROR.
                    if (this.isTable == false && this.table == null && this.isFullSheet == false)
                    {
                        Microsoft.Office.Interop.Excel.ListObject newTable = null;
                        foreach (ListObject lo in this.range.Worksheet.ListObjects)
                        {
                            if (this.range.Worksheet.Application.Intersect(lo.Range, this.range) != null)
                            {
                                if (newTable == null)
                                {
                                    newTable = lo;
                                }
                                else
                                {
                                    SetErrorState(rangeButton);
                                    new CustomMessageBox(Strings.MULTIPLE_TABLE_ERROR, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                                    return false;
                                }
                            }
                        }
                        if (newTable != null)
                        {
                            var _r = newTable.Range.Rows.Count;
                            var _c = newTable.Range.Columns.Count;
                        }
                    }
                    else if (this.isFullSheet == true)
                    {
                        var wsUsedRange = this.range.Worksheet.UsedRange;
                        var _r = wsUsedRange.Rows.Count;
                        var _c = wsUsedRange.Columns.Count;
                    }
                }
            }
            // t holds the detected table for the hidden-cell and external-reference checks below.
            // It stays null unless isTable and table are both set.
            Microsoft.Office.Interop.Excel.ListObject t = null;
            if (this.isTable == true && this.table != null)
            {
                t = this.table;
                var _r = this.table.Range.Rows.Count;
                var _c = this.table.Range.Columns.Count;
            }

            // The worksheet comes from the range, or else from the embedded chart's parent. For a
            // chart-sheet target ws stays null and the protection check is skipped.
            try
            {
                if (range != null)
                {
                    ws = range.Worksheet;
                }
                else if (chartObject != null)
                {
                    ws = chartObject.Parent;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Validate_ConfigureObjectForm error", e);
                SetErrorState(rangeButton);
                new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_InvalidRange, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            try
            {
                // A sheet whose contents are protected is refused for every kind.
                if (ws != null && ws.ProtectContents)
                {
                    SetErrorState(rangeButton);
                    new CustomMessageBox(Strings.PROTECT_CONTENTS_ERROR, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Validate_ConfigureObjectForm error 2", e);
                SetErrorState(rangeButton);
                new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_InvalidRange, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                return false;
            }

            // Hidden-cell checks. For any kind but SNAPSHOT, and for a full-sheet SNAPSHOT, the
            // area tested is the whole sheet, else the detected table, else the range. A
            // difference between all cells and visible cells asks the user to confirm, and
            // declining throws LanlerioAbortException.
            if (range != null)
            {
                if (type != ObjType.SNAPSHOT || this.isFullSheet)
                {
                    if (this.isFullSheet)
                    {
                        // For a full sheet, the address of the visible cells is compared with the
                        // address of all cells. Any hidden row or column changes the visible
                        // address, so the two strings differ.
                        String usedRangeAddress = range.Worksheet.Cells.get_Address();
                        if (range.Worksheet.Cells.SpecialCells(XlCellType.xlCellTypeVisible).get_Address() != usedRangeAddress)
                        {
                            CustomMessageBox confirmationMessageBox = new CustomMessageBox(Strings.HIDDEN_CELLS_OUTBOUND_CONFIRM, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), true);
                            // When the not-ask-again flag for this prompt is set, the dialog is
                            // not shown and the flag alone counts as Yes, so the share goes ahead.
                            if (Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS) == false)
                            {
                                confirmationMessageBox.ShowDialog();
                            }
                            if (confirmationMessageBox.dialog == DialogResult.Yes || Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS) == true)
                            {
                                // The not-ask-again box is saved to the profile on either answer.
                                // After a "No" with the box ticked, later prompts of this kind are
                                // skipped and treated as Yes.
                                if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                                {
                                    Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS, true);
                                    Configurator.UpdateActiveUserProfile();
                                }
                                confirmationMessageBox.Dispose();
                            }
                            else
                            {
                                if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                                {
                                    Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS, true);
                                    Configurator.UpdateActiveUserProfile();
                                }
                                confirmationMessageBox.Dispose();
                                Logger.Error("Exception in Validate_ConfigureObjectForm");
                                throw new LanlerioAbortException();
                            }
                        }
                    }
                    else
                    {
                        if (t != null)
                        {
                            // For a table, the count of visible cells is compared with the count
                            // of all cells. For example, a 3-column table of 10 rows with 2 rows
                            // hidden gives 24 visible cells of 30, so the prompt appears.
                            var h = t.Range.SpecialCells(XlCellType.xlCellTypeVisible).Count;
                            var hh = t.Range.Count;
                            bool equal = (h == hh);
                            if (equal == false)
                            {
                                CustomMessageBox confirmationMessageBox = new CustomMessageBox(Strings.HIDDEN_CELLS_OUTBOUND_CONFIRM, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), true);
                                if (Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS) == false)
                                {
                                    confirmationMessageBox.ShowDialog();
                                }
                                if (confirmationMessageBox.dialog == DialogResult.Yes || Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS) == true)
                                {
                                    if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                                    {
                                        Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS, true);
                                        Configurator.UpdateActiveUserProfile();
                                    }
                                    confirmationMessageBox.Dispose();
                                }
                                else
                                {
                                    if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                                    {
                                        Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS, true);
                                        Configurator.UpdateActiveUserProfile();
                                    }
                                    confirmationMessageBox.Dispose();
                                    Logger.Error("Exception in Validate_ConfigureObjectForm2");
                                    throw new LanlerioAbortException();
                                }
                            }
                        }
                        else
                        {
                            // The same count comparison for a plain range.
                            var h = range.SpecialCells(XlCellType.xlCellTypeVisible).Count;
                            var hh = range.Count;
                            bool equal = (h == hh);
                            if (equal == false)
                            {
                                CustomMessageBox confirmationMessageBox = new CustomMessageBox(Strings.HIDDEN_CELLS_OUTBOUND_CONFIRM, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), true);
                                if (Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS) == false)
                                {
                                    confirmationMessageBox.ShowDialog();
                                }
                                if (confirmationMessageBox.dialog == DialogResult.Yes || Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS) == true)
                                {
                                    if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                                    {
                                        Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS, true);
                                        Configurator.UpdateActiveUserProfile();
                                    }
                                    confirmationMessageBox.Dispose();
                                }
                                else
                                {
                                    if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                                    {
                                        Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.OUTOBJECT_CHANGEHIDDENCELLS, true);
                                        Configurator.UpdateActiveUserProfile();
                                    }
                                    confirmationMessageBox.Dispose();
                                    Logger.Error("Exception in Validate_ConfigureObjectForm3");
                                    throw new LanlerioAbortException();
                                }
                            }
                        }
                    }
                }
            }
            // Snapshots are checked again with their own prompt text and their own not-ask-again
            // flag, separate from the sharing prompt above, so a full-sheet snapshot can meet both
            // prompts.
            if (this.range != null && type == ObjType.SNAPSHOT)
            {
                var h = this.range.SpecialCells(XlCellType.xlCellTypeVisible).Count;
                var hh = this.range.Count;
                bool equal = (h == hh);
                if (equal == false)
                {
                    CustomMessageBox confirmationMessageBox = new CustomMessageBox(Strings.HIDDEN_CELLS_SNAPSHOT_CONFIRM, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), true);
                    if (Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.SNAPSHOT_CHANGEHIDDENCELLS) == false)
                    {
                        confirmationMessageBox.ShowDialog();
                    }
                    if (confirmationMessageBox.dialog == DialogResult.Yes || Configurator.ActiveUserProfile.GetNotAskAgain(UserProfile.TypeNotAskAgain.SNAPSHOT_CHANGEHIDDENCELLS) == true)
                    {
                        if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                        {
                            Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.SNAPSHOT_CHANGEHIDDENCELLS, true);
                            Configurator.UpdateActiveUserProfile();
                        }
                        confirmationMessageBox.Dispose();
                    }
                    else
                    {
                        if (confirmationMessageBox.notAskAgainCheckBox.Checked == true)
                        {
                            Configurator.ActiveUserProfile.SetNotAskAgain(UserProfile.TypeNotAskAgain.SNAPSHOT_CHANGEHIDDENCELLS, true);
                            Configurator.UpdateActiveUserProfile();
                        }
                        confirmationMessageBox.Dispose();
                        Logger.Error("Exception in Validate_ConfigureObjectForm3");
                        throw new LanlerioAbortException();
                    }
                }
            }
            // The external-reference check runs only when no embedded chart is the target, and
            // only for OUTBOUND and COEDIT.
            if (this.chartObject == null && this.chartObject == null)
            {
                if (type == ObjType.OUTBOUND || type == ObjType.COEDIT)
                {
                    // References found in the range and in the tables it covers (every table on
                    // the sheet for a full sheet, otherwise the detected table) are merged. Any
                    // result fails validation, and the message lists the references separated by
                    // ";".
                    HashSet<string> references = Functions.GetExternalReferences(this.range, ws);
                    HashSet<string> tablesRef = new HashSet<string>();
                    if (this.isFullSheet == true)
                    {
                        foreach (Microsoft.Office.Interop.Excel.ListObject l in ws.ListObjects)
                        {
                            tablesRef.Add(l.Name);
                        }
                    }
                    else if (t != null)
                    {
                        tablesRef.Add(t.Name);
                    }

                    HashSet<string> tableReferences = Functions.GetExternalReferencesTable(this.range, ws, tablesRef);
                    references.UnionWith(tableReferences);
                    string listStrLineElements = string.Join(";", references);

                    if (references != null && references.Count > 0)
                    {
                        SetErrorState(rangeButton);
                        new CustomMessageBox(Strings.EXTERNAL_REFERENCES_ERROR + listStrLineElements, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Drives the submit. A validation failure returns and keeps the dialog open. Once the
        /// progress bar is shown, an early return still closes it through the finally block,
        /// because isProgressBarActive is then true. A success, a -1 result, another negative
        /// result other than -2, or any exception closes the host form; a -2 result leaves the
        /// dialog open.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (type == ObjType.FORM)
            {
                try
                {
                    // Scheduling is validated before the general checks, so for forms its messages
                    // come first.
                    if (!ValidateSchedulingOptions())
                        return;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error validating scheduling options", ex);
                    BELLERO.Client.Common.Error.HandleException(ex, ParentForm);
                    return;
                }
            }
            bool isProgressBarActive = false;
            try
            {
                Logger.Debug("Start ConfigureOutObject_new OkButton_Click");
                if (!ValidateForm())
                    return;

                // The Excel cursor shows busy from here on, and the finally block restores it on
                // every exit path.
                Core.application.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlWait;

                string progressBarMessage = "";
                // SYNC has no case here, so its progress bar shows an empty message.
                switch (type)
                {
                    case ObjType.SNAPSHOT:
                        progressBarMessage = Strings.PROGRESSBAR_CREATING_SNAPSHOT;
                        break;
                    case ObjType.VIEW:
                        progressBarMessage = Strings.PROGRESSBAR_CREATING_VIEW;
                        break;
                    case ObjType.COEDIT:
                    case ObjType.OUTBOUND:
                        progressBarMessage = Strings.PROGRESSBAR_CREATING_SHARING;
                        break;
                    case ObjType.FORM:
                        progressBarMessage = Strings.PROGRESSBAR_CREATING_FORM;
                        break;
                }

                // SHOW PROGRESS BAR
                ParentForm.TopMost = false;
                // isProgressBarActive is set right after the bar appears, which tells the catch
                // and finally blocks to close it.
                ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, progressBarMessage);
                isProgressBarActive = true;
                UserObj senderUser;
                // In overlay mode a VIEW is sent in the name of the first address typed in the
                // sender box, with no user id. Otherwise the active profile's id and email, plus a
                // lowercased copy of the email, form the sender. An empty sender box makes the
                // index fail, which lands in the outer catch.
                if (type == ObjType.VIEW && Configurator.userFeature.overlay == true)
                {
                    string[] senderEmails = senderTextBox.Text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    senderUser = new UserObj(null, senderEmails[0], senderEmails[0]);
                }
                else
                {
                    senderUser = new UserObj(Configurator.ActiveUserProfile.userId, Configurator.ActiveUserProfile.UserEmail?.ToLower(), Configurator.ActiveUserProfile.UserEmail);
                }

                SchedulingOptions schedulingOptions = null;
                if (type == ObjType.FORM)
                {
                    if (enableSchedulingOptions.IsChecked == true)
                    {
                        try
                        {
                            // The due moment is rebuilt from the controls in the same way as in
                            // ValidateSchedulingOptions, which has already confirmed that it lies
                            // in the future.
                            DateTime dueDateValue = dueDate.SelectedDate.Value;
                            int dueHourValue = int.Parse(((ComboBoxItem)dueHour.SelectedItem).Content.ToString());
                            int dueMinuteValue = int.Parse(((ComboBoxItem)dueMinute.SelectedItem).Content.ToString());
                            DateTime localDueDateTime = new DateTime(dueDateValue.Year, dueDateValue.Month, dueDateValue.Day, dueHourValue, dueMinuteValue, 0);

                            // Null when the recurrence is "None" or a weekly rule has no day
                            // ticked.
                            string rrule = BuildRecurrencePattern(localDueDateTime);

                            // An end date is passed only for a repeating schedule whose end is set
                            // by date; in every other case ruleEnd stays null.
                            DateTime? ruleEnd = null;
                            if ((recurrenceComboBox.SelectedItem as ComboBoxItem).Tag.ToString() != "None")
                            {
                                if (endDateRadioButton.IsChecked == true)
                                {
                                    if (endByDate.SelectedDate.HasValue == true)
                                    {
                                        ruleEnd = endByDate.SelectedDate.Value;
                                    }
                                }
                            }

                            schedulingOptions = new SchedulingOptions(
                                dueDate: localDueDateTime,
                                recurrencePattern: rrule,
                                recurrenceEndDate: ruleEnd);
                        }
                        catch (Exception ex)
                        {
                            // Any failure while building the options shows a generic message and
                            // returns with the dialog open, and the finally block closes the
                            // progress bar.
                            Logger.Error("Error creating scheduling options object", ex);
                            new CustomMessageBox(BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Generic, BELLERO.Client.Common.Resources.ConfigureOutObjectFormNew.ValidationError_Title, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap()).ShowDialog();
                            return;
                        }
                    }
                }

                List<CoEditSubArea> coEditSubAreas = null;
                if (type == ObjType.OUTBOUND)
                {
                    // Sub-areas are sent only for OUTBOUND with the option ticked; otherwise
                    // coEditSubAreas stays null.
                    if (enableCoeditSubAreas.IsChecked == true)
                    {
                        try
                        {
                            coEditSubAreas = new List<CoEditSubArea>();

                            // Each grid row built by loadRecipients holds the recipient TextBlock
                            // in column 0 and the sub-area TextBlock in column 1. The buttons in
                            // columns 2 to 4 are not TextBlocks and are skipped.
                            int count = recipientsSubAreas.RowDefinitions.Count;

                            for (int row = 0; row < count; row++)
                            {
                                TextBlock recipientText = null;
                                TextBlock rangeText = null;

                                foreach (var child in recipientsSubAreas.Children)
                                {
                                    if (Grid.GetRow((UIElement)child) == row)
                                    {
                                        int column = Grid.GetColumn((UIElement)child);

                                        if (column == 0)
                                            recipientText = child as TextBlock;

                                        if (column == 1)
                                            rangeText = child as TextBlock;
                                    }
                                }

                                if (recipientText != null && rangeText != null)
                                {
                                    // A row still showing NO_SUB_AREA_IN_COEDIT is sent with that
                                    // text unchanged; any other text is checked and converted
                                    // first.
                                    if (!rangeText.Text.Equals(Strings.NO_SUB_AREA_IN_COEDIT))
                                    {
                                        string subAreaAddress = rangeText.Text;

                                        // The main range is resolved again from the range box text
                                        // for each row, so an address that cannot be resolved
                                        // throws and the catch cancels the submit.
                                        Microsoft.Office.Interop.Excel.Range rangeExcel = GetRangeFromFullAddress(Addin._excelApplication, rangeBox.Text);

                                        if (isTable == true && table != null)
                                        {
                                            // For a table, the sub-area is a comma-separated list
                                            // of column names. Each name is looked up with
                                            // ListColumns, and a missing name throws and cancels
                                            // the submit through the catch below.
                                            string[] tableColumns = subAreaAddress.Split(',');
                                            Microsoft.Office.Interop.Excel.Worksheet ws = rangeExcel.Worksheet;

                                            foreach (string column in tableColumns)
                                            {
                                                try
                                                {
                                                    var column_range = table.ListColumns[column];
                                                }
                                                catch
                                                {
                                                    throw new Exception();
                                                }
                                            }
                                            coEditSubAreas.Add(new CoEditSubArea(recipientText.Text, subAreaAddress));
                                        }
                                        else
                                        {
                                            // For a plain range, the row text is an external
                                            // address from GetRangeAddress. It must lie inside the
                                            // main range and is then sent relative to it. A
                                            // sub-area outside the main range shows an error and
                                            // returns with the dialog open.
                                            Microsoft.Office.Interop.Excel.Range subarea = GetRangeFromFullAddress(Addin._excelApplication, subAreaAddress);

                                            if (Functions.IsRangeInside(subarea, rangeExcel) == false)
                                            {
                                                CustomMessageBox addressErrorMessageBox = new CustomMessageBox(Strings.ERROR_SUB_AREA_NOT_INSIDE_FULLAREA, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                                ParentForm.TopMost = true;
                                                addressErrorMessageBox.ShowDialog(ParentForm);
                                                return;
                                            }

                                            string subAreaRelative = GetRelativeAddress(subarea, rangeExcel, false);
                                            coEditSubAreas.Add(new CoEditSubArea(recipientText.Text, subAreaRelative));
                                        }

                                    }
                                    else
                                    {
                                        coEditSubAreas.Add(new CoEditSubArea(recipientText.Text, Strings.NO_SUB_AREA_IN_COEDIT));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in sub-area handling, including an unknown table column,
                            // shows the not-inside error and keeps the dialog open.
                            Logger.Error("Error validating subareas", ex);
                            ParentForm.TopMost = true;
                            new CustomMessageBox(Strings.ERROR_SUB_AREA_NOT_INSIDE_FULLAREA, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap()).ShowDialog(ParentForm);
                            return;
                        }
                    }
                }

                // The call receives every target field, and the ones not set for this target are
                // null. Its result decides what follows: -1 closes the dialog, -2 keeps it open,
                // and zero or more counts as success.
                var res = Functions.ConfigureOutObject(type, senderUser, recipientTextBox.Text, descriptionTextBox.Text, range, unlockedRange, automaticCheckBox.IsChecked == true, exportFormulasCheckBox.IsChecked == true, out SSSObj obj, chartObject, wsChart, state: ViewState.ACTIVE, outboundConfiguration: null, schedulingOptions: schedulingOptions, coEditSubAreas: coEditSubAreas);

                Core.application.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;

                // -1 ends the dialog without any message.
                if (res == -1)
                {
                    ProgressBarHandler.CloseProgressBar();
                    isProgressBarActive = false;
                    ParentForm.Close();
                    return;
                }
                else if (res == -2)
                {
                    // -2 closes only the progress bar, so the user can change the settings and
                    // submit again.
                    ProgressBarHandler.CloseProgressBar();
                    isProgressBarActive = false;
                    return;
                }
                Logger.Debug("End ConfigureOutObject OKBtn_Click");
                // The in-progress message shows only when Addin.myUserControl exists. SYNC has no
                // message, and a negative result other than -1 or -2 closes the dialog without
                // one.
                if (res >= 0 && Addin.myUserControl != null)
                {
                    CustomMessageBox successMessageBox = null;
                    if (type == ObjType.VIEW)
                    {
                        successMessageBox = new CustomMessageBox(Strings.INPROGRESS_VIEW_CREATION, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap());
                    }
                    else if (type == ObjType.FORM)
                    {
                        successMessageBox = new CustomMessageBox(Strings.INPROGRESS_FORM_CREATION, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap());
                    }
                    else if (type == ObjType.SNAPSHOT)
                    {
                        successMessageBox = new CustomMessageBox(Strings.INPROGRESS_SNAPSHOT_CREATION, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap());
                    }
                    else if (type == ObjType.COEDIT || type == ObjType.OUTBOUND)
                    {
                        successMessageBox = new CustomMessageBox(Strings.INPROGRESS_COEDIT_CREATION, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap());
                    }
                    ProgressBarHandler.CloseProgressBar();
                    isProgressBarActive = false;
                    if (successMessageBox != null)
                    {
                        ParentForm.TopMost = true;
                        successMessageBox.ShowDialog(ParentForm);
                    }
                }
                else
                {
                    ProgressBarHandler.CloseProgressBar();
                    isProgressBarActive = false;
                }
                ParentForm.Close();
            }
            catch (Exception ex)
            {
                // Exceptions here include the LanlerioAbortException from a declined hidden-cell
                // prompt. Each one goes to Error.HandleException, and then the dialog closes.
                if (isProgressBarActive == true)
                {
                    ProgressBarHandler.CloseProgressBar();
                    isProgressBarActive = false;
                }
                Logger.Error("Error in OK button click", ex);
                ParentForm.TopMost = true;
                BELLERO.Client.Common.Error.HandleException(ex, ParentForm);
                ParentForm.Close();
            }
            finally
            {
                // After a normal finish the flag is already false, so the bar is not closed a
                // second time. A return taken while the flag was still true closes it here.
                if (isProgressBarActive == true)
                {
                    ProgressBarHandler.CloseProgressBar();
                }
                Core.application.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
            }
        }

        /// <summary>
        /// Cancel only closes the host form, and nothing gathered in this control is sent.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ParentForm.Close();
        }

        /// <summary>
        /// Builds a cron-like rule string from the recurrence controls, or returns null for "None",
        /// for a weekly rule with no day, or for an unknown tag. The first three fields are second
        /// 0, the due minute and the due hour. For example, due at 09:05, weekly on Monday and
        /// Wednesday every 2 weeks, gives "0 5 9 ? * MON,WED#W2".
        /// </summary>
        private string BuildRecurrencePattern(DateTime dueDateTime)
        {
            var selectedItem = recurrenceComboBox.SelectedItem as ComboBoxItem;
            string recurrenceType = selectedItem.Tag.ToString();

            if (recurrenceType == "None")
                return null;

            string minute = dueDateTime.Minute.ToString();
            string hour = dueDateTime.Hour.ToString();
            string pattern = string.Format("0 {0} {1} ", minute, hour);

            switch (recurrenceType)
            {
                case "Weekly":
                    // Days are listed from Sunday to Saturday, whatever order they were ticked in.
                    List<string> days = new List<string>();
                    if (sundayCheckBox.IsChecked == true) days.Add("SUN");
                    if (mondayCheckBox.IsChecked == true) days.Add("MON");
                    if (tuesdayCheckBox.IsChecked == true) days.Add("TUE");
                    if (wednesdayCheckBox.IsChecked == true) days.Add("WED");
                    if (thursdayCheckBox.IsChecked == true) days.Add("THU");
                    if (fridayCheckBox.IsChecked == true) days.Add("FRI");
                    if (saturdayCheckBox.IsChecked == true) days.Add("SAT");

                    if (!days.Any())
                        return null;

                    pattern += "? * " + string.Join(",", days);
                    // An interval of 1, or text that fails to parse, adds no suffix.
                    if (int.TryParse(repeatWeeklyInterval.Text, out int interval) && interval > 1)
                        pattern += string.Format("#W{0}", interval);
                    break;

                case "Monthly":
                    // An interval that does not parse or is not positive falls back to 1. The day
                    // of month is copied from its text box as typed.
                    if (!int.TryParse(repeatMonthlyInterval.Text, out int monthInterval) || monthInterval <= 0)
                        monthInterval = 1;
                    // The months count from the first month of the due date's cycle in the year,
                    // for example April every 2 months gives "2/2".
                    pattern += string.Format("{0} {1}/{2} ?", dayOfMonthTextBox.Text, (dueDateTime.Month - 1) % monthInterval + 1, monthInterval);
                    break;

                case "Annual":
                    if (!int.TryParse(repeatAnnualInterval.Text, out int annualInterval) || annualInterval <= 0)
                        annualInterval = 1;
                    // Annual rules use the due day, the due month, "?" and the due year stepped by
                    // the interval. For example, a due day 15 in month 6 every 3 years adds "15 6
                    // ? " followed by the due year and "/3".
                    pattern += string.Format("{0} {1} ? {2}/{3}",
                        dueDateTime.Day,
                        dueDateTime.Month,
                        dueDateTime.Year,
                        annualInterval);
                    break;

                default:
                    return null;
            }

            return pattern;
        }

        /// <summary>
        /// Lets the user pick a sub-area for one recipient row. The clicked button's Tag holds that
        /// row's sub-area TextBlock, set in loadRecipients. A cancelled pick changes nothing, and
        /// any error is only logged.
        /// </summary>
        private void RangeButtonSubArea_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Range subArea = ClientUtil.PromptForRangeAddress(ParentForm, Strings.MSGBOX_TITLE, Strings.SELECT_RANGE);

                if (subArea == null)
                {
                    return;
                }

                Microsoft.Office.Interop.Excel.Application app = Addin._excelApplication;

                // The main range is resolved here with Application.Range on the range box text,
                // not with GetRangeFromFullAddress.
                Microsoft.Office.Interop.Excel.Range fullRange = app.Range[rangeBox.Text];

                // A pick that is not fully inside the main range shows an error and leaves the row
                // as it was.
                if (Functions.IsRangeInside(subArea, fullRange) == false)
                {
                    CustomMessageBox subareaErrorMessageBox = new CustomMessageBox(Strings.ERROR_SUB_AREA_OUT_OF_COEDIT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                    ParentForm.TopMost = true;
                    subareaErrorMessageBox.ShowDialog(ParentForm);
                    return;
                }

                string subAreaAddress = null;

                // For a table, the row stores the names of the table columns the pick touches,
                // joined by commas, which is the form OkButton_Click expects for tables; touching
                // columns "Qty" and "Price" stores "Qty,Price". If the pick touches no column,
                // subAreaAddress stays null and the label gets null.
                if (isTable == true)
                {
                    Microsoft.Office.Interop.Excel.Worksheet ws = subArea.Worksheet;

                    if (table != null)
                    {
                        List<string> colNames = table.ListColumns
                               .Cast<Microsoft.Office.Interop.Excel.ListColumn>()
                               .Where(c => app.Intersect(c.Range, subArea) != null)
                               .Select(c => c.Name)
                               .ToList();

                        if (colNames.Count > 0)
                        {
                            string address = string.Join(",", colNames) ?? "";
                            subAreaAddress = address;
                        }
                    }
                    else
                    {
                        CustomMessageBox subareaErrorMessageBox = new CustomMessageBox(Strings.ERROR_SUB_AREA_OUT_OF_COEDIT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                        ParentForm.TopMost = true;
                        subareaErrorMessageBox.ShowDialog(ParentForm);
                        return;
                    }
                }
                else
                {
                    // A plain range is stored as its external absolute address, which
                    // OkButton_Click later resolves with GetRangeFromFullAddress.
                    subAreaAddress = GetRangeAddress(subArea);
                }

                var btn = sender as System.Windows.Controls.Button;
                var label = btn.Tag as TextBlock;
                label.Text = subAreaAddress;
                label.ToolTip = subAreaAddress;
            }
            catch (Exception ex)
            {
                Logger.Error("Error selecting range", ex);
            }
        }

        /// <summary>
        /// Turns address text back into a range. For "'[Book.xlsx]Sheet 1'!$A$1:$B$2" it reads
        /// workbook "Book.xlsx", sheet "Sheet 1" and area "$A$1:$B$2". "Sheet1!A1" is looked up in
        /// the active workbook. Text without exactly one "!", including a multi-area address that
        /// names the sheet in each part, is taken whole as an address on the active sheet.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range GetRangeFromFullAddress(Microsoft.Office.Interop.Excel.Application app, string input)
        {
            string workbookName = null;
            string worksheetName = null;
            string areaPart = null;

            string[] parts = input.Split('!');

            if (parts.Length == 2)
            {
                string sheetPart = parts[0];
                areaPart = parts[1];

                if (sheetPart.Contains("["))
                {
                    int startIndex = sheetPart.IndexOf('[');
                    int endIndex = sheetPart.IndexOf(']');

                    // The workbook name is the text between the first "[" and the first "]", and
                    // everything after "]" is the sheet name.
                    workbookName = sheetPart.Substring(startIndex + 1, endIndex - startIndex - 1);
                    worksheetName = sheetPart.Substring(endIndex + 1);
                }
                else
                {
                    worksheetName = sheetPart;
                }
            }
            else
            {
                areaPart = input; 
                return app.ActiveSheet.Range[areaPart];
            }

            // A leading and a trailing quote, which Excel adds around names with spaces, are
            // trimmed. In "'[Book.xlsx]Sheet 1'" the leading quote goes with the bracket part, and
            // the trailing one is removed here.
            worksheetName = worksheetName.Trim('\'');

            Microsoft.Office.Interop.Excel.Worksheet ws = null;

            if (workbookName != null)
            {
                // Workbooks are matched by exact name. With no match, ws stays null and the throw
                // below fires.
                foreach (Workbook wb in app.Workbooks)
                {
                    if (wb.Name == workbookName)
                    {
                        ws = wb.Worksheets[worksheetName] as Microsoft.Office.Interop.Excel.Worksheet;
                        break;
                    }
                }
            }
            else
            {
                ws = app.ActiveWorkbook.Worksheets[worksheetName] as Microsoft.Office.Interop.Excel.Worksheet;
            }

            // An unknown book or sheet stops here with an exception. Callers let it reach an
            // outer catch or, in the RangeBox_TextChanged handler, catch and log it.
            if (ws == null)
                throw new Exception("Worksheet non trovato");

            return Functions.joinAreasInRange(areaPart, ws);
        }

        /// <summary>
        /// Re-expresses each area of inner as 1-based row and column positions counted from the
        /// top-left cell of outer, then joins the areas with commas. For outer B3:F10 and inner
        /// D5:E6: r1 = 5-3+1 = 3, c1 = 4-2+1 = 3, r2 = 3+2-1 = 4, c2 = 3+2-1 = 4. A single-cell
        /// area yields one address without a colon. OkButton_Click calls it only after
        /// Functions.IsRangeInside has returned true.
        /// </summary>
        private string GetRelativeAddress(Microsoft.Office.Interop.Excel.Range inner, Microsoft.Office.Interop.Excel.Range outer, bool absolute = false)
        {
            var result = new List<string>();

            foreach (Microsoft.Office.Interop.Excel.Range area in inner.Areas)
            {
                int r1 = area.Row - outer.Row + 1;
                int c1 = area.Column - outer.Column + 1;
                int r2 = r1 + area.Rows.Count - 1;
                int c2 = c1 + area.Columns.Count - 1;

                string a1 = Functions.ToExcelAddress(r1, c1, absolute);
                string a2 = Functions.ToExcelAddress(r2, c2, absolute);

                if (a1 == a2)
                    result.Add(a1);
                else
                    result.Add(a1 + ":" + a2);
            }

            return string.Join(",", result);
        }

        /// <summary>
        /// Rebuilds the sub-area grid with one row per distinct recipient plus the sender, each
        /// holding the address, its sub-area text and three buttons. Every rebuild resets all rows
        /// to NO_SUB_AREA_IN_COEDIT, so earlier picks are lost. Errors are only logged and can
        /// leave the grid partly built.
        /// </summary>
        private void loadRecipients()
        {
            try
            {
                var recipients = recipientTextBox.Text
                    .Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList();

                if (!string.IsNullOrWhiteSpace(senderTextBox.Text))
                {
                    recipients.Add(senderTextBox.Text.Trim());
                }

                recipients = recipients.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                recipientsSubAreas.Children.Clear();
                recipientsSubAreas.RowDefinitions.Clear();

                int row = 0;

                foreach (string email in recipients)
                {
                    recipientsSubAreas.RowDefinitions.Add(new RowDefinition
                    {
                        Height = GridLength.Auto
                    });

                    var emailText = new TextBlock
                    {
                        Text = email,
                        Margin = new Thickness(0, 0, 5, 5),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = email
                    };

                    Grid.SetRow(emailText, row);
                    Grid.SetColumn(emailText, 0);

                    // The sub-area TextBlock sits in column 1, where OkButton_Click and
                    // allowAllSubAreasButton_Click look for it; its Tag holds the row's email.
                    var rangeTextBox = new TextBlock
                    {
                        Text = Strings.NO_SUB_AREA_IN_COEDIT,
                        Tag = email,
                        Margin = new Thickness(0, 0, 5, 5),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };

                    Grid.SetRow(rangeTextBox, row);
                    Grid.SetColumn(rangeTextBox, 1);

                    // Each of the three buttons carries the row's sub-area TextBlock in Tag, which
                    // is how its click handler finds the row to change.
                    var allRangeButton = new System.Windows.Controls.Button
                    {
                        Width = 23,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0, 0, 5, 5),
                        Tag = rangeTextBox,
                        ToolTip = Strings.ALLOW_FULL_SUB_AREA
                    };
                    allRangeButton.Content = new System.Windows.Controls.Image
                    {
                        Source = (ImageSource)this.FindResource("AllIcon"),
                        Width = 16,
                        Height = 16
                    };
                    allRangeButton.Click += AllowAllButtonSubArea_Click;

                    Grid.SetRow(allRangeButton, row);
                    Grid.SetColumn(allRangeButton, 2);

                    var delRangeButton = new System.Windows.Controls.Button
                    {
                        Width = 23,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0, 0, 5, 5),
                        Tag = rangeTextBox,
                        ToolTip = Strings.DELETE_RANGE_IN_SUB_AREA
                    };
                    delRangeButton.Content = new System.Windows.Controls.Image
                    {
                        Source = (ImageSource)this.FindResource("DeleteIcon"),
                        Width = 16,
                        Height = 16
                    };
                    // The delete button puts its row back to "no sub-area".
                    delRangeButton.Click += (s, e) =>
                    {
                        TextBlock label = (TextBlock)((System.Windows.Controls.Button)s).Tag;
                        label.Text = Strings.NO_SUB_AREA_IN_COEDIT;
                        label.ToolTip = Strings.NO_SUB_AREA_IN_COEDIT;
                    };

                    Grid.SetRow(delRangeButton, row);
                    Grid.SetColumn(delRangeButton, 3);

                    var rangeButton = new System.Windows.Controls.Button
                    {
                        Width = 23,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0, 0, 0, 5),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                        Tag = rangeTextBox
                    };
                    rangeButton.Content = new System.Windows.Controls.Image
                    {
                        Source = (ImageSource)this.FindResource("RangeIcon"),
                        Width = 16,
                        Height = 16
                    };
                    rangeButton.Click += RangeButtonSubArea_Click;

                    Grid.SetRow(rangeButton, row);
                    Grid.SetColumn(rangeButton, 4);

                    // The five children are added once all their row and column settings are in
                    // place.
                    recipientsSubAreas.Children.Add(emailText);
                    recipientsSubAreas.Children.Add(rangeTextBox);
                    recipientsSubAreas.Children.Add(allRangeButton);
                    recipientsSubAreas.Children.Add(delRangeButton);
                    recipientsSubAreas.Children.Add(rangeButton);
                    row++;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading subarea recipients", ex);
            }
        }

        /// <summary>
        /// Sets one row's sub-area to the whole shared area: for a detected table, the names of the
        /// table columns that the main range touches; otherwise the range box text. If that fails,
        /// for example with range null, the row gets the range box text.
        /// </summary>
        private void AllowAllButtonSubArea_Click(object sender, RoutedEventArgs e)
        {
            var textBlock = (TextBlock)((System.Windows.Controls.Button)sender).Tag;

            Microsoft.Office.Interop.Excel.Application app = Addin._excelApplication;

            try
            {
                if (isTable == true)
                {
                    Microsoft.Office.Interop.Excel.Worksheet ws = range.Worksheet;

                    if (table != null)
                    {
                        List<string> colNames = table.ListColumns
                               .Cast<Microsoft.Office.Interop.Excel.ListColumn>()
                               .Where(c => app.Intersect(c.Range, range) != null)
                               .Select(c => c.Name)
                               .ToList();

                        string address = string.Join(",", colNames) ?? "";
                        var btn = sender as System.Windows.Controls.Button;
                        var label = btn.Tag as TextBlock;
                        label.Text = address;
                        label.ToolTip = address;
                    }
                    else
                    {
                        var btn = sender as System.Windows.Controls.Button;
                        var label = btn.Tag as TextBlock;
                        label.Text = rangeBox.Text;
                        label.ToolTip = rangeBox.Text;
                    }
                }
                else
                {
                    var btn = sender as System.Windows.Controls.Button;
                    var label = btn.Tag as TextBlock;
                    label.Text = rangeBox.Text;
                    label.ToolTip = rangeBox.Text;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error copying range", ex);
                var btn = sender as System.Windows.Controls.Button;
                var label = btn.Tag as TextBlock;
                label.Text = rangeBox.Text;
                label.ToolTip = rangeBox.Text;
            }
        }

        /// <summary>
        /// Rebuilds the grid from the current recipients and drops any sub-areas chosen so far.
        /// </summary>
        private void refreshSubAreasButton_Click(object sender, RoutedEventArgs e)
        {
            loadRecipients();
        }

        /// <summary>
        /// Ticking the option builds the grid from the recipients typed so far.
        /// </summary>
        private void enableCoeditSubAreas_Checked(object sender, RoutedEventArgs e)
        {
            loadRecipients();
        }

        /// <summary>
        /// Rebuilds the grid, then gives every row the range box text as its sub-area, finding the
        /// column-1 TextBlocks where loadRecipients placed them.
        /// </summary>
        private void allowAllSubAreasButton_Click(object sender, RoutedEventArgs e)
        {
            loadRecipients();

            foreach (var child in recipientsSubAreas.Children)
            {
                var label = child as TextBlock;

                if (label != null && Grid.GetColumn(label) == 1)
                {
                    label.Text = rangeBox.Text;
                    label.ToolTip = rangeBox.Text;
                }
            }
        }
    }
}
