// Stand-in for Unity: the state that the Player's device script (--input FILE) hands to the engine
// for the current frame, shared by Input, Event, GUI and ScreenCapture. Filled by the frame loop.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Device
    {
        /// <summary>Screen size in pixels (640x480 unless -screen-width/-screen-height say otherwise).</summary>
        internal static int ScreenWidth = 640;
        internal static int ScreenHeight = 480;

        /// <summary>Labels of the IMGUI buttons that report a click; set only during the frame's click pass of OnGUI.</summary>
        internal static readonly HashSet<string> ButtonLabels = new HashSet<string>();

        /// <summary>Text that the Nth IMGUI text field drawn this frame returns (field N TEXT), by N from 0.</summary>
        internal static readonly Dictionary<int, string> FieldTexts = new Dictionary<int, string>();

        /// <summary>How many IMGUI text fields were drawn so far in the current OnGUI pass; reset before each pass.</summary>
        internal static int FieldIndex;

        /// <summary>The textures that GUI.DrawTexture drew in the current frame's Repaint pass, in order.</summary>
        internal static readonly List<(Texture texture, Rect rect)> DrawnTextures = new List<(Texture, Rect)>();

        /// <summary>
        /// The texture coordinates (0..1, from the bottom-left) drawn for each DrawnTextures entry, one for
        /// one; GUI keeps this list in step with DrawnTextures (a whole texture is 0,0,1,1).
        /// </summary>
        internal static readonly List<Rect> DrawnTexCoords = new List<Rect>();

        /// <summary>PNG files that a capture line asked for in this frame; written at the frame's end.</summary>
        internal static readonly List<string> PendingCaptures = new List<string>();
    }
}
