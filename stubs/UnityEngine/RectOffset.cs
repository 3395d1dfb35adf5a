// Stand-in for Unity: RectOffset, the four edge sizes of a GUI style's padding, margin or border.
namespace UnityEngine
{
    /// <summary>Sizes at the left, right, top and bottom edges of a rectangle.</summary>
    public class RectOffset
    {
        /// <summary>All four sizes 0.</summary>
        public RectOffset()
        {
        }

        /// <summary>The four sizes.</summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        /// <summary>Size at the left edge.</summary>
        public int left { get; set; }

        /// <summary>Size at the right edge.</summary>
        public int right { get; set; }

        /// <summary>Size at the top edge.</summary>
        public int top { get; set; }

        /// <summary>Size at the bottom edge.</summary>
        public int bottom { get; set; }

        /// <summary>Left plus right.</summary>
        public int horizontal
        {
            get { return left + right; }
        }

        /// <summary>Top plus bottom.</summary>
        public int vertical
        {
            get { return top + bottom; }
        }

        internal RectOffset Copy()
        {
            return new RectOffset(left, right, top, bottom);
        }
    }
}
