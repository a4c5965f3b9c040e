/*
 * Spinner control that shows a bitmap from the project resources and turns it about its centre. A
 * 20 ms timer adds 5 degrees per tick, wrapping at 360, and invalidates, so one full turn takes 72
 * ticks. OnPaint rotates the Graphics by the current angle before drawing the image at its natural
 * size. The constructor sizes the control to the bitmap, and Enabled starts or stops the timer and
 * also sets the base property.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ClientSupport;

namespace DUC40
{
	public class CircleProgressAnim2 : Control, IDisposable
	{
		private Timer timer;
		private int angle;
		private Bitmap image;
		private int imageWidth = 22;
		private int imageHeight = 22;

		public new bool Enabled
		{
			get
			{
				return timer != null && timer.Enabled;
			}
			set
			{
				if (value)
				{
					// Each start restarts the rotation from the upright position.
					angle = 0;
					if (timer != null)
					{
						timer.Start();
					}
				}
				else if (timer != null)
				{
					timer.Stop();
				}
				// Forwarding keeps the base Control's Enabled state in step with this hiding
				// property.
				base.Enabled = value;
			}
		}

		public CircleProgressAnim2()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, false);
			SetStyle(ControlStyles.ContainerControl, false);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.UserPaint, true);
			base.BackColor = Color.Transparent;
			image = DUC40.Properties.Resources.AuthorizingImage();
			imageWidth = image.Width;
			imageHeight = image.Height;
			// Sizing to the bitmap makes the pivot used in OnPaint fall at the control's centre.
			base.Size = new Size(imageWidth, imageHeight);
			timer = new Timer();
			timer.Interval = 20;
			timer.Tick += new EventHandler(OnTimerTick);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && timer != null)
				{
					timer.Stop();
					timer.Dispose();
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
			base.Dispose(disposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				// Rotating about the centre needs a translate, a rotate and a translate back. The
				// halves use integer division, so an odd width such as 23 pivots at 11.
				e.Graphics.TranslateTransform(imageWidth / 2, imageHeight / 2);
				e.Graphics.RotateTransform(angle);
				e.Graphics.TranslateTransform(-imageWidth / 2, -imageHeight / 2);
				e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
				e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				e.Graphics.CompositingMode = CompositingMode.SourceOver;
				e.Graphics.DrawImage(image, new Rectangle(0, 0, imageWidth, imageHeight));
			}
			catch (Exception e2)
			{
				Logger.LogException(e2);
			}
			base.OnPaint(e);
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			try
			{
				angle += 5;
				if (angle >= 360)
				{
					angle = 0;
				}
				Invalidate();
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}
	}
}
