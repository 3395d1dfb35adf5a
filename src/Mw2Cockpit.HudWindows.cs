/*
 * Runs the cockpit's lance command menu, the HUD window keys and the drawing of the seven HUD
 * windows, all as part of the cockpit component. Commands go to lance members as AI orders, and
 * the lance answers with a spoken reply. Sensor damage can blank windows, and that result is
 * worked out once per frame and cached. Window modes live in WindowModes, with WindowGauges giving
 * each window's gauge. They can be saved to or loaded from a 40-byte mercs.hud file, and the file
 * is loaded lazily on the first UpdateHudCommands call. RenderWindowViews must run before the draw
 * pass, because DrawWindowView only shows textures that RenderWindowViews marked as rendered.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using MW2.Formats;

namespace MW2
{
    public partial class Mw2Cockpit : MonoBehaviour
    {
        // The status line of a lance member: its pilot state, followed by the
        // name of the nav point, unit or structure it is working against.
        string MemberStatus(int position)
        {
            Mw2MechAI member = LanceMember(position);
            if (member == null) return PilotStateNames[0];
            if (IsDown(member)) return PilotStateNames[13];
            int state = (int)member.PilotState;
            // The state is shifted by one because entry 0 means no member. The result is clamped,
            // so an out-of-range state shows the last entry. For example, state 3 gives entry 4.
            string text = PilotStateNames[Mathf.Clamp(state + 1, 0, PilotStateNames.Length - 1)];
            // State 5, or having no target, gives the bare state text. Appending a null name
            // leaves the text unchanged.
            if (state == 5 || member.PilotTarget == null) return text;
            AiTarget target = member.PilotTarget;
            string name = target.Kind == AiTarget.TargetKind.Nav ? target.Nav.Name
                : target.Kind == AiTarget.TargetKind.Unit ? (target.Unit != null ? target.Unit.DisplayName : null)
                : target.Structure != null ? target.Structure.name : null;
            return text + name;
        }

        /// <summary>
        /// Position 0 sends the order to the whole lance; any other position sends it only to the
        /// member at that lance position. The status is stored only when the position fits
        /// _commandStatus.
        /// </summary>
        void Command(int position, int status, int command)
        {
            if (position < _commandStatus.Length) _commandStatus[position] = status;
            AiTarget target = null;
            // Commands 2 and 7 need a target. The first choice is the live combat target unit,
            // then the target structure, and for command 7 only, the selected nav point. With none
            // of these the method returns and there is no reply.
            if (command == 2 || command == 7)
            {
                if (_combat.Target != null && !_combat.Target.Destroyed)
                    target = AiTarget.ForUnit(_combat.Target);
                else if (_combat.TargetStructure != null)
                    target = AiTarget.ForStructure(_combat.TargetStructure);
                else if (command == 7 && _director != null
                    && _combat.TargetNav >= 0 && _combat.TargetNav < _director.Navs.Count)
                    target = AiTarget.ForNav(_director.Navs[_combat.TargetNav]);
                if (target == null) return;
            }
            // A lance-wide order always counts as heard, even when no member obeys, so it still
            // gets a spoken reply.
            bool heard = position == 0;
            bool ai = true;
            foreach (Mw2MechAI m in Lance)
            {
                if (position == 0 || m.LancePosition == position)
                {
                    // A single member is never ordered to target itself. It is skipped without
                    // setting heard, so there is no reply either.
                    if (position != 0 && target != null && target.Kind == AiTarget.TargetKind.Unit
                        && target.Unit != null && target.Unit.gameObject == m.gameObject) continue;
                    heard = true;
                    ai = true;
                    // The member at lance position 4 ignores every lance-wide order, and any
                    // single order other than 2 and 5.
                    if (m.LancePosition == 4 && (position == 0
                        || (command != 2 && command != 5))) ai = false;
                    if (!ai) continue;
                    // In a lance-wide order, the member that is itself the target unit gets no
                    // command.
                    if (target == null || target.Kind != AiTarget.TargetKind.Unit
                        || target.Unit == null || target.Unit.gameObject != m.gameObject)
                        m.LanceCommand(command, target);
                }
            }
            if (heard && Mw2Audio.Instance != null)
            {
                // Commands 2, 5, 7, 8 and 11 map to reply ids 1, 2, 3, 4 and 9. Any other command
                // gets no reply.
                int id = command == 2 ? 1 : command == 5 ? 2
                    : command == 7 ? 3 : command == 8 ? 4 : command == 11 ? 9 : -1;
                if (id >= 0) Mw2Audio.Instance.LanceReply(id, position);
            }
        }

        /// <summary>
        /// Gives each menu item the number its key selects. Types 2 and 6 get 0, type 3 gets -1 and
        /// shows no number, and the rest count up from 1. For example, types [0,5,3,6,0] give
        /// [1,2,-1,0,3].
        /// </summary>
        static int[] ItemNumbers(MenuPage page)
        {
            var n = new int[page.Items.Count];
            int next = 0;
            for (int i = 0; i < n.Length; i++)
            {
                int t = page.Items[i].Type;
                n[i] = t == 6 || t == 2 ? 0 : t == 3 ? -1 : ++next;
            }
            return n;
        }

        void UpdateCommandMenu()
        {
            UpdateDirectStarCommands();
            // Commands 89, 90 and 91 open command windows 1, 7 and 8, at most one per call.
            if (Mw2Input.Command(89)) OpenCommandWindow(1);
            else if (Mw2Input.Command(90)) OpenCommandWindow(7);
            else if (Mw2Input.Command(91)) OpenCommandWindow(8);
            CommandMenuOpen = _menu.Count > 0;
            Mw2Input.WindowOpen = CommandMenuOpen || MainMenuOpen || SystemsStatusOpen;
            // Keys are ignored while there is no page, or while the main menu or systems status
            // window is on top.
            if (_menu.Count == 0 || MainMenuOpen || SystemsStatusOpen) return;
            // ESC closes the current page.
            foreach (int k in Mw2Input.MenuKeys)
            {
                if (k == 27) { _menu.RemoveAt(_menu.Count - 1); return; }
                // This subtraction turns the ASCII digits '0'..'9' into 0..9. Any other key gives
                // a number that no item carries.
                int number = k - 48;

                MenuPage page = _menu[_menu.Count - 1];
                // IndexOf finds the first matching item, so '0' picks the first item of type 2 or
                // 6.
                int at = System.Array.IndexOf(ItemNumbers(page), number);
                if (at < 0) return;
                if (at != page.Selected) PlayMenuSound(MainSoundMove);
                page.Selected = at;

                MenuItem it = page.Items[at];
                // Type 0 pushes a sub-page, up to eight pages deep. Type 5 runs its action and
                // then pops the page, and type 6 only pops it.
                if (it.Type == 0)
                {
                    if (it.Open != null && _menu.Count < 8)
                    {
                        _menu.Add(it.Open());
                        PlayMenuSound(MainSoundOpen);
                    }
                }
                else if (it.Type == 5) { it.Act?.Invoke(); _menu.RemoveAt(_menu.Count - 1); }
                else if (it.Type == 6) _menu.RemoveAt(_menu.Count - 1);
                // Only the first key in MenuKeys is handled per call, because every branch
                // returns.
                return;
            }
        }

        /// <summary>
        /// The objectives display is cleared before the window toggles.
        /// </summary>
        void OpenCommandWindow(int window) { ObjectivesShown = false; ToggleCommandWindow(window); }

        void PlayMenuSound(int id)
        {
            if (Mw2Audio.Instance != null)
                Mw2Audio.Instance.Play(id, transform.position, true);
        }

        void DrawCommandMenu()
        {
            if (_menu.Count == 0 || SystemsStatusOpen) return;
            MenuPage page = _menu[_menu.Count - 1];
            // The menu area starts at 22% of the screen width and spans 30% to 60% of its height.
            // Each row takes a tenth of that height, with the title near the top.
            float px = 0.22f * Screen.width, py = 0.30f * Screen.height;
            float w = Screen.width - px, h = 0.60f * Screen.height - py;
            float line = h / 10;

            DrawText(page.Title, new Vector2(px, py + 0.05f * h), 14);
            DrawUnderline(px, py + 0.05f * h, TextWidth(page.Title), 1);

            float numberX = px + 0.020f * w;
            // The item text starts after the width of "00.", leaving room for two-digit numbers.
            float textX = numberX + TextWidth("00.");
            float valueX = px + 0.400f * w;              // the value column
            int[] numbers = ItemNumbers(page);
            for (int i = 0; i < page.Items.Count; i++)
            {
                MenuItem it = page.Items[i];
                float y = py + 0.20f * h + i * line;
                // Items numbered -1 draw no number, while items numbered 0 show "0".
                if (numbers[i] >= 0) DrawText(numbers[i].ToString(), new Vector2(numberX, y), 14);
                DrawText(it.Text, new Vector2(textX, y), 14);
                // A Value callback that returns null draws as empty text.
                if (it.Value != null) DrawText(it.Value() ?? "", new Vector2(valueX, y), 14);
            }
        }

        bool TargetSensorHidden()
        {
            // The target window's hidden state is computed once per frame from gauge 17's damage
            // and mode 8, then cached.
            if (_targetSensorFrame != Time.frameCount)
            {
                _targetSensorFrame = Time.frameCount;
                int damage = _combat != null && _combat.GaugeDamage != null && _combat.GaugeDamage.Length > 17
                    ? _combat.GaugeDamage[17] : 0;
                _targetSensorHidden = HudSensorDamage.HideWindow(
                    damage, 8, ref _targetSensorBlank, n => Random.Range(0, n));
            }
            return _targetSensorHidden;
        }

        void UpdateSensorWindows()
        {
            // The update runs at most once per frame. Later calls in the same frame reuse
            // _windowHidden.
            if (_sensorFrame == Time.frameCount) return;
            _sensorFrame = Time.frameCount;
            for (int n = 0; n < WindowGauges.Length; n++)
            {
                int g = WindowGauges[n];
                int damage = _combat != null && _combat.GaugeDamage != null
                    && g < _combat.GaugeDamage.Length ? _combat.GaugeDamage[g] : 0;
                // Each window is checked against its gauge's damage and its current mode, with
                // _sensorBlank shared by reference across all seven calls.
                _windowHidden[n] = HudSensorDamage.HideWindow(
                    damage, WindowModes[n], ref _sensorBlank, n2 => Random.Range(0, n2));
            }
        }

        /// <summary>
        /// A gauge that belongs to no window is never hidden.
        /// </summary>
        bool WindowHidden(int g)
        {
            UpdateSensorWindows();
            for (int n = 0; n < WindowGauges.Length; n++)
                if (WindowGauges[n] == g) return _windowHidden[n];
            return false;
        }

        /// <summary>
        /// The cockpit counts as running while power state is 2 and the mech is not destroyed.
        /// </summary>
        bool Running => _combat != null && _combat.PowerState == 2 && !_combat.Destroyed;

        void ToggleTone()
        {
            // The toggle tone, sound 240, plays only while the cockpit is running.
            if (Running && Mw2Audio.Instance != null)
                Mw2Audio.Instance.Play(240, transform.position, true);
        }

        void SetDefaultWindows()
        {
            for (int i = 0; i < 7; i++) WindowModes[i] = DefaultWindowModes[i];
            WeaponRowsShown = true;
            CompassShown = true;
            _radarRequest = 1;
            // Besides the default window modes, the defaults show the weapon rows and the compass
            // and set radar mode 1.
            RequestRadarMode(1);
        }

        // mercs.hud, forty bytes: the seven window modes, the weapon rows,
        // the compass and the radar mode.  Written in persistent storage;
        // read from there, or from the game folder when no such file exists.
        void SaveWindowModes()
        {
            // Takes the snapshot that the objectives toggle restores later and that SaveHudFile
            // writes out.
            for (int i = 0; i < 7; i++) _savedWindowModes[i] = WindowModes[i];
        }

        void RestoreWindowModes()
        {
            for (int i = 0; i < 7; i++) WindowModes[i] = _savedWindowModes[i];
        }

        void WindowsOff()
        {
            for (int i = 0; i < 7; i++) WindowModes[i] = 0;
        }

        /// <summary>
        /// Saves always go to persistent storage. The game folder is only used as a fallback for
        /// reading.
        /// </summary>
        static string HudFileWritePath => Path.Combine(Application.persistentDataPath, "mercs.hud");

        void LoadHudFile()
        {
            string path = HudFileWritePath;
            if (!File.Exists(path) && Mw2Input.GameFolder != null)
                path = Path.Combine(Mw2Input.GameFolder, "mercs.hud");
            // The flag is cleared first, so a missing, short or unreadable file leaves nothing for
            // ApplyHudFile to apply.
            _hudFileLoaded = false;
            try
            {
                if (!File.Exists(path)) return;
                byte[] f = File.ReadAllBytes(path);
                // Files shorter than 40 bytes are ignored. For longer ones, only the first 40
                // bytes are read.
                if (f.Length < 40) return;
                // Bytes 0..27 hold the seven modes, then come the rows at 28, the compass at 32
                // and the radar at 36. BitConverter reads them in the machine's byte order.
                for (int i = 0; i < 7; i++) _hudFileModes[i] = System.BitConverter.ToInt32(f, i * 4);
                _hudFileRows = System.BitConverter.ToInt32(f, 28);
                _hudFileCompass = System.BitConverter.ToInt32(f, 32);
                _hudFileRadar = System.BitConverter.ToInt32(f, 36);
                _hudFileLoaded = true;
            }
            catch (IOException e) { Debug.LogWarning("MW2: mercs.hud: " + e.Message); }
        }

        void SaveHudFile()
        {
            // The values count as loaded even if the write below fails, so ApplyHudFile will still
            // apply them this session.
            _hudFileLoaded = true;
            // Saving also refreshes the snapshot, and the file takes its modes from it.
            SaveWindowModes();
            for (int i = 0; i < 7; i++) _hudFileModes[i] = _savedWindowModes[i];
            _hudFileRows = WeaponRowsShown ? 1 : 0;
            _hudFileCompass = CompassShown ? 1 : 0;
            _hudFileRadar = RadarMode;
            try
            {
                byte[] f = new byte[40];
                for (int i = 0; i < 7; i++) System.BitConverter.GetBytes(_hudFileModes[i]).CopyTo(f, i * 4);
                System.BitConverter.GetBytes(_hudFileRows).CopyTo(f, 28);
                System.BitConverter.GetBytes(_hudFileCompass).CopyTo(f, 32);
                System.BitConverter.GetBytes(_hudFileRadar).CopyTo(f, 36);
                File.WriteAllBytes(HudFileWritePath, f);
            }
            catch (IOException e) { Debug.LogWarning("MW2: mercs.hud: " + e.Message); }
        }

        // Without a loaded file there is nothing to apply.
        bool ApplyHudFile()
        {
            if (!_hudFileLoaded) return false;
            for (int i = 0; i < 7; i++) WindowModes[i] = _hudFileModes[i];
            WeaponRowsShown = _hudFileRows != 0;
            CompassShown = _hudFileCompass != 0;
            _radarRequest = _hudFileRadar;
            RequestRadarMode(_hudFileRadar);
            return true;
        }

        // Keys 2..8 walk the seven windows through their modes 0..13.
        void UpdateHudCommands()
        {
            if (!_hudStarted) { _hudStarted = true; LoadHudFile(); }
            // Maps keys 2..8 to window indices, so key 2 is window 0, key 4 is window 4 and key 8
            // is window 2.
            int[] order = {0, 1, 4, 5, 6, 3, 2};
            for (int key = 2; key <= 8; key++)
                if (Mw2Input.Command(key))
                {
                    int g = order[key - 2];
                    // Mode 13 wraps back to 0.
                    WindowModes[g] = WindowModes[g] + 1 == 14 ? 0 : WindowModes[g] + 1;
                    ToggleTone();
                }
            if (Mw2Input.Command(9)) SetDefaultWindows();
            if (Mw2Input.Command(0xa))
            {
                SaveHudFile();
                // Saving also sets HudState to 2, the loaded-HUD state.
                HudState = 2; ShowMessage("Saving HUD configuration", 543);
            }
            if (Mw2Input.Command(0xb)) { CompassShown = !CompassShown; ToggleTone(); }
            if (Mw2Input.Command(0xc)) { WeaponRowsShown = !WeaponRowsShown; ToggleTone(); }
            // keys 0xd..0x11 toggle a mode on the first window.
            if (Mw2Input.Command(0xd)) { WindowModes[0] = WindowModes[0] != 2 ? 2 : 0; ToggleTone(); }
            if (Mw2Input.Command(0xe)) { WindowModes[0] = WindowModes[0] != 3 ? 3 : 0; ToggleTone(); }
            if (Mw2Input.Command(0xf)) { WindowModes[0] = WindowModes[0] != 5 ? 5 : 0; ToggleTone(); }
            if (Mw2Input.Command(0x10)) { WindowModes[0] = WindowModes[0] != 7 ? 7 : 0; ToggleTone(); }
            if (Mw2Input.Command(0x11)) { WindowModes[0] = WindowModes[0] == 1 ? 0 : 1; ToggleTone(); }
            // The target view cycles 0, 1, 2 and back to 0.
            if (Mw2Input.Command(0x12)) { TargetViewMode = (TargetViewMode + 1) > 2 ? 0 : TargetViewMode + 1; ToggleTone(); }
            if (Mw2Input.Command(0x13)) ShellShown = !ShellShown;
            // The missile camera turns on only when there is a missile to follow.
            if (Mw2Input.Command(37) && Mw2Projectile.FollowLastMissile())
                MissileCamera = true;
            if (Mw2Input.Command(0x2a) && RadarMode != 4)   // Set HUD Mode
                {
                    // HudState cycles 0, 1, 2 and back to 0. The key does nothing while RadarMode
                    // is 4.
                    HudState = (HudState + 1) % 3;          // 0 close, 1 full HUD, 2 Load HUD
                    // Entering state 1 loads the defaults and snapshots them. Entering state 2
                    // applies the file, or falls straight to state 0 if no file is loaded.
                    if (HudState == 1)
                    { SetDefaultWindows(); SaveWindowModes(); }
                    else if (HudState == 2 && !ApplyHudFile()) HudState = 0;
                    ObjectivesShown = false; ToggleTone();
                }
            // Showing objectives snapshots the windows and turns them all off; hiding objectives
            // restores them. The key does nothing while the HUD is closed.
            if (Mw2Input.Command(0x58) && HudState != 0)    // Toggle Objectives window
            {                                               // saves + Windows Off / restores
                bool was = ObjectivesShown;
                ObjectivesShown = !ObjectivesShown;
                if (!ObjectivesShown) RestoreWindowModes();
                else if (!was) { SaveWindowModes(); WindowsOff(); }
            }
            UpdateRadarCommands();
            // The shell's visibility is pushed to the LOD group on every call.
            if (TryGetComponent(out Mw2LodGroup shellGroup))
                shellGroup.ShellHidden = !ShellShown;
        }

        void DrawWindow(int g, int mode)
        {
            // Gauge 17 depends only on radar availability and is never hidden by sensor damage.
            if (g == 17 && !RadarAvailable) return;

            if (g != 17 && WindowHidden(g)) return;

            // Mode 0 draws nothing. Mode 1, and any mode not listed, draws damage.
            switch (mode)
            {
                case 2: DrawHtal(g); break;
                case 3: DrawWindowView(g, ViewRearIcon); break;
                case 4: DrawWindowView(g, null); break;
                case 5: DrawWindowView(g, ViewDownIcon); break;
                case 6: DrawWindowMap(g); break;
                case 7: DrawWindowView(g, ViewMissileIcon); break;
                case 8: DrawTargetWindow(g); break;
                case 9: DrawSpeedWindow(g); break;
                case 10: DrawAltitudeWindow(g); break;
                case 11: DrawHeatWindow(g); break;
                case 12: DrawHeatDialWindow(g); break;
                case 13: DrawHeatRateWindow(g); break;
                case 0: break;
                default: DrawDamage(g); break;
            }
        }

        (int, int) WindowPixels(int g)
        {
            RectInt wr = Layout.Rects[g];
            // Width is doubled and height scaled by 2.4, so a 40×25 layout rect becomes 80×60
            // pixels.
            return (wr.width * 2, (int)(wr.height * 2.4f));
        }

        void DrawHeatDialWindow(int g)
        {
            DrawHeatDial(g);
            // The label switches to colour 11 during the shutdown sequence.
            DrawText(HeatLabel, GaugeOrigin(g), _combat.ShutdownSequence ? 11 : 14);
        }
        string HeatLabel => _combat.ShutdownSequence
            ? (_combat.ShutdownOverridden ? "Overridden" : "Shutdown...") : "Heat";

        // The heat word sits at layout entry 25's origin.
        Vector2 Gauge25Text(int g)
        {
            Rect r = GaugeRect(g);
            // The label position comes from entry 25's fractional origin, scaled by entry 25's
            // size and Sx/Sy and offset from this window's rect.
            return new Vector2(r.x + Layout.Origins[25].x * Layout.Rects[25].width * Sx,
                r.y + Layout.Origins[25].y * Layout.Rects[25].height * Sy);
        }
        void DrawHeatRateWindow(int g)
        {
            Rect r = GaugeRect(g);
            DrawText("dH/dT", Gauge25Text(g), 14);
            // The rate bar fills the left half, starting halfway down and taking about 18% of the
            // height.
            DrawHeatRate(new Rect(r.x, r.y + 0.5f * r.height, 0.5f * r.width, 0.17857361f * r.height));
        }

        // The displayed heat level walks towards the real one in steps of at
        // most one pixel per call.
        void DrawHeatWindow(int g)
        {
            (int W, int H) = WindowPixels(g);
            int cellX = 0;                             // origin (0,0)
            int top = (int)(0.5f * H);
            int maxWidth = (int)(0.5f * W);
            int bottomRow = (int)(0.17857361f * H) - 1;

            // The target width is the heat as a percentage of maxWidth. For example, with W 80,
            // maxWidth is 40, and heat 50 gives 20.
            Filter(ref _heatLevelDisplay, (int)_combat.Heat * maxWidth / 100, 1);
            int level = _heatLevelDisplay;
            Vector2 o = GaugeRect(g).position;
            void Bar(int bx, int bw, int l) => DrawShadedBar(new Rect(o.x + bx * Px, o.y + top * Py, bw * Px, bottomRow * Py), l);

            // A full level draws one bar in colour 11, and a level below 1 draws one bar in colour
            // 7.
            if (level >= maxWidth) Bar(cellX, maxWidth, 11);
            else if (level < 1) Bar(cellX, maxWidth, 7);
            else
            {
                int blank = 7;
                // The level grows from both ends toward the middle. Past halfway it is mirrored
                // and the middle turns colour 11. For example, with maxWidth 40, level 10 draws
                // 10, 20 and 10 pixels, and level 30 draws the same widths with an 11 middle.
                if (level >= (maxWidth >> 1)) { level = maxWidth - level; blank = 11; }
                int remaining = maxWidth - level * 2;
                Bar(cellX, level, 3);
                Bar(cellX + 1 + level, remaining, blank);
                Bar(cellX + 1 + level + remaining, level, 3);
            }
            DrawText(HeatLabel, Gauge25Text(g),
                _combat.ShutdownSequence ? 11 : 14);
        }

        void DrawHtal(int g)
        {
            if (_combat.Front == null || _combat.Front.Length < 8) return;
            // The first call records the front and rear values as the reference layout, along with
            // the largest front value as the scale.
            if (_htalFront == null)
            {
                _htalFront = new float[8];
                _htalRear = new float[8];
                for (int i = 0; i < 8; i++)
                {
                    _htalFront[i] = _combat.Front[i];
                    _htalRear[i] = _combat.Rear != null && i < _combat.Rear.Length ? _combat.Rear[i] : 0;
                    if (_htalMax < _htalFront[i]) _htalMax = _htalFront[i];
                }
            }
            if (_htalMax <= 0) return;   // not drawn until the array is non-zero

            (int W, int H) = WindowPixels(g);
            Vector2 o = GaugeRect(g).position;
            int labelY = (int)(0.1000061f * H);
            for (int i = 0; i < 4; i++)
                DrawText(HtalLabels[i], o + new Vector2((int)(HtalLabelX[i] / 65536f * W) * Px, labelY * Py), 6);
            int top = (int)(0.33332825f * H);
            int boxW = (int)(0.078430176f * W);
            int maxH = (int)(0.5f * H);

            void Column(int x, int bottom, int w, int len, int n)
            {
                if (len <= 0) return;
                DrawShadedColumns(new Rect(o.x + x * Px, o.y + (bottom - len) * Py, w * Px, len * Py), w, n);
            }

            // The current value fills from the top in colour 15, and the rest down to the
            // reference length follows. That rest is shaded 3 if the value is above a quarter of
            // the reference and 11 otherwise, or 243 when destroyed. For example, with _htalMax
            // 40, maxH 30, reference 20 and value 4, this gives 3 pixels of 15, then 12 of 11.
            void Section(int x, int w, float current, float layout, bool destroyed)
            {
                int len, fill;
                if (!destroyed)
                {
                    int v = (int)current;
                    fill = ((int)layout >> 2 < v) ? 3 : 11;
                    // The multiply is done in long before dividing by the scale.
                    len = (int)((long)v * maxH / _htalMax);
                }
                else { len = 0; fill = 243; }            // destroyed
                int layoutLen = (int)((long)layout * maxH / _htalMax);
                if (len != 0) Column(x, top + len, w, len, 15);
                if (len < layoutLen) Column(x, top + layoutLen, w, layoutLen - len, fill);
            }

            for (int i = 0; i < 8; i++)
            {
                int x = (int)(HtalColumnX[i] / 65536f * W);
                // Sections 1..3 are split into two half-width boxes, front and rear, side by side.
                bool twinBoxes = i > 0 && i < 4;
                int w = twinBoxes ? boxW >> 1 : boxW;
                // A section counts as destroyed once its internal value is zero or less, and its
                // front and rear boxes both show it.
                bool dead = _combat.Internal[i] <= 0;
                Section(x, w, _combat.Front[i], _htalFront[i], dead);
                if (twinBoxes) Section(x + w, w, _combat.Rear[i], _htalRear[i], dead);
            }
        }

        void DrawShadedColumns(Rect r, int widthPixels, int color)
        {
            void Part(int from, int to, int f)
            {
                if (to <= from) return;
                GUI.color = Pal(f);
                GUI.DrawTexture(new Rect(r.x + from * Px, r.y, (to - from) * Px, r.height), Texture2D.whiteTexture);
            }
            // Splits the width into four stripes coloured color-1, color, color-1 and color-2. For
            // width 8 the splits fall at 2, 4 and 6.
            int third = widthPixels / 2;
            int half = third / 2;
            int offset = third + (widthPixels - third) / 2;
            // The caller's GUI colour is saved and restored afterwards.
            Color saved = GUI.color;
            Part(0, half, color - 1);
            Part(half, third, color);
            Part(third, offset, color - 1);
            Part(offset, widthPixels, color - 2);
            GUI.color = saved;
        }

        void DrawWindowView(int g, HudSprite icon)
        {
            Rect r = GaugeRect(g);
            // The texture is shown only if RenderWindowViews rendered this window this frame. The
            // frame and icon are drawn regardless.
            if (_viewRendered.Contains(g) && _viewTextures.TryGetValue(g, out RenderTexture tex) && tex != null)
                GUI.DrawTexture(r, tex);
            DrawFrame(r, 6);
            if (icon != null) PutSprite(icon, r.position + new Vector2(WindowPixels(g).Item1 / 2 * Px, 2 * Py));
        }

        void RenderWindowViews()
        {
            // Clearing this first means windows skipped this frame show no stale image.
            _viewRendered.Clear();
            // Views need an open HUD, at least 34 layout rects, power state 2 and a main camera.
            if (HudState == 0 || Layout == null || Layout.Rects == null || Layout.Rects.Length < 34) return;
            if (_combat == null || _combat.PowerState != 2) return;
            Camera main = Camera.main;
            if (main == null) return;
            for (int n = 0; n < 7; n++)
            {
                int mode = WindowModes[n];
                int g = WindowGauges[n];
                if (g == 17 && !RadarAvailable) continue;
                if (g != 17 && WindowHidden(g)) continue;
                // Only modes 3, 4, 5 and 7 are camera views.
                if (mode != 3 && mode != 4 && mode != 5 && mode != 7) continue;
                Vector3 pos; Quaternion rot;
                Vector3 viewerPos = main.transform.position;
                float viewerYaw = main.transform.eulerAngles.y;
                float viewerRoll = main.transform.eulerAngles.z;
                if (mode == 3)
                {
                    pos = viewerPos;   // no translation for the rear-looking eye
                    // The rear view turns the mech's yaw by 180° and keeps the viewer's roll.
                    rot = Quaternion.Euler(0, transform.eulerAngles.y + 180f, viewerRoll);
                }
                else if (mode == 4)
                {
                    if (Eye == null) continue;
                    pos = Eye.position; rot = CockpitRotation();
                }
                else if (mode == 5)
                {
                    // down-looking, pitched 45° about X.
                    pos = transform.position; rot = Quaternion.Euler(45f, viewerYaw, 0f);
                }
                else
                {
                    // follows the newest missile.
                    Mw2Projectile m = Mw2Projectile.Followed;
                    // With no missile being followed yet, the newest one is picked. If there is
                    // none, the window is skipped.
                    if (m == null && Mw2Projectile.FollowLastMissile()) m = Mw2Projectile.Followed;
                    if (m == null) continue;
                    pos = m.transform.position; rot = m.CameraRotation;
                }
                // The missile view leaves the player's own mech visible, while every other view
                // hides it.
                RenderView(g, main, pos, rot, mode != 7);
                _viewRendered.Add(g);
            }
        }

        void RenderView(int g, Camera main, Vector3 position, Quaternion rotation, bool hideSelf)
        {
            (int wpx, int hpx) = WindowPixels(g);
            // Each side is at least 16 pixels. The texture is rebuilt whenever the window size
            // changes.
            int w = Mathf.Max(16, wpx), h = Mathf.Max(16, hpx);
            if (!_viewTextures.TryGetValue(g, out RenderTexture tex) || tex == null
                || tex.width != w || tex.height != h)
            {
                if (tex != null) tex.Release();
                tex = new RenderTexture(w, h, 16) { filterMode = FilterMode.Point };
                _viewTextures[g] = tex;
            }
            // One hidden camera is created once and shared by all windows. It stays disabled, so
            // it renders only through the explicit Render call.
            if (_viewCamera == null)
            {
                var go = new GameObject("MW2 window view");
                go.hideFlags = HideFlags.HideAndDontSave;
                _viewCamera = go.AddComponent<Camera>();
                _viewCamera.enabled = false;   // rendered explicitly, never by the engine
            }
            _viewCamera.CopyFrom(main);
            _viewCamera.orthographic = false;
            _viewCamera.targetTexture = tex;
            _viewCamera.rect = new Rect(0, 0, 1, 1);
            _viewCamera.nearClipPlane = 0.3f;
            // A horizontal field of view of 2·atan(0.5), about 53°, is converted to vertical for
            // this aspect ratio.
            _viewCamera.fieldOfView = Camera.HorizontalToVerticalFieldOfView(
                2f * Mathf.Atan(0.5f) * Mathf.Rad2Deg, (float)w / h);
            _viewCamera.transform.SetPositionAndRotation(position, rotation);
            Renderer[] mine = null;
            bool[] states = null;
            if (hideSelf)
            {
                mine = GetComponentsInChildren<Renderer>();
                states = new bool[mine.Length];
                // Each renderer's enabled state is recorded before hiding, so renderers that were
                // already off stay off once they are restored.
                for (int i = 0; i < mine.Length; i++) { states[i] = mine[i].enabled; mine[i].enabled = false; }
            }
            _viewCamera.Render();
            if (mine != null) for (int i = 0; i < mine.Length; i++) mine[i].enabled = states[i];
        }

        void ReleaseWindowViews()
        {
            // Releases every view texture and destroys the shared camera. RenderView creates a new
            // camera on its next call.
            foreach (RenderTexture tex in _viewTextures.Values) if (tex != null) tex.Release();
            _viewTextures.Clear();
            if (_viewCamera != null) Destroy(_viewCamera.gameObject);
        }
    }
}
