/*
 * Draws a nine-spoke spinning wheel onto a Graphics supplied by its owner, which must repaint when
 * AnimUpdate fires and call PaintThis. A WinForms timer ticking every 80 ms advances frameIndex
 * through 0..8. PaintThis gives the spoke at frameIndex the solid colour, the next spoke the
 * faintest colour, and each later spoke a more opaque one, taken from the precomputed spokeColors.
 * Colours are rebuilt when the colour is set or the wheel is enabled, while the angles are fixed
 * at construction. Dispose stops the timer and clears the arrays, so later paints and ticks do
 * nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using ClientSupport;

namespace DUC40
{
	public class CircleProgressAnim : IDisposable
	{
		private const double FullCircle = 360d;
		private const double HalfCircle = 180d;
		private const int SpokeCount = 9;
		private const int InnerRadius = 6;
		private const int SpokeWidth = 4;
		private const int OuterRadius = 7;

		private bool isDisposed;
		private Timer timer;
		/// <summary>
		/// Spoke that gets the solid colour; it moves one position clockwise per tick and stays in
		/// 0..8.
		/// </summary>
		private int frameIndex;
		/// <summary>
		/// Indexed by drawing order, not by spoke position; spokeAngles is indexed by spoke
		/// position.
		/// </summary>
		private Color[] spokeColors;
		private double[] spokeAngles;
		private Color circleColor = Palette.AccentColor;

		public bool Enabled
		{
			get
			{
				return timer != null && timer.Enabled;
			}
			set
			{
				if (value)
				{
					// The timer is started before ComputeColors because GetColors shades only when
					// timer.Enabled is already true. Stopping does not rebuild the colours, so a
					// stopped wheel keeps its faded look.
					if (timer != null)
					{
						timer.Start();
					}
					frameIndex = 0;
					ComputeColors();
					return;
				}
				if (timer != null)
				{
					timer.Stop();
				}
			}
		}

		public Color CircleColor
		{
			get
			{
				return circleColor;
			}
			set
			{
				circleColor = value;
				// Takes effect on the next PaintThis; no repaint is requested here.
				ComputeColors();
			}
		}

		public event EventHandler AnimUpdate;

		public CircleProgressAnim()
		{
			timer = new Timer();
			timer.Interval = 80;
			timer.Tick += new EventHandler(OnTimerTick);
			// The timer is not running yet, so the first colours are all solid.
			ComputeColors();
			ComputeAngles();
		}

		~CircleProgressAnim()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing)
		{
			// The non-short-circuit & still requires isDisposing to be true, so a call from the
			// finalizer releases nothing and repeated Dispose calls do nothing.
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
		}

		public void PaintThis(Graphics g, Rectangle bounds)
		{
			if (isDisposed)
			{
				return;
			}
			try
			{
				// Integer division picks the centre, which is then raised by one pixel: bounds
				// 0,0,22,22 give (11, 10).
				PointF center = new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2 - 1);
				g.SmoothingMode = SmoothingMode.HighQuality;
				// Drawing starts at the spoke under frameIndex and wraps. With frameIndex 3,
				// spokes 3..8 and then 0..2 are drawn with colours 0..8.
				int spoke = frameIndex;
				for (int i = 0; i < SpokeCount; i++)
				{
					spoke %= SpokeCount;
					DrawSpoke(g, GetSpokePoint(center, InnerRadius, spokeAngles[spoke]), GetSpokePoint(center, OuterRadius, spokeAngles[spoke]), spokeColors[i], SpokeWidth);
					spoke++;
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
		}

		private PointF GetSpokePoint(PointF center, int radius, double angle)
		{
			// Converts degrees to radians; because screen y grows downward, increasing angles run
			// clockwise.
			double radians = Math.PI * angle / HalfCircle;
			return new PointF(center.X + radius * (float)Math.Cos(radians), center.Y + radius * (float)Math.Sin(radians));
		}

		private void ComputeAngles()
		{
			spokeAngles = GetAngles(SpokeCount);
		}

		private double[] GetAngles(int count)
		{
			double[] angles = new double[count];
			double step = FullCircle / count;
			for (int i = 0; i < count; i++)
			{
				// The first angle is one step rather than zero, so nine spokes sit at 40, 80, ...
				// 360 degrees.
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
			// Keeps the RGB channels and replaces only the alpha.
			return Color.FromArgb(alpha, Math.Min(r, 255), Math.Min(g, 255), Math.Min(blue, 255));
		}

		private void ComputeColors()
		{
			spokeColors = GetColors(circleColor, timer.Enabled, SpokeCount);
		}

		private Color[] GetColors(Color color, bool shade, int shadedCount)
		{
			Color[] colors = new Color[SpokeCount];
			// When shading, entry 0 stays opaque and entries 1..8 get alpha 28, 56, ... 224.
			// Because shadedCount equals SpokeCount, the i < SpokeCount - shadedCount test is
			// never true.
			byte alphaStep = 28;
			byte alpha = 0;
			for (int i = 0; i < SpokeCount; i++)
			{
				if (shade)
				{
					if (i == 0 || i < SpokeCount - shadedCount)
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
				// Only advances the frame and raises AnimUpdate; the subscriber must invalidate so
				// that PaintThis runs with the new frame.
				frameIndex = (frameIndex + 1) % SpokeCount;
				if (AnimUpdate != null)
				{
					AnimUpdate(this, EventArgs.Empty);
				}
			}
		}
	}
}
