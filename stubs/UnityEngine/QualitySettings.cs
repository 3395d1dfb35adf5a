// Stand-in for Unity: QualitySettings, the graphics quality values (kept only).
namespace UnityEngine
{
    /// <summary>Graphics quality values; kept, nothing changes.</summary>
    public sealed class QualitySettings : Object
    {
        /// <summary>Frames to wait for the screen's refresh between shown frames (0: none).</summary>
        public static int vSyncCount { get; set; } = 1;
    }
}
