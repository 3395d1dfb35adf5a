// Stand-in for Unity: Screen, the size of the game's window in pixels.
namespace UnityEngine
{
    /// <summary>The screen size: 640x480 unless -screen-width/-screen-height say otherwise.</summary>
    public sealed class Screen
    {
        /// <summary>Width of the screen in pixels.</summary>
        public static int width
        {
            get { return Device.ScreenWidth; }
        }

        /// <summary>Height of the screen in pixels.</summary>
        public static int height
        {
            get { return Device.ScreenHeight; }
        }
    }
}
