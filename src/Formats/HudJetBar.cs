using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// The jet fuel bar: its box for a given screen size and the height of its fill.
    /// </summary>
    public static class HudJetBar
    {
        public struct Box
        {
            public int Left, Top, Right, Bottom;
            public int FillX, FillBottom;
            public int Columns, MaxHeight;
        }

        /// <summary>16.16 fixed-point product, rounded up when bit 15 is set.</summary>
        private static int Scale(int span, int fraction)
        {
            long p = (long)span * fraction;
            // Example for 640x480: Scale(639, 7802) = 76, since the remainder 4742 is below
            // 0x8000.
            return (int)(p >> 16) + ((p & 0x8000) != 0 ? 1 : 0);
        }

        /// <summary>The bar's box for a screen of the given size.</summary>
        public static Box Layout(int width, int height)
        {
            int w = Scale(width - 1, 7802);
            int f = Scale(height - 1, 36297);
            // For 640x480 the height fraction is 265, so Top = 480 - 397 - 3 = 80 and MaxHeight =
            // 397.
            int y = height - (f + f / 2) - 3;
            int bottom = height - 1;
            return new Box
            {
                Left = 0, Top = y, Right = w, Bottom = bottom,
                FillX = 1, FillBottom = height - 2, Columns = w - 1,
                MaxHeight = bottom - y - 2,
            };
        }

        /// <summary>
        /// Moves the filtered fuel value halfway toward fuel, then scales it against 1810 to the bar's
        /// height, limited to MaxHeight. A negative fuel draws no fill (-1).
        /// </summary>
        public static int FillHeight(Box box, int fuel, ref int filtered)
        {
            if (fuel < 0) return -1;
            // The gap is halved, rounding toward negative: from 0 toward 1000 the filtered value
            // goes 500, then 750.
            filtered += (fuel - filtered) >> 1;
            int q = filtered << 16;
            // Fuel 1810 gives MaxHeight + 1 before the limit. Filtered 905 with MaxHeight 397
            // gives 398 * 905 / 1810 = 199.
            int h = (int)((box.MaxHeight + 1) * (double)q / 1810.0) / 65536;
            return h > box.MaxHeight ? box.MaxHeight : h;
        }
    }
}
