using System;
using System.Windows.Forms;
using DUC40;
using ClientSupport;

namespace App
{
    class MainApplicationContext : ApplicationContext, IMessageFilter
    {
        /// <summary>
        /// WM_QUERYENDSESSION (0x11). Windows is logging off or shutting down, so it is handled the
        /// same as the close broadcast.
        /// </summary>
        const int WM_QUERYENDSESSION = 17;

        public DUC40Form MainWindow
        {
            get
            {
                return MainForm as DUC40Form;
            }
        }

        public MainApplicationContext(bool startHidden_)
        {
            MainForm = new DUC40Form();
            if (startHidden_)
            {
                MainWindow.StartHidden = true;
            }
            // The handle is made before the form is shown. Mono raises Load while it makes the
            // handle and only then records the form's thread, so until Load returns InvokeRequired
            // is false everywhere and the client's callbacks during Load's dialogs would run, and
            // create controls, on their worker threads.
            _ = MainForm.Handle;

            // The filter sees thread messages that have no window, such as the registered
            // broadcasts, before any control gets them.
            Application.AddMessageFilter(this);
        }

        protected override void OnMainFormClosed(object sender, EventArgs e)
        {
            // Removed when the main form closes so the filter no longer reaches a disposed window.
            Application.RemoveMessageFilter(this);

            base.OnMainFormClosed(sender, e);
        }

        public bool PreFilterMessage(ref Message m)
        {
            try
            {
                if (m.Msg == Program.ShowMessageId)
                {
                    Logger.Info(String.Format("DUC40 has recieved the message {0} - Maximizing.", m.Msg));
                    MainWindow.ShowAndRemoveFromSystemTray();
                    // Returning true consumes the message so it goes to no further filter or
                    // control.
                    return true;
                }
                else if (m.Msg == WM_QUERYENDSESSION || m.Msg == Program.CloseMessageId)
                {
                    Logger.Info(String.Format("DUC40 has recieved the message {0} - Shutting down.", m.Msg));
                    MainWindow.ShutdownApplication();
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return false; //allow message to continue to next filter or control
        }
    }
}
