using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using BELLERO.Client.Common;
using log4net;

namespace BELLERO.Notify
{
    /// <summary>
    /// The tray program: starts the pipes, the queues, the history keeper, the scheduling and the
    /// notification polling, and shows the tray icon with the pending operations and Exit.
    /// Exit stops every worker, so the process ends.
    /// </summary>
    public class CustomApplicationContext : ApplicationContext
    {
        private static readonly ILog log = Logger.getLogger();

        private static CustomApplicationContext instance;

        // NotifyIcon.Text takes at most 63 characters.
        private const int maxTooltip = 63;

        internal readonly Control invoker = new Control();
        internal readonly NotifyIcon notifyIcon;
        private readonly Thread startMessageThread;
        private bool exiting = false;

        public CustomApplicationContext(bool isBoot)
        {
            instance = this;
            invoker.CreateControl();

            var menu = new ContextMenuStrip();
            menu.Items.Add(Strings.OUTGOING_OPERATION_LABEL, null, (s, e) => OpenPendingOperations());
            menu.Items.Add("Exit", null, (s, e) => ExitThread());
            notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = Strings.SPREADSHEETSPACE,
                ContextMenuStrip = menu,
                Visible = true
            };

            // The queue file lives in the user's folder, which must exist before it is read.
            FileUtil.UserFolder();
            Notify.sbc = new Sbc();
            AsyncCommunication.updateIconDelegate = UpdateIcon;
            RuntimeHelpers.RunClassConstructor(typeof(IPCommunication).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(HistoryKeeper).TypeHandle);
            SchedulingManager scheduling = SchedulingManager.Instance;
            AsyncCommunication.TriggerOutgoingQueue();

            startMessageThread = new Thread(StartMessageMain);
            startMessageThread.Name = "SSS.startMessage";
            startMessageThread.IsBackground = true;
            startMessageThread.Start();
            // Started at logon the program stays quiet; started by hand it greets a known user.
            if (!isBoot && Configurator.isAuthenticated())
                Notify._doNotifyStartMessage.Set();
            log.Info("Notify started, boot: " + isBoot);
        }

        private void StartMessageMain()
        {
            while (Notify._doNotifyStartMessage.WaitOne() && !exiting)
            {
                ShowNotification(Strings.WELCOME_LABEL, Configurator.config?.user_name ?? "");
            }
        }

        /// <summary>
        /// A balloon on the tray icon; callable from any thread.
        /// </summary>
        public static void ShowNotification(string title, string msg)
        {
            log.Info("Notification: " + title + ": " + msg);
            CustomApplicationContext context = instance;
            if (context == null || context.exiting)
                return;
            context.invoker.BeginInvoke((Action)(() =>
            {
                context.notifyIcon.BalloonTipTitle = title;
                context.notifyIcon.BalloonTipText = msg;
                context.notifyIcon.ShowBalloonTip(5000);
            }));
        }

        /// <summary>
        /// "sync" with a tooltip while an outgoing operation runs; no name restores the icon.
        /// </summary>
        private void UpdateIcon(string iconName = null, string tooltipText = null)
        {
            if (exiting)
                return;
            invoker.BeginInvoke((Action)(() =>
            {
                notifyIcon.Icon = iconName == "sync" ? SystemIcons.Information : SystemIcons.Application;
                string text = tooltipText ?? Strings.SPREADSHEETSPACE;
                notifyIcon.Text = text.Length > maxTooltip ? text.Substring(0, maxTooltip) : text;
            }));
        }

        /// <summary>
        /// The pending-operations window hosts WPF, which may be missing (Mono): a failure is logged.
        /// </summary>
        private void OpenPendingOperations()
        {
            try
            {
                ShowPendingOperationsForm();
            }
            catch (Exception e)
            {
                log.Error("Cannot open the pending operations", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowPendingOperationsForm()
        {
            var form = new PendingOperationsForm();
            form.LoadData(AsyncCommunication.getOutgoingQueueList());
            form.ShowDialog();
        }

        protected override void ExitThreadCore()
        {
            log.Info("Notify: exit");
            exiting = true;
            notifyIcon.Visible = false;
            Notify.sbc.Shutdown();
            AsyncCommunication.Shutdown();
            HistoryKeeper.Shutdown();
            IPCommunication.Shutdown();
            Notify._doNotifyStartMessage.Set();
            notifyIcon.Dispose();
            base.ExitThreadCore();
            log.Info("Notify: exit done");
        }
    }
}
