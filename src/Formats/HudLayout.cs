using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// One gauge rectangle and its draw origin (16.16 fixed point) from the DLL's data.
    /// </summary>
    [Serializable]
    public sealed class HudGaugeDef
    {
        public int X0, Y0, X1, Y1;
        public int OriginX, OriginY;
    }

    /// <summary>The editable copy of the HUD layout.</summary>
    [Serializable]
    public sealed class HudTableFile
    {
        public const int CurrentFormat = 1;
        public int Format = CurrentFormat;
        public List<HudGaugeDef> Gauges = new List<HudGaugeDef>();
    }

    [Serializable]
    public sealed class HudLayout
    {
        public const int GaugeCount = 34;
        private const uint RectTableVa = 0x1008F598;
        private const uint OriginTableVa = 0x1008F840;

        public RectInt[] Rects = new RectInt[GaugeCount];
        public Vector2[] Origins = new Vector2[GaugeCount];

        /// <summary>The damage figure's shape id, -1 when no HUD data was given.</summary>
        public int DamageShapeId = -1;
        public RectInt[] DamageRegions = new RectInt[0];

        public const string TableName = "hud";

        /// <summary>Reads the DLL's 20-byte rectangle records (x0,y0,x1,y1 as i32 from byte 4) and
        /// 8-byte origins.</summary>
        public static HudTableFile LoadTable(string dllPath)
        {
            byte[] d = File.ReadAllBytes(dllPath);
            var table = new HudTableFile();
            for (int g = 0; g < GaugeCount; g++)
            {
                // Each record's address is converted on its own, so records need not sit in one
                // contiguous file range.
                int r = PeImage.FileOffset(d, RectTableVa + (uint)g * 20);
                int o = PeImage.FileOffset(d, OriginTableVa + (uint)g * 8);
                table.Gauges.Add(new HudGaugeDef
                {
                    X0 = BitConverter.ToInt32(d, r + 4), Y0 = BitConverter.ToInt32(d, r + 8),
                    X1 = BitConverter.ToInt32(d, r + 12), Y1 = BitConverter.ToInt32(d, r + 16),
                    OriginX = BitConverter.ToInt32(d, o), OriginY = BitConverter.ToInt32(d, o + 4),
                });
            }
            return table;
        }

        /// <summary>The HUD layout from the table store, else the game's own data.</summary>
        public static HudTableFile GetTable(string gameFolder, TableStore store = null)
        {
            var s = store ?? TableStore.Default;
            var table = s.Extract(TableName, () =>
                LoadTable(Path.Combine(gameFolder, "mercsw.dll")));
            if (table.Format != HudTableFile.CurrentFormat)
                throw new InvalidDataException($"{s.PathFor(TableName)} has format {table.Format}, this build reads "
                    + $"{HudTableFile.CurrentFormat}: move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.");
            return table;
        }

        public static HudLayout Load(string dllPath, byte[] cpit, byte[] hud = null)
            => Load(LoadTable(dllPath), cpit, hud);

        public static HudLayout Load(HudTableFile table, byte[] cpit, byte[] hud = null)
        {
            var l = new HudLayout();
            for (int g = 0; g < GaugeCount; g++)
            {
                // The table must hold at least 34 gauges, or this indexing throws.
                var def = table.Gauges[g];
                // X1 and Y1 are inclusive: 10..19 gives a width of 10.
                l.Rects[g] = new RectInt(def.X0, def.Y0, def.X1 - def.X0 + 1, def.Y1 - def.Y0 + 1);
                // 16.16 fixed point: 0x18000 becomes 1.5.
                l.Origins[g] = new Vector2(def.OriginX / 65536f, def.OriginY / 65536f);
            }
            // CPIT overrides gauges 0..18 with its 16-bit rectangles.
            if (cpit != null && cpit.Length >= 24 * 8)
                for (int g = 0; g < 19; g++)
                {
                    // The first five 8-byte records are skipped: gauge 0 is at byte 40 and gauge
                    // 18 at 184. Unlike the DLL data, the four values go straight in as x, y,
                    // width and height.
                    int i = (5 + g) * 8;
                    l.Rects[g] = new RectInt(BitConverter.ToInt16(cpit, i), BitConverter.ToInt16(cpit, i + 2),
                        BitConverter.ToInt16(cpit, i + 4), BitConverter.ToInt16(cpit, i + 6));
                }
            // The damage figure: a shape id at 0x28, then fifteen boxes of four ints from byte 52.
            if (hud != null && hud.Length >= 292)
            {
                // 52 + 15 * 16 = 292 bytes are needed for all the boxes.
                l.DamageShapeId = BitConverter.ToInt32(hud, 0x28);
                l.DamageRegions = new RectInt[15];
                for (int i = 0; i < 15; i++)
                {
                    // Box i starts at byte 52 + 16i, so box 14 is at 276.
                    int o = (13 + i * 4) * 4;
                    int x0 = BitConverter.ToInt32(hud, o), y0 = BitConverter.ToInt32(hud, o + 4);
                    int x1 = BitConverter.ToInt32(hud, o + 8), y1 = BitConverter.ToInt32(hud, o + 12);
                    // boxes with values outside 0..100 are dropped:
                    bool sane = x0 >= 0 && x0 <= 100 && y0 >= 0 && y0 <= 100
                        && x1 >= 0 && x1 <= 100 && y1 >= 0 && y1 <= 100;
                    // The last two values become the width and height. A dropped box keeps its
                    // index with zero size, which DamageRegionMap skips.
                    l.DamageRegions[i] = sane ? new RectInt(x0, y0, x1, y1) : new RectInt(0, 0, 0, 0);
                }
            }
            return l;
        }

        /// <summary>
        /// Maps every pixel of a width x height box to the index of the damage region covering it,
        /// -1 outside. Regions are authored against baseWidth x baseHeight and scaled to
        /// scaleWidth x scaleHeight, by default the box itself.
        /// </summary>
        public int[] DamageRegionMap(int width, int height, int baseWidth, int baseHeight, int scaleWidth = 0, int scaleHeight = 0)
        {
            const int FIX = 65536;
            int Px(int v, int m, int size)
            {
                // v/m as 16.16 rounded, times size: v 50, m 100, size 64 gives 32768, then 32.
                int q = (int)((double)v / m * FIX + 0.5);
                return (int)(((long)q * size) >> 16);
            }
            int sw = scaleWidth > 0 ? scaleWidth : width, sh = scaleHeight > 0 ? scaleHeight : height;
            var map = new int[width * height];
            // Pixels that no region covers stay -1.
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            for (int s = 0; s < DamageRegions.Length; s++)
            {
                var r = DamageRegions[s];
                if (r.width <= 0 || r.height <= 0) continue;
                int minx = Px(r.x, baseWidth, sw), miny = Px(r.y, baseHeight, sh);
                // Position and size are scaled separately, so each is rounded on its own.
                int maxx = minx + Px(r.width, baseWidth, sw) - 1;
                int maxy = miny + Px(r.height, baseHeight, sh) - 1;
                // Clipped to the box. Where regions overlap, the later index wins.
                for (int y = Math.Max(0, miny); y <= Math.Min(height - 1, maxy); y++)
                    for (int x = Math.Max(0, minx); x <= Math.Min(width - 1, maxx); x++)
                        map[y * width + x] = s;
            }
            return map;
        }

        /// <summary>
        /// Entry i is the section of damage region i: regions 1 and 2 both map to section 2.
        /// </summary>
        public static readonly int[] DamageRegionSection =
        {
            0, 2, 2, 1, 1, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, -1
        };

        /// <summary>Packs the front and rear levels, one per five points of armour plus internal
        /// structure and limited to 0..15, into the low and high nibbles.</summary>
        public static int DamageScale(int front, int rear, int internalStructure)
            => Mathf.Clamp((int)((internalStructure + front) / 5f), 0, 15)
             | (Mathf.Clamp((int)((internalStructure + rear) / 5f), 0, 15) << 4);

        /// <summary>Colour 0 when destroyed, 11 at level 12 and up, 3 above level 0, else 6.</summary>
        public static int DamageColor(int front, int rear, int internalStructure, int scale, bool destroyed)
        {
            // A zero level gives 0 rather than dividing by zero. Armour plus structure 10 at level
            // 6 gives 15 - 5 = 10.
            int Level(int armour, int n) => n == 0 ? 0 : Mathf.Clamp(15 - (int)((armour + internalStructure) * 3f / n), 0, 15);
            if (destroyed) return 0;
            // The nibbles are unpacked as DamageScale packs them, and the higher of the front and
            // rear levels counts.
            int f = Mathf.Max(Level(rear, scale >> 4 & 15), Level(front, scale & 15));
            return f >= 12 ? 11 : f > 0 ? 3 : 6;
        }

        private static bool LeftSide(int section) => section == 5 || section == 3 || section == 7;
        private static bool RightSide(int section) => section == 4 || section == 1 || section == 6;

        /// <summary>Assigns each of up to 14 weapon sections a row, left rows from 3 and right rows
        /// from 10, and a slot: left rows count even slots, right rows odd ones.</summary>
        public static int[] AssignWeaponRows(IList<int> sections, out int[] slots)
        {
            // Sections past the fourteenth keep row -1.
            int count = Math.Min(14, sections.Count);
            int[] rows = new int[sections.Count];
            for (int i = 0; i < rows.Length; i++) rows[i] = -1;
            int slot = 0;
            // slot counts the right-side sections, so left overflow starts at 10 + slot, past the
            // rows the right side will take.
            for (int i = 0; i < count; i++) if (RightSide(sections[i])) slot++;
            int left = 3, right = 10 + slot;
            for (int i = 0; i < count; i++)
            {
                if (LeftSide(sections[i])) rows[i] = left++;
                // Once rows 3..9 are used up, left continues in the overflow rows.
                if (left == 10) left = right;
            }
            int rightRow = 10;
            for (int i = 0; i < count; i++)
            {
                if (RightSide(sections[i])) rows[i] = rightRow++;
                // Right rows past 16 continue from the left counter.
                if (rightRow > 16) rightRow = left;
            }
            bool balance = true;
            // Sections 0 and 2 alternate sides, starting on the right when the left counter is
            // below the right one.
            for (int i = 0; i < count; i++)
                if (sections[i] == 2 || sections[i] == 0)
                {
                    int target;
                    if (balance && left < rightRow)
                    {
                        target = rightRow;
                        // Row 17 is past the right side, so this one goes left instead.
                        if (rightRow == 17) target = left++;
                        else rightRow++;
                        balance = false;
                    }
                    else
                    {
                        target = left;
                        if (left == 10) target = rightRow++;
                        else left++;
                        balance = true;
                    }
                    rows[i] = target;
                }
            slots = new int[sections.Count];
            // Only rows 3..16 receive a slot. Any other row keeps int.MaxValue.
            for (int i = 0; i < slots.Length; i++) slots[i] = int.MaxValue;
            int nextLeft = 0, nextRight = 1;
            for (int row = 3; row < 10; row++)
                for (int x = 0; x < count; x++)
                    if (rows[x] == row) { slots[x] = nextLeft; nextLeft += 2; }
            for (int row = 10; row < 17; row++)
                for (int x = 0; x < count; x++)
                    if (rows[x] == row) { slots[x] = nextRight; nextRight += 2; }
            return rows;
        }
    }
}
