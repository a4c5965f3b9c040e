/*
 * Fixed RGB colours shared by the login button fill, its focus border and the spinner spokes.
 */
using System.Drawing;

namespace App
{
	internal static class Palette
	{
		public static readonly Color BorderColor = Color.FromArgb(17, 17, 102);
		public static readonly Color FillColor = Color.FromArgb(42, 42, 160);
		public static readonly Color DarkFillColor = Color.FromArgb(11, 11, 68);
		public static readonly Color AccentColor = Color.FromArgb(77, 77, 217);
	}
}
