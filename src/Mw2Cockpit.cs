/*
 * Runs the player mech's cockpit each frame and draws its HUD. Update polls input commands to
 * switch between the eye and the external camera, steps the HUD, radar and menus, and smooths the
 * heat-rate and throttle bars. PlaceCamera is handed a camera and either puts it at the eye bone
 * (or on the followed missile) and returns true, or returns false so another camera keeps the
 * frame. OnGUI draws, on repaint only, the map screen, the HUD frame, the pause sprite and the
 * main menu in that order, so later layers cover earlier ones. Layout rectangles live in a 320x200
 * space, while sprites and text live in a 640x480 space; both are scaled to the real screen.
 * Fields such as the bracket countdown and the message expiry carry state from frame to frame.
 */
using System;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// The player's cockpit: places the first-person camera at the eye bone (or behind a followed
    /// missile), and draws the HUD -- gauges, radar, target brackets, nav markers, reticles,
    /// the top message strip and the pause overlay.
    /// </summary>
    public partial class Mw2Cockpit : MonoBehaviour
    {
        const float U = 0.01f;

        /// <summary>
        /// Bone the cockpit camera sits at; while it is null, InCockpit is false and PlaceCamera
        /// returns false.
        /// </summary>
        public Transform Eye;

        /// <summary>Cockpit eye-height offset from the Eye bone.</summary>
        public float EyeVerticalOffset;

        [Header("HUD sprites (SHP)")]
        public Texture2D Damage;
        public HudSprite NavMarker;
        public HudSprite PausedSprite;
        public HudSprite OffFriendly;
        public HudSprite OffEnemy;
        public HudSprite OffNeutral;
        /// <summary>
        /// Target the brackets last drew for. When it changes, _bracketShrink restarts at half the
        /// screen height and counts down, and the corners stay hidden until it reaches zero.
        /// </summary>
        Component _bracketTarget;
        float _bracketShrink;

        [Header("Reticles by the selected weapon (0x100333e1)")]
        public HudSprite Reticle;
        public HudSprite ReticleOnTarget;
        public HudSprite ReticleSrm;
        public HudSprite ReticleNoLock;
        public HudSprite ReticleLocking;
        public HudSprite ReticleLocked;
        public HudSprite ReticleNotReady;

        [Header("Compass (gauge 28: 0x10033cb7 tape, 0x10033a56 target marks)")]
        public HudSprite Compass;
        public HudSprite CompassTarget;
        public HudSprite CompassTargetAhead;
        public HudSprite CompassCentre;
        public HudSprite CompassCentreAhead;
        public HudSprite CompassUp;
        public HudSprite CompassDown;
        public HudSprite CompassLeft;
        public HudSprite CompassRight;

        [Header("Layout and text")]
        public HudLayout Layout;
        public Texture2D FontAtlas;
        public int[] GlyphX;
        public int[] GlyphWidth;
        public Color32[] Palette;

        [Tooltip("Top notification strip (MSGBAR6).")]
        public Texture2D MessageBar;

        /// <summary>
        /// Text of the top strip, shown until Time.time reaches _messageUntil (in seconds).
        /// </summary>
        string _message;
        float _messageUntil;

        [Header("Radar (gauge 0, map mode 1: config 0x1009e588)")]
        public Texture2D RadarUser;
        public Texture2D RadarFriendly;
        public Texture2D RadarEnemy;
        public Texture2D RadarNeutral;
        public Texture2D RadarTargetFriendly;
        public Texture2D RadarTargetEnemy;
        public Texture2D RadarTargetNeutral;
        public Texture2D RadarOffFriendly;
        public Texture2D RadarOffEnemy;
        public Texture2D RadarOffNeutral;
        public Texture2D RadarTargetHiddenFriendly;
        public Texture2D RadarTargetHiddenEnemy;
        public Texture2D RadarTargetHiddenNeutral;
        public Texture2D RadarNav;
        public Texture2D RadarNavTarget;
        public Texture2D RadarNavVisited;
        public Texture2D RadarNavTargetVisited;
        Material _lineMaterial;
        /// <summary>
        /// Smoothed gauge values in fixed point: the heat rate carries 10 fractional bits and the
        /// throttle carries 16, both stepped by Filter.
        /// </summary>
        int _heatRateBar;
        int _heatLevelDisplay;
        int _throttleBar;

        [Header("Target window (window 17, mode 8: 0x1006606e; text gauge 18: 0x10065990)")]
        public Texture2D TargetNavIcon;
        public Texture2D TargetNavVisitedIcon;
        public Shader TargetViewShader;
        Camera _targetCamera;
        RenderTexture _targetTexture;

        [Header("Damage wireframe (WIREDM6, 0x10060f93)")]
        public int WireWidth, WireHeight;
        public int[] WirePixels;
        public int[] WireRegions;
        Texture2D _wire;
        Color32[] _wireColors;

        Mw2MechCombat _combat;
        Mw2TorsoTwist _twist;
        Mw2MissionDirector _director;
        Rect _gaugeOverrideRect;
        string _inspectMessage;
        object _inspectTarget;
        float _inspectUntil;
        int _jetFuelDisplay;

        /// <summary>
        /// Set once _cockpitLook.Enter has run, and cleared whenever the camera leaves the eye, so
        /// the next cockpit frame enters the look afresh.
        /// </summary>
        bool _cockpitLookActive;

        /// <summary>Set while the external model is shown (death and eject cameras).</summary>
        bool _external;
        bool _deathCamera;
        bool _deathHandled;
        int _ejectUntil;
        bool _ejectCamera;

        float _extDistance, _extMin, _extMax;
        float _extHeight, _extHeightMin, _extHeightMax;
        Vector3 _camUnits;
        float _camYaw, _camPitch;
        double _camClock;
        int _camNow, _camDt;
        float _ejectVy;
        int _ejectStart;

        const int ControlsRowsPerPage = 7;
        ControlsEditor _controls;
        MainItem _capturing;
        KeyCode _pendingModifier;
        bool _swallowKeys;
        string _controlsMessage;
        float _controlsMessageUntil;
        static KeyCode[] _keyboardKeys;

        [Header("Main menu (window 4, 0x10099e68)")]
        public HudSprite MenuBackground;
        public HudSprite SliderLeft;
        public HudSprite SliderBar;
        public HudSprite SliderRight;
        public HudSprite SliderKnob;
        const int MainLines = 9;
        const int MainNormal = 250;
        const int MainSelected = 10;
        const int MainSoundMove = 237;
        const int MainSoundOpen = 245;
        MainPage _mainRoot;
        MainPage _systemsRoot;
        int _menuKey;
        double _menuClock;
        bool _windowsFreed;
        bool _fled;
        int _exitAt;
        int _radioExitAt;
        bool _exitMode;
        bool _exitRequestSeen;
        bool _left;
        public static Action<bool> MissionLeft;

        public int RadarMode;
        int _radarPrevious;
        bool _mapView;
        bool _mapFlagsSaved;
        bool _savedReticle;
        bool _savedNavMarker;
        RenderTexture _mapScreen;
        bool _mapScreenRendered;
        int _radarPhase;
        public bool ObjectivesShown;
        int _menuWindow;
        public static bool CommandMenuOpen;
        int _selectedStarMate;
        public bool MissileCamera;
        bool _sensorBlank;
        bool _targetSensorBlank;
        bool _targetSensorHidden;
        public HudSprite ViewRearIcon;
        public HudSprite ViewDownIcon;
        public HudSprite ViewMissileIcon;
        bool _hudFileLoaded;
        int _hudFileRows;
        int _hudFileCompass;
        int _hudFileRadar;
        bool _hudStarted;
        float[] _htalFront;
        float[] _htalRear;
        float _htalMax;
        Camera _viewCamera;

        /// <summary>
        /// Caches the sibling combat and torso-twist components and the scene's mission director;
        /// each is null when absent.
        /// </summary>
        void Start()
        {
            _combat = GetComponent<Mw2MechCombat>();
            _twist = GetComponent<Mw2TorsoTwist>();
            _director = FindAnyObjectByType<Mw2MissionDirector>();
        }

        /// <summary>
        /// False for a cockpit with no combat component.
        /// </summary>
        public bool IsPlayer => _combat != null && _combat.IsPlayer;

        /// <summary>
        /// Scans every cockpit in the scene on each read and returns the first whose IsPlayer is
        /// true, or null when there is none.
        /// </summary>
        public static Mw2Cockpit Player
        {
            get
            {
                foreach (var c in FindObjectsByType<Mw2Cockpit>(FindObjectsSortMode.None))
                    if (c.IsPlayer) return c;
                return null;
            }
        }

        /// <summary>The player's cockpit view is up and has an eye bone to look from.</summary>
        public bool InCockpit => IsPlayer && CockpitView && Eye != null;
        /// <summary>
        /// Assigned in Update by the player's cockpit, so that PlayerInCockpit can answer without a
        /// scene search.
        /// </summary>
        static Mw2Cockpit s_player;
        public static bool PlayerInCockpit => s_player != null && s_player.InCockpit;

        void Update()
        {
            if (IsPlayer)
                s_player = this;
            // Feeds the power hum every frame with the power state, the controller's hum pitch,
            // whether the HUD is on and whether the view is the cockpit eye.
            if (IsPlayer && _combat != null && Mw2Audio.Instance != null
                && TryGetComponent<Mw2MechController>(out var power))
                Mw2Audio.Instance.UpdatePowerHum(_combat.PowerState, power.PowerHumPitch, HudState != 0,
                    InCockpit);
            // Command 20 toggles between the cockpit eye and the external camera.
            if (IsPlayer && Mw2Input.Command(20))
            {
                // Leaving is chosen only from the plain cockpit view. From the external view, the
                // missile view or radar mode 4, the same command returns to the eye instead.
                bool leaveCockpit = CockpitView && !MissileCamera && RadarMode != 4;
                LeaveMapForCamera();
                MissileCamera = false;
                CockpitView = !leaveCockpit;
                if (!leaveCockpit)
                {
                    Mw2Input.Set(114);
                    Mw2Input.Set(117);
                    Mw2Input.Set(136);
                }
                // The computer voice plays only when leaving the eye while the mech is not
                // destroyed.
                if (leaveCockpit && _combat != null && !_combat.Destroyed && Mw2Audio.Instance != null)
                    Mw2Audio.Instance.Computer(17, -1);
            }

            if (IsPlayer) UpdateHudCommands();

            // Radar modes advance only with the HUD on, and only when power state is 2, the map is
            // already in mode 4, or there is no combat component.
            if (IsPlayer && HudState != 0
                && (_combat == null || _combat.PowerState == 2 || RadarMode == 4))
                UpdateRadarMode();

            // The damage meter's heat rate bar.
            if (IsPlayer && _combat != null)
                Filter(ref _heatRateBar, (int)_combat.HeatRate << 10, 4);

            // The throttle gauge; reverse mirrors half the bar below the centre.
            if (IsPlayer && Layout != null && Layout.Rects != null && Layout.Rects.Length >= 34
                && TryGetComponent<Mw2MechController>(out var controller))
            {
                // The controller throttle scales the second value of the throttle box for
                // whichever window shows mode 9, or gauge 22 when none does. In reverse the bar is
                // halved and negated, so 40 becomes -20. A Filter shift of 1 then halves the
                // remaining gap each frame.
                int throttle = (int)(ThrottleBox(WindowWithMode(9, 22)).Item2 * controller.Throttle);
                if (controller.Reverse) throttle = -(throttle / 2);
                Filter(ref _throttleBar, throttle << 16, 1);
            }
            if (IsPlayer) UpdateMainMenu();
            if (IsPlayer) UpdateCommandMenu();
        }

        /// <summary>Applies the cockpit camera at the eye bone with the cockpit look and zoom, or
        /// follows the watched missile. False outside the cockpit, so the external
        /// chase camera keeps the frame.</summary>
        public bool PlaceCamera(Camera cam)
        {
            // A null camera is refused. Leaving the eye or taking the missile view resets the
            // cockpit look, and any eye or missile view ends the external-model state.
            if (cam == null) return false;
            cam.orthographic = false;
            if (!CockpitView || Eye == null || MissileCamera) _cockpitLookActive = false;
            if (CockpitView && Eye != null || MissileCamera) _external = false;
            if (IsPlayer && MissileCamera)
            {
                var watched = Mw2Projectile.Followed;
                if (watched != null)
                {
                    cam.transform.SetPositionAndRotation(watched.transform.position, watched.CameraRotation);
                    // The missile view uses a fixed horizontal field of 2·atan(0.5), about 53.13
                    // degrees, which is the same field as cockpit zoom 2.
                    cam.fieldOfView = Camera.HorizontalToVerticalFieldOfView(
                        2.0f * Mathf.Atan(0.5f) * Mathf.Rad2Deg, cam.aspect);
                    cam.nearClipPlane = 0.3f;
                    return true;
                }
                // When Followed is null, the missile view is dropped and this frame falls through
                // to the eye.
                MissileCamera = false; // missile gone: drop back to the cockpit eye
            }

            if (!CockpitView || Eye == null) return false;
            // Zoom (mercsw.dll 0x100233c1) from input float 96, the view slot between the eyepoint
            // (88, 92) and track (100, 104) floats, with the cockpit's toggle beep on change.
            if (IsPlayer && Mw2Input.Loaded)
            {
                // Only a positive value that differs from the current Zoom is applied, and each
                // such change plays sound 240 at the mech.
                float zoom = Mw2Input.Float(96);
                if (zoom > 0.0f && zoom != Zoom)
                {
                    Zoom = zoom;
                    if (Mw2Audio.Instance != null)
                        Mw2Audio.Instance.Play(240, transform.position, true);
                }
            }
            var rotation = CockpitRotation();
            if (IsPlayer && Mw2Input.Loaded)
            {
                // The look uses camera ticks. Enter runs once per stay at the eye and Step runs
                // every frame, and its pitch and yaw are added to the torso-based angles.
                int now = CameraTicks();
                if (!_cockpitLookActive)
                {
                    _cockpitLook.Enter(now);
                    _cockpitLookActive = true;
                }
                _cockpitLook.Step(Mw2Input.System, now);
                var euler = rotation.eulerAngles;
                rotation = Quaternion.Euler(
                    euler.x + _cockpitLook.Pitch, euler.y + _cockpitLook.Yaw, euler.z);
            }
            cam.transform.SetPositionAndRotation(Eye.position, rotation);
            // Zoom 1 is 90 degrees horizontally.
            float horizontalFov = 2.0f * Mathf.Atan(1.0f / Zoom) * Mathf.Rad2Deg;
            cam.fieldOfView = Camera.HorizontalToVerticalFieldOfView(horizontalFov, cam.aspect);
            cam.nearClipPlane = 0.3f;
            return true;
        }

        /// <summary>The cockpit yaw comes from the torso, not the feet; half of the eye's roll
        /// carries over.</summary>
        Quaternion CockpitRotation()
        {
            // The heading comes from the torso yaw when a twist component exists, else from the
            // body, and is built upright along that forward.
            var yaw = _twist != null ? _twist.TorsoYaw : transform.rotation;
            var eye = Quaternion.LookRotation(yaw * Vector3.forward, Vector3.up);
            var feet = Eye.rotation;
            // When the eye bone hangs under the twist pivot, half the torso pitch is applied to
            // the bone rotation before its roll is measured.
            if (_twist != null && _twist.Pivot != null && Eye.IsChildOf(_twist.Pivot))
                feet = Quaternion.AngleAxis(_twist.Pitch * 0.5f, transform.right) * feet;
            // Roll of the bone relative to the heading, wrapped into -180..180 and halved; a bone
            // roll of 350 degrees becomes -10 and then -5.
            float tilt = Mathf.DeltaAngle(0f, (Quaternion.Inverse(yaw) * feet).eulerAngles.z) * 0.5f;
            var look = eye * Quaternion.Euler(0f, 0f, tilt);
            if (_twist != null)
                look = Quaternion.AngleAxis(-_twist.Pitch * 0.5f, transform.right) * look;
            return look;
        }

        /// <summary>Gauge of the first window showing a mode, else the fallback.</summary>
        int WindowWithMode(int mode, int fallback)
        {
            // Only the first seven windows are searched, and the first one whose mode matches
            // wins.
            for (int i = 0; i < 7; i++)
                if (WindowModes[i] == mode) return WindowGauges[i];
            return fallback;
        }

        /// <summary>
        /// Two virtual resolutions: 320x200 for layout rectangles and 640x480 for sprites and
        /// fonts. At 1280x800, Sx and Sy are 4, Px is 2 and Py is about 1.667.
        /// </summary>
        float Sx => Screen.width / 320.0f;
        float Sy => Screen.height / 200.0f;
        float Px => Screen.width / 640.0f;
        float Py => Screen.height / 480.0f;

        Color Pal(int index)
        {
            // A missing palette or an out-of-range index falls back to green, so the text is still
            // drawn.
            if (Palette == null || index < 0 || index >= Palette.Length) return Color.green;
            return Palette[index];
        }

        Rect GaugeRect(int g)
        {
            // The overridden gauge returns its stored rectangle as is, already in screen pixels,
            // without layout scaling.
            if (_gaugeOverride == g) return _gaugeOverrideRect;
            var r = Layout.Rects[g];
            return new Rect(r.x * Sx, r.y * Sy, r.width * Sx, r.height * Sy);
        }

        Vector2 GaugeOrigin(int g)
        {
            // Origins are fractions of the gauge rectangle. For a rect with x=10 and width=40, an
            // origin x of 0.5 gives 30 layout units, which is then multiplied by Sx.
            var o = Layout.Origins[g];
            if (_gaugeOverride == g)
                return _gaugeOverrideRect.position + Vector2.Scale(o, _gaugeOverrideRect.size);
            var r = Layout.Rects[g];
            return new Vector2((r.x + o.x * r.width) * Sx, (r.y + o.y * r.height) * Sy);
        }

        float LineHeight => FontHeight * Py;

        /// <summary>
        /// Moves value by a 2^shift fraction of the gap and returns the new value. From 0 toward
        /// 1024 with shift 4, the steps give 64 and then 124. Because of the integer shift, upward
        /// moves stall up to 2^shift-1 short of the target.
        /// </summary>
        static int Filter(ref int value, int target, int shift) => value += (target - value) >> shift;

        void DrawText(string text, Vector2 at, int colorIndex)
        {
            if (FontAtlas == null || GlyphX == null) return;
            // The text is translated before drawing, and x advances by each glyph's width in
            // 640-wide units.
            text = Mw2Lang.Tr(text);
            var previous = GUI.color;
            GUI.color = Pal(colorIndex);
            float x = at.x;
            foreach (char glyph in text)
            {
                char c = glyph;
                // Letters beyond the bitmap font come from the HUD font set, else their base letter
                int glyphWidth;
                // Characters past the bitmap table come from the BASE6X76 HUD set at FontHeight.
                // Failing that, they are mapped to a base letter, and they are skipped when no
                // usable letter exists.
                if (c >= GlyphWidth.Length)
                {
                    var set = Mw2Lang.Hud("BASE6X76", FontHeight);
                    if (set != null && set.Glyphs.TryGetValue(c, out var run))
                    {
                        var zh = new Rect((float)run.Item1 / set.Atlas.width, 0, (float)run.Item2 / set.Atlas.width, 1);
                        GUI.DrawTextureWithTexCoords(new Rect(x, at.y, run.Item2 * Px, FontHeight * Py),
                            set.Atlas, zh);
                        x += run.Item2 * Px;
                        continue;
                    }
                    c = LangPack.BaseLetter(c);
                    if (c == 0 || c >= GlyphWidth.Length) continue;
                }
                glyphWidth = GlyphWidth[c];
                // Zero-width entries mark glyphs the bitmap font lacks, and nothing is drawn for
                // them.
                if (glyphWidth <= 0) continue;
                var uv = new Rect((float)GlyphX[c] / FontAtlas.width, 0, (float)glyphWidth / FontAtlas.width, 1);
                GUI.DrawTextureWithTexCoords(new Rect(x, at.y, glyphWidth * Px, FontHeight * Py), FontAtlas, uv);
                x += glyphWidth * Px;
            }
            // GUI.color is global IMGUI state, so it is put back for later draw calls.
            GUI.color = previous;
        }

        /// <summary>
        /// Measures with the same lookup order as DrawText (bitmap font, then HUD set, then base
        /// letter), so the centred text lines up with what is drawn.
        /// </summary>
        float TextWidth(string text)
        {
            float w = 0;
            text = Mw2Lang.Tr(text);
            var zhFont = Mw2Lang.Hud("BASE6X76", FontHeight);
            if (GlyphWidth != null)
                foreach (char c in text)
                {
                    if (c < GlyphWidth.Length) w += GlyphWidth[c];
                    else if (zhFont != null && zhFont.Glyphs.TryGetValue(c, out var run)) w += run.Item2;
                    else
                    {
                        char b = LangPack.BaseLetter(c);
                        if (b != 0 && b < GlyphWidth.Length) w += GlyphWidth[b];
                    }
                }
            return w * Px;
        }

        /// <summary>Shows a notification in the top strip, 2 seconds by default.</summary>
        /// <param name="ticks">Life in 1/181 s ticks</param>
        public void ShowMessage(string message, int ticks = 362)
        {
            _message = message;
            // Ticks run at 181 per second, so the default of 362 lasts 2 seconds.
            _messageUntil = Time.time + ticks / 181.0f;
        }

        /// <summary>The top notification: the MSGBAR6 strip with the text centred on it in index 14.</summary>
        void DrawMessage()
        {
            // The strip spans the screen width at the bar's height. The text is centred
            // horizontally by TextWidth and vertically in the bar height, or 30 units when there
            // is no bar, in colour 14.
            if (string.IsNullOrEmpty(_message) || Time.time >= _messageUntil) return;
            if (MessageBar != null)
                GUI.DrawTexture(new Rect(0, 0, Screen.width, MessageBar.height * Py), MessageBar);
            DrawText(_message,
                new Vector2((Screen.width - TextWidth(_message)) * 0.5f, ((MessageBar != null ? MessageBar.height : 30) - FontHeight) * 0.5f * Py), 14);
        }

        void DrawFrame(Rect r, int colorIndex)
        {
            var prev = GUI.color;
            GUI.color = Pal(colorIndex);
            // The four edges are drawn inside the rect, each at least one pixel thick, or Px when
            // that is larger.
            float p = Mathf.Max(1, Px);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, p), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - p, r.width, p), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, p, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - p, r.y, p, r.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>Palette index of a weapon's entry: 8 when it doesn't work or is out of ammo,
        /// 11 or 14 by its charge state, else its group colour.</summary>
        int WeaponColor(int i)
        {
            // Broken or empty weapons are checked first so they always show colour 8. The group is
            // clamped to 0..4 before indexing GroupColors.
            var w = _combat.Weapons[i];
            if (!_combat.Works(i) || w.Ammo == 0) return 8;
            if (w.State == 3) return 11;
            if (w.State == 2) return 14;
            return GroupColors[Mathf.Clamp(w.Group, 0, 4)];
        }

        void OnGUI()
        {
            // Draw on repaint events only.
            if (!IsPlayer || Event.current.type != EventType.Repaint) return;
            DrawCockpitGui();
        }

        void DrawCockpitGui()
        {
            DrawMapScreen();
            DrawHudFrame();
            // The pause sprite appears only when the game is both paused and in pause mode,
            // centred horizontally at 30% of the screen height.
            if (Mw2Pause.Paused && Mw2Pause.PauseMode && PausedSprite != null && PausedSprite.Texture != null)
            {
                float w = PausedSprite.Texture.width * Px, h = PausedSprite.Texture.height * Py;
                GUI.DrawTexture(new Rect(Screen.width * 0.5f - w * 0.5f, Screen.height * 0.3f - h * 0.5f, w, h),
                    PausedSprite.Texture);
            }

            DrawMainMenu();
        }

        /// <summary>The HUD: radar, gauges, nav marker, target brackets and the reticle, then the
        /// command menu and the message strip.</summary>
        void DrawHudFrame()
        {
            var cam = Camera.main;
            if (cam == null) return;
            float s = Py;
            // Without the HUD, or without a layout of at least 34 rects, only the command menu and
            // the message strip are drawn.
            bool layoutLoaded = Layout != null && Layout.Rects != null && Layout.Rects.Length >= 34;
            if (HudState == 0 || !layoutLoaded)
            {
                DrawCommandMenu();
                DrawMessage();
                return;
            }
            // When DrawPowerHud reports that it drew, the regular gauges are skipped and only the
            // menu and strip follow.
            if (DrawPowerHud())
            {
                DrawCommandMenu();
                DrawMessage();
                return;
            }

            // The radar is drawn only in modes 1 and 2.
            if (RadarMode == 1 || RadarMode == 2)
            {
                DrawRadar(RadarRect());
            }
            DrawGauges();
            // Nav marker: the targeted nav point, else the current one.
            int navTarget = _combat.TargetNav >= 0 ? _combat.TargetNav : _combat.NavTarget;
            if (NavMarkerShown && _director != null && navTarget >= 0 && navTarget < _director.Navs.Count)
                DrawNavMarker(cam, _director.Navs[navTarget].Position);
            if (ReticleShown) DrawTargetBracket(cam);
            var reticle = ChooseReticle();
            // The reticle shows only at the cockpit eye. It is placed where a point 1000 units
            // along the aim projects, and only when that point is in front of the camera.
            if (ReticleShown && reticle != null && reticle.Texture != null && CockpitView && !MissileCamera && Eye != null)
            {
                var aim = _twist != null ? _twist.Aim : transform.forward;
                var at = cam.WorldToScreenPoint(cam.transform.position + aim.normalized * 1000f);
                if (at.z > 0)
                    GUI.DrawTexture(new Rect(at.x - reticle.HotX * s,
                        Screen.height - at.y - reticle.HotY * s,
                        reticle.Texture.width * s, reticle.Texture.height * s), reticle.Texture);
            }
            DrawCommandMenu();
            DrawMessage();
        }

        /// <summary>Target brackets (0x10033e92): the four corners around the target by its side once
        /// the lock-on shrink has run out, or the off-screen pointer at the screen edge.</summary>
        void DrawTargetBracket(Camera cam)
        {
            // A live mech target wins over a live structure, and destroyed ones count as no
            // target.
            var mech = _combat.Target != null && !_combat.Target.Destroyed ? _combat.Target : null;
            var structure = mech == null && _combat.TargetStructure != null && !_combat.TargetStructure.Destroyed
                ? _combat.TargetStructure : null;
            Component target;
            if (mech != null) target = mech;
            else target = structure;
            if (target == null)
            {
                // Clearing the remembered target means that reacquiring the same target restarts
                // the shrink countdown.
                _bracketTarget = null;
                return;
            }
            // Frame time is converted to 181 Hz ticks. The shrink loses a fiftieth of half the
            // screen height per tick, so it runs out after 50 ticks, about 0.28 s.
            float ticks = (float)(Time.deltaTime * 181.0);
            if (target != _bracketTarget)
            {
                _bracketTarget = target;
                _bracketShrink = Screen.height / 2f;
            }
            else if (_bracketShrink > 0f)
                _bracketShrink -= Screen.height / 2f / 50f * ticks;

            int side = mech != null ? mech.Side : structure.Side;
            float radius;
            Vector3 centre;
            if (mech != null)
            {
                // The radius is the controller's collision radius, else half the XZ diagonal of a
                // box collider (a 6 by 8 box gives 5), else 5.
                radius = mech.TryGetComponent<Mw2MechController>(out var controller) ? controller.CollisionRadius
                    : mech.TryGetComponent<BoxCollider>(out var box) ? new Vector2(box.size.x, box.size.z).magnitude / 2f
                    : 5f;
                centre = mech.ModelCentre;
            }
            else
            {
                radius = structure.Radius;
                centre = Mw2MechCombat.StructureCentre(structure);
            }
            var screen = cam.WorldToScreenPoint(centre);
            var at = new Vector2(screen.x, Screen.height - screen.y);
            bool onScreen = screen.z > 0f && at.x >= 0f && at.x <= Screen.width && at.y >= 0f && at.y <= Screen.height;
            if (!onScreen)
            {
                var middle = new Vector2(Screen.width / 2f, Screen.height / 2f);
                var toward = at - middle;
                // For points behind the camera the projected direction is mirrored, so the pointer
                // shows the true side.
                if (screen.z <= 0f) toward = -toward;
                if (toward.sqrMagnitude < 0.0001f) toward = Vector2.down;
                // The smaller ratio reaches the nearer screen edge. At 1280x800, with toward
                // (1280,200), the ratios are 0.5 and 2, so the pointer lands at (1280,500). Zero
                // components are replaced to avoid dividing by zero.
                float edge = Mathf.Min(Mathf.Abs(middle.x / (toward.x == 0f ? 0.0001f : toward.x)),
                    Mathf.Abs(middle.y / (toward.y == 0f ? 0.0001f : toward.y)));
                // Side 2 is neutral and side 0 is friendly; every other side uses the enemy
                // sprite.
                var pointer = side == 2 ? OffNeutral : side == 0 ? OffFriendly : OffEnemy;
                PutSprite(pointer, middle + toward * edge);
                return;
            }
            // The off-screen pointer is shown at once, but the corners wait for the shrink to run
            // out.
            if (_bracketShrink > 0f) return;
            // projectionMatrix[0,0] times half the screen width converts a size at depth 1 into
            // horizontal pixels, and dividing by depth gives the radius's on-screen half-width.
            // Structures are capped at half the screen width.
            float half = cam.projectionMatrix[0, 0] * Screen.width / 2f * radius / screen.z;
            if (structure != null) half = Mathf.Min(half, Screen.width / 2f);
            var corners = side == 2 ? BracketNeutral : side == 0 ? BracketFriendly : BracketEnemy;
            if (corners == null || corners.Length < 4) return;
            // The corners are drawn top-left, top-right, bottom-left and bottom-right, with GUI y
            // growing downward.
            PutSprite(corners[0], at + new Vector2(-half, -half));
            PutSprite(corners[1], at + new Vector2(half, -half));
            PutSprite(corners[2], at + new Vector2(-half, half));
            PutSprite(corners[3], at + new Vector2(half, half));
        }

        /// <summary>The nav marker on screen, or the off-screen pointer at the screen edge.</summary>
        void DrawNavMarker(Camera cam, Vector3 position)
        {
            var screen = cam.WorldToScreenPoint(position);
            var at = new Vector2(screen.x, Screen.height - screen.y);
            if (screen.z > 0f && at.x >= 0f && at.x <= Screen.width && at.y >= 0f && at.y <= Screen.height)
            {
                PutSprite(NavMarker, at);
                return;
            }
            var middle = new Vector2(Screen.width / 2f, Screen.height / 2f);
            var toward = at - middle;
            if (screen.z <= 0f) toward = -toward;
            if (toward.sqrMagnitude < 0.0001f) toward = Vector2.down;
            float edge = Mathf.Min(Mathf.Abs(middle.x / (toward.x == 0f ? 0.0001f : toward.x)),
                Mathf.Abs(middle.y / (toward.y == 0f ? 0.0001f : toward.y)));
            // The off-screen nav pointer reuses the friendly off-screen sprite.
            PutSprite(OffFriendly, middle + toward * edge);
        }

        void PutSprite(HudSprite sp, Vector2 at)
        {
            if (sp == null || sp.Texture == null) return;
            // The hot spot, in 640x480 units, is placed on the given point, and the sprite is
            // scaled by Px and Py.
            GUI.DrawTexture(new Rect(at.x - sp.HotX * Px, at.y - sp.HotY * Py,
                sp.Texture.width * Px, sp.Texture.height * Py), sp.Texture);
        }

        HudSprite ChooseReticle()
        {
            int i = _combat.SelectedWeapon;
            // With no valid weapon selected, the plain reticle is shown.
            if (i < 0 || i >= _combat.Weapons.Count) return Reticle;
            var w = _combat.Weapons[i];
            // Any state other than 1, a broken weapon or an empty one shows the not-ready reticle
            // before lock logic is considered.
            if (w.State != 1 || !_combat.Works(i) || w.Ammo == 0) return ReticleNotReady;
            // Projectile type 3 swaps in the SRM variants for the on-target and no-lock reticles.
            bool srm = w.Def.ProjectileType == 3;
            var onTarget = srm ? ReticleSrm : ReticleOnTarget;
            var noLock = srm ? ReticleNoLock : Reticle;
            if (!w.Def.LockOn)
            {
                // auto target: cone, range band, minimum range
                bool aimed = _combat.TargetAngles(out var bearing, out _, out var range)
                             && range > w.Def.MinRangeMeters && range < w.Def.RangeMeters
                             && Mathf.Abs(bearing) < 3f;
                return aimed ? onTarget : noLock;
            }
            // Lock-on weapons show the locked reticle once locked. Before that they show the
            // locking reticle while the target is in the cone, else the no-lock reticle.
            if (!_combat.Locked) return _combat.TargetInCone ? ReticleLocking : ReticleNoLock;
            return ReticleLocked;
        }
    }
}
