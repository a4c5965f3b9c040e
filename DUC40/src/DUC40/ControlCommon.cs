/*
 * Static helpers that fill and outline a rounded rectangle, one with a top-to-bottom gradient and
 * one with a solid colour. Both shrink the bounds by the pen width rounded up and build a closed
 * path of four corner arcs. They fill the path and then stroke it with the caller's pen, so the
 * outline lies over the fill. Any drawing exception is logged and swallowed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ClientSupport;

namespace DUC40
{
	public static class ControlCommon
	{
		public static void DrawRoundedRectangle(Graphics g, Rectangle bounds, int cornerRadius, Pen drawPen, Color gradientStart, Color gradientEnd)
		{
			try
			{
				// Insetting every side keeps the stroke inside the control. A 2-pixel pen on a 100
				// by 30 rectangle at 0,0 gives 96 by 26 at (2, 2), and a width of 1.5 rounds up to
				// 2.
				int inset = Convert.ToInt32(Math.Ceiling(drawPen.Width));
				bounds = Rectangle.Inflate(bounds, -inset, -inset);
				// This sets the caps on the caller's Pen object itself, so they persist after the
				// call.
				drawPen.StartCap = drawPen.EndCap = LineCap.Round;
				GraphicsPath graphicsPath = new GraphicsPath();
				// Each corner arc is cornerRadius wide and high, so cornerRadius acts as the corner
				// diameter. The arcs run clockwise from the top-left.
				graphicsPath.AddArc(bounds.X, bounds.Y, cornerRadius, cornerRadius, 180f, 90f);
				graphicsPath.AddArc(bounds.X + bounds.Width - cornerRadius, bounds.Y, cornerRadius, cornerRadius, 270f, 90f);
				graphicsPath.AddArc(bounds.X + bounds.Width - cornerRadius, bounds.Y + bounds.Height - cornerRadius, cornerRadius, cornerRadius, 0f, 90f);
				graphicsPath.AddArc(bounds.X, bounds.Y + bounds.Height - cornerRadius, cornerRadius, cornerRadius, 90f, 90f);
				graphicsPath.CloseAllFigures();
				// Vertical mode puts gradientStart at the top edge and gradientEnd at the bottom.
				using (LinearGradientBrush brush = new LinearGradientBrush(bounds, gradientStart, gradientEnd, LinearGradientMode.Vertical))
				{
					g.FillPath(brush, graphicsPath);
				}
				g.DrawPath(drawPen, graphicsPath);
				graphicsPath.Dispose();
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
		}

		/// <summary>
		/// Same shape and inset as the gradient overload, with a single solid fill.
		/// </summary>
		public static void DrawRoundedRectangle(Graphics g, Rectangle bounds, int cornerRadius, Pen drawPen, Color color)
		{
			try
			{
				int inset = Convert.ToInt32(Math.Ceiling(drawPen.Width));
				bounds = Rectangle.Inflate(bounds, -inset, -inset);
				drawPen.StartCap = drawPen.EndCap = LineCap.Round;
				GraphicsPath graphicsPath = new GraphicsPath();
				graphicsPath.AddArc(bounds.X, bounds.Y, cornerRadius, cornerRadius, 180f, 90f);
				graphicsPath.AddArc(bounds.X + bounds.Width - cornerRadius, bounds.Y, cornerRadius, cornerRadius, 270f, 90f);
				graphicsPath.AddArc(bounds.X + bounds.Width - cornerRadius, bounds.Y + bounds.Height - cornerRadius, cornerRadius, cornerRadius, 0f, 90f);
				graphicsPath.AddArc(bounds.X, bounds.Y + bounds.Height - cornerRadius, cornerRadius, cornerRadius, 90f, 90f);
				graphicsPath.CloseAllFigures();
				using (SolidBrush brush = new SolidBrush(color))
				{
					g.FillPath(brush, graphicsPath);
				}
				g.DrawPath(drawPen, graphicsPath);
				graphicsPath.Dispose();
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
		}
	}
}
