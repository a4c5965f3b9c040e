using System.Drawing;

namespace DUC40.Properties
{
    // Blank placeholders for the product's art, at the sizes the forms lay them out.
    internal static class Resources
    {
        internal static Icon AppIcon()
        {
            // Every call builds a new bitmap and a new icon; nothing is cached between calls.
            return Icon.FromHandle(Blank(32, 32).GetHicon());
        }

        internal static Image QuestionMarkImage()
        {
            return Blank(16, 16);
        }

        internal static Image LoginLogoImage()
        {
            return Blank(121, 122);
        }

        internal static Image LogoLogin1Image()
        {
            return Blank(270, 47);
        }

        internal static Image WarningImage()
        {
            return Blank(16, 16);
        }

        internal static Image LoginBackImage()
        {
            return Blank(348, 375);
        }

        internal static Bitmap AuthorizingImage()
        {
            return Blank(30, 30);
        }

        /// <summary>
        /// Unlike the others this is a property, but each read still returns a new 30×30 bitmap.
        /// </summary>
        internal static Image ErrorImage
        {
            get { return Blank(30, 30); }
        }

        static Bitmap Blank(int width, int height)
        {
            return new Bitmap(width, height);
        }
    }
}
