/*
 * Shows the outgoing operations in the queue that lack a 200 status and lets the user retry or
 * delete each one, inside a hosting WinForms form. LoadData flattens every queue element's
 * operation list into OperationRowViewModel rows in the bound Operations collection. Retry and
 * Delete cast a row's OriginalItem back to its OutgoingOperation, rebuild the PendingVersion key
 * from it and call AsyncCommunication. They then reload the whole grid from getOutgoingQueueList.
 * Each handler logs exceptions instead of letting them escape to the UI.
 */
using BELLERO.Client.Common;
using BELLEROGetType = BELLERO.Client.Common.SSSGetType;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    /// <summary>
    /// Interaction logic for PendingOperations.xaml
    /// </summary>
    public partial class PendingOperations : System.Windows.Controls.UserControl
    {
        private static ILog log = Logger.getLogger();

        public event EventHandler CloseRequested;

        // Public property to share the container form
        public Form ParentForm { get; set; }

        // Bindable collection for the DataGrid
        public ObservableCollection<OperationRowViewModel> Operations { get; set; }

        /// <summary>
        /// Get-only commands, assigned once in the constructor. Each passes the clicked row, typed
        /// as OperationRowViewModel, to Retry or Delete.
        /// </summary>
        public ICommand RetryCommand { get; }
        public ICommand DeleteCommand { get; }

        // The host Form passes itself as a reference upon creation.
        public PendingOperations(Form parentForm)
        {
            InitializeComponent();
            Operations = new ObservableCollection<OperationRowViewModel>();
            RetryCommand = new RelayCommand<OperationRowViewModel>(Retry);
            DeleteCommand = new RelayCommand<OperationRowViewModel>(Delete);
            ParentForm = parentForm;
            // Set last, after Operations and both commands exist, so bindings resolve against this
            // control's own properties. Operations raises no change notification when it is
            // reassigned, so the collection is only ever cleared and refilled, never replaced.
            this.DataContext = this;
        }

        /// <summary>
        /// Marks the operation for another attempt, then reloads the grid from the current queue.
        /// </summary>
        private void Retry(OperationRowViewModel row)
        {
            try
            {
                if (row == null) return;
                // Logic to retry operation
                var op = (OutgoingOperation)row.OriginalItem;
                // Rebuilds the key the queue uses to find the operation. A null pushRequest gives
                // null ids.
                var ver = new PendingVersion(op.pushRequest?.localId, op.pushRequest?.id, op.pushRequest?.viewServer, op.versionInfo, op.pushRequest?.requestId);
                // The key is built from the same five fields in Retry and Delete, so both address
                // the queue entry the same way.
                AsyncCommunication.SetStatusOutgoingAction(ver, false);
                // The grid is rebuilt from the queue's current state rather than by editing the
                // one row, so changes made elsewhere in the queue also show.
                var list = AsyncCommunication.getOutgoingQueueList();
                LoadData(list);
            }
            catch (Exception e)
            {
                log.Error("Exception in Retry", e);
            }
        }

        /// <summary>
        /// Reloads the grid only when the queue reports a successful delete. Otherwise an error box
        /// is shown.
        /// </summary>
        private void Delete(OperationRowViewModel row)
        {
            try
            {
                if (row == null) return;
                var op = (OutgoingOperation)row.OriginalItem;

                var ver = new PendingVersion(op.pushRequest?.localId, op.pushRequest?.id, op.pushRequest?.viewServer, op.versionInfo, op.pushRequest?.requestId);
                // The grid is reloaded only on success. On failure the old rows stay, including
                // the one the user tried to delete.
                if (AsyncCommunication.DeleteOutgoingAction(ver))
                {
                    var list = AsyncCommunication.getOutgoingQueueList();
                    LoadData(list);
                }
                else
                {
                    System.Windows.MessageBox.Show("Delete FAILED");
                }

               
            }
            catch (Exception e)
            {
                log.Error("Exception in Delete", e);
            }
        }
        /// <summary>
        /// Rebuilds all rows from scratch. An exception partway leaves the rows that were added
        /// before it.
        /// </summary>
        internal void LoadData(List<OutgoingElement> outgoingElements)
        {
            try
            {
                // Clean previous data
                Operations.Clear();
                
                // Populate from data source
                if (outgoingElements != null)
                {
                    foreach (var el in outgoingElements)
                    {
                        if (el != null)
                        {
                            // An operation with no response yet has a null status, which is not
                            // 200, so still-pending operations are listed along with failed ones.
                            foreach (var operation in el.outgoingOperations)
                            {
                                // filter only failed operations
                                if (operation.pushResponse?.pushResponse?.statusCode != 200)
                                {
                                    Metadata metadata = null;
                                    // Metadata is parsed only to label the Excel type. A missing
                                    // value leaves metadata null, and MapExcelType then returns an
                                    // empty label.
                                    if (!String.IsNullOrEmpty(operation.pushRequest?.metadata))
                                    {
                                        metadata = JsonConvert.DeserializeObject<Metadata>(operation.pushRequest.metadata);
                                    }

                                    // A row with no server response shows status -1 and the
                                    // pending text. A 500 reply with message "x" shows 500 and
                                    // "x".
                                    Operations.Add(new OperationRowViewModel
                                    {
                                        OperationType = MapOperationType(operation.operationType),
                                        Description = operation.pushRequest?.description,
                                        ExcelType = MapExcelType(metadata?.excelType),
                                        StatusCode = operation.pushResponse?.pushResponse?.statusCode ?? -1,
                                        Message = operation.pushResponse?.pushResponse?.message??Strings.PENDING_OPERATION_STATUS_PENDING,
                                        OriginalItem = operation
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception in LoadData", ex);
            }
        }
        /// <summary>
        /// PUSH and MERGE show the creation label, and CO_PUSH and MERGECO show the update label.
        /// Any other type shows its enum name.
        /// </summary>
        private string MapOperationType(BELLEROGetType type)
        {
            switch (type)
            {
                case BELLEROGetType.PUSH: case BELLEROGetType.MERGE: return Strings.PENDING_OPERATION_CREATION;
                case BELLEROGetType.CO_PUSH: case BELLEROGetType.MERGECO: return Strings.PENDING_OPERATION_UPDATE;
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Null gives an empty string, so rows with no metadata show a blank type. COEDIT_VIEW and
        /// COEDIT share one label, and unlisted values show their enum name.
        /// </summary>
        private string MapExcelType(ExcelType? excelType)
        {
            if (excelType == null) return String.Empty;
            switch (excelType)
            {
                case   ExcelType.VIEW: return Strings.VIEW_LABEL;
                case ExcelType.SNAPSHOT:    return Strings.SNAPSHOT_LABEL;
                case ExcelType.FORM:       return Strings.FORM_LABEL;
                case ExcelType.COEDIT_VIEW: case ExcelType.COEDIT: return Strings.COEDIT_LABEL;
                case ExcelType.WORKBOOK: return Strings.WORKBOOK_LABEL;
                default: return excelType.ToString();
            }
        }

        private void DataGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // PreviewMouseDown tunnels from the root down, so this runs before the grid or its
                // cells react to the click.
                DependencyObject dep = e.OriginalSource as DependencyObject;
                // Walks up the visual tree from the clicked element to the first cell or button.
                while ((dep != null) && !(dep is System.Windows.Controls.DataGridCell) && !(dep is System.Windows.Controls.Button))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                // Only a click whose nearest cell-or-button ancestor is a Button is touched. A
                // click that reaches a cell first, or neither, is left as it is.
                if (dep is System.Windows.Controls.Button)
                {
                    // Lets the click reach row buttons so Retry and Delete fire even in a
                    // read-only grid.
                    e.Handled = false; // Allow button processing
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception in DataGrid_PreviewMouseDown", ex);
            }
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                (sender as System.Windows.Controls.DataGrid).Focusable = true;
                // If sender is not a DataGrid, the cast above yields null and throws, and the
                // catch below logs it.
                System.Windows.Input.Keyboard.Focus(sender as System.Windows.Controls.DataGrid);
            }
            catch (Exception ex)
            {
                log.Error("Exception in DataGrid_Loaded", ex);
            }
        }

        

        /// <summary>
        /// Throws if the form was built with a null parent. The exception is caught and logged, and
        /// nothing closes.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The OK button closes the hosting WinForms form, because this control is not a
                // window.
                ParentForm.Close();
            }
            catch (Exception ex)
            {
                log.Error("Exception in OkButton_Click", ex);
            }
        }
    }

    /// <summary>
    /// Plain properties with no change notification, so a row's display changes only when LoadData
    /// rebuilds the rows. OriginalItem holds the OutgoingOperation, which Retry and Delete cast
    /// back to build the queue key.
    /// </summary>
    public class OperationRowViewModel
    {
        public string OperationType { get; set; }
        public string Description { get; set; }
        public string ExcelType { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }

        public object OriginalItem { get; set; }
    }
}
