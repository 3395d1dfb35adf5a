using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// Clickable screen regions, each with an optional hover label.
    ///
    /// The hover label is created lazily when the mouse enters a region.  A label that
    /// starts with '&lt;' is also drawn as a fixed label; it is redrawn when the hover
    /// label goes away.
    /// </summary>
    public sealed class ShellRegions
    {
        public struct Entry
        {
            public int X0, Y0, X1, Y1, LabelX, LabelY;
            public string Label;
            public Entry(int x0, int y0, int x1, int y1, int lx = 0, int ly = 0, string label = null)
            { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; LabelX = lx; LabelY = ly; Label = label; }
        }

        readonly List<Spot> _spots = new List<Spot>();
        readonly ShellSurface _surface;
        readonly ShellFont _font;
        /// <summary>
        /// One remap table is built once and shared by every label of this instance.
        /// </summary>
        readonly byte[] _remap = ShellSurface.MakeRemap(22);

        public ShellRegions(ShellSurface surface, ShellFont font, bool outline, IList<Entry> table, Func<bool> keepLabels)
        {
            // keepLabels is called on every hover check while the mouse is inside a region.
            _surface = surface; _font = font; _keep = keepLabels;
            for (int k = 0; k < table.Count; k++)
            {
                var s = new Spot { E = table[k], Index = k, Label = table[k].Label };
                // The leading '<' is stripped before display; the fixed label shows at once.
                if (s.Label != null && s.Label.StartsWith("<"))
                {
                    s.Label = s.Label.Substring(1);
                    s.Fixed = new ShellText(surface, font, s.Label, s.E.LabelX, s.E.LabelY, _remap);
                    s.Fixed.Show(1);
                }
                if (outline)
                {
                    // Four one-pixel edges in colour 17; corners are inclusive.
                    surface.Fill(s.E.X0, s.E.Y1, s.E.X1, s.E.Y1, 17);
                    surface.Fill(s.E.X0, s.E.Y0, s.E.X1, s.E.Y0, 17);
                    surface.Fill(s.E.X1, s.E.Y0, s.E.X1, s.E.Y1, 17);
                    surface.Fill(s.E.X0, s.E.Y1, s.E.X0, s.E.Y0, 17);
                }
                _spots.Add(s);
            }
        }

        /// <summary>Disabled regions are skipped entirely. When regions overlap the
        /// LAST one still enabled wins (the loop does not break).</summary>
        public int Hit(int x, int y)
        {
            int hit = -1;
            // Over runs for every spot, not only until a hit, because it also creates and removes
            // hover labels.
            foreach (var s in _spots)
                if (Over(s, x, y) && s.Enabled) hit = s.Index;
            return hit;
        }

        bool Over(Spot s, int x, int y)
        {
            // All four bounds are inclusive.
            bool inside = s.Enabled && s.E.Y1 >= y && y >= s.E.Y0 && s.E.X1 >= x && x >= s.E.X0;
            if (inside)
            {
                if (s.Hover == null && !string.IsNullOrEmpty(s.Label))
                { s.Hover = new ShellText(_surface, _font, s.Label, s.E.LabelX, s.E.LabelY, _remap); s.Hover.Show(1); }
                // When keepLabels returns false the label is hidden but kept, so it is not
                // recreated until the mouse leaves.
                if (s.Hover != null && !_keep()) s.Hover.Hide();
            }
            else if (s.Hover != null)
            {
                s.Hover.Hide(); s.Hover = null;
                // Redrawn because the hover label may have covered it.
                s.Fixed?.Draw();
            }
            return inside;
        }

        /// <summary>Flips a region's
        /// enabled flag (and hides the matching '&lt;' fixed label).  Disabling also
        /// tears down the lazily-created hover label.</summary>
        public void Disable(int n)
        {
            foreach (var s in _spots)
                if (s.Index == n && s.Enabled)
                {
                    s.Enabled = false;
                    if (s.Hover != null) { s.Hover.Hide(); s.Hover = null; }
                    s.Fixed?.Hide();
                }
        }
        public void Enable(int n)
        {
            foreach (var s in _spots)
                if (s.Index == n && !s.Enabled)
                {
                    s.Enabled = true;
                    s.Fixed?.Show(1);
                }
        }

        public void Dispose()
        {
            foreach (var s in _spots) { if (s.Hover != null) s.Hover.Hide(); s.Fixed?.Hide(); }
            // After this Hit always returns -1.
            _spots.Clear();
        }

        sealed class Spot
        {
            public Entry E; public int Index; public ShellText Hover; public ShellText Fixed; public string Label; public bool Enabled = true;
        }
        readonly Func<bool> _keep;
    }
}
