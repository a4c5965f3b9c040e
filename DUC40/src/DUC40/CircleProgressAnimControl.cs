/*
 * Self-painting version of the spoke wheel as a Control, with settable spoke count, radii,
 * thickness, colour and tick interval. The timer advances frameIndex modulo the spoke count,
 * invalidates the control and raises AnimUpdate. OnPaint passes the client rectangle to PaintThis,
 * which other code can also call with its own Graphics. spokeAngles and spokeColors must each hold
 * spokes entries, and the Spokes setter rebuilds both. Dispose stops the timer and clears the
 * arrays, after which painting and ticks do nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using ClientSupport;

namespace DUC40
{
	public class CircleProgressAnimControl : Control, IDisposable
	{
		private const double FullCircle = 360d;
		private const double HalfCircle = 180d;

		private bool isDisposed;
		private Timer timer;
		private int frameIndex;
		private Color[] spokeColors;
		private double[] spokeAngles;
		private int spokes = 9;
		private int innerRadius = 6;
		private int spokeThickness = 4;
		private int outerRadius = 7;
		private Color wheelColor = Palette.AccentColor;

		public int OuterCircleRadius
		{
			get
			{
				return outerRadius;
			}
			set
			{
				// No repaint is requested here, so the new length shows on the next tick or paint.
				outerRadius = value;
				ComputeAngles();
			}
		}

		public int InnerCircleRadius
		{
			get
			{
				return innerRadius;
			}
			set
			{
				// As with OuterCircleRadius, the change appears only on the next tick or paint.
				innerRadius = value;
				ComputeAngles();
			}
		}

		public Color ProgressWheelColor
		{
			get
			{
				return wheelColor;
			}
			set
			{
				wheelColor = value;
				ComputeColors();
			}
		}

		public int Speed
		{
			get
			{
				// The timer interval in milliseconds, 80 by default; a smaller value spins faster.
				return timer.Interval;
			}
			set
			{
				timer.Interval = value;
			}
		}

		public int SpokeThickness
		{
			get
			{
				return spokeThickness;
			}
			set
			{
				// Read directly by PaintThis as the pen width, with no recomputation needed.
				spokeThickness = value;
			}
		}

		public int Spokes
		{
			get
			{
				return spokes;
			}
			set
			{
				spokes = value;
				// PaintThis indexes both spokeAngles and spokeColors up to spokes-1, so both are
				// rebuilt for the new count.
				ComputeAngles();
				ComputeColors();
			}
		}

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
					// The timer must be running before ComputeColors, which shades only while
					// timer.Enabled is true. Stopping leaves the shaded colours in place.
					if (timer != null)
					{
						timer.Start();
					}
					frameIndex = 0;
					ComputeColors();
				}
				else if (timer != null)
				{
					timer.Stop();
				}
				base.Enabled = value;
			}
		}

		public event EventHandler AnimUpdate;

		public CircleProgressAnimControl()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, false);
			SetStyle(ControlStyles.ContainerControl, false);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.UserPaint, true);
			timer = new Timer();
			timer.Interval = 80;
			timer.Tick += new EventHandler(OnTimerTick);
			ComputeColors();
			ComputeAngles();
		}

		~CircleProgressAnimControl()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected override void Dispose(bool isDisposing)
		{
			if (!isDisposed & isDisposing)
			{
				isDisposed = true;
				if (timer != null)
				{
					timer.Stop();
					timer.Dispose();
				}
				AnimUpdate = null;
				timer = null;
				spokeColors = null;
				spokeAngles = null;
			}
			base.Dispose(isDisposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			PaintThis(e.Graphics, base.ClientRectangle);
			base.OnPaint(e);
		}

		public void PaintThis(Graphics g, Rectangle bounds)
		{
			if (isDisposed)
			{
				return;
			}
			try
			{
				// For a 30 by 30 client area the centre is (15, 14).
				PointF center = new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2 - 1);
				// With a spoke count of zero, nothing is drawn.
				if (spokes > 0)
				{
					g.SmoothingMode = SmoothingMode.HighQuality;
					int spoke = frameIndex;
					for (int i = 0; i < spokes; i++)
					{
						// With 12 spokes and frameIndex 10, spokes 10, 11 and then 0..9 take
						// colours 0..11.
						spoke %= spokes;
						DrawSpoke(g, GetSpokePoint(center, innerRadius, spokeAngles[spoke]), GetSpokePoint(center, outerRadius, spokeAngles[spoke]), spokeColors[i], spokeThickness);
						spoke++;
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
		}

		private PointF GetSpokePoint(PointF center, int radius, double angle)
		{
			double radians = Math.PI * angle / HalfCircle;
			return new PointF(center.X + radius * (float)Math.Cos(radians), center.Y + radius * (float)Math.Sin(radians));
		}

		private void ComputeAngles()
		{
			spokeAngles = GetAngles(spokes);
		}

		private double[] GetAngles(int count)
		{
			double[] angles = new double[count];
			double step = FullCircle / count;
			for (int i = 0; i < count; i++)
			{
				// Angles start at one step: 12 spokes give 30, 60, ... 360 degrees.
				angles[i] = i != 0 ? angles[i - 1] + step : step;
			}
			return angles;
		}

		private void DrawSpoke(Graphics graphics, PointF start, PointF end, Color color, int width)
		{
			using (Pen pen = new Pen(color, width))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				graphics.DrawLine(pen, start, end);
			}
		}

		private Color WithAlpha(Color color, int alpha)
		{
			int r = color.R;
			int g = color.G;
			int blue = color.B;
			return Color.FromArgb(alpha, Math.Min(r, 255), Math.Min(g, 255), Math.Min(blue, 255));
		}

		private void ComputeColors()
		{
			// Shading depends on whether the timer is running at the moment of the call. In the
			// constructor it is not, so the first colours are solid.
			spokeColors = GetColors(wheelColor, timer.Enabled, spokes);
		}

		private Color[] GetColors(Color color, bool shade, int shadedCount)
		{
			Color[] colors = new Color[spokes];
			// The alpha step scales with the count so the last spoke stays below 255. Nine spokes
			// give a step of 28 and alphas 28..224; twelve give 21 and alphas 21..231.
			byte alphaStep = (byte)(255 / spokes);
			byte alpha = 0;
			for (int i = 0; i < spokes; i++)
			{
				if (shade)
				{
					if (i == 0 || i < spokes - shadedCount)
					{
						colors[i] = color;
						continue;
					}
					alpha += alphaStep;
					if (alpha > byte.MaxValue)
					{
						alpha = byte.MaxValue;
					}
					colors[i] = WithAlpha(color, alpha);
				}
				else
				{
					colors[i] = color;
				}
			}
			return colors;
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			if (!isDisposed)
			{
				// Unlike the non-control wheel, this one repaints itself before notifying
				// subscribers.
				frameIndex = (frameIndex + 1) % spokes;
				Invalidate();
				if (AnimUpdate != null)
				{
					AnimUpdate(this, EventArgs.Empty);
				}
			}
		}
	}
}
