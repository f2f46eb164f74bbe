using System;
using System.Threading;
using System.Windows.Forms;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// The "please wait" window the add-ins show around a long operation: a LoadingPanel in a small
    /// top-most window. It runs its own message loop on its own thread, so the bar keeps moving
    /// while the caller's thread is busy with the work. One window at a time: a second
    /// DisplayProgressBar only changes the texts, and CloseProgressBar without a window does
    /// nothing.
    /// </summary>
    public static class ProgressBarHandler
    {
        private static readonly object sync = new object();
        private static Form progressForm;
        private static LoadingPanel loadingPanel;
        private static Thread progressThread;

        public static void DisplayProgressBar(string title, string text)
        {
            lock (sync)
            {
                if (progressForm != null)
                {
                    Form form = progressForm;
                    LoadingPanel panel = loadingPanel;
                    form.BeginInvoke(new MethodInvoker(() =>
                    {
                        form.Text = title;
                        panel.Message = text;
                    }));
                    return;
                }

                // The caller goes on only when the window is up (or could not be made), so a
                // CloseProgressBar right after always finds the window to close.
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread thread = new Thread(() =>
                {
                    Form form = null;
                    try
                    {
                        LoadingPanel panel = new LoadingPanel();
                        panel.Message = text;
                        panel.Dock = DockStyle.Fill;
                        form = new Form();
                        form.Text = title;
                        form.FormBorderStyle = FormBorderStyle.FixedDialog;
                        form.ControlBox = false;
                        form.ShowInTaskbar = false;
                        form.TopMost = true;
                        form.StartPosition = FormStartPosition.CenterScreen;
                        form.ClientSize = panel.Size;
                        form.Controls.Add(panel);
                        form.Shown += (sender, e) => ready.Set();
                        progressForm = form;
                        loadingPanel = panel;
                        Application.Run(form);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in DisplayProgressBar", e);
                    }
                    finally
                    {
                        ready.Set();
                        if (form != null)
                        {
                            form.Dispose();
                        }
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Name = "ProgressBar";
                progressThread = thread;
                thread.Start();
                ready.WaitOne();
                if (progressForm != null && !progressForm.IsHandleCreated)
                {
                    progressForm = null;
                    loadingPanel = null;
                    progressThread = null;
                }
            }
        }

        public static void CloseProgressBar()
        {
            lock (sync)
            {
                Form form = progressForm;
                Thread thread = progressThread;
                progressForm = null;
                loadingPanel = null;
                progressThread = null;
                if (form == null)
                {
                    return;
                }

                // Waits for the window's thread to end, so that a message box shown next does not
                // open behind the top-most window.
                form.BeginInvoke(new MethodInvoker(form.Close));
                thread.Join();
            }
        }
    }
}
