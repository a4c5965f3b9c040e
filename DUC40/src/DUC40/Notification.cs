/*
 * Holds one queued tray balloon: its title, text, display time, icon, an optional tag and a click
 * callback. NotificationHandler builds these, checks AlreadyDisposed before showing one, and
 * disposes them when they are replaced, shown or dropped.
 */
using System;
using System.Windows.Forms;
using ClientSupport;

namespace DUC40
{
    public class Notification : IDisposable
    {
        public Notification(string title, string tip, int timeout, ToolTipIcon icon, object tag, EventHandler clickedEvent)
        {
            m_title = title;
            m_tip = tip;
            m_timeout = timeout;
            m_icon = icon;
            m_tag = tag;
            m_clickedEvent = clickedEvent;
        }
        ~Notification()
        {
            // The finalizer passes false, which the check below ignores, so finalization changes
            // nothing.
            this.Dispose(false);
        }

        bool m_alreadyDisposed;
        string m_title;
        string m_tip;
        int m_timeout;
        ToolTipIcon m_icon;
        object m_tag;
        EventHandler m_clickedEvent;

        public object Tag { get { return m_tag; } }
        public string Title { get { return m_title; } }
        public string Tip { get { return m_tip; } }
        public int Timeout { get { return m_timeout; } }
        public ToolTipIcon Icon { get { return m_icon; } }
        public bool AlreadyDisposed { get { return m_alreadyDisposed; } }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(Boolean isDisposing)
        {
            // Only an explicit Dispose clears the fields and marks the object disposed. A second
            // call does nothing.
            if (!m_alreadyDisposed & isDisposing)
            {
                m_alreadyDisposed = true;

                m_timeout = 0;
                m_tip = null; 
                m_title = null;
                m_tag = null;
                m_clickedEvent = null;
            }
        }

        public void NotificationClicked()
        {
            try
            {
                if (m_clickedEvent != null)
                {
                    // The notification itself is the sender. After Dispose the callback is null,
                    // so a late click does nothing, and a callback's exception is logged instead
                    // of thrown.
                    m_clickedEvent(this, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }
    }
}
