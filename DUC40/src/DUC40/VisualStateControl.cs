/*
 * A small status control that shows one of three states. Error shows a resource image as its
 * background. Good clears the background and draws a check mark in OnPaint. Progress shows a
 * spinner child control, created the first time it is needed. Setting State only redraws when the
 * value changes, and the old background image is disposed when it is replaced.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using App;
using ClientSupport;

namespace DUC40 //avoid namespace conflicts
{
    public class VisualStateControl : Control
    {
        private VisualStateEnum m_state;
        private System.ComponentModel.IContainer components;

        public VisualStateEnum State
        {
            get { return m_state; }
            set
            {
                // Setting the current value again does nothing.
                if (m_state != value)
                {
                    m_state = value;

                    UpdateVisualState();
                }
            }
        }

        public VisualStateControl()
        {
            InitializeComponent();

            // Double buffering with all painting in WM_PAINT avoids flicker when the check mark is
            // redrawn. ImageLayout.None draws the error image at its own size from the top-left
            // corner.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.BackgroundImageLayout = ImageLayout.None;
            this.BackColor = Color.White;
        }

        private CircleProgressAnimControl m_progressControl;

        private void UpdateVisualState()
        {
            // The designer gets no images or child controls.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return; //not in designtime
            }

            try
            {
                // Each Error entry makes a new image, so the one it replaces is released below.
                Image previous = this.BackgroundImage;
                switch (m_state)
                {
                    case VisualStateEnum.Error:
                        this.BackgroundImage = Properties.Resources.ErrorImage;
                        if (m_progressControl != null)
                        {
                            m_progressControl.Enabled = false;
                            m_progressControl.Visible = false;
                        }
                        break;

                    case VisualStateEnum.Good:
                        this.BackgroundImage = null;
                        if (m_progressControl != null)
                        {
                            m_progressControl.Enabled = false;
                            m_progressControl.Visible = false;
                        }
                        // No background image change follows, so Invalidate is what makes OnPaint
                        // draw the check mark.
                        this.Invalidate();
                        break;

                    case VisualStateEnum.Progress:
                        this.BackgroundImage = null;
                        if (m_progressControl == null)
                        {
                            // The spinner is created once, sized 27 by 27 at the origin, and
                            // afterwards only shown or hidden.
                            m_progressControl = new CircleProgressAnimControl();
                            m_progressControl.Size = new Size(27, 27);
                            m_progressControl.Location = new Point(0, 0);
                            this.Controls.Add(m_progressControl);
                        }
                        m_progressControl.Enabled = true;
                        m_progressControl.Visible = true;
                        break;
                    default:
                        break;
                }
                // The image is disposed only when it was actually replaced, so a state that keeps
                // the image (any value not handled above) leaves it in use.
                if (previous != null && previous != this.BackgroundImage)
                {
                    previous.Dispose();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            if (State == VisualStateEnum.Good)
            {
                DrawCheckMark(pe.Graphics);
            }
        }

        void DrawCheckMark(Graphics g)
        {
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                using (Pen p = new Pen(Palette.BorderColor, 2.8F))
                {
                    p.LineJoin = LineJoin.Round;
                    p.StartCap = LineCap.Round;
                    p.EndCap = LineCap.Round;
                    // Three points draw a tick down from (5,15) to (11,22) and up to (24,7),
                    // inside the 27 by 27 area the spinner uses.
                    PointF[] points = new PointF[] { new PointF(5, 15), new PointF(11, 22), new PointF(24, 7) };
                    g.DrawLines(p, points);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Clean up any resources being used.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // The base Control.Dispose also disposes child controls, which includes the spinner
            // once it has been added.
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
