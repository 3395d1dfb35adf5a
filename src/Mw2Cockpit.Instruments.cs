/*
 * Draws the cockpit's instrument gauges with immediate-mode GUI and GL lines: a damage wireframe
 * recoloured per armour section, a radar with view cone and contact sprites, the target window and
 * its text, a heat dial and a throttle bar. LateUpdate refreshes the inspect message and renders
 * offscreen views each frame, including a close-up of the current target into _targetTexture,
 * which DrawTargetWindow later paints. _lineMaterial is created by whichever of the radar or heat
 * dial draws first and is then shared. _inspectMessage is set by UpdateInspectMessage and expired
 * or shown by DrawTargetWindow. OnDestroy releases the camera, texture and window resources.
 */
using UnityEngine;

namespace MW2
{
    public partial class Mw2Cockpit : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the wireframe texture on every call. Pixels with code 6 are looked up through
        /// WireRegions and DamageRegionSection to find one of eight sections and take that
        /// section's damage colour. Every pixel then goes through Pal. Nothing is drawn while the
        /// wire data is missing or has a non-positive size.
        /// </summary>
        void DrawDamage(int g)
        {
            if (WirePixels == null || WireRegions == null || WireWidth <= 0 || WireHeight <= 0) return;
            // The texture and its colour buffer are allocated on the first call and reused after
            // that, sized from WireWidth and WireHeight at that time.
            if (_wire == null)
            {
                _wire = new Texture2D(WireWidth, WireHeight, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                };
                _wireColors = new Color32[WireWidth * WireHeight];
            }

            // Armour is divided by ArmorFactor clamped to at least 1, so a zero factor cannot
            // divide by zero. A null or short DamageScale gives 0 for that section. The last
            // argument is true once internal structure is at or below zero.
            int[] sectionColor = new int[8];
            for (int s = 0; s < 8; s++)
                sectionColor[s] = Formats.HudLayout.DamageColor(
                    _combat.Front[s] / Mathf.Max(1, _combat.ArmorFactor),
                    _combat.Rear[s] / Mathf.Max(1, _combat.ArmorFactor),
                    _combat.Internal[s], _combat.DamageScale != null && s < _combat.DamageScale.Length ? _combat.DamageScale[s] : 0,
                    _combat.Internal[s] <= 0);
            for (int y = 0; y < WireHeight; y++)
                for (int x = 0; x < WireWidth; x++)
                {
                    int at = y * WireWidth + x;
                    int code = WirePixels[at];
                    // If the region index is outside the section table, or maps to a negative
                    // section, the pixel keeps code 6 and is drawn with palette entry 6.
                    if (code == 6)
                    {
                        int region = WireRegions[at];
                        int section = region >= 0 && region < Formats.HudLayout.DamageRegionSection.Length
                            ? Formats.HudLayout.DamageRegionSection[region] : -1;
                        if (section >= 0) code = sectionColor[section];
                    }
                    // Unity texture rows run bottom-up, so source row y is written to row
                    // WireHeight-1-y to keep the image upright. Negative codes become fully
                    // transparent.
                    _wireColors[(WireHeight - 1 - y) * WireWidth + x] = code < 0 ? new Color32(0, 0, 0, 0) : (Color32)Pal(code);
                }
            _wire.SetPixels32(_wireColors);
            _wire.Apply();
            var r = GaugeRect(g);
            float w = WireWidth * Px, h = WireHeight * Py;
            // Each source pixel is drawn Px by Py screen pixels, and the image is centred in the
            // gauge rect.
            GUI.DrawTexture(new Rect(r.x + (r.width - w) / 2f, r.y + (r.height - h) / 2f, w, h), _wire);
        }

        /// <summary>
        /// Draws the radar in r: first GL lines for the dish ellipse and the view cone, then GUI
        /// sprites for navs, mechs, structures, targeted navs, the current target and the player,
        /// then the range text. Every contact goes through ProjectRadar with the same RadarFrame,
        /// and its `on` result decides whether the contact is drawn or which sprite is used.
        /// </summary>
        void DrawRadar(Rect r)
        {
            // GUI y grows downward but GL.LoadPixelMatrix y grows upward, so y is flipped against
            // Screen.height. It is valid only between GL.Begin(GL.LINES) and GL.End, and each call
            // adds one segment.
            void Line(Vector2 from, Vector2 to, Color tint)
            {
                GL.Color(tint);
                GL.Vertex3(from.x, Screen.height - from.y, 0f);
                GL.Vertex3(to.x, Screen.height - to.y, 0f);
            }

            if (!RadarAvailable) return;
            // cw and ch are sizes in source pixels. The centre uses integer halves, so cw 41 puts
            // it 20 source pixels in. That cw gives a horizontal radius of 19.5 source pixels. The
            // vertical radius is the same half-width scaled by 0.8333333.
            int cw = Mathf.RoundToInt(r.width / Sx), ch = Mathf.RoundToInt(r.height / Sy);
            var centre = new Vector2(r.x + cw / 2 * Sx, r.y + ch / 2 * Sy);
            float rx = Mathf.Max(0f, cw / 2f - 1f) * Sx, ry = Mathf.Max(0f, cw / 2f - 1f) * 0.8333333f * Sy;

            if (_lineMaterial == null)
            {
                // Unity's built-in vertex-colour shader. With ZTest Always the lines are never
                // hidden by depth, and HideAndDontSave keeps the material out of the scene and out
                // of saved data.
                _lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
                _lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            _lineMaterial.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            GL.Begin(GL.LINES);
            Color dish = Pal(2);
            // The ellipse is approximated by 64 chords, each spanning 2π/64 radians.
            for (int n = 0; n < 64; n++)
            {
                float a0 = n * Mathf.PI * 2f / 64f, a1 = (n + 1) * Mathf.PI * 2f / 64f;
                Line(centre + new Vector2(Mathf.Cos(a0) * rx, Mathf.Sin(a0) * ry),
                    centre + new Vector2(Mathf.Cos(a1) * rx, Mathf.Sin(a1) * ry), dish);
            }
            // Camera view cone.
            float twist = _twist != null ? _twist.Current : 0f;
            // Half the cone angle is atan(1/Zoom) in degrees. Zoom is clamped to at least 0.5, so
            // the half-angle never exceeds about 63.4°; Zoom 1 gives 45°. Edges are measured
            // clockwise from straight up, which is why x uses sin and y uses -cos.
            float spread = Mathf.Atan(1f / Mathf.Max(0.5f, Zoom)) * Mathf.Rad2Deg;
            foreach (float v in new[] { twist - spread, twist + spread })
            {
                float edge = v * Mathf.Deg2Rad;
                Line(centre, centre + new Vector2(Mathf.Sin(edge) * rx, -Mathf.Cos(edge) * ry), Pal(1));
            }
            // The GL batch must be closed and the matrix restored before the GUI.DrawTexture
            // sprite calls below.
            GL.End();
            GL.PopMatrix();

            var radar = new RadarFrame { Owner = this, centre = centre, rx = rx, ry = ry };
            if (_director != null)
                for (int i = 0; i < _director.Navs.Count; i++)
                {
                    Mw2MissionDirector.NavInfo nav = _director.Navs[i];
                    // Navs are skipped when they belong to another team, have type 0 or have bit 1
                    // of Flags set.
                    if (nav.Team != _combat.Team || nav.Type == 0 || (nav.Flags & 1) != 0) continue;
                    Vector2 v = ProjectRadar(nav.Position, out bool on, ref radar);
                    if (on) DrawSprite(_director.NavVisited(i) ? RadarNavVisited : RadarNav, v);
                }

            foreach (Mw2MechCombat m in Mw2MechCombat.All)
            {
                int fl = m.GamepieceFlags;
                // A mech is shown only if it is not the player, at least one bit of mask 5120 is
                // set, and no bit of mask 18454 is set.
                if (m == _combat || (fl & 5120) == 0 || (fl & 18454) != 0) continue;
                Vector2 v = ProjectRadar(m.transform.position, out bool on, ref radar);
                if (on) DrawSprite(BySide(m.Side, RadarFriendly, RadarEnemy, RadarNeutral), v);
            }
            foreach (Mw2Destructible s in Mw2Destructible.All)
            {
                int fl = s.GtFlags;
                if ((fl & 5120) == 0 || (fl & 30) != 0) continue;
                Vector2 v = ProjectRadar(s.transform.position, out bool on, ref radar);
                if (on) DrawSprite(BySide(s.Side, RadarFriendly, RadarEnemy, RadarNeutral), v);
            }
            // Both TargetNav and NavTarget are drawn, so a nav held in both is drawn twice. Off
            // the radar, a visited nav uses RadarOffEnemy and an unvisited one uses
            // RadarOffFriendly.
            if (_director != null)
                foreach (int nav in new[] { _combat.TargetNav, _combat.NavTarget })
                {
                    if (nav < 0 || nav >= _director.Navs.Count) continue;
                    bool visited = _director.NavVisited(nav);
                    Vector2 at = ProjectRadar(_director.Navs[nav].Position, out bool on, ref radar);
                    DrawSprite(on ? visited ? RadarNavTargetVisited : RadarNavTarget : visited ? RadarOffEnemy : RadarOffFriendly, at);
                }

            // A destroyed mech target is ignored. The target structure is considered only when
            // there is no live mech target.
            Mw2MechCombat target = _combat.Target != null && !_combat.Target.Destroyed ? _combat.Target : null;
            Mw2Destructible structure = target == null ? _combat.TargetStructure : null;
            if (target != null || structure != null)
            {
                int targetFlags = target != null ? target.GamepieceFlags : structure.GtFlags;
                int targetSide = target != null ? target.Side : structure.Side;
                // A structure counts as sensor-visible when any bit of mask 5120 is set. A mech
                // also needs bit 2048 clear. The sprite comes from one of three sets (off-radar,
                // visible, hidden), and the side picks within the set.
                bool sensorVisible = (targetFlags & 5120) != 0
                    && (structure != null || (targetFlags & 2048) == 0);
                Vector2 at = ProjectRadar(target != null ? target.transform.position : structure.transform.position,
                    out bool on, ref radar);
                DrawSprite(!on ? BySide(targetSide, RadarOffFriendly, RadarOffEnemy, RadarOffNeutral)
                    : sensorVisible ? BySide(targetSide, RadarTargetFriendly, RadarTargetEnemy, RadarTargetNeutral)
                    : BySide(targetSide, RadarTargetHiddenFriendly, RadarTargetHiddenEnemy, RadarTargetHiddenNeutral), at);
            }
            DrawSprite(RadarUser, centre);
            // Half of RadarRange is shown. For example, RadarRange 50000 gives "R: 250.0m", while
            // 200000 reaches the 100000 threshold and gives "R: 1.0km".
            float shown = RadarRange / 2f;
            string range = shown < 100000f
                ? $"R: {shown / 100f:0.0}m" : $"R: {shown / 100000f:0.0}km";
            DrawText(range, r.position + Vector2.Scale(RadarTextPoint, r.size), 14);
        }

        /// <summary>
        /// Window form: draws the backdrop, target image and frame, but no text.
        /// </summary>
        void DrawTargetWindow(int g) => DrawTargetWindow(g, true, false);

        /// <summary>
        /// Text form, fixed to gauge 17: the backdrop is drawn clear, so only the label and
        /// distance appear.
        /// </summary>
        void DrawTargetText() => DrawTargetWindow(17, false, true);

        /// <summary>
        /// All three early returns apply only when the window is drawn, so the text form still
        /// shows its label when radar is down or the target is sensor-hidden.
        /// </summary>
        void DrawTargetWindow(int g, bool window, bool text)
        {
            if (window && g == 17 && !RadarAvailable) return;
            if (window && TargetViewMode == 0) return;
            if (window && g == 17 && TargetSensorHidden()) return;

            Rect r = GaugeRect(g);
            Color oldColor = GUI.color;
            // Color.clear makes the white-texture draw invisible for the text-only call.
            GUI.color = window ? Pal(0) : Color.clear;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = oldColor;

            Mw2MechCombat target = _combat.Target != null && !_combat.Target.Destroyed ? _combat.Target : null;
            Mw2Destructible structure = target == null ? _combat.TargetStructure : null;
            bool navTarget = target == null && structure == null && _director != null
                && _combat.TargetNav >= 0 && _combat.TargetNav < _director.Navs.Count;
            string label = null;
            int color = 14;
            Vector3 position = Vector3.zero;

            if (target != null)
            {
                if (window && _targetTexture != null) GUI.DrawTexture(r, _targetTexture);
                label = string.IsNullOrEmpty(target.DisplayName) ? "Mech" : target.DisplayName;
                // Side 0 uses palette 14, side 2 uses 6, and any other side uses 10. The structure
                // branch below uses the same mapping.
                color = target.Side == 0 ? 14 : target.Side == 2 ? 6 : 10;
                position = target.transform.position;
            }
            else if (structure != null)
            {
                if (window && _targetTexture != null) GUI.DrawTexture(r, _targetTexture);
                label = string.IsNullOrEmpty(structure.DisplayName) ? "Installation" : structure.DisplayName;
                color = structure.Side == 0 ? 14 : structure.Side == 2 ? 6 : 10;
                position = structure.transform.position;
            }
            else if (navTarget)
            {
                Mw2MissionDirector.NavInfo nav = _director.Navs[_combat.TargetNav];
                bool visited = _director.NavVisited(_combat.TargetNav);
                Texture2D icon = visited ? TargetNavVisitedIcon : TargetNavIcon;
                if (window && icon != null)
                {
                    // The nav icon is drawn at its native size scaled by Px and Py, centred in the
                    // gauge.
                    float w = icon.width * Px, h = icon.height * Py;
                    GUI.DrawTexture(new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h), icon);
                }
                label = string.IsNullOrEmpty(nav.Name) ? "Nav Point" : nav.Name;
                color = visited ? 1 : 2;
                position = nav.Position;
            }

            if (window) DrawFrame(r, 8);
            // Stops after the frame when there is no subject to label or when this call does not
            // draw text.
            if (label == null || !text) return;
            // A nav target gives a null subject, so an inspect message recorded for a mech or
            // structure is dropped once the target switches to a nav.
            object subject = target != null ? target : structure != null ? (object)structure : null;
            // Expires after 2 s or on retarget.
            if (_inspectMessage != null && (!ReferenceEquals(subject, _inspectTarget) || Time.time >= _inspectUntil)) _inspectMessage = null;
            if (_inspectMessage != null) label = _inspectMessage;
            // The label is anchored at the top-left of layout rect 18, with the distance one
            // LineHeight below it.
            var textPos = new Vector2(Layout.Rects[18].x * Sx, Layout.Rects[18].y * Sy);
            DrawText(label, textPos, color);
            long meters = (long)Vector3.Distance(transform.position, position);
            // The distance is truncated to a whole number. Up to 1000 it is padded to three
            // characters with "m". Above that it is divided by 1000 and shown with two decimals,
            // so 1500 shows "1.50k".
            string distance = meters <= 1000 ? $"{meters,3}m" : $"{meters / 1000f:0.00}k";
            DrawText(distance, textPos + new Vector2(0f, LineHeight), 14);
        }

        /// <summary>
        /// Runs every frame for the player. ConsumeInspectStatus returns 0 when there is nothing to
        /// report. Status 2 shows "Out of range" with a computer voice cue. Any other non-zero
        /// status shows the subject's inspect text or contents with sound 240. The subject and an
        /// expiry 2 s ahead are recorded for DrawTargetWindow.
        /// </summary>
        void UpdateInspectMessage()
        {
            int status = _combat.ConsumeInspectStatus();
            if (status == 0) return;
            Mw2MechCombat target = _combat.Target;
            Mw2Destructible structure = target == null ? _combat.TargetStructure : null;
            if (target == null && structure == null) return;
            _inspectTarget = target != null ? (object)target : structure;
            _inspectUntil = Time.time + 2f;
            Mw2Audio audio = Mw2Audio.Instance;
            if (status == 2)
            { _inspectMessage = "Out of range"; if (audio != null) audio.Computer(20, -1); }
            else
            {
                string contents = target != null ? target.InspectText : structure.Contents;
                _inspectMessage = string.IsNullOrEmpty(contents) ? "Contents unknown" : contents;
                if (audio != null) audio.Play(240, transform.position, true, 100, false);
            }
        }

        /// <summary>
        /// UpdateDestroyedCamera runs for every instance. Everything after it needs a player with a
        /// layout of at least 34 rects, since rects up to index 33 are indexed directly.
        /// </summary>
        void LateUpdate()
        {
            UpdateDestroyedCamera();
            if (IsPlayer && _combat != null) UpdateInspectMessage();
            if (!IsPlayer || _combat == null || Layout == null || Layout.Rects == null || Layout.Rects.Length < 34) return;

            RenderMapScreen();
            RenderWindowViews();
            RenderWindowMaps();
            // The gauge found here is stored for RenderTargetView, and a negative result ends the
            // frame's work.
            _targetViewGauge = WindowWithMode(8, -1);
            if (_targetViewGauge < 0 || TargetViewMode == 0 || HudState == 0) return;
            if (_targetViewGauge == 17 && !RadarAvailable) return;
            if (_targetViewGauge == 17 && TargetSensorHidden()) return;
            Mw2MechCombat target = _combat.Target;
            // A mech is passed as both root and target so its hit map tints the render. A
            // structure passes null for the target and gets no hit-map tint.
            if (target != null && !target.Destroyed)
            {
                RenderTargetView(target, target);
                return;
            }
            if (_combat.TargetStructure != null && !_combat.TargetStructure.Destroyed)
                RenderTargetView(_combat.TargetStructure, null);
        }

        /// <summary>
        /// Renders root alone into _targetTexture through a hidden camera that is rendered by hand.
        /// It temporarily changes the LOD, renderer layers and property blocks, and restores them
        /// after the render.
        /// </summary>
        void RenderTargetView(Component root, Mw2MechCombat target)
        {
            if (TargetViewShader == null) return;
            int gauge = _targetViewGauge >= 0 ? _targetViewGauge : 17;
            // The texture is twice the layout width and 2.4 times the height, with a minimum of 16
            // each. A 40x30 rect gives 80x72. The texture is reallocated whenever that size
            // changes.
            int width = Mathf.Max(16, Layout.Rects[gauge].width * 2);
            int height = Mathf.Max(16, (int)(Layout.Rects[gauge].height * 2.4f));
            if (_targetTexture == null || _targetTexture.width != width || _targetTexture.height != height)
            {
                if (_targetTexture != null) _targetTexture.Release();
                _targetTexture = new RenderTexture(width, height, 16) { filterMode = FilterMode.Point };
            }
            if (_targetCamera == null)
            {
                var camGo = new GameObject("MW2 target view") { hideFlags = HideFlags.HideAndDontSave };
                _targetCamera = camGo.AddComponent<Camera>();
                _targetCamera.enabled = false; // rendered on demand (RenderWithShader)
                _targetCamera.clearFlags = CameraClearFlags.Color;
                _targetCamera.nearClipPlane = 0.3f;
                _targetCamera.farClipPlane = 2000f;
            }
            _targetCamera.backgroundColor = Pal(0);
            _targetCamera.targetTexture = _targetTexture;
            // 2·atan(0.5) is about 53.13° horizontally, converted to a vertical FOV for the
            // texture's aspect ratio.
            float horizontalFov = 2f * Mathf.Atan(0.5f) * Mathf.Rad2Deg;
            _targetCamera.fieldOfView = Camera.HorizontalToVerticalFieldOfView(horizontalFov, (float)width / height);
            int savedLod = 0;
            // LOD level 1 is shown for the render. The saved level is restored at the end only if
            // it was non-zero.
            if (root.TryGetComponent(out Mw2LodGroup lod))
            {
                savedLod = lod.Current;
                lod.Show(1);
            }
            var renderers = root.GetComponentsInChildren<Renderer>();
            // The bounds are the union of all enabled renderers. If none are enabled, a zero-size
            // box at the root position is used.
            Bounds bounds = default;
            bool hadBounds = false;
            foreach (Renderer rend in renderers)
            {
                if (!rend.enabled) continue;
                if (hadBounds) bounds.Encapsulate(rend.bounds);
                else bounds = rend.bounds;
                hadBounds = true;
            }
            if (!hadBounds) bounds = new Bounds(root.transform.position, Vector3.zero);
            // The radius is taken from the structure's Radius when there is no mech target and
            // root is a structure. Otherwise it is the mech controller's collision radius. Failing
            // both, it is the horizontal half-diagonal of the bounds.
            float radius = target == null && root is Mw2Destructible structure ? structure.Radius
                : root.TryGetComponent(out Mw2MechController controller) ? controller.CollisionRadius
                : new Vector2(bounds.extents.x, bounds.extents.z).magnitude;
            // The camera sits three radii back along the flattened line from the player to the
            // target and looks along it, so it shows the side facing the player. If the two are
            // almost at the same spot (squared distance 1e-6 or less), the player's forward
            // direction is used instead.
            Vector3 fromPlayer = root.transform.position - transform.position; fromPlayer.y = 0f;
            Vector3 inward = fromPlayer.sqrMagnitude > 1e-6f ? fromPlayer.normalized : transform.forward;
            _targetCamera.transform.SetPositionAndRotation(bounds.center - inward * (3f * radius),
                Quaternion.LookRotation(inward, Vector3.up));
            // Renderers are moved to layer 31 and the camera culls everything else, so only the
            // target appears. The saved layers are put back after rendering.
            var savedLayers = new int[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                savedLayers[i] = renderers[i].gameObject.layer;
                renderers[i].gameObject.layer = 31;
            }
            _targetCamera.cullingMask = 1 << 31;
            Shader.SetGlobalColor("_Mw2TargetDark", Pal(5));
            Shader.SetGlobalColor("_Mw2TargetLight", Pal(7));
            Mw2HitMap hitMap = target != null ? target.GetComponent<Mw2HitMap>() : null;
            var wireBlock = new MaterialPropertyBlock();
            for (int i = 0; i < renderers.Length; i++)
            {
                // A hit level of 0 picks ramp 7, levels below 12 pick 3, and 12 or more picks 11.
                // The dark colour is always two palette entries below the light one.
                int level = hitMap != null ? hitMap.LevelOf(renderers[i].transform) : 0;
                int ramp = level == 0 ? 7 : level < 12 ? 3 : 11;
                wireBlock.SetColor("_Mw2TargetDark", Pal(ramp - 2));
                wireBlock.SetColor("_Mw2TargetLight", Pal(ramp));
                renderers[i].SetPropertyBlock(wireBlock);
            }
            Shader.SetGlobalFloat("_Mw2Enhanced", 0f);
            // Mode 2 renders with the normal materials. Any other mode renders with the
            // replacement shader, matched by each shader's RenderType tag.
            if (TargetViewMode == 2) _targetCamera.Render();
            else _targetCamera.RenderWithShader(TargetViewShader, "RenderType");
            Shader.SetGlobalFloat("_Mw2Enhanced", 0f);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].gameObject.layer = savedLayers[i];
                renderers[i].SetPropertyBlock(null);
            }
            if (lod != null && savedLod != 0) lod.Show(savedLod);
        }

        /// <summary>
        /// The camera's GameObject is destroyed, the render texture released, and then the window
        /// views and maps are freed.
        /// </summary>
        void OnDestroy()
        {
            if (_targetCamera != null) Destroy(_targetCamera.gameObject);
            if (_targetTexture != null) _targetTexture.Release();
            ReleaseWindowViews();
            ReleaseWindowMaps();
        }

        /// <summary>
        /// Side 2 gives the neutral sprite, 0 gives friendly, and any other value gives enemy.
        /// </summary>
        static Texture2D BySide(int side, Texture2D friendly, Texture2D enemy, Texture2D neutral)
            => side == 2 ? neutral : side == 0 ? friendly : enemy;

        /// <summary>
        /// Draws the sprite centred on `at` at its native size scaled by Px and Py. A null texture
        /// draws nothing.
        /// </summary>
        void DrawSprite(Texture2D tex, Vector2 at)
        {
            if (tex == null) return;
            float w = tex.width * Px, h = tex.height * Py;
            GUI.DrawTexture(new Rect(at.x - w / 2f, at.y - h / 2f, w, h), tex);
        }

        /// <summary>
        /// Falls back to 1 when the layout is missing or g is out of range. Otherwise it truncates
        /// 0.9152527 × 2 × width, so a width of 30 gives 54.
        /// </summary>
        int HeatDialScale(int g)
        {
            if (Layout == null || Layout.Rects == null || Layout.Rects.Length <= g) return 1;
            return (int)(0.9152527f * Layout.Rects[g].width * 2f);
        }

        void DrawHeatDial(int g)
        {
            void Line(Vector2 from, Vector2 to, Color tint)
            {
                GL.Color(tint);
                GL.Vertex3(from.x, Screen.height - from.y, 0f);
                GL.Vertex3(to.x, Screen.height - to.y, 0f);
            }

            // Heat is turned into a 16.16 fixed-point value where heat 100 equals the full scale.
            // Heat 50 with scale 54 gives 1769472, whose integer part is 27.
            Filter(ref _heatLevelDisplay, (int)(_combat.Heat * 65536f * HeatDialScale(g) / 100f), 1);
            Rect r = GaugeRect(g);
            RectInt cell = Layout.Rects[g];
            // (n+1)>>1 is half rounded up, so a width of 31 gives 16 source pixels.
            var centre = new Vector2(r.x + (cell.width + 1 >> 1) * Sx, r.y + (cell.height + 1 >> 1) * Sy);
            RectInt inner = Layout.Rects[30];
            float innerX = (inner.width + 1 >> 1) * Sx;
            float innerY = (inner.height + 1 >> 1) * Sy;
            // Rect 30 gives the inner radius as sized for gauge 32. Other gauges scale it by their
            // size relative to rect 32.
            if (g != 32)
            {
                innerX *= (float)cell.width / Mathf.Max(1, Layout.Rects[32].width);
                innerY *= (float)cell.height / Mathf.Max(1, Layout.Rects[32].height);
            }
            float outerX = centre.x - r.x;
            float outerY = centre.y - r.y;

            // Returns the point where a ray from the centre at angle deg meets a box of half-size
            // hx by hy. It takes the nearer of the vertical and horizontal side hits, and treats a
            // near-zero direction component as never hitting that side.
            Vector2 Edge(float deg, float hx, float hy)
            {
                float rad = deg * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                float tx = Mathf.Abs(dir.x) > 1e-5f ? hx / Mathf.Abs(dir.x) : float.MaxValue;
                float ty = Mathf.Abs(dir.y) > 1e-5f ? hy / Mathf.Abs(dir.y) : float.MaxValue;
                return centre + dir * Mathf.Min(tx, ty);
            }

            int scale = Mathf.Max(1, HeatDialScale(g));
            // The sweep is level × 360 / scale, computed in long arithmetic. Level 27 on scale 54
            // gives 180°. At or beyond full scale the sweep is capped at 355.
            int sweep = _heatLevelDisplay >> 16 < scale ? (int)((_heatLevelDisplay >> 16) * 360L / scale) : 355;

            if (_lineMaterial == null)
            {
                _lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
                _lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            _lineMaterial.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            GL.Begin(GL.LINES);
            // A reference line runs from the top-edge midpoint down to the centre.
            Line(new Vector2(centre.x, r.y), centre, Pal(2));
            if (sweep != 0)
            {
                int color = 14;
                // The colour persists across calls, and rays are issued in ascending order:
                // palette 14 below 121°, palette 3 from 121° to 269°, and MainSelected above 269°.
                // Adding 270 makes angle 0 point straight up on screen, and the sweep grows
                // clockwise.
                void Ray(int angle)
                {
                    if (angle >= 121 && angle <= 269) color = 3;
                    else if (angle > 269) color = MainSelected;
                    float t = (angle + 270) % 360;
                    Line(Edge(t, innerX, innerY), Edge(t, outerX, outerY), Pal(color));
                }
                // A ray is drawn every 15°, plus a final ray at the exact sweep, even if it
                // repeats the last one.
                for (int i = 0; i < sweep; i += 15) Ray(i);
                Ray(sweep);
            }
            GL.End();
            GL.PopMatrix();
        }

        (int barWidth, int barHeight, int boxWidth, int boxHeight) ThrottleBox(int g)
        {
            // Returns source-pixel sizes: the box is 2 × width by 2.4 × height (as in
            // RenderTargetView), and the bar is fixed fractions of that box.
            RectInt cell = Layout.Rects[g];
            int w = cell.width * 2;
            int h = (int)(cell.height * 2.4f);
            return ((int)(0.11904907f * w), (int)(0.55384827f * h), w, h);
        }

        void DrawThrottle(int g, bool reverse)
        {
            var (barWidth, barHeight, boxWidth, boxHeight) = ThrottleBox(g);
            int bottom;
            int height;
            Vector2 origin = GaugeRect(g).position;
            // The bar is right-aligned in the box, leaving one pixel for the frame.
            int left = boxWidth - barWidth - 1;

            // Converts inclusive box-pixel corners into a screen Rect, so x0 == x1 still gives a
            // rect one pixel wide.
            Rect Px2Screen(int x0, int y0, int x1, int y1)
                => new Rect(origin.x + x0 * Px, origin.y + y0 * Py, (x1 - x0 + 1) * Px, (y1 - y0 + 1) * Py);

            void Columns(int from, int to, int p)
            {
                if (to <= from) return;
                GUI.color = Pal(p);
                GUI.DrawTexture(Px2Screen(left + 1 + from, bottom - height, left + to, bottom), Texture2D.whiteTexture);
            }

            // Forward throttle fills upward from the baseline by up to barHeight − 1 rows. Reverse
            // fills downward by up to barHeight/2 rows. The frame spans 1.5 bar heights above the
            // box bottom.
            int baseline = boxHeight - barHeight / 2 - 2;
            DrawFrame(Px2Screen(left, boxHeight - (barHeight + barHeight / 2) - 3, boxWidth - 1, boxHeight - 1), MainSelected);
            // _throttleBar is 16.16 fixed point, and its integer part is the fill in rows.
            int level = _throttleBar >> 16;
            int colour = 15;
            bottom = baseline;
            if (!reverse)
            {
                if (barHeight <= level) level = barHeight - 1;
            }
            else
            {
                // Negating turns a negative throttle into a positive downward depth. Reverse uses
                // the palette 7 family instead of 15.
                level = -level;
                if (barHeight / 2 < level) level = barHeight / 2;
                colour = 7;
                // The reverse fill spans from the baseline down to baseline + level.
                bottom = baseline + level;
            }
            height = level + 1;
            int columns = barWidth - 1;
            int mid = columns / 2;
            // A throttle pointing the other way gives height ≤ 0 and draws no fill; the frame is
            // already drawn.
            if (height <= 0) return;
            Color saved = GUI.color;
            // The columns are split into four bands shaded colour−1, colour, colour−1 and colour−2
            // from left to right.
            Columns(0, mid / 2, colour - 1);
            Columns(mid / 2, mid, colour);
            Columns(mid, mid + (columns - mid) / 2, colour - 1);
            Columns(mid + (columns - mid) / 2, columns, colour - 2);
            GUI.color = saved;
        }

        /// <summary>
        /// Shifts by 360 at most once, so a result within ±180 needs input between −540 and 540.
        /// For example, 270 gives −90.
        /// </summary>
        static float Wrap180(float a)
        {
            if (a > 180f) a -= 360f;
            else if (a < -180f) a += 360f;
            return a;
        }
    }
}
