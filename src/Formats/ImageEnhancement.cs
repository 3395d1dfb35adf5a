namespace MW2.Formats
{
    /// <summary>
    /// The shade a unit is drawn with under the image enhancement flags, and the boundary value
    /// taken from a shade.
    /// </summary>
    public static class ImageEnhancement
    {
        /// <summary>
        /// Materials whose top nibble is 8 or 9 keep their value. Otherwise flag 0x200 gives 7; flag
        /// 0x400 turns top nibbles 0 and 1 to 11; without flag 0x100 the result is 0 or 8; with it,
        /// damage picks 11 at 12 and up, 3 below, and 7 when undamaged.
        /// </summary>
        public static int Shade(int flags, int damage, int material)
        {
            int nib = material & 0xF000;
            // Checked before any flag, so these materials are unaffected by every flag.
            if (nib == 0x8000 || nib == 0x9000)
                return material;
            // 0x200 takes precedence over 0x400 and 0x100.
            if ((flags & 0x200) != 0) return 7;
            if ((flags & 0x400) != 0)
            {
                if (nib == 0x0000 || nib == 0x1000)
                    return 11;
                return material;
            }
            if ((flags & 0x100) == 0)
                return (flags & 0x70) != 0 || material == 0 ? 0 : 8;
            if (damage != 0) return damage >= 12 ? 11 : 3;
            return 7;
        }

        /// <summary>
        /// 0 for no shade or top nibble 9, -1 for top nibbles 3, 5, 6, 7 and 8, else the shade's low byte.
        /// </summary>
        public static int Boundary(int shaded)
        {
            // Example: 0x3012 gives -1, and 0x0A12 gives 0x12. The small shades 3, 7, 8 and 11
            // pass through unchanged.
            if (shaded == 0 || (shaded & 0xF000) == 0x9000) return 0;
            switch (shaded & 0xF000)
            {
                case 0x3000: case 0x5000: case 0x6000: case 0x7000: case 0x8000:
                    return -1;
            }
            return shaded & 0xFF;
        }
    }
}
