using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// A WTHR record: rain or snow, with the values its flags switch on.
    /// </summary>
    public sealed class Weather
    {
        /// <summary>2 is snow; anything else in the file reads as 1, rain.</summary>
        public int Type = 1;
        /// <summary>1: Palette is set; 4: Rate is set; 8: Velocity is set; 0x1FF0000: emitters.</summary>
        public int Flags;
        /// <summary>32 palette values, left at 0 unless flag 1 is set.</summary>
        public readonly int[] Palette = new int[32];
        /// <summary>Particles per second per emitter; 14 unless flag 4 sets it.</summary>
        public float Rate = 14f;
        /// <summary>Fall velocity in game units per second.</summary>
        public Vector3 Velocity;
        /// <summary>The emitter bits of Flags (0x1FF0000).</summary>
        public int EmitterFlags;
    }
}
