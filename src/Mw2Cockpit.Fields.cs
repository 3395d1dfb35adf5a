/*
 * Holds the cockpit HUD's fields, lookup tables and small helper types: zoom, bracket sprites,
 * window and gauge state, radar range limits, menu and main-page models, and per-window animation
 * timers. Its helpers map world points and bar units into GUI rectangles. ViewProjection.Project
 * turns a point into a window rectangle through a view-projection matrix. ProjectRadar places a
 * point on an elliptical radar disc around the unit. BarRect and FillBar turn bar coordinates into
 * scaled screen rectangles and draw them.
 */
using System;
using System.Collections.Generic;
using MW2.Formats;
using MW2.Simulation;
using UnityEngine;

namespace MW2
{
    public partial class Mw2Cockpit : MonoBehaviour
    {
        /// <summary>Zoom (+0x18): the focal length is half the window width times it.</summary>
        [Range(0.5f, 16f)]
        [Tooltip("Camera zoom (+0x18): focal length = half window width * zoom, default 1.0, range 0.5..16 (mercsw.dll 0x100233c1, Viewport_Setup 0x1006a86a). Zoom 1 = 90 degrees horizontally.")]
        public float Zoom = 1f;

        public bool CockpitView = true;

        [Header("Target brackets (0x10033e92): corners TGTGP1..4 by side, off-screen TGTOFF")]
        public HudSprite[] BracketFriendly = new HudSprite[4];
        public HudSprite[] BracketEnemy = new HudSprite[4];
        public HudSprite[] BracketNeutral = new HudSprite[4];

        public int FontHeight = 14;

        [Serializable]
        public class HudSprite
        {
            public Texture2D Texture;
            public int HotX, HotY;
        }

        int _gaugeOverride = -1;
        int _targetViewGauge = 17;
        readonly CockpitLook _cockpitLook = new CockpitLook();
        float _orbit = 180f;

        readonly ApproachBlock _bx = new ApproachBlock(), _bz = new ApproachBlock(), _by = new ApproachBlock();
        readonly ApproachBlock _bYaw = new ApproachBlock(), _bPitch = new ApproachBlock();

        readonly List<MainPage> _mainStack = new List<MainPage>();
        int _leaveFrames = -1;
        /// <summary>
        /// Starts equal to RadarDefault; only slots 1, 2 and 4 are nonzero, the same slots that
        /// RadarMin and RadarMax bound.
        /// </summary>
        readonly int[] _radarRanges = { 0, 200000, 200000, 0, 100000, 0 };
        int _radarRequest = 1;
        public bool ReticleShown = true;
        public bool NavMarkerShown = true;

        static readonly int[] GroupColors = { 14, 254, 3, 5, 7 };

        static readonly int[] RadarDefault = { 0, 200000, 200000, 0, 100000, 0 };
        /// <summary>
        /// With RadarMax this gives per-slot bounds: slots 1 and 2 run from 50000 to 400000, and
        /// slot 4 from 12500 to 100000.
        /// </summary>
        static readonly int[] RadarMin = { 0, 50000, 50000, 0, 12500, 0 };
        static readonly int[] RadarMax = { 0, 400000, 400000, 0, 100000, 0 };
        static readonly int[] MapUnitColors = { 14, 10, 6 };
        static readonly int[] MapGtColors = { 15, 11, 245 };
        static readonly Vector4 Closed = new Vector4(0.5f, 0.5f, 0.5f, 0.5f);
        static readonly Vector4 Open = new Vector4(0f, 0f, 1f, 1f);
        /// <summary>
        /// Has 34 entries, the same count as _gaugeLastState, and ends in 0; 181 also equals
        /// WindowAnimation.Duration.
        /// </summary>
        static readonly int[] RevealTicks = { 362, 181, 181, 543, 573, 603, 633, 663, 693, 723, 814, 784, 754,
            724, 693, 723, 753, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 181, 0 };
        readonly List<Renderer> _mapRenderers = new List<Renderer>();
        readonly List<int> _mapColors = new List<int>();
        readonly Dictionary<int, RenderTexture> _mapTextures = new Dictionary<int, RenderTexture>();
        readonly Dictionary<int, Matrix4x4> _mapProjections = new Dictionary<int, Matrix4x4>();
        /// <summary>
        /// Matches the signature of ViewProjection.Project, so that method can be used as a
        /// MapProjection; ProjectRadar cannot, because of its extra ref frame.
        /// </summary>
        delegate Vector2 MapProjection(Vector3 world, out bool inside);

        readonly WindowAnimation _sharedWindows = new WindowAnimation();
        readonly WindowAnimation _targetWindow = new WindowAnimation();
        readonly WindowAnimation _radarWindow = new WindowAnimation();

        /// <summary>
        /// Has 34 slots, so every gauge number in WindowGauges (highest 33) indexes inside it.
        /// </summary>
        readonly int[] _gaugeLastState = new int[34];
        float _lastHudTime = -1f;
        readonly List<MenuPage> _menu = new List<MenuPage>();
        /// <summary>
        /// Eight slots, one per CommandNames entry; 7 is the index of "No Cmd" there.
        /// </summary>
        readonly int[] _commandStatus = { 7, 7, 7, 7, 7, 7, 7, 7 };
        static readonly string[] CommandNames = { "Change Formation", "Engage at Will", "Attack", "Join Formation",
            "Defend", "Disengage", "Shutdown", "No Cmd" };
        static readonly string[] FormationNames = { "Echelon Left", "Echelon Right", "Line Abreast",
            "Line Astern", "V Form", "Wedge", "No Formation" };
        /// <summary>
        /// Every name ends in a space, so text appended after it needs no separator.
        /// </summary>
        static readonly string[] PilotStateNames = { "None ", "Idle ", "Avoiding ", "Targeting ", "Engaging ",
            "Disengaging ", "In Formation ", "Reconning ", "Defending ", "En Route ", "Disengaging ",
            "Silent ", "Shutdown ", "Destroyed " };
        /// <summary>
        /// Seven gauges, one per HUD window; DefaultWindowModes, WindowModes, _savedWindowModes,
        /// _windowHidden and _hudFileModes all have seven slots in this same order.
        /// </summary>
        public static readonly int[] WindowGauges = { 2, 17, 22, 26, 31, 32, 33 };
        static readonly int[] DefaultWindowModes = { 1, 8, 9, 10, 0, 12, 13 };
        [Header("HUD windows and keys (FUN_1003e925, Input_Command 0x100267c0)")]
        public int[] WindowModes = (int[])DefaultWindowModes.Clone();
        readonly int[] _savedWindowModes = (int[])DefaultWindowModes.Clone();
        public int HudState = 1;
        public bool WeaponRowsShown = true;
        public bool CompassShown = true;
        public int TargetViewMode = 1;
        public bool ShellShown = true;
        readonly bool[] _windowHidden = new bool[7];
        int _sensorFrame = -1;
        int _targetSensorFrame = -1;
        readonly int[] _hudFileModes = new int[7];
        readonly Dictionary<int, RenderTexture> _viewTextures = new Dictionary<int, RenderTexture>();
        readonly HashSet<int> _viewRendered = new HashSet<int>();

        static readonly int[] HtalColumnX = { 8995, 29555, 23130, 16705, 43691, 37266, 57826, 51401 };
        /// <summary>
        /// One x position per entry of HtalLabels, in the same order.
        /// </summary>
        static readonly int[] HtalLabelX = { 7710, 20560, 38551, 53971 };
        static readonly string[] HtalLabels = { "H", "T", "A", "L" };

        /// <summary>
        /// Draws the span [from, to) of a bar in palette colour colour; spans that are empty or
        /// reversed draw nothing. From 2 to 5 fills 3 units, starting at box.FillX + 2.
        /// </summary>
        void FillBar(int from, int to, int colour, ref BarFrame frame)
        {
            if (to <= from) return;
            GUI.color = Pal(colour);
            // The top is FillBottom minus length, and the height is length + 1, so a bar of length
            // 0 still fills one row at FillBottom.
            GUI.DrawTexture(BarRect(frame.box.FillX + from, frame.box.FillBottom - frame.length, to - from,
                frame.length + 1, ref frame), Texture2D.whiteTexture);
        }

        private sealed class MainItem
        {
            public int Type;
            public string Text;
            public MainValue Value;
            public Action Confirm;
            public MainPage Sub;
            public Func<string> ValueText;
            public Func<List<string>> ValueParts;
            public string BindAction;
            public string BindCommand;
        }

        private sealed class MainValue
        {
            public bool Slider, Refresh;
            public string[] List;
            public int Arg, Value;
            public Func<int, int> Get;
            public Action<int, int> Live;
            public Action<int, int> Accept;
            public Action<int> Cancel;
        }

        private sealed class MainPage
        {
            public readonly List<MainItem> Items = new List<MainItem>();
            public string Title;
            public int State;
            public int Selected;
            public Action Opened;
            public Action Accepted;
            public Action Cancelled;
            public Func<string> Hint;
        }

        /// <summary>
        /// Holds a window's current and previous state plus a tick timer; Duration is the same 181
        /// that fills most of RevealTicks.
        /// </summary>
        private sealed class WindowAnimation
        {
            public int Current;
            public int Previous;
            public int Timer;
            public const int Duration = 181;

            /// <summary>
            /// Leaves Timer unchanged; only the two states are set.
            /// </summary>
            public void Reset()
            {
                Current = 1;
                Previous = 0;
            }
        }

        private static MainItem AcceptItem()
        {
            return new MainItem { Type = 2, Text = "Accept (Esc to cancel)" };
        }

        private sealed class ViewProjection
        {
            public Matrix4x4 vp;
            public Rect r;

            /// <summary>
            /// Divides by w to get normalised device coordinates; inside is true only within the
            /// [-1, 1] square on both axes.
            /// </summary>
            internal Vector2 Project(Vector3 world, out bool inside)
            {
                Vector4 clip = vp * new Vector4(world.x, world.y, world.z, 1f);
                // When w is near zero, it is treated as 1 so the divide cannot blow up.
                float w = Mathf.Abs(clip.w) > 1e-06f ? clip.w : 1f;
                float x = clip.x / w, y = clip.y / w;
                inside = x >= -1f && x <= 1f && y >= -1f && y <= 1f;
                // Flips y because GUI y grows downward. NDC (0, 0) lands on the centre of r, and
                // (1, 1) lands on (r.x + r.width, r.y), the top-right corner.
                return new Vector2(r.x + (x * 0.5f + 0.5f) * r.width, r.y + (0.5f - y * 0.5f) * r.height);
            }
        }

        private struct ViewFrame { public Mw2Cockpit Owner; public Rect r; }

        /// <summary>
        /// BarRect reads only origin; FillBar reads box.FillX, box.FillBottom and length.
        /// </summary>
        private struct BarFrame
        {
            public Vector2 origin; public Mw2Cockpit Owner; public HudJetBar.Box box; public int length;
        }

        /// <summary>
        /// ProjectRadar reads centre, rx and ry; separate rx and ry let the radar disc be an
        /// ellipse on screen.
        /// </summary>
        private struct RadarFrame
        {
            public Mw2Cockpit Owner; public Vector2 centre; public float rx, ry;
        }

        /// <summary>
        /// Expresses the offset from this unit along its right and forward axes, in units where
        /// RadarRange / 2 * U is 1. Points outside the unit circle are normalised onto the rim, so
        /// they stay at the edge in their true direction. With a scale of 100, a point 50 ahead
        /// gives y = 0.5 and lands at centre.y - 0.5 * ry.
        /// </summary>
        private Vector2 ProjectRadar(Vector3 world, out bool inside, ref RadarFrame frame)
        {
            Vector3 offset = world - transform.position, f = transform.forward;
            // Cross(up, forward) points to the unit's right in Unity's left-handed axes.
            Vector3 rightward = Vector3.Cross(Vector3.up, f);
            float unit = 1f / (RadarRange / 2f * U);
            float x = Vector3.Dot(offset, rightward) * unit, y = Vector3.Dot(offset, f) * unit;
            inside = x * x + y * y <= 1f;
            if (!inside)
            {
                float length = Mathf.Sqrt(x * x + y * y);
                x /= length;
                y /= length;
            }
            return frame.centre + new Vector2(x * frame.rx, -y * frame.ry);
        }

        private Rect BarRect(int x, int y, int width, int height, ref BarFrame frame)
        {
            // Scales bar units by Px and Py and offsets them from frame.origin.
            return new Rect(frame.origin.x + x * Px, frame.origin.y + y * Py, width * Px, height * Py);
        }

        private sealed class MenuItem
        {
            public int Type;
            public string Text;
            public Func<string> Value;
            public Action Act;
            public Func<MenuPage> Open;
        }

        private sealed class MenuPage
        {
            public readonly List<MenuItem> Items = new List<MenuItem>();
            public string Title;
            public int Selected;
        }
    }
}
