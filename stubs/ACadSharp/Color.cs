// Stand-in for the ACadSharp package: ACI colour with the 256-entry AutoCAD index palette.
namespace ACadSharp
{
    public readonly struct Color
    {
        private static readonly byte[][] Palette = BuildPalette();

        private readonly short _index;
        private readonly int _rgb; // -1 when the colour is an index

        public Color(short index) { _index = index; _rgb = -1; }

        public Color(byte r, byte g, byte b) { _index = -1; _rgb = (r << 16) | (g << 8) | b; }

        public static Color ByLayer => new Color(256);
        internal static Color ByBlock => new Color(0);

        public short Index => _rgb >= 0 ? (short)-1 : _index;
        public bool IsByLayer => _rgb < 0 && _index == 256;
        public bool IsByBlock => _rgb < 0 && _index == 0;
        internal bool IsTrueColor => _rgb >= 0;
        internal int TrueColor => _rgb;

        public byte R => _rgb >= 0 ? (byte)(_rgb >> 16) : Palette[_index is >= 0 and <= 255 ? _index : 7][0];
        public byte G => _rgb >= 0 ? (byte)(_rgb >> 8) : Palette[_index is >= 0 and <= 255 ? _index : 7][1];
        public byte B => _rgb >= 0 ? (byte)_rgb : Palette[_index is >= 0 and <= 255 ? _index : 7][2];

        /// <summary>Nearest index colour, for writers that need a group 62.</summary>
        internal short ApproxIndex()
        {
            if (_rgb < 0) return _index;
            int best = 7, bestD = int.MaxValue;
            for (int i = 1; i <= 255; i++)
            {
                int dr = Palette[i][0] - R, dg = Palette[i][1] - G, db = Palette[i][2] - B;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = i; }
            }
            return (short)best;
        }

        // 1-9 fixed, 10-249 hue rings (24 hues x 5 shades x full/half saturation), 250-255 greys.
        private static byte[][] BuildPalette()
        {
            var p = new byte[256][];
            int[][] fixedColors =
            {
                new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 },
            };
            for (int i = 0; i < 10; i++) p[i] = new[] { (byte)fixedColors[i][0], (byte)fixedColors[i][1], (byte)fixedColors[i][2] };
            double[] shades = { 1.0, 0.8, 0.6, 0.5, 0.3 };
            for (int i = 10; i < 250; i++)
            {
                double hue = (i - 10) / 10 * 15.0;
                double v = shades[(i % 10) / 2] * 255.0;
                double min = (i % 2 == 0) ? 0.0 : v * 0.5;
                p[i] = HueToRgb(hue, v, min);
            }
            int[] greys = { 51, 91, 132, 173, 214, 255 };
            for (int i = 0; i < 6; i++) p[250 + i] = new[] { (byte)greys[i], (byte)greys[i], (byte)greys[i] };
            return p;
        }

        private static byte[] HueToRgb(double hue, double max, double min)
        {
            double f = (hue % 60.0) / 60.0;
            double up = min + (max - min) * f, down = max - (max - min) * f;
            double r, g, b;
            switch ((int)(hue / 60.0))
            {
                case 0: r = max; g = up; b = min; break;
                case 1: r = down; g = max; b = min; break;
                case 2: r = min; g = max; b = up; break;
                case 3: r = min; g = down; b = max; break;
                case 4: r = up; g = min; b = max; break;
                default: r = max; g = min; b = down; break;
            }
            return new[] { (byte)Math.Round(r), (byte)Math.Round(g), (byte)Math.Round(b) };
        }
    }
}
