// Stand-in for the VSTO runtime's custom task pane (Microsoft.Office.Tools.CustomTaskPane), which no
// registry serves: only the members that the add-in's start and its task-pane control use. There
// is no Office here to draw the pane; a host window playing Office learns of each pane through
// Created, shows Control at DockPosition with Width while Visible, and drops it on Disposed.
using System;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Where a custom task pane docks in its window.
    /// </summary>
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// A task pane showing one user control in one document window.
    /// </summary>
    public sealed class CustomTaskPane : IDisposable
    {
        private bool visible;
        private bool disposed;

        /// <summary>
        /// Raised for every new pane, so that the host can place it.
        /// </summary>
        public static event EventHandler Created;

        public CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
            Width = control.Width;
            DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
            Created?.Invoke(this, EventArgs.Empty);
        }

        public UserControl Control { get; private set; }

        public string Title { get; private set; }

        /// <summary>
        /// The document window the pane belongs to (null when there was none).
        /// </summary>
        public object Window { get; private set; }

        public int Width { get; set; }

        public MsoCTPDockPosition DockPosition { get; set; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler VisibleChanged;

        /// <summary>
        /// Raised when the pane is taken away; the host removes Control from its window then.
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// Takes the pane away from its window. The control is not disposed: it belongs to the
        /// add-in, which may show it again in a new pane.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            if (visible)
            {
                visible = false;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
            disposed = true;
            Disposed?.Invoke(this, EventArgs.Empty);
            if (Control.Parent != null)
            {
                Control.Parent.Controls.Remove(Control);
            }
        }
    }
}
