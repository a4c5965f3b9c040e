/*
 * Panel drawn as a rounded, gradient-filled button with centred white text. Mouse and focus events
 * set three flags and invalidate. OnPaint chooses the gradient order and border pen from those
 * flags before calling ControlCommon.DrawRoundedRectangle. Pressing Enter while the button has
 * focus raises EnterPressed, and clicks arrive through the standard Click event because
 * StandardClick is enabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using ClientSupport;

namespace DUC40
{
	public class CustomLoginButton : Panel
	{
		private bool isHovered;
		private bool isPressed;
		private bool isFocused;
		private StringFormat textFormat = new StringFormat();
		/// <summary>
		/// A transparent 1-pixel pen still insets the fill by one pixel, while the 2-pixel focus
		/// pen insets it by two. As a result, the fill shrinks slightly when the button is focused.
		/// </summary>
		private Pen normalPen = new Pen(Color.Transparent, 1f);
		private Pen focusPen = new Pen(Palette.BorderColor, 2f);
		private Color gradientStart = Palette.FillColor;
		/// <summary>
		/// Protected so that a derived button can change the darker colour.
		/// </summary>
		protected Color _gradientEnd = Palette.DarkFillColor;

		public event EventHandler EnterPressed;

		public CustomLoginButton()
		{
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, true);
			SetStyle(ControlStyles.StandardClick, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			TabStop = true;
			BackColor = Color.Transparent;
			// Replaces the field's initial StringFormat with a single-line format centred both
			// ways.
			textFormat = new StringFormat(StringFormatFlags.NoWrap);
			textFormat.Alignment = StringAlignment.Center;
			textFormat.LineAlignment = StringAlignment.Center;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			try
			{
				if (e.KeyCode == Keys.Return && EnterPressed != null)
				{
					EnterPressed(this, EventArgs.Empty);
				}
			}
			catch (Exception e2)
			{
				Logger.LogException(e2);
			}
			base.OnKeyDown(e);
		}

		protected override void OnEnter(EventArgs e)
		{
			isFocused = true;
			Invalidate();
			base.OnEnter(e);
		}

		protected override void OnLeave(EventArgs e)
		{
			isFocused = false;
			Invalidate();
			base.OnLeave(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			isPressed = false;
			Invalidate();
			base.OnMouseUp(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Taking focus on click lets a mouse user then press Enter, and it shows the focus
			// border through OnEnter.
			Focus();
			isPressed = true;
			Invalidate();
			base.OnMouseDown(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			isHovered = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			isHovered = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle bounds = base.ClientRectangle;
			Color gradientStart = this.gradientStart;
			Color gradientEnd = _gradientEnd;
			Pen drawPen = normalPen;
			try
			{
				e.Graphics.CompositingMode = CompositingMode.SourceOver;
				e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
				e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
				// Normal state: fill colour on top fading to the dark colour. Hovered: the order
				// is reversed. Hovered and pressed: dark at both ends, so the face looks flat.
				// Pressed without hover keeps the normal gradient.
				if (isHovered)
				{
					gradientEnd = this.gradientStart;
					gradientStart = _gradientEnd;
					if (isPressed)
					{
						gradientEnd = _gradientEnd;
					}
				}
				if (isFocused)
				{
					drawPen = focusPen;
				}
				ControlCommon.DrawRoundedRectangle(e.Graphics, bounds, 5, drawPen, gradientStart, gradientEnd);
				e.Graphics.DrawString(Text, Font, Brushes.White, bounds, textFormat);
			}
			catch (Exception e2)
			{
				Logger.LogException(e2);
			}
			base.OnPaint(e);
		}
	}
}
