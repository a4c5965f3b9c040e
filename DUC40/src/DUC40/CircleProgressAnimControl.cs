using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using ClientSupport;

namespace DUC40
{
	/// <summary>
	/// Control version of the spoke spinner, with adjustable spoke count, radii, thickness and
	/// timer interval.
	/// </summary>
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
				outerRadius = value;
				// The radius setters only rebuild angles; the radii themselves are read at paint
				// time.
				this.ComputeAngles();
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
				innerRadius = value;
				this.ComputeAngles();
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
				this.ComputeColors();
			}
		}

		/// <summary>
		/// Sets the timer interval in milliseconds, so a larger value spins slower.
		/// </summary>
		public int Speed
		{
			get
			{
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
				this.ComputeAngles();
				this.ComputeColors();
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
					if (timer != null)
					{
						timer.Start();
					}
					// The timer starts first so ComputeColors sees timer.Enabled true and applies
					// shading.
					frameIndex = 0;
					this.ComputeColors();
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
			// The timer must exist before ComputeColors, which reads timer.Enabled.
			this.ComputeColors();
			this.ComputeAngles();
		}

		~CircleProgressAnimControl()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize((object)this);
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
				PointF center = new PointF((float)(bounds.X + bounds.Width / 2), (float)(bounds.Y + bounds.Height / 2 - 1));
				// Skips drawing when the count is zero or negative. GetColors and OnTimerTick
				// divide or take a modulus by spokes, so spokes must stay positive.
				if (spokes > 0)
				{
					g.SmoothingMode = SmoothingMode.HighQuality;
					int num = frameIndex;
					for (int i = 0; i < spokes; i++)
					{
						num %= spokes;
						this.DrawSpoke(g, this.GetSpokePoint(center, innerRadius, spokeAngles[num]), this.GetSpokePoint(center, outerRadius, spokeAngles[num]), spokeColors[i], spokeThickness);
						num++;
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
			double num = 3.141592653589793 * angle / 180.0;
			return new PointF(center.X + (float)radius * (float)Math.Cos(num), center.Y + (float)radius * (float)Math.Sin(num));
		}

		private void ComputeAngles()
		{
			spokeAngles = this.GetAngles(spokes);
		}

		private double[] GetAngles(int count)
		{
			double[] array = new double[count];
			double num = 360.0 / (double)count;
			for (int i = 0; i < count; i++)
			{
				array[i] = ((i != 0) ? (array[i - 1] + num) : num);
			}
			return array;
		}

		private void DrawSpoke(Graphics graphics, PointF start, PointF end, Color color, int width)
		{
			using (Pen pen = new Pen(color, (float)width))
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
			spokeColors = this.GetColors(wheelColor, timer.Enabled, spokes);
		}

		private Color[] GetColors(Color color, bool shade, int shadedCount)
		{
			Color[] array = new Color[spokes];
			// The step spreads alpha across the ring: 9 spokes gives 255/9 = 28 per spoke, up to
			// 224.
			byte b2 = (byte)(255 / spokes);
			byte b3 = 0;
			for (int i = 0; i < spokes; i++)
			{
				if (shade)
				{
					if (i == 0 || i < spokes - shadedCount)
					{
						array[i] = color;
						continue;
					}
					b3 += b2;
					if (b3 > byte.MaxValue)
					{
						b3 = byte.MaxValue;
					}
					array[i] = this.WithAlpha(color, (int)b3);
				}
				else
				{
					array[i] = color;
				}
			}
			return array;
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			if (!isDisposed)
			{
				// The frame wraps at the current spoke count to stay a valid index into
				// spokeAngles.
				frameIndex = (frameIndex + 1) % spokes;
				Invalidate();
				if (AnimUpdate != null)
				{
					AnimUpdate((object)this, EventArgs.Empty);
				}
			}
		}
	}
}
