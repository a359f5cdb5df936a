using System.Drawing;

namespace ElneRen.TunnelCheck
{
    // Placeholder: the icon art is missing, so the icon is a plain square in the accent colour.
    static class Icons
    {
        public static Bitmap Tile(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Theme.Accent);
            return bmp;
        }

        // Made once and shared, so opening windows does not make a new icon handle each time.
        private static Icon _icon;

        public static Icon Load()
        {
            return _icon ?? (_icon = Icon.FromHandle(Tile(32).GetHicon()));
        }
    }
}
