/*
 * Draws the cockpit HUD: the scrolling compass and its target markers, the weapon rows and gauge
 * windows, the speed, altitude, jet-fuel and heat-rate bars. It also places the external chase,
 * ejection and death cameras and runs the in-game controls editor menu. The HUD methods scale slot
 * pixels to the screen through Px and Py and restore GUI.color after tinting. The camera methods
 * share one tick clock: PlaceExternalCamera calls CameraTicks first each frame, so _camNow and
 * _camDt are fresh for UpdateDeathCamera and the eased blocks. The controls menu opens a
 * ControlsEditor, lets rows capture keys through UpdateControlsCapture, and saves only on Accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    public partial class Mw2Cockpit : MonoBehaviour
    {
        /// <summary>
        /// Draws gauge slot 28 as a horizontally scrolling heading strip, twist bar and target
        /// marker, then the arrows around it. Returns early when the compass texture is missing or
        /// the layout has no slot 28.
        /// </summary>
        private void DrawCompass()
        {

            // Draws a sprite with its hot spot at (x, y) in the slot's own pixels, scaled to the screen.
            void Put(HudSprite sp, float x, float y, Vector2 origin)
            {

                if (sp == null || sp.Texture == null)
                {
                    return;
                }

                // The sprite's hot spot lands on (x, y); both the offset and the size are
                // multiplied by Px and Py, so slot pixels map to screen pixels.
                GUI.DrawTexture(new Rect(origin.x + (x - sp.HotX) * Px, origin.y + (y - sp.HotY) * Py,
                    sp.Texture.width * Px, sp.Texture.height * Py), sp.Texture);
            }

            if (Compass == null || Compass.Texture == null || Layout.Rects.Length <= 28)
            {
                return;
            }

            Rect compass = GaugeRect(28);
            RectInt src = Layout.Rects[28];
            // The working area is twice the slot's width and 2.4 times its height, so the strip
            // and arrows can run past the slot's own rectangle.
            int width = src.width * 2;
            int height = (int)(src.height * 2.4f);
            int cx = (int)(width * 0.5f);
            int cy = (int)(height * 0.3999939f);
            // The strip texture spans a full turn, so ppd is texture pixels per degree; a
            // 720-pixel strip gives 2.
            float ppd = Compass.Texture.width / 360f;
            Mw2MechController mech;
            // Folds the heading into [0, 360) even when negative: -30 becomes (-30 + 360) % 360 =
            // 330. Without a Mw2MechController it reads 0.
            float axis = ((TryGetComponent(out mech) ? mech.HeadingDeg : 0f) % 360f + 360f) % 360f;

            float twist = _twist != null ? (_twist.Current % 360f) : 0f;
            GUI.BeginGroup(compass);
            Vector2 zero = Vector2.zero;
            // Shifts the strip left by the heading's pixel distance so the current heading sits
            // under cx. With cx 40, ppd 2 and heading 90, left is 40 - 180 = -140.
            int left = cx - (int)(ppd * axis);
            int period = (int)(ppd * 360f);
            Put(Compass, left, cy, zero);
            // A second copy one full period to the side fills the gap the first copy leaves as it
            // scrolls; in the example above it is drawn at -140 + 720 = 580.
            Put(Compass, left < 0 ? left + period : left - period, cy, zero);
            int centreY = CompassCentre != null ? CompassCentre.HotY : 5;
            int twistTd = (int)twist;
            // The twist bar grows from the centre one slot pixel per degree of twist: to the left
            // for negative twist, to the right for positive. It is drawn centreY pixels tall, just
            // above cy.
            if (twistTd != 0)
            {
                DrawShadedBar(new Rect((twistTd < 0 ? cx + twistTd : cx) * Px, (cy - centreY) * Py,
                    Mathf.Abs(twistTd) * Px, centreY * Py), 15);
            }

            Put(CompassCentre, cx, cy, zero);

            // The target, bearing from straight ahead.
            Vector3? aim = null;
            bool movable = false;
            // The aim is chosen in this order: a live target mech, then a target structure, then
            // the selected nav point when its index is in range. Only a nav point is marked
            // movable.
            if (_combat != null && _combat.Target != null && !_combat.Target.Destroyed)
            {
                aim = _combat.Target.transform.position;
            }
            else if (_combat != null && _combat.TargetStructure != null)
            {
                aim = _combat.TargetStructure.transform.position;
            }
            else if (_combat != null && _director != null && _combat.TargetNav >= 0 && _combat.TargetNav < _director.Navs.Count)
            {
                aim = _director.Navs[_combat.TargetNav].Position;
                movable = true;
            }

            float bearing = 0f;
            if (aim != null)
            {
                Vector3 to = aim.Value - transform.position;
                // Atan2(x, z) gives the world bearing in degrees clockwise from +z. Subtracting
                // the heading makes it relative to the mech's facing.
                bearing = Wrap180(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - axis);
                if (!movable)
                {
                    // For a mech or structure the twist is also removed, so the marker is measured
                    // from where the torso points. A nav point stays relative to the legs'
                    // heading.
                    bearing = Wrap180(bearing - twist);
                }

                // Only an exact zero bearing uses the "ahead" sprites. Any other bearing moves the
                // plain marker ppd pixels per degree from the centre.
                if (bearing == 0f)
                {
                    Put(CompassTargetAhead, cx, cy, zero);
                }
                else
                {
                    Put(CompassTarget, cx + (int)(ppd * bearing), cy, zero);
                }

                if (bearing == 0f)
                {
                    Put(CompassCentreAhead, cx, cy, zero);
                }
            }

            GUI.EndGroup();
            // The arrows are drawn only while there is something to aim at.
            if (aim == null)
            {
                return;
            }

            // The off-compass arrows, on the compass window's own origin but over the
            // window rather than inside it.
            int glyphUp = CompassUp != null && CompassUp.Texture != null ? CompassUp.Texture.height : 0;
            int glyphDown = CompassCentre != null && CompassCentre.Texture != null ? CompassCentre.Texture.height : 0;
            // Unlike the strip, these are placed from compass.position outside the group, so they
            // are not clipped to the slot.
            Put(CompassUp, cx, cy - glyphUp - centreY, compass.position);
            Put(CompassDown, cx, cy + glyphUp + (glyphDown - centreY), compass.position);
            int glyphWidth = CompassLeft != null && CompassLeft.Texture != null ? CompassLeft.Texture.width : 0;
            int glyphHeight = CompassLeft != null && CompassLeft.Texture != null ? CompassLeft.Texture.height : 0;
            int below = cy + glyphHeight / 2;
            // Between -3 and 3 degrees both side arrows show. Past 90 degrees either way, a second
            // arrow one pixel further out doubles it.
            if (bearing > -3f)
            {
                Put(CompassRight, width - 1 + glyphWidth, below, compass.position);
                if (bearing > 90f)
                {
                    Put(CompassRight, width + glyphWidth, below, compass.position);
                }
            }

            if (bearing < 3f)
            {
                Put(CompassLeft, -glyphWidth, below, compass.position);
                if (bearing < -90f)
                {
                    Put(CompassLeft, -glyphWidth - 1, below, compass.position);
                }
            }
        }
        /// <summary>
        /// Fills r with four horizontal bands of palette shades: color - 1, color, color - 1, color
        /// - 2 from top to bottom. With a height of 10 the bands are rows 0–2, 2–5, 5–7 and 7–10. A
        /// height of 1 leaves only the last band. GUI.color is restored afterwards.
        /// </summary>
        private void DrawShadedBar(Rect r, int color)
        {

            void Rows(int from, int to, int g)
            {
                if (to <= from)
                {
                    return;
                }

                GUI.color = Pal(g);
                GUI.DrawTexture(new Rect(r.x, r.y + from * Py, r.width, (to - from) * Py), Texture2D.whiteTexture);
            }

            if (r.width <= 0f)
            {
                return;
            }

            // The rectangle's height is turned back into slot pixels, at least 1, so the bands
            // split on whole pixel rows.
            int height = Mathf.Max(1, Mathf.RoundToInt(r.height / Py));
            int half = height / 2;                                        // halves down
            int lower = half / 2;                                         // halves the top half
            int upper = half + (height - half) / 2;                       // halves the rest
            Color saved = GUI.color;
            Rows(0, lower, color - 1);
            Rows(lower, half, color);
            Rows(half, upper, color - 1);
            Rows(upper, height, color - 2);
            GUI.color = saved;
        }
        /// <summary>
        /// Draws the heat-rate bar from _heatRateBar, where 768 fills one half-scale. The lit part
        /// uses the mark shade over a dim remainder. For example, 1152 is in the upper half: 1152 -
        /// 768 = 384, so half the width is lit in shade 11 over shade 3. Values from 1536 up clamp
        /// to full.
        /// </summary>
        private void DrawHeatRate(Rect r)
        {
            int bar = _heatRateBar;
            int mark;
            int dim;
            if (bar < 1)             // falling heat, or no change yet this cycle
            {
                mark = 7;
                dim = 7;
                bar = 0;
            }
            else if (bar < 768)      // rising, less than half
            {
                mark = 3;
                dim = 7;
            }
            else                     // rising, more than half
            {
                mark = 11;
                dim = 3;
                bar -= 768;
            }

            float lit = Mathf.Clamp(bar / 768f, 0f, 1f) * r.width;
            if (lit > 0f)
            {
                DrawShadedBar(new Rect(r.x, r.y, lit, r.height), mark);
            }

            if (lit < r.width)
            {
                DrawShadedBar(new Rect(r.x + lit, r.y, r.width - lit, r.height), dim);
            }
        }
        /// <summary>
        /// Draws the weapon rows, the seven gauge windows, the target text, the objectives, the
        /// autopilot notice and the compass, in that order. Later items paint over earlier ones.
        /// </summary>
        private void DrawGauges()
        {
            // Weapons first, each at its own gauge.
            for (int i = 0; i < _combat.Weapons.Count && WeaponRowsShown; i++)
            {
                Mw2MechCombat.MountedWeapon w = _combat.Weapons[i];
                int gauge = w.HudGauge;
                int weaponColour = WeaponColor(i);
                // Only weapons assigned to gauges 3 to 16 get a row. A negative Ammo means there
                // is no count to show, so only the name is drawn. The selected weapon also gets a
                // frame.
                if (gauge >= 3 && gauge <= 16)
                {
                    string row = w.Ammo >= 0 ? $"{w.Def.Name} {w.Ammo}" : w.Def.Name;
                    DrawText(row, GaugeOrigin(gauge), weaponColour);
                    if (i == _combat.SelectedWeapon)
                    {
                        DrawFrame(GaugeRect(gauge), weaponColour);
                    }
                }
            }

            for (int w = 0; w < 7; w++)
            {
                DrawWindow(WindowGauges[w], WindowModes[w]);
            }

            DrawTargetText();
            // The length checks keep GaugeOrigin and the objectives from indexing slots the loaded
            // layout lacks.
            if (ObjectivesShown && Layout.Rects.Length > 19)
            {
                DrawObjectives();
            }

            // The autopilot's notice.
            if (Layout.Rects.Length > 21 && TryGetComponent(out Mw2MechController pilot) && pilot.Autopilot)
            {
                DrawText("AUTOPILOT", GaugeOrigin(21), 14);
            }

            if (CompassShown)
            {
                DrawCompass();
            }
        }
        /// <summary>
        /// Shows the HUD speed in slot g and the throttle beside it. The text turns palette colour
        /// 6 when the figure is negative, and the throttle is told whether reverse is engaged.
        /// </summary>
        private void DrawSpeedWindow(int g)
        {
            if (!TryGetComponent(out Mw2MechController m))
            {
                return;
            }

            Vector2 origin = GaugeOrigin(g);

            // "Speed:" with the kph figure, in another colour when reversing.
            int kph = m.HudSpeedKph;
            DrawText("Speed:", origin, kph < 0 ? 6 : 14);
            DrawText($"{kph} kph", origin + new Vector2(0f, LineHeight), kph < 0 ? 6 : 14);
            DrawThrottle(g, m.Reverse);
        }
        /// <summary>
        /// Shows the altitude and, when the mech has jets, the fuel bar under a "Jets" label. A
        /// negative HudJetFuel means there are no jets.
        /// </summary>
        private void DrawAltitudeWindow(int g)
        {
            if (!TryGetComponent(out Mw2MechController m))
            {
                return;
            }

            Vector2 origin = GaugeOrigin(g);

            // "Alt:" with the figure, from the game's `(int)(1000 * altitude)`.
            int hudAltitude = (int)(m.AltitudeUnits * 1000f);
            DrawText("Alt:", origin, 14);
            // The HUD value is a fixed-point figure divided by 65536. An AltitudeUnits of 65.536
            // gives 65536, which prints as "1.00 m".
            DrawText($"{hudAltitude / 65536.0:0.00} m", origin + new Vector2(0f, LineHeight), 14);
            if (m.HudJetFuel >= 0)
            {
                DrawText("Jets", origin + new Vector2(0f, 2f * LineHeight), 14);
                DrawJetFuel(g, m.HudJetFuel);
            }
        }
        /// <summary>
        /// Draws the jet-fuel gauge as a one-pixel outline with a bottom-up fill. HudJetBar lays
        /// out the box from the window's pixel size, taking the override rectangle's size when slot
        /// g is overridden.
        /// </summary>
        private void DrawJetFuel(int g, int fuel)
        {
            (int width, int height) = WindowPixels(g);
            if (_gaugeOverride == g)
            {
                width = Mathf.Max(1, Mathf.RoundToInt(_gaugeOverrideRect.width / Px));
                height = Mathf.Max(1, Mathf.RoundToInt(_gaugeOverrideRect.height / Py));
            }

            HudJetBar.Box bar = HudJetBar.Layout(width, height);
            Vector2 origin = GaugeRect(g).position;

            // A rectangle in the window's own pixels, scaled to the screen.
            Rect Scaled(int x, int y, int w, int h)
            {
                return new Rect(origin.x + x * Px, origin.y + y * Py, w * Px, h * Py);
            }

            Color saved = GUI.color;
            GUI.color = Pal(MainSelected);
            int columns = bar.Right - bar.Left + 1;
            int rows = bar.Bottom - bar.Top + 1;
            GUI.DrawTexture(Scaled(bar.Left, bar.Top, 1, rows), Texture2D.whiteTexture);
            GUI.DrawTexture(Scaled(bar.Right, bar.Top, 1, rows), Texture2D.whiteTexture);
            GUI.DrawTexture(Scaled(bar.Left, bar.Top, columns, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(Scaled(bar.Left, bar.Bottom, columns, 1), Texture2D.whiteTexture);

            // FillHeight turns the fuel into a fill length in rows and updates _jetFuelDisplay by
            // reference across frames. An empty fill or a box with no inner columns leaves only
            // the outline.
            int length = HudJetBar.FillHeight(bar, fuel, ref _jetFuelDisplay);
            if (length <= 0 || bar.Columns <= 0)
            {
                GUI.color = saved;
                return;
            }

            // The inner columns are split into four vertical stripes. With 9 columns: half 4,
            // quarter 2, threeQuarters 6. Columns 0–2 and 4–6 use MainSelected, 2–4 use colour 11
            // and 6–9 use colour 9.
            int half = bar.Columns / 2;
            int quarter = half / 2;
            int threeQuarters = half + (bar.Columns - half) / 2;

            void Columns(int from, int to, int color)
            {
                if (to <= from)
                {
                    return;
                }

                GUI.color = Pal(color);
                // The fill's top row is Bottom - length + 1, so it grows upward from the bottom
                // edge.
                GUI.DrawTexture(Scaled(bar.Left + from, bar.Bottom - length + 1, to - from, length),
                    Texture2D.whiteTexture);
            }

            Columns(0, quarter, MainSelected);
            Columns(quarter, half, 11);
            Columns(half, threeQuarters, MainSelected);
            Columns(threeQuarters, bar.Columns, 9);
            GUI.color = saved;
        }
        /// <summary>
        /// Draws tex centred on a world point's screen position and returns whether it was drawn.
        /// Points behind the camera return false, but screen is still filled.
        /// </summary>
        private static bool DrawAtWorld(Camera cam, Texture2D tex, Vector3 world, float scale, out Vector2 screen)
        {
            Vector3 projected = cam.WorldToScreenPoint(world);
            // WorldToScreenPoint counts y from the bottom of the screen, while GUI counts from the
            // top, so y is flipped.
            screen = new Vector2(projected.x, Screen.height - projected.y);
            if (projected.z <= 0f)            // behind the view
            {
                return false;
            }

            GUI.DrawTexture(new Rect(screen.x - tex.width * scale / 2f, screen.y - tex.height * scale / 2f,
                tex.width * scale, tex.height * scale), tex);
            return true;
        }
        /// <summary>
        /// Advances the camera clock at 181 ticks per second and returns the tick count. It also
        /// leaves the ticks gained since the last call in _camDt. Call it once per frame before
        /// anything that reads _camNow or _camDt.
        /// </summary>
        private int CameraTicks()
        {
            // The accumulator is carried so no tick is lost to the truncation, and the ticks
            // elapsed since last time are kept.
            _camClock += Time.deltaTime * 181.0;
            // For example, a 0.02 s frame adds 3.62 ticks. The fraction stays in the double, so it
            // is counted on a later frame.
            int now = (int)_camClock;
            _camDt = now - _camNow;
            _camNow = now;
            return now;
        }
        /// <summary>
        /// Gives the eye position in game units (world metres divided by U) and the yaw the camera
        /// orbits around. The yaw comes from the eye after death, otherwise from the torso twist,
        /// otherwise from the body.
        /// </summary>
        private void EyePoint(out Vector3 eyeUnits, out float eyeYaw)
        {
            Vector3 camera = Eye != null ? Eye.position : transform.position;
            eyeUnits = camera / U;
            // A destroyed mech's eye stops turning with the twist, so the camera holds the last
            // angle it was pointed at.
            eyeYaw = _deathCamera && Eye != null
                ? Eye.eulerAngles.y
                : _twist != null ? _twist.TorsoYaw.eulerAngles.y : transform.eulerAngles.y;
        }
        /// <summary>
        /// Wraps an angle into [-180, 180]. C#'s % keeps the sign, so 270 becomes -90 and -270
        /// becomes 90.
        /// </summary>
        private static float Wrap360(float a)
        {
            a %= 360f;
            if (a > 180f)
            {
                a -= 360f;
            }
            else if (a < -180f)
            {
                a += 360f;
            }

            return a;
        }
        /// <summary>
        /// Moves the block's Current toward Target along the shorter arc, by elapsed ticks times
        /// the arc divided by the time constant. If the step would pass the target, Current lands
        /// on it. For example, Current 350 and target 10 give an arc of Wrap360(-340) = 20. With 1
        /// elapsed tick and a time constant of 0.2 the step is 100, which passes 20, so Current
        /// becomes 10.
        /// </summary>
        private static float ApproachAngle(ApproachBlock b, float target, int now)
        {
            // The shorter arc to the target, stepped by the elapsed time over the time constant.
            b.Target = Wrap360(target);
            float arc = Wrap360(b.Target - b.Current);
            float step = (now - b.LastTime) * arc / b.TimeConstant;
            bool overshoot = (arc < 0f && step <= arc) || (arc > 1e-7f && arc <= step);
            b.Current = overshoot ? b.Target : b.Current + step;
            b.Current %= 360f;
            b.LastTime = now;
            return b.Current;
        }
        /// <summary>
        /// Places the chase camera around the player's eye each frame, or hands over to the
        /// ejection camera. Always returns true for a non-null camera. The first call after
        /// switching out of the cockpit starts the eased blocks from the camera's current pose, so
        /// the view glides out instead of jumping.
        /// </summary>
        public bool PlaceExternalCamera(Camera cam)
        {
            if (cam == null)
            {
                return false;
            }

            cam.orthographic = false;    // the system's own drawing pass may leave it orthographic
            int now = CameraTicks();

            // Runs after CameraTicks, so the death and ejection timers compare against this
            // frame's tick.
            UpdateDeathCamera(now);
            if (_ejectCamera)
            {
                PlaceEjectCamera(cam, now);
                return true;
            }

            Vector3 aim;
            float eyeYaw;
            EyePoint(out aim, out eyeYaw);
            float dt = _camDt;
            float dy = Mw2Input.Loaded ? Mw2Input.Float(88) : 0f;
            // A dead mech's camera orbits by itself at 0.25 degrees per tick. Otherwise the orbit,
            // distance and height change at rates from the input settings, scaled from per second
            // to per tick.
            float yaw = _deathCamera ? dt * 0.25f : Mw2Input.Loaded ? dt * Mw2Input.Float(92) / 181f : 0f;
            float move = Mw2Input.Loaded ? dt * Mw2Input.Float(100) / 181f : 0f;
            float height = Mw2Input.Loaded ? dt * Mw2Input.Float(104) / 181f : 0f;
            if (!_external)
            {
                // Started from the cockpit camera's own spot.
                if (_extDistance == 0f)
                {
                    float collider = TryGetComponent(out Mw2MechController mech)
                        ? mech.CollisionRadius / U : 500f;
                    _extDistance = collider * 5f;
                    _extMin = _extDistance / 1.75f;
                    _extMax = _extDistance * 4f;
                    _extHeight = _extDistance / 8f;
                    _extHeightMin = -(_combat != null ? _combat.OriginHeight / U : 0f);
                    _extHeightMax = _extMax;
                }

                _camUnits = cam.transform.position / U;
                _camYaw = cam.transform.eulerAngles.y;
                _camPitch = cam.transform.eulerAngles.x;
                // Damping of 0.5 along and across, 0.7 in height, 0.2 for the angles.
                _bx.Init(_camUnits.x - aim.x, _camUnits.x - aim.x, 0.5, now);
                _by.Init(_camUnits.y - aim.y, _camUnits.y - aim.y, 0.7, now);
                _bz.Init(_camUnits.z - aim.z, _camUnits.z - aim.z, 0.5, now);
                _bYaw.Init(_camYaw, _camYaw, 0.2, now);
                _bPitch.Init(_camPitch, _camPitch, 0.2, now);
                // When the camera sits exactly on the eye's x it is pushed 10 units aside.
                if (Mathf.Abs(_camUnits.x - aim.x) < 1e-7f)
                {
                    _camUnits.x += 10f;
                }

                _external = true;
            }

            // The distance and height inputs are applied within the limits set above.
            _extDistance = Mathf.Clamp(_extDistance + move, _extMin, _extMax);
            float offsetY = _extHeight + height;
            _orbit = (_orbit + yaw) % 360f;

            Vector3 toAim = aim - _camUnits;
            float aimYaw = Mathf.Atan2(toAim.x, toAim.z) * Mathf.Rad2Deg;
            float aimPitch = Mathf.Atan2(toAim.y, new Vector2(toAim.x, toAim.z).magnitude) * Mathf.Rad2Deg;
            // Pitch is the negated elevation toward the eye because Unity's positive x rotation
            // tilts the view down. Half the dy input is added to tilt it further.
            _camPitch = ApproachAngle(_bPitch, -aimPitch - dy / 2f, now);
            _camYaw = ApproachAngle(_bYaw, aimYaw, now);

            // Behind the eye at the chase distance, eased along the plane.
            float behind = Wrap360(eyeYaw - _orbit);
            // The eased x and z offsets are taken on a circle of the chase distance around the
            // eye, at the eye's yaw minus the orbit angle.
            _bx.Target = _extDistance * Mathf.Sin(behind * Mathf.Deg2Rad);
            _camUnits.x = _bx.Update(now) + aim.x;
            _bz.Target = _extDistance * Mathf.Cos(behind * Mathf.Deg2Rad);
            _camUnits.z = _bz.Update(now) + aim.z;
            float ground = Mw2Ground.Height(_camUnits * U)
                           / U;
            // The view is held 500 units above solid ground and 200 above zero height.
            float from = ground + (ground > 1e-7f ? 500f : 200f);
            float offset = offsetY;
            // The height is raised, never lowered, to keep the camera above the floor computed
            // from Mw2Ground. _extHeight keeps the clamped requested height, not the raised one.
            if (aim.y + offset < from)
            {
                offset = from - aim.y;
            }

            _extHeight = Mathf.Clamp(offsetY, _extHeightMin, _extHeightMax);
            _by.Target = offset;
            _camUnits.y = _by.Update(now) + aim.y;
            cam.transform.SetPositionAndRotation(_camUnits * U,
                Quaternion.Euler(_camPitch, _camYaw, 0f));
            cam.fieldOfView = Camera.HorizontalToVerticalFieldOfView(90f, cam.aspect);
            cam.nearClipPlane = 0.3f;
            return true;
        }
        /// <summary>
        /// Once the player's mech is destroyed, sets the death or ejection camera flags from
        /// PowerState. Either way CockpitView and MissileCamera are forced off.
        /// </summary>
        private void UpdateDeathCamera(int now)
        {
            // Switches to the death camera, or to the ejection camera followed by it, once the
            // player's mech is destroyed.
            if (!IsPlayer || _combat == null || !_combat.Destroyed)
            {
                return;
            }

            // PowerState 4 switches to the death camera at once and only once, guarded by
            // _deathHandled.
            if (_combat.PowerState == 4 && !_deathHandled)
            {
                _deathHandled = true;
                _deathCamera = true;
                CockpitView = false;
                MissileCamera = false;
            }

            // The ejection: a timer holds the ejection camera before the death camera follows.
            else if(_combat.PowerState == 5)
            {
                if (!_deathHandled)
                {
                    _deathHandled = true;
                    // The ejection camera holds for 905 ticks, which is 5 seconds at 181 ticks per
                    // second. The first frame only arms the timer and returns without setting a
                    // camera flag.
                    _ejectUntil = now + 905;
                    CockpitView = false;
                    MissileCamera = false;
                    return;
                }

                if (now < _ejectUntil)
                {
                    _ejectCamera = true;
                }
                else
                {
                    _deathCamera = true;
                }

                CockpitView = false;
                MissileCamera = false;
            }
        }
        /// <summary>
        /// Drops the camera from its current spot under a constant acceleration of 0.2368 units per
        /// tick squared, keeping it over the eye's x and z and pointing straight down. The yaw is
        /// turned by an amount that grows with the ticks since the drop began.
        /// </summary>
        private void PlaceEjectCamera(Camera cam, int now)
        {
            // The post-ejection camera: falling with a constant gravity over the eye, turning
            // slowly about it.
            Vector3 aim;
            float eyeYaw;
            EyePoint(out aim, out eyeYaw);
            // The fall starts from rest on the first frame, or whenever no start tick is stored.
            if (!_external || _ejectStart == 0)
            {
                _ejectVy = 0f;
                _camPitch = 90f;            // pointing straight down
                _ejectStart = now;
                _camUnits = cam.transform.position / U;
                _camYaw = cam.transform.eulerAngles.y;
                _external = true;
            }

            float dt = _camDt;
            // eye.p[1] += (vel·dt·0.5 + vy)·dt, vy += g·dt
            _camUnits.y += (0.2368f * dt * 0.5f + _ejectVy) * dt;
            _ejectVy += 0.2368f * dt;
            _camUnits.x = aim.x;
            _camUnits.z = aim.z;
            _camYaw += (now - _ejectStart) * 0.007f;
            cam.transform.SetPositionAndRotation(_camUnits * U,
                Quaternion.Euler(_camPitch, _camYaw, 0f));
            cam.fieldOfView = Camera.HorizontalToVerticalFieldOfView(90f, cam.aspect);
            cam.nearClipPlane = 0.3f;
        }
        /// <summary>
        /// Drives the main camera through PlaceExternalCamera once the player's mech is destroyed.
        /// Nothing happens while it is alive or when there is no main camera.
        /// </summary>
        private void UpdateDestroyedCamera()
        {
            if (!IsPlayer || _combat == null || !_combat.Destroyed)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam != null)
            {
                PlaceExternalCamera(cam);
            }
        }
        /// <summary>
        /// Every keyboard KeyCode, built once and cached. It leaves out None (0) and the mouse and
        /// joystick codes from Mouse0 up, and drops repeated enum values.
        /// </summary>
        private static KeyCode[] KeyboardKeys =>
            _keyboardKeys ??= System.Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>()
                .Where(k => (int)k > 0 && (int)k < (int)KeyCode.Mouse0)
                .Distinct().ToArray();
        /// <summary>
        /// Builds the controls menu. The editor is recreated from the game folder each time the
        /// menu opens and its pages are rebuilt from it. Accept saves and drops the editor; Cancel
        /// drops it without saving.
        /// </summary>
        private Mw2Cockpit.MainPage BuildControlsMenu()
        {
            MainPage root = new MainPage { Title = "COCKPIT CONTROLS", Hint = ControlsHint };

            // The file is read when the menu is opened, and is only written when accepted.
            root.Opened = () =>
            {
                _controls = new MW2.Shell.ControlsEditor(Mw2Input.GameFolder);
                _capturing = null;
                _swallowKeys = false;
                ControlsSay(_controls.Error);
                BuildControlsRoot(root);
            };
            root.Accepted = () =>
            {
                _controls?.Save();
                _controls = null;
            };
            root.Cancelled = () => _controls = null;

            return root;
        }
        /// <summary>
        /// Rebuilds the root page: one entry per action group (GroupBy keeps first-seen order), a
        /// Commands page, Restore defaults and Accept. Clearing the items first lets reopening the
        /// menu replace stale rows.
        /// </summary>
        private void BuildControlsRoot(Mw2Cockpit.MainPage root)
        {
            root.Items.Clear();
            root.Selected = 0;

            // One list per group, each continued on further pages when it is too long to fit one.
            foreach (IGrouping<string, MW2.Formats.ControlBindings.ControlAction> group
                in MW2.Formats.ControlBindings.Actions.GroupBy(a => a.Group))
            {
                root.Items.Add(new MainItem
                {
                    Type = 0,
                    Text = group.Key,
                    Sub = BindingPages(group.Key.ToUpperInvariant(),
                        group.Select(a => BindingRow(a.Label, a.Id, null)).ToList())
                });
            }

            // Every console command, as bound.
            MainPage commands = new MainPage { Title = "COMMANDS", Hint = ControlsHint };
            // Commands are listed only when the editor loaded the shipped bindings. The Commands
            // entry itself is always added, with at least its exit note.
            if (_controls.Shipped != null)
            {
                foreach (IGrouping<string, string> group in _controls.Commands.GroupBy(MW2.Shell.ControlsEditor.CommandGroup))
                {
                    commands.Items.Add(new MainItem
                    {
                        Type = 0,
                        Text = group.Key,
                        Sub = BindingPages(group.Key.ToUpperInvariant(), group.Select(
                            c => BindingRow(MW2.Shell.ControlsEditor.CommandText(c), null, c)).ToList())
                    });
                }
            }

            commands.Items.Add(new MainItem { Type = 6, Text = "(Esc to exit)" });
            root.Items.Add(new MainItem { Type = 0, Text = "Commands", Sub = commands });

            root.Items.Add(new MainItem
            {
                Type = 1, Text = "Restore defaults",
                Confirm = () => { _controls.RestoreAll(); ControlsSay("Game defaults restored. Accept to keep them."); }
            });
            root.Items.Add(new MainItem { Type = 2, Text = "Accept (Esc to cancel)" });
        }
        /// <summary>
        /// Splits rows into pages of seven and returns the first page. Fifteen rows give three
        /// pages titled "X 1/3", "X 2/3" and "X 3/3", holding 7, 7 and 1 rows. No rows give one
        /// page holding only the exit note.
        /// </summary>
        private Mw2Cockpit.MainPage BindingPages(string title, List<MainItem> rows)
        {
            // Seven rows to a page, each page but the last leading on to the next with "More".
            int pages = System.Math.Max(1, (rows.Count + 7 - 1) / 7);
            MainPage first = null;
            MainPage previous = null;
            for (int p = 0; p < pages; p++)
            {
                MainPage page = new MainPage
                {
                    Title = pages > 1 ? $"{title} {p + 1}/{pages}" : title,
                    Hint = ControlsHint
                };
                page.Items.AddRange(rows.Skip(p * 7).Take(7));
                if (previous != null)
                {
                    // When this runs, the previous page's last item is its exit note, so "More"
                    // goes just before it.
                    previous.Items.Insert(previous.Items.Count - 1, new MainItem { Type = 0, Text = "More", Sub = page });
                }

                page.Items.Add(new MainItem { Type = 6, Text = "(Esc to exit)" });
                first ??= page;
                previous = page;
            }

            return first;
        }
        /// <summary>
        /// Makes one rebindable row for an action id or a console command. Its value shows a prompt
        /// only while this row is capturing, and otherwise the current bindings from the editor.
        /// Confirming it starts a capture that UpdateControlsCapture finishes.
        /// </summary>
        private MainItem BindingRow(string label, string action, string command)
        {
            MainItem row = new MainItem { Type = 1, Text = label, BindAction = action, BindCommand = command };
            row.ValueText = () => _capturing == row ? "press a key..." : null;
            row.ValueParts = () => _controls?.BindingParts(action, command, true) ?? new List<string>();
            row.Confirm = () =>
            {
                _capturing = row;
                _pendingModifier = KeyCode.None;
                _controlsMessage = null;
            };
            return row;
        }
        private void ControlsSay(string message)
        {
            _controlsMessage = message;
            // Unscaled time keeps the 4-second notice running while the game is paused.
            _controlsMessageUntil = Time.unscaledTime + 4f;
        }
        /// <summary>
        /// Picks the hint line in this order: a recent notice, the capture prompt, any other
        /// bindings sharing the selected row's keys, then the editing keys. Rows that bind nothing
        /// get an empty hint.
        /// </summary>
        private string ControlsHint()
        {
            if (_controlsMessage != null && Time.unscaledTime < _controlsMessageUntil)
            {
                return "!" + Mw2Lang.Tr(_controlsMessage);
            }

            if (_capturing != null)
            {
                return "!" + Mw2Lang.Tr("Press a key or mouse button (Esc cancels)");
            }

            MainPage page = _mainStack.Count > 0 ? _mainStack[^1] : null;
            MainItem current = page != null && page.Selected < page.Items.Count ? page.Items[page.Selected] : null;

            if (_controls != null && current != null
                && (current.BindAction != null || current.BindCommand != null))
            {
                List<string> taken = _controls.Conflicts(current.BindAction, current.BindCommand);
                return taken.Count > 0
                    ? "!" + Mw2Lang.Format("Same keys as %s", string.Join(", ", taken.ConvertAll(Mw2Lang.Tr)))
                    : "Enter: add key   Bksp: remove";
            }

            return "";
        }
        /// <summary>
        /// Handles key capture for the controls menu and returns true when it took this frame's
        /// input. It clears _menuKey so the menu behind does not also act on the keys.
        /// </summary>
        private bool UpdateControlsCapture()
        {
            if (_controls == null)
            {
                _capturing = null;
                return false;
            }

            // After a capture, every key is ignored until all are released, so the key just bound
            // does not also move or confirm the menu.
            if (_swallowKeys)
            {
                _menuKey = 0;            // do not move the menu's cursor with it
                if (!Input.anyKey)
                {
                    _swallowKeys = false;
                }

                return false;
            }

            if (_capturing != null)
            {
                _menuKey = 0;            // the captured keys must not reach the menu behind
                bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                foreach (KeyCode key in KeyboardKeys)
                {
                    if (!Input.GetKeyDown(key))
                    {
                        continue;
                    }

                    if (key == KeyCode.Escape)
                    {
                        FinishCapture(null);
                        return true;
                    }

                    // A modifier alone does not finish the capture. Pressing another key while
                    // holding it makes a chord with the current Ctrl, Alt and Shift state.
                    if (MW2.Shell.ControlsEditor.IsModifier(key))
                    {
                        // Could be the start of a chord — wait to see what it is held with.
                        _pendingModifier = key;
                        continue;
                    }

                    FinishCapture(_controls.AddKey(_capturing.BindAction, _capturing.BindCommand, key, ctrl, alt, shift));
                    return true;
                }

                // A chord's modifier counts when it is released with nothing else pressed.
                if (_pendingModifier != KeyCode.None && Input.GetKeyUp(_pendingModifier))
                {
                    // Released without another key, the modifier is bound by itself with no
                    // modifier flags.
                    FinishCapture(_controls.AddKey(_capturing.BindAction, _capturing.BindCommand, _pendingModifier, false, false, false));
                    return true;
                }

                // Only buttons 0 to 2 are bindable.
                for (int b = 0; b < 3; b++)
                {
                    if (Input.GetMouseButtonDown(b))
                    {
                        FinishCapture(_controls.AddMouse(_capturing.BindAction, _capturing.BindCommand, b));
                        return true;
                    }
                }

                // While a capture is waiting, the input stays taken even on frames with no key
                // pressed.
                return true;
            }

            // Backspace or Delete removes the selected row's last binding.
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))
            {
                MainPage page = _mainStack[^1];
                MainItem row = page.Selected < page.Items.Count ? page.Items[page.Selected] : null;
                if (row?.BindAction != null)
                {
                    // The last chord or code of the selected row is the one removed.
                    _controls.RemoveChord(row.BindAction, _controls.Chords(row.BindAction).Count - 1);
                }
                else if (row?.BindCommand != null)
                {
                    _controls.RemoveCode(row.BindCommand, _controls.Codes(row.BindCommand).Count - 1);
                }
            }
            return false;
        }
        /// <summary>
        /// Ends a capture and swallows keys until release. Shows the editor's error if the binding
        /// was refused, otherwise plays the move sound.
        /// </summary>
        private void FinishCapture(string error)
        {
            _capturing = null;
            _pendingModifier = KeyCode.None;
            _swallowKeys = true;

            if (error != null)
            {
                ControlsSay(error);
            }
            else
            {
                PlayMenuSound(MainSoundMove);
            }
        }
        /// <summary>
        /// Discards the editor and any capture in progress without saving.
        /// </summary>
        private void DropControlsEdit()
        {
            _controls = null;
            _capturing = null;
            _swallowKeys = false;
        }
        /// <summary>
        /// Joins the binding names into the width, adding " +n" for the names that do not fit. For
        /// [A, B, C] where "A, B +1" fits but "A, B, C" does not, the result is "A, B +1". If even
        /// the first name does not fit, it is shortened with an ellipsis, leaving room for the
        /// count.
        /// </summary>
        private string FitParts(List<string> parts, float width)
        {
            if (parts.Count == 0)
            {
                return "none";
            }

            // The joined names, cut where they should run over and noted when some are missing.
            string joined = "";
            for (int i = 0; i < parts.Count; i++)
            {
                string candidate = i == 0 ? parts[0] : $"{joined}, {parts[i]}";
                string more = i + 1 < parts.Count ? $" +{parts.Count - i - 1}" : "";
                if (TextWidth(candidate + more) <= width)
                {
                    joined = candidate;
                    continue;
                }

                return i > 0 ? $"{joined} +{parts.Count - i}" : FitText(parts[0], width - TextWidth(parts.Count > 1 ? $" +{parts.Count - 1}" : "")) + (parts.Count > 1 ? $" +{parts.Count - 1}" : "");
            }

            return joined;
        }
        /// <summary>
        /// Cuts text from the end until it plus "..." fits the width, trimming trailing spaces
        /// before the ellipsis. If not even "..." fits, only "..." is returned.
        /// </summary>
        private string FitText(string text, float width)
        {
            if (string.IsNullOrEmpty(text) || TextWidth(text) <= width)
            {
                return text;
            }

            float ellipsis = width - TextWidth("...");
            int end = text.Length;
            while (end > 0 && TextWidth(text[..end]) > ellipsis)
            {
                end--;
            }

            return text[..end].TrimEnd() + "...";
        }
        public bool SystemsStatusOpen { get; private set; }
    }
}
