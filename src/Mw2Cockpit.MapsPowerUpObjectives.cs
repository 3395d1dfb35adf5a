/*
 * Draws the cockpit's map views, the HUD power-up and power-down animation, the mission objectives
 * insert and the lance command menu. Map work runs in two passes: the Render methods draw overhead
 * views into render textures and record a rendered flag or a projection, and the Draw methods, run
 * from GUI code, blit those textures and place icons through what was recorded, so a Draw shows
 * only what a Render prepared beforehand. The power animation keeps a last state per gauge and
 * WindowAnimation objects that Step advances in 181-per-second ticks. Command menu pages are
 * MenuItem lists whose Value and Open delegates run later, so status text reads current values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2
{
    public partial class Mw2Cockpit : MonoBehaviour
    {
        // ---------- map screens ----------

        /// <summary>Map Pod overhead map -> the screen render target.</summary>
        private void RenderMapScreen()
        {
            // The flag is cleared before any early return, so DrawMapScreen shows nothing on a
            // frame whose render was skipped instead of blitting a stale picture.
            _mapScreenRendered = false;
            if (!RadarAvailable)
            {
                return;
            }
            // Only radar mode 4 with the map view switched on renders the full-screen map.
            if (!_mapView || RadarMode != 4)
            {
                return;
            }
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // The 16-pixel floor keeps the render texture valid when the screen reports a tiny or
            // zero size.
            int width = Mathf.Max(16, Screen.width);
            int height = Mathf.Max(16, Screen.height);
            // The texture is rebuilt only when missing or when the screen size has changed, so a
            // steady resolution reuses one texture; the old one is released first so its GPU
            // memory is freed.
            if (_mapScreen == null || _mapScreen.width != width || _mapScreen.height != height)
            {
                if (_mapScreen != null)
                {
                    _mapScreen.Release();
                }
                _mapScreen = new RenderTexture(width, height, 24);
            }
            // Renders at the current radar range with a 90 passed where the window maps pass 45.
            RenderOverhead(cam, _mapScreen, RadarRange, 90f);
            _mapScreenRendered = true;
        }

        /// <summary>The seated map screen, drawn over the whole screen.</summary>
        private void DrawMapScreen()
        {
            if (!RadarAvailable)
            {
                return;
            }
            // Depends on RenderMapScreen having run first in the same frame; otherwise the flag is
            // false and nothing draws.
            if (_mapScreenRendered && _mapScreen != null)
            {
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _mapScreen);
            }
        }

        /// <summary>Radar icons on a map: navigation points, units, navigation targets and the
        /// combat target.</summary>
        private void DrawMapIcons(MapProjection project, bool units)
        {
            // The project delegate maps a world position to a screen point and reports through its
            // out flag whether the point fell on the map; icons that are not drawn there are
            // skipped, except the navigation-target and combat-target icons below, which switch to
            // off-map sprites instead.
            if (_director != null)
            {
                for (int n = 0; n < _director.Navs.Count; n++)
                {
                    Mw2MissionDirector.NavInfo nav = _director.Navs[n];
                    // Navigation points of other teams, of type 0 or with bit 1 of their flags set
                    // are left off the map.
                    if (nav.Team != _combat.Team || nav.Type == 0 || (nav.Flags & 1) != 0)
                    {
                        continue;
                    }
                    Vector2 p = project(nav.Position, out bool drawn);
                    if (drawn)
                    {
                        // The sprite is chosen by whether the director records this navigation
                        // point as visited.
                        DrawSprite(_director.NavVisited(n) ? RadarNavVisited : RadarNav, p);
                    }
                }
            }
            // Window maps pass false here, so only the full map shows other units and structures.
            if (units)
            {
                foreach (Mw2MechCombat unit in Mw2MechCombat.All)
                {
                    int f = unit.GamepieceFlags;
                    // A unit shows only if it has at least one bit of 5120 and none of 18454; the
                    // player's own unit is always skipped.
                    if (unit == _combat || (f & 5120) == 0 || (f & 18454) != 0)
                    {
                        continue;        // self, non-radar or rejected
                    }
                    Vector2 p = project(unit.transform.position, out bool drawn);
                    if (drawn)
                    {
                        DrawSprite(BySide(unit.Side, RadarFriendly, RadarEnemy, RadarNeutral), p);
                    }
                }
                foreach (Mw2Destructible d in Mw2Destructible.All)
                {
                    int f = d.GtFlags;
                    // Structures use the same 5120 test but reject on any bit of 30.
                    if ((f & 5120) == 0 || (f & 30) != 0)
                    {
                        continue;
                    }
                    Vector2 p = project(d.transform.position, out bool drawn);
                    if (drawn)
                    {
                        DrawSprite(BySide(d.Side, RadarFriendly, RadarEnemy, RadarNeutral), p);
                    }
                }
            }
            // navigation targets: visited or unvisited icon, off-map icon when outside
            if (_director != null)
            {
                // Both the target navigation point and the navigation target are drawn; when they
                // hold the same index the icon is simply drawn twice, and an index of -1 or past
                // the list is skipped.
                foreach (int index in new[] { _combat.TargetNav, _combat.NavTarget })
                {
                    if (index < 0 || index >= _director.Navs.Count)
                    {
                        continue;
                    }
                    bool visited = _director.NavVisited(index);
                    Vector2 p = project(_director.Navs[index].Position, out bool drawn);
                    // Unlike the plain navigation icons, this sprite is drawn even when the point
                    // falls off the map, using the off-map sprite picked by the visited state.
                    DrawSprite(drawn ? visited ? RadarNavTargetVisited : RadarNavTarget
                        : visited ? RadarOffEnemy : RadarOffFriendly, p);
                }
            }
            // the combat target's icon
            Mw2MechCombat combatant = _combat.Target != null && !_combat.Target.Destroyed ? _combat.Target : null;
            Mw2Destructible structure = combatant == null ? _combat.TargetStructure : null;
            if (combatant != null || structure != null)
            {
                int flags = combatant != null ? combatant.GamepieceFlags : structure.GtFlags;
                int side = combatant != null ? combatant.Side : structure.Side;
                // A structure shows its target icon whenever it has a bit of 5120; a mech needs a
                // bit of 5120 and bit 2048 clear, otherwise it gets the hidden-target sprite.
                bool hull = (flags & 5120) != 0 && (structure != null || (flags & 2048) == 0);
                Vector2 tp = project(combatant != null ? combatant.transform.position : structure.transform.position, out bool tDrawn);
                // Priority is off-map first, then the normal or hidden target sprite, each picked
                // by side.
                DrawSprite(!tDrawn ? BySide(side, RadarOffFriendly, RadarOffEnemy, RadarOffNeutral)
                    : hull ? BySide(side, RadarTargetFriendly, RadarTargetEnemy, RadarTargetNeutral)
                    : BySide(side, RadarTargetHiddenFriendly, RadarTargetHiddenEnemy, RadarTargetHiddenNeutral), tp);
            }
        }

        /// <summary>The combat radar window rect: a centered full-height band in mode 2,
        /// otherwise its HUD gauge.</summary>
        private Rect RadarRect()
        {
            // In mode 2 the band runs from about 13% to about 87% of the screen width over the
            // full height.
            if (RadarMode == 2)
            {
                return new Rect(0.13000488f * Screen.width, 0f,
                    0.73999023f * Screen.width, Screen.height);
            }
            return GaugeRect(0);
        }

        /// <summary>Title / range text point relative to the radar window.</summary>
        private Vector2 RadarTextPoint
            => RadarMode == 2
                ? new Vector2(0.08000183f, 0.13000488f)
                : new Vector2(0f, 0.039993286f);

        // ---------- HUD window maps ----------

        /// <summary>Renders each map window's overhead view.</summary>
        private void RenderWindowMaps()
        {
            // Projections are cleared at the start, so DrawWindowMap draws only windows rendered
            // in this call and a window that stopped being a map loses its stale projection.
            _mapProjections.Clear();
            if (!Mw2Options.GameOptions.RadarKeys)
            {
                return;
            }
            // Fewer than 34 layout rects means the HUD layout cannot index every gauge, so no
            // window map is rendered.
            if (HudState == 0 || Layout == null || Layout.Rects == null || Layout.Rects.Length < 34)
            {
                return;
            }
            // Window maps render only while the mech's power state is 2.
            if (_combat == null || _combat.PowerState != 2)
            {
                return;
            }
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // Seven HUD windows are checked; only those in window mode 6 are map windows.
            for (int g = 0; g < 7; g++)
            {
                if (WindowModes[g] != 6)
                {
                    continue;
                }
                int gauge = WindowGauges[g];
                (int fullW, int fullH) = WindowPixels(gauge);
                int width = Mathf.Max(16, fullW);
                int height = Mathf.Max(16, fullH);
                // Textures are kept per gauge index and rebuilt only when missing, destroyed or
                // resized, releasing the old texture first.
                if (!_mapTextures.TryGetValue(gauge, out RenderTexture target)
                    || target == null || target.width != width || target.height != height)
                {
                    if (target != null)
                    {
                        target.Release();
                    }
                    target = new RenderTexture(width, height, 16);
                    // Point filtering keeps the small map's pixels sharp when it is stretched into
                    // the gauge rect.
                    target.filterMode = FilterMode.Point;
                    _mapTextures[gauge] = target;
                }
                // The stored projection uses the range from slot 4 of the radar ranges, and
                // DrawWindowMap later turns it into screen points for icons.
                _mapProjections[gauge] = RenderOverhead(cam, target, _radarRanges[4], 45f);
            }
        }

        /// <summary>Draws one map window with its view-cone lines, icons and frame.</summary>
        private void DrawWindowMap(int g)
        {
            if (!Mw2Options.GameOptions.RadarKeys)
            {
                return;
            }
            Rect r = GaugeRect(g);
            // The dictionaries are keyed by gauge index, so g must be the gauge index that
            // RenderWindowMaps used, and an unrendered window returns here without drawing even
            // its frame.
            if (!_mapProjections.TryGetValue(g, out var vp))
            {
                return;
            }
            if (_mapTextures.TryGetValue(g, out RenderTexture t) && t != null)
            {
                GUI.DrawTexture(r, t);
            }
            if (_combat != null && !_combat.Destroyed)
            {
                // Heading comes from the mech controller when one is attached, else from the
                // transform's yaw, and the torso twist is added so the cone follows where the
                // torso faces.
                float heading = TryGetComponent<Mw2MechController>(out Mw2MechController motion) ? motion.HeadingDeg : transform.eulerAngles.y;
                float body = _twist != null ? _twist.Current : 0f;
                // Half-angle of the view cone from the zoom: zoom 1 gives atan(1) = 45 degrees,
                // and the 0.5 floor caps it at atan(2), about 63.4 degrees.
                float view = Mathf.Atan(1f / Mathf.Max(0.5f, Zoom)) * Mathf.Rad2Deg;
                Vector2 center = r.center;
                // The line material is made once and kept; depth testing is set to Always so the
                // lines are never hidden by depth left in the buffer.
                if (_lineMaterial == null)
                {
                    _lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored"))
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                }
                _lineMaterial.SetPass(0);
                GL.PushMatrix();
                GL.LoadPixelMatrix();
                GL.Begin(GL.LINES);
                GL.Color(Pal(1));
                // Two lines are drawn, one for each edge of the view cone.
                foreach (float ang in new[] { heading + body - view, heading + body + view })
                {
                    float rad = ang * Mathf.Deg2Rad;
                    // 0 degrees points straight up the GUI rect, where y grows downward, and
                    // angles turn clockwise.
                    Vector2 dir = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
                    // Distances to the side and top or bottom edges along the direction; the
                    // smaller one ends the line on the rect border. Example: a 200x100 rect at 45
                    // degrees gives h = 141 and v = 70.7, so the tip stops on the top edge 50
                    // pixels right of center. A near-zero component yields MaxValue so the other
                    // edge decides.
                    float h = Mathf.Abs(dir.x) > 1e-5f ? r.width / 2f / Mathf.Abs(dir.x) : float.MaxValue;
                    float v = Mathf.Abs(dir.y) > 1e-5f ? r.height / 2f / Mathf.Abs(dir.y) : float.MaxValue;
                    Vector2 tip = center + dir * Mathf.Min(h, v);
                    // GL's pixel matrix has its origin at the bottom left, so GUI y is flipped
                    // with Screen.height.
                    GL.Vertex3(center.x, Screen.height - center.y, 0);
                    GL.Vertex3(tip.x, Screen.height - tip.y, 0);
                }
                GL.End();
                GL.PopMatrix();
            }
            // Window maps show navigation and target icons but not other units.
            DrawMapIcons(new ViewProjection { vp = vp, r = r }.Project, units: false);
            DrawFrame(r, 6);
        }

        /// <summary>
        /// Releases every window-map texture and the full-screen map texture; the dictionary is
        /// cleared but the _mapScreen reference itself is not reset here.
        /// </summary>
        private void ReleaseWindowMaps()
        {
            foreach (RenderTexture t in _mapTextures.Values)
            {
                if (t != null)
                {
                    t.Release();
                }
            }
            _mapTextures.Clear();
            if (_mapScreen != null)
            {
                _mapScreen.Release();
            }
        }

        // ---------- HUD power-up animation ----------

        /// <summary>Draws the HUD windows through the power-up / power-down animation. Returns
        /// false while seated, whereupon the gauges draw as normal.</summary>
        private bool DrawPowerHud()
        {
            // Without a combat component the state counts as 2, which returns false below, so
            // later code only runs with _combat set.
            int powerState = _combat != null ? _combat.PowerState : 2;
            int dt = 0;
            if (_lastHudTime >= 0f)
            {
                // Elapsed time in the same 181-per-second ticks the animations count. It is 0 on
                // the first call and never negative.
                // Only whole ticks are taken, and the clock advances by just those ticks, so any
                // fraction carries over to the next frame.
                dt = Mathf.Max(0, Mathf.FloorToInt((Time.time - _lastHudTime) * 181.0f));
                // Example: 0.03 s since the clock gives floor(5.43) = 5 ticks, the clock moves by
                // 5/181 s, and the leftover 0.43 tick counts on the next call.
                _lastHudTime += dt / 181.0f;
            }
            else
            {
                _lastHudTime = Time.time;
            }
            bool haveLayoutRects = Layout != null && Layout.Rects != null && Layout.Rects.Length >= 34;
            if (powerState == 2)
            {
                // Seated: these four gauge states and the radar phase are set to 2, so the next
                // power-up or power-down sees a change and restarts their animations.
                _gaugeLastState[2] = _gaugeLastState[17] = _gaugeLastState[22] = _gaugeLastState[26] = 2;
                _radarPhase = 2;
                return false;
            }
            // States 4 and 5, or a layout with too few rects, draw nothing here but still return
            // true, which keeps the normal gauges hidden.
            if (powerState == 4 || powerState == 5 || !haveLayoutRects)
            {
                return true;
            }
            // Only state 1 opens; every other state reaching this point runs the closing
            // animation.
            bool up = powerState == 1;
            if (up)
            {
                DrawRevealedRows();
            }
            for (int g = 0; g < 7; g++)
            {
                int gauge = WindowGauges[g];
                int mode = WindowModes[g];
                // Gauge 17 is the target window, with its own animation object, shown only when
                // radar is available and a target view mode is chosen.
                if (gauge == 17)
                {
                    if (RadarAvailable && TargetViewMode != 0)
                    {
                        PowerWindow(17, _targetWindow, powerState, dt, () => DrawTargetWindow(17));
                    }
                    continue;
                }
                if (mode == 0 || mode == 1 || mode == 2 || gauge == 32 || gauge == 33)
                {
                    continue;     // radar, readout, monitors, map, expand: not HUD windows
                }
                // All the other windows share the one _sharedWindows animation object.
                PowerWindow(gauge, _sharedWindows, powerState, dt, () => DrawWindow(gauge, mode));
            }
            // The radar animates only in radar modes 1 and 2.
            if (RadarAvailable && (RadarMode == 1 || RadarMode == 2))
            {
                PowerRadar(up, dt);
            }
            return true;
        }

        /// <summary>Weapon names of the gauges whose reveal time has passed.</summary>
        private void DrawRevealedRows()
        {
            // Mission time is used when there is a director, else time since level load, both
            // turned into 181-per-second ticks to compare with each gauge's reveal tick.
            int now = (int)((_director != null ? _director.MissionTime : Time.timeSinceLevelLoad) * 181.0);
            for (int i = 0; i < _combat.Weapons.Count; i++)
            {
                int g = _combat.Weapons[i].HudGauge;
                // Only weapon gauges 3 to 16 are checked, which also keeps RevealTicks indexed
                // inside that span.
                if (g >= 3 && g <= 16 && RevealTicks[g] < now)
                {
                    DrawText(_combat.Weapons[i].Def.Name, GaugeRect(g).position, 14);
                }
            }
        }

        /// <summary>One HUD window under the power animation: opening on power-up, closing on
        /// power-down; the animation restarts when the window's state changes.</summary>
        private void PowerWindow(int g, WindowAnimation anim, int state, int dt, Action draw)
        {
            // The state from the previous call decides whether this is a new animation; it is
            // stored at the end of the method.
            int previous = _gaugeLastState[g];
            if (state == 1)
            {
                // Coming from any state other than 1 restarts the opening animation.
                if (previous != 1)
                {
                    anim.Reset();
                }
                Vector4? upFrame = Step(anim, true, dt, true);
                // A null frame while powering up means the opening is finished, so the window
                // draws at full size.
                if (upFrame == null)
                {
                    draw();
                }
                else
                {
                    DrawInSurface(g, upFrame.Value, draw);
                }
            }
            else
            {
                // Coming from 0, 3 or 4 keeps the closing animation running; any other previous
                // state, such as 1 or 2, starts it over.
                if (previous != 0 && previous != 3 && previous != 4)
                {
                    anim.Reset();
                }
                Vector4? downFrame = Step(anim, false, dt, true);
                // A null frame while powering down means the window is closed, so nothing is
                // drawn.
                if (downFrame != null)
                {
                    DrawInSurface(g, downFrame.Value, draw);
                }
            }
            _gaugeLastState[g] = state;
        }

        /// <summary>The combat radar under the power animation, clipped to the animated hole.</summary>
        private void PowerRadar(bool up, int dt)
        {
            // Phases 1 and 3 stand for opening and closing; a change of phase, including from the
            // seated phase 2, restarts the radar animation.
            int phase = up ? 1 : 3;
            if (_radarPhase != phase)
            {
                _radarWindow.Reset();
            }
            _radarPhase = phase;
            Rect whole = RadarRect();
            // The radar passes halves false, so it grows or shrinks in both directions at once.
            Vector4? frame = Step(_radarWindow, up, dt, false);
            if (frame == null)
            {
                // Once finished, the radar draws whole when opening and not at all when closed.
                if (up)
                {
                    DrawRadar(whole);
                }
                return;
            }
            Vector4 f = frame.Value;
            // The frame holds left, top, right and bottom as fractions of the radar rect, so the
            // hole spans from x to z across and y to w down.
            Rect hole = new Rect(whole.x + f.x * whole.width, whole.y + f.y * whole.height,
                (f.z - f.x) * whole.width, (f.w - f.y) * whole.height);
            // A hole under one pixel wide is not drawn.
            if (hole.width >= 1f)
            {
                DrawRadar(hole);
            }
        }

        /// <summary>
        /// The animation's window frame for one update: opening sweeps Closed -> Open, closing
        /// runs Open -> Closed. With halves the width and the height animate one after the
        /// other. Returns null while the animation is not running.
        /// </summary>
        private static Vector4? Step(WindowAnimation a, bool opening, int dt, bool halves)
        {
            Vector4? drawn = null;
            // Only Current 1 advances the animation; any other value leaves it as is and returns
            // null.
            int state = a.Current;
            if (state == 1)
            {
                Vector4 begin = opening ? Closed : Open;
                Vector4 end = opening ? Open : Closed;
                // Previous 0 marks the first step after the animation started, which shows the
                // resting frame and zeroes the timer without adding this frame's ticks.
                if (a.Previous == 0)
                {
                    // first step: the animation starts from the resting frame
                    drawn = begin;
                    a.Timer = 0;
                }
                else
                {
                    a.Timer += dt;
                    // Ticks become a 16.16 fixed-point fraction of 181 ticks, so the whole
                    // animation lasts one second. Example: 90 ticks gives 32586/65536, about
                    // 0.497.
                    float frame = (int)(a.Timer * 65536L / 181L) / 65536f;
                    if (frame < 1f)
                    {
                        if (halves)
                        {
                            // Opening animates left and right in the first half and top and bottom
                            // in the second; closing does the reverse, top and bottom first. The
                            // untouched pair rests at the begin frame in the first half and at the
                            // end frame in the second.
                            bool first = frame <= 0.5f;
                            Vector4 value = first ? begin : end;
                            // Each half is rescaled to 0..1, so frame 0.497 gives t near 0.994 and
                            // frame 0.75 gives t = 0.5.
                            float t = first ? frame * 2f : (frame - 0.5f) * 2f;
                            if (first == opening)
                            {
                                value.x = begin.x + (end.x - begin.x) * t;
                                value.z = begin.z + (end.z - begin.z) * t;
                            }
                            else
                            {
                                value.y = begin.y + (end.y - begin.y) * t;
                                value.w = begin.w + (end.w - begin.w) * t;
                            }
                            drawn = value;
                        }
                        else
                        {
                            drawn = Vector4.Lerp(begin, end, frame);
                        }
                    }
                    else
                    {
                        // At frame 1 or beyond the end frame is shown once and Current drops to 0,
                        // so later calls return null until the animation is restarted.
                        drawn = end;
                        a.Timer = 0;
                        state = 0;
                    }
                }
            }
            // Previous is copied before Current is updated, so the next call can tell the
            // animation was already running.
            a.Previous = a.Current;
            a.Current = state;
            return drawn;
        }

        /// <summary>Draws a gauge inside the animated part of its rect.</summary>
        private void DrawInSurface(int g, Vector4 f, Action draw)
        {
            Rect gauge = GaugeRect(g);
            Rect surface = new Rect(gauge.x + f.x * gauge.width, gauge.y + f.y * gauge.height,
                Mathf.Max(Sx, (f.z - f.x) * gauge.width), Mathf.Max(Sy, (f.w - f.y) * gauge.height));
            GUI.BeginGroup(surface);
            // While the override is set the gauge draws against a rect at the group's origin,
            // sized to the animated surface; the finally block clears it and closes the group even
            // if draw throws, so later gauges are not clipped.
            _gaugeOverride = g;
            _gaugeOverrideRect = new Rect(0f, 0f, surface.width, surface.height);
            try
            {
                draw();
            }
            finally
            {
                _gaugeOverride = -1;
                GUI.EndGroup();
            }
        }

        // ---------- objectives screen ----------

        /// <summary>Draws the objectives insert into rect 19: title with underline, the network
        /// standings, the objective groups and the mission time.</summary>
        private void DrawObjectives()
        {
            // Needs layout rect 19 and a director.
            if (_director == null || Layout.Rects.Length <= 19)
            {
                return;
            }
            // Only the player team's orders are listed; without them nothing is drawn.
            MW2.Formats.TeamOrders orders = _director.Teams.Find(t => t.Team == Mw2MissionDirector.PlayerTeam);
            if (orders == null)
            {
                return;
            }
            Vector2 origin = GaugeOrigin(19);
            float advance = FontHeight * Py;
            float underline = (FontHeight / 2) * Py;
            // The right edge is rect 19's layout width, less one unit, scaled by Sx from the
            // gauge's left; status text is right-aligned to it.
            float right = GaugeRect(19).x + (Layout.Rects[19].width - 1) * Sx;
            float y = origin.y;
            DrawText("MISSION OBJECTIVES", new Vector2(origin.x, y), 6);
            DrawUnderline(origin.x, y, TextWidth("MISSION OBJECTIVES"), 6);
            y += advance + underline;
            if (Mw2MechCombat.NetGame && Mw2NetGame.Instance != null)
            {
                Mw2NetGame n = Mw2NetGame.Instance;
                // In a network game each active unit's player name and score take a line; empty or
                // inactive slots are skipped.
                for (int k = 0; k < n.Units.Length; k++)
                {
                    if (n.Units[k] == null || !n.Units[k].gameObject.activeSelf)
                    {
                        continue;
                    }
                    DrawText($"{n.Net.PlayerName(n.Ids[k])} : {n.Scores[k]}", new Vector2(origin.x, y), 14);
                    y += advance;
                }
                y += underline;
            }
            // Groups go Target (1), Bonus (2), then 4 and 0, which both use the Bounty label and
            // get no gap between them, then Return (8).
            DrawObjectiveGroup(orders, 1, origin.x, ref y, right);
            y += underline;
            DrawObjectiveGroup(orders, 2, origin.x, ref y, right);
            y += underline;
            DrawObjectiveGroup(orders, 4, origin.x, ref y, right);
            DrawObjectiveGroup(orders, 0, origin.x, ref y, right);
            y += underline;
            DrawObjectiveGroup(orders, 8, origin.x, ref y, right);
            // An extra blank line separates the last group from the mission time.
            y += advance + underline;
            DrawText(MissionTimeText(), new Vector2(origin.x, y), 6);
        }

        /// <summary>The vital orders of one group: label, text wrapped at 32 characters and
        /// the status on the right.</summary>
        private void DrawObjectiveGroup(MW2.Formats.TeamOrders team, int group, float x, ref float y, float right)
        {
            float advance = FontHeight * Py;
            for (int i = 0; i < team.Orders.Count; i++)
            {
                MW2.Formats.MissionOrder order = team.Orders[i];
                // Only vital orders of the requested kind are listed; the order index i is kept
                // for the director's state lookup.
                if (!order.Vital || order.Kind != group)
                {
                    continue;
                }
                string label = group switch { 8 => "Return: ", 2 => "Bonus: ", 1 => "Target: ", _ => "Bounty: " };
                DrawText(label, new Vector2(x, y), 6);
                // Text starts at the width of "Secondary: " past the label, so every group's text
                // lines up in one column whatever its label.
                float mark = x + TextWidth("Secondary: ");
                string text = order.Text ?? "";
                // Text of 32 characters or more splits after the 32nd: 40 characters show 32 on
                // the first line and 8 on the second. Exactly 32 still takes two lines, the second
                // empty.
                bool wrap = text.Length >= 32;
                DrawText(wrap ? text.Substring(0, 32) : text, new Vector2(mark, y), 14);
                if (wrap)
                {
                    DrawText(text.Substring(32), new Vector2(mark, y + advance), 14);
                }
                // State is read by order index i for team 0.
                Mw2MissionDirector.State state = _director.StateOf(0, i);
                bool done = state == Mw2MissionDirector.State.Succeeded;
                bool refused = state == Mw2MissionDirector.State.Failed
                    || state == Mw2MissionDirector.State.FailedOther;
                // Succeeded shows Complete in color 7, either failed state shows InComplete in
                // color 11, anything else In progress in color 14.
                string stat = done ? "Complete" : refused ? "InComplete" : "In progress";
                DrawText(stat, new Vector2(right - TextWidth(stat), y),
                    done ? 7 : refused ? 11 : 14);
                y += wrap ? 2f * advance : advance;
            }
        }

        /// <summary>Underline beneath a heading.</summary>
        private void DrawUnderline(float x, float y, float width, int colorIndex)
        {
            Color saved = GUI.color;
            GUI.color = Pal(colorIndex);
            // The line sits one font height below the text top and is at least one pixel thick;
            // GUI.color is restored afterwards so later drawing keeps its color.
            GUI.DrawTexture(new Rect(x, y + FontHeight * Py, width, Mathf.Max(1f, Py)), Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// A finished mission shows its finish time in whole seconds; otherwise the clock runs in
        /// ticks, counting up without a limit or down to the limit.
        /// </summary>
        private string MissionTimeText()
        {
            Mw2MissionDirector.Result result = _director.MissionResult;
            if (result == Mw2MissionDirector.Result.Success)
            {
                return "Completed at " + Hms((int)_director.FinishTime);
            }
            if (result == Mw2MissionDirector.Result.Failure)
            {
                return "Incompleted at " + Hms((int)_director.FinishTime);
            }
            if (result == Mw2MissionDirector.Result.TimeExceeded)
            {
                return "Out of time at " + Hms((int)_director.FinishTime);
            }
            int elapsed = (int)(_director.MissionTime * 181.0);
            int limit = _director.TimeLimit(0);
            // A limit below 1 means no limit, so elapsed time is shown.
            if (limit < 1)
            {
                return "Elapsed Time: " + TicksText(elapsed);
            }
            // The limit is in seconds, turned into ticks. Example: a 600 s limit after 100 s gives
            // 108600 - 18100 = 90500 ticks, shown as 00:08:20.00.
            return "Time Remaining: " + TicksText(limit * 181 - elapsed);
        }

        /// <summary>Ticks at 181 per second -> hh:mm:ss.ss.</summary>
        private static string TicksText(int ticks)
        {
            // 651600 ticks are one hour and 10860 one minute at 181 per second. Example: 700000
            // ticks gives 1 hour, 48400 left, 4 minutes and 4960/181 = 27.40 s, so 01:04:27.40.
            int minutes = ticks % 651600 / 10860;
            double fraction = (ticks % 651600 - minutes * 10860) / 181.0;
            return string.Format("{0:00}:{1:00}:{2:00.00}",
                ticks / 651600, minutes, fraction);
        }

        /// <summary>hh:mm:ss of a number of seconds.</summary>
        private static string Hms(int seconds)
        {
            // Example: 3725 seconds gives 01:02:05.
            return string.Format("{0:00}:{1:00}:{2:00}",
                seconds / 3600, seconds / 60 % 60, seconds % 60);
        }

        // ---------- command menu ----------

        private void ToggleCommandWindow(int window)
        {
            bool wasOpen = _menu.Count > 0 && _menuWindow == window;
            _menu.Clear();
            if (wasOpen)
            {
                return;
            }
            _menuWindow = window;
            // Window 1 opens the root page, window 7 opens position 1's page, and every other
            // window opens position 2's.
            MenuPage page = window == 1 ? RootPage() : LanceMemberPage(window == 7 ? 1 : 2);
            _menu.Add(page);
        }

        private List<Mw2MechAI> Lance => Mw2MechAI.LanceOf(0);

        /// <summary>
        /// A linear search of lance 0 by lance position; null when no member holds that position.
        /// </summary>
        private Mw2MechAI LanceMember(int position)
        {
            foreach (Mw2MechAI member in Lance)
            {
                if (member.LancePosition == position)
                {
                    return member;
                }
            }
            return null;
        }

        private static bool IsDown(Mw2MechAI ai)
        {
            // A missing AI, a missing combat component or a destroyed mech all count as down.
            return ai == null || !ai.TryGetComponent<Mw2MechCombat>(out Mw2MechCombat combat) || combat.Destroyed;
        }

        private bool StarMateAvailable(int position)
        {
            Mw2MechAI member = LanceMember(position);
            // IsDown is checked first, so member is never null when its pilot state is read.
            return !IsDown(member) && member.PilotState != MW2.Formats.AiState.Dead;
        }

        /// <summary>Selects the star mate the direct commands go to (0 = both).</summary>
        private void SelectStarMate(int requested)
        {
            bool first = StarMateAvailable(1);
            bool second = StarMateAvailable(2);
            int mate;
            switch (requested)
            {
                case 0:
                    // A request for both falls back to whichever mate is up, and to -1 when
                    // neither is.
                    mate = first && second ? 0 : first ? 1 : second ? 2 : -1;
                    break;
                case 1:
                    mate = first ? 1 : -1;
                    break;
                default:
                    mate = second ? 2 : -1;
                    break;
            }
            // An unavailable request keeps the previous selection and plays no reply.
            if (mate < 0)
            {
                return;
            }
            _selectedStarMate = mate;
            if (Mw2Audio.Instance != null)
            {
                Mw2Audio.Instance.PilotReply(mate, 0);
            }
        }

        /// <summary>Star mate selection and orders from the direct command keys.</summary>
        private void UpdateDirectStarCommands()
        {
            // The else-if chain takes only one selection key per frame, with 25 first.
            if (Mw2Input.Command(25))
            {
                SelectStarMate(0);
            }
            else if (Mw2Input.Command(26))
            {
                SelectStarMate(1);
            }
            else if (Mw2Input.Command(27))
            {
                SelectStarMate(2);
            }
            // The stored selection is checked again each frame, so orders skip a mate who has
            // since gone down, and "both" narrows to whoever is still up.
            int mate = _selectedStarMate;
            if (mate == 0)
            {
                bool first = StarMateAvailable(1);
                bool second = StarMateAvailable(2);
                mate = first && second ? 0 : first ? 1 : second ? 2 : -1;
            }
            else if (!StarMateAvailable(mate))
            {
                mate = -1;
            }
            // Keys 35 and 36 order position 4 whatever star mate is selected, and run before the
            // check below.
            if (Mw2Input.Command(35) && StarMateAvailable(4))
            {
                Command(4, 2, 2);
            }
            if (Mw2Input.Command(36) && StarMateAvailable(4))
            {
                Command(4, 3, 5);
            }
            // With no available mate the direct order keys are ignored.
            if (mate < 0)
            {
                return;
            }
            // Only the first order key found pressed is sent, one order per frame; 30 and 34 send
            // the same order.
            if (Mw2Input.Command(28))
            {
                Command(mate, 2, 2);
                return;
            }
            if (Mw2Input.Command(29))
            {
                Command(mate, 4, 7);
                return;
            }
            if (Mw2Input.Command(30) || Mw2Input.Command(34))
            {
                Command(mate, 3, 5);
                return;
            }
            if (Mw2Input.Command(31))
            {
                Command(mate, 1, 3);
                return;
            }
            if (Mw2Input.Command(32))
            {
                Command(mate, 6, 11);
                return;
            }
            if (Mw2Input.Command(33))
            {
                Command(mate, 5, 8);
            }
        }

        private MenuPage RootPage()
        {
            MenuPage page = new MenuPage { Title = "COMMAND COMPUTER" };
            // At most four lance positions, 1 to 4, get entries, and fewer when the lance is
            // smaller.
            int count = Mathf.Min(5, Lance.Count + 1);
            int down = 0;
            page.Items.Add(new MenuItem { Type = 0, Text = "Change Formation", Value = FormationText, Open = FormationPage });
            for (int i = 1; i < count; i++)
            {
                // A copy of the loop index is captured so each item's delegates keep their own
                // position instead of sharing i.
                int position = i;
                // Down members still get an entry, with Type 1 instead of 0, and are counted for
                // the check below.
                bool isDown = IsDown(LanceMember(position));
                if (isDown)
                {
                    down++;
                }
                page.Items.Add(new MenuItem
                {
                    Type = isDown ? 1 : 0,
                    Text = string.Format("Command Point {0}", i + 1),
                    Value = () => MemberStatus(position),
                    Open = () => LanceMemberPage(position)
                });
            }
            page.Items.Add(new MenuItem { Type = 0, Text = "Command All", Value = () => CommandNames[_commandStatus[0]], Open = CommandAllPage });
            page.Items.Add(ExitItem());
            // With no lance members or every listed one down, the page is replaced by a single
            // notice and the exit item.
            if (count == 1 || count - 1 == down)
            {
                page.Items.Clear();
                page.Items.Add(new MenuItem { Type = 3, Text = "NO STAR MATES" });
                page.Items.Add(ExitItem());
            }
            return page;
        }

        private static MenuItem ExitItem()
        {
            return new MenuItem { Type = 6, Text = "(Esc to exit)" };
        }

        private MenuPage LanceMemberPage(int position)
        {
            // Titles number from position + 1, matching the root page's Command Point labels.
            MenuPage page = new MenuPage { Title = string.Format("COMMAND POINT {0}", position + 1) };
            // A down member's page has only the notice and the exit item, without commands.
            if (IsDown(LanceMember(position)))
            {
                page.Items.Add(new MenuItem { Type = 3, Text = "NOT AVAILABLE" });
                page.Items.Add(ExitItem());
                return page;
            }
            page.Items.Add(new MenuItem { Type = 3, Text = "Status:", Value = () => MemberStatus(position) });
            AddCommands(page, position);
            return page;
        }

        private MenuPage CommandAllPage()
        {
            MenuPage page = new MenuPage { Title = "COMMAND ALL" };
            // Status shows entry 0 of _commandStatus as a command name.
            page.Items.Add(new MenuItem { Type = 3, Text = "Status:", Value = () => CommandNames[_commandStatus[0]] });
            AddCommands(page, 0);
            return page;
        }

        /// <summary>
        /// Every page gets the same five orders followed by the exit item; position 0 here is the
        /// Command All page.
        /// </summary>
        private void AddCommands(MenuPage page, int position)
        {
            page.Items.Add(new MenuItem { Type = 5, Text = "Attack My Target", Act = () => Command(position, 2, 2) });
            page.Items.Add(new MenuItem { Type = 5, Text = "Defend My Target", Act = () => Command(position, 4, 7) });
            page.Items.Add(new MenuItem { Type = 5, Text = "Join Formation", Act = () => Command(position, 3, 5) });
            page.Items.Add(new MenuItem { Type = 5, Text = "Engage at Will", Act = () => Command(position, 1, 3) });
            page.Items.Add(new MenuItem { Type = 5, Text = "Shutdown", Act = () => Command(position, 6, 11) });
            page.Items.Add(ExitItem());
        }

        private MenuPage FormationPage()
        {
            MenuPage page = new MenuPage { Title = "CHANGE FORMATION" };
            page.Items.Add(new MenuItem { Type = 3, Text = "Current Form:", Value = FormationText });
            // One item per formation, 0 to 5; formation is copied so each action keeps its own
            // value.
            for (int i = 0; i < 6; i++)
            {
                int formation = i;
                page.Items.Add(new MenuItem
                {
                    Type = 5,
                    Text = FormationNames[i],
                    Act = () =>
                    {
                        // Choosing a formation resets command status 0 before telling the director
                        // and playing the lance reply.
                        _commandStatus[0] = 0;
                        if (_director != null)
                        {
                            _director.SetFormation(0, formation);
                        }
                        if (Mw2Audio.Instance != null)
                        {
                            Mw2Audio.Instance.LanceReply(2, 0);
                        }
                    }
                });
            }
            page.Items.Add(ExitItem());
            return page;
        }

        private string FormationText()
        {
            // Without a director formation 5 is shown, and the modulo keeps a non-negative index
            // inside the names array.
            return FormationNames[(_director != null ? _director.FormationOf(0) : 5) % FormationNames.Length];
        }
    }
}
