using System;
using System.Windows.Forms;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// The "please wait" window the add-ins show around a long operation: a LoadingPanel in a small
    /// top-most window. It lives on the caller's thread (the add-in's UI thread) and is drawn as it
    /// opens and as its texts change; a message loop of its own on another thread would share
    /// Mono's X11 window state with the add-in's loop and race it. One window at a time: a second
    /// DisplayProgressBar only changes the texts, and CloseProgressBar without a window does
    /// nothing.
    /// </summary>
    public static class ProgressBarHandler
    {
        private static readonly object sync = new object();
        private static Form progressForm;
        private static LoadingPanel loadingPanel;

        public static void DisplayProgressBar(string title, string text)
        {
            lock (sync)
            {
                try
                {
                    if (progressForm == null)
                    {
                        loadingPanel = new LoadingPanel();
                        loadingPanel.Dock = DockStyle.Fill;
                        progressForm = new Form();
                        progressForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                        progressForm.ControlBox = false;
                        progressForm.ShowInTaskbar = false;
                        progressForm.TopMost = true;
                        progressForm.StartPosition = FormStartPosition.CenterScreen;
                        progressForm.ClientSize = loadingPanel.Size;
                        progressForm.Controls.Add(loadingPanel);
                    }
                    progressForm.Text = title;
                    loadingPanel.Message = text;
                    progressForm.Show();
                    // Drawn now: the caller keeps its thread busy until CloseProgressBar.
                    Application.DoEvents();
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in DisplayProgressBar", e);
                }
            }
        }

        public static void CloseProgressBar()
        {
            lock (sync)
            {
                Form form = progressForm;
                progressForm = null;
                loadingPanel = null;
                if (form == null)
                {
                    return;
                }

                // Closed at once, so that a message box shown next does not open behind the
                // top-most window.
                form.Close();
            }
        }
    }
}
