/*
 * Runs the cockpit's Main Menu and Systems Status windows, the timed exit from a mission, and
 * radar and map mode switching, and renders the overhead map view. Each frame UpdateMainMenu first
 * advances the exit countdown and builds both page trees once. It then opens a window on its
 * command, or reads one key, runs the page on top of _mainStack, and closes the window when the
 * stack is empty. Every page steps its State from 0 to 1 to 2 and then to 3 (open a sub page), 4
 * (accept) or 5 (cancel), and RunMainValue applies that same state to each row's value. Radar
 * commands only set _radarRequest, and UpdateRadarMode applies it over later frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2
{
    public partial class Mw2Cockpit : MonoBehaviour
    {
        /// <summary>
        /// Reads the flag owned by Mw2Pause, so this class and the pause code share one
        /// main-menu-open state.
        /// </summary>
        public static bool MainMenuOpen { get { return Mw2Pause.MainMenuOpen; } }

        /// <summary>
        /// Builds the whole main menu tree once, with each sub page stored in a Type 0 row's Sub;
        /// Enter on such a row pushes it, and rows with Confirm call their action.
        /// </summary>
        private MainPage BuildMainMenu()
        {
            // A slider value whose arg is handed to every Mw2Options volume callback: Live
            // previews while stepping, Accept and Cancel run when the page closes in state 4 or 5.
            MainValue Volume(int arg) { return new MainValue { Slider = true, Arg = arg, Get = Mw2Options.VolumeGet, Live = Mw2Options.VolumePreview, Accept = Mw2Options.VolumeAccept, Cancel = Mw2Options.VolumeCancel }; }
            var offOn = new[] { "Off", "On" };
            // Adapts a plain getter and setter to a two-entry list value; the arg is ignored, and
            // on these Type 1 rows the setter runs only when the page closes in the accept state.
            MainValue Toggle(Func<int> get, Action<int> set) { return new MainValue { List = offOn, Get = (arg) => get(), Accept = (arg, v) => set(v) }; }

            var abort = new MainPage { Title = "ABORT MISSION" };
            // A Type 3 row cannot hold the cursor, so on this two-row page the cursor always lands
            // on the Accept row.
            abort.Items.Add(new MainItem { Type = 3, Text = "Confirmation requested" });
            abort.Items.Add(new MainItem { Type = 1, Text = "Accept (Esc to cancel)", Confirm = AbortMission });

            var volume = new MainPage { Title = "SET AUDIO VOLUME" };
            volume.Items.Add(new MainItem { Type = 1, Text = "Music", Value = Volume(2) });
            volume.Items.Add(new MainItem { Type = 1, Text = "Sound Effects", Value = Volume(0) });
            volume.Items.Add(new MainItem { Type = 1, Text = "Voice", Value = Volume(1) });
            volume.Items.Add(AcceptItem());

            var combat = new MainPage { Title = "COMBAT VARIABLES" };
            combat.Items.Add(new MainItem { Type = 1, Text = "Explosion chunks", Value = Toggle(Mw2Options.ChunksGet, Mw2Options.ChunksSet) });
            combat.Items.Add(new MainItem { Type = 1, Text = "Particles", Value = Toggle(Mw2Options.ParticlesGet, Mw2Options.ParticlesSet) });
            combat.Items.Add(new MainItem { Type = 1, Text = "Multiple Lights", Value = Toggle(Mw2Options.LightsGet, Mw2Options.LightsSet) });
            combat.Items.Add(new MainItem { Type = 1, Text = "Shadows", Value = Toggle(Mw2Options.ShadowsGet, Mw2Options.ShadowsSet) });
            combat.Items.Add(AcceptItem());

            var flee = new MainPage { Title = "FLEE TO WINDOWS" };
            flee.Items.Add(new MainItem { Type = 3, Text = "Confirm your cowardice" });
            flee.Items.Add(new MainItem { Type = 1, Text = "Accept (Esc to cancel)", Confirm = FleeToWindows });

            var root = new MainPage { Title = "MAIN MENU" };
            root.Items.Add(new MainItem { Type = 0, Text = "Abort Mission", Sub = abort });
            root.Items.Add(new MainItem { Type = 0, Text = "Audio Ctrl", Sub = volume });
            root.Items.Add(new MainItem { Type = 0, Text = "Combat Variables", Sub = combat });
            root.Items.Add(new MainItem { Type = 0, Text = "Cockpit Controls", Sub = BuildControlsMenu() });
            root.Items.Add(new MainItem { Type = 0, Text = "Flee to Windows", Sub = flee });
            root.Items.Add(AcceptItem());
            return root;
        }

        /// <summary>Systems Status: Light Amplification, Image Enhancement, HUD and Auto Eject.</summary>
        private MainPage BuildSystemsStatus()
        {
            // Refresh makes RunMainValue re-read the option through Get every frame instead of
            // trusting the cached Value, so changes made outside the window still show.
            MainValue Option(int arg) { return new MainValue { Arg = arg, List = new[] { "Off", "On" }, Refresh = true, Get = SystemOptionGet, Accept = SystemOptionSet }; }
            var page = new MainPage { Title = "SYSTEMS STATUS" };
            // These rows are Type 4, which commit through Accept as soon as they are stepped; the
            // arg numbers are the keys SystemOptionGet and SystemOptionSet switch on.
            page.Items.Add(new MainItem { Type = 4, Text = "Light Amplification", Value = Option(191) });
            page.Items.Add(new MainItem { Type = 4, Text = "Image Emhancement", Value = Option(192) });
            page.Items.Add(new MainItem { Type = 4, Text = "HUD", Value = Option(42) });
            page.Items.Add(new MainItem { Type = 4, Text = "Auto Eject", Value = Option(83) });
            page.Items.Add(new MainItem { Type = 6, Text = "(Esc to exit)" });
            return page;
        }

        /// <summary>
        /// Returns the current setting as 0 or 1, except the HUD row, which returns HudState
        /// unchanged; unknown args and a missing palette fade instance read as 0.
        /// </summary>
        public int SystemOptionGet(int arg)
        {
            switch (arg)
            {
                case 42: return HudState;  // gen_current_HUD_mode
                case 83: return Mw2MechCombat.AutomaticEjection ? 1 : 0;
                case 191: return Mw2PaletteFade.Instance != null && Mw2PaletteFade.Instance.InfraredOn ? 1 : 0;
                case 192: return Mw2ImageEnhancement.Enabled ? 1 : 0;
                default: return 0;
            }
        }
        /// <summary>
        /// Applies a row's value. Unknown args are ignored, infrared does nothing without a palette
        /// fade instance, and only switching image enhancement on plays computer cue 27.
        /// </summary>
        public void SystemOptionSet(int arg, int value)
        {
            switch (arg)
            {
                case 42: HudState = value; break;
                case 83: Mw2MechCombat.AutomaticEjection = value != 0; break;
                case 191:
                    if (Mw2PaletteFade.Instance != null) Mw2PaletteFade.Instance.SetInfrared(value != 0);
                    break;
                case 192:
                    Mw2ImageEnhancement.Enabled = value != 0;
                    if (value != 0 && Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(27);
                    break;
            }
        }

        /// <summary>
        /// Called once per frame while the cockpit runs, whether or not a window is open.
        /// </summary>
        private void UpdateMainMenu()
        {
            // Runs before any window logic, because the exit timers and the frame countdown set by
            // Abort Mission must advance even while no window is open.
            UpdateLeaving();   // leave one frame *after* the OK
            // Both trees are built once and reused, so a page closed through CloseMainMenu keeps
            // its State and Selected for the next opening.
            if (_mainRoot == null) _mainRoot = BuildMainMenu();
            if (_systemsRoot == null) _systemsRoot = BuildSystemsStatus();

            // Systems Status, game-play only.  A second press folds it, and a window already on
            // the stack forbids the opening act entirely.
            if (!MainMenuOpen && Mw2Input.Command(75) && !_windowsFreed)
            {
                // Command 75 toggles the Systems Status window, so a second press while it is open
                // closes it.
                if (SystemsStatusOpen) { CloseMainMenu(); return; }
                // Any window already in _menu blocks the opening entirely.
                if (_menu.Count > 0) return;
                SystemsStatusOpen = true;
                _mainStack.Clear();
                _mainStack.Add(_systemsRoot);
                _menuClock = 0;
                // Unlike the main menu, Systems Status leaves MenuMode alone and does not take the
                // arrow keys.
                Mw2Input.WindowOpen = true;
                Mw2Input.WindowTakesArrows = false;
                return;
            }

            // With no window open, only command 74 opens the main menu, and only while windows are
            // not freed and no other window is open.
            if (!MainMenuOpen && !SystemsStatusOpen)
            {
                // Main Menu.
                if (_windowsFreed || _menu.Count > 0 || !Mw2Input.Command(74)) return;
                Mw2Pause.MainMenuOpen = true;
                _mainStack.Clear();
                _mainStack.Add(_mainRoot);
                _menuClock = 0;
                Mw2Input.MenuMode = true;
                Mw2Input.WindowOpen = true;
                Mw2Input.WindowTakesArrows = true;
                return;
            }

            // _menuClock counts in ticks of 181 per second and is reset on every key;
            // ReadMainMenuKey uses it to rate-limit analog input.
            _menuClock += Time.unscaledDeltaTime * 181d;
            ReadMainMenuKey();
            // A frame spent capturing a control binding does not run the page.
            if (UpdateControlsCapture()) return;
            RunMainPage();
            // Esc on the root page pops the last page, and the empty stack closes the window.
            if (_mainStack.Count == 0) CloseMainMenu();
        }

        /// <summary>
        /// Shared by the command 75 toggle, an emptied stack and FreeWindows; it clears the page
        /// stack but leaves each page's State and Selected as they were.
        /// </summary>
        private void CloseMainMenu()
        {
            DropControlsEdit();
            SystemsStatusOpen = false;
            Mw2Pause.MainMenuOpen = false;
            _mainStack.Clear();
            Mw2Input.MenuMode = Mw2Pause.PauseMode;      // back into MW2 mode if that is how Pause left them
            Mw2Input.WindowOpen = _menu.Count > 0;       // 'internal_first.next != NULL'
            Mw2Input.WindowTakesArrows = false;
        }

        /// <summary>
        /// Takes only the first queued menu key each frame. In Systems Status only Esc and digits
        /// survive. In the main menu, with no typed key, held inputs stand in for Enter or Esc, and
        /// an axis past ±8192 makes a cursor or step code. For example, axis 144 held at -10000
        /// yields 198 (cursor up) at most once every 90 ticks, about half a second.
        /// </summary>
        private void ReadMainMenuKey()
        {
            var keys = Mw2Input.MenuKeys;
            _menuKey = keys.Count > 0 ? keys[0] : 0;
            if (SystemsStatusOpen)
            {
                if (_menuKey != 27 && !IsDigit(_menuKey)) _menuKey = 0;
                return;
            }
            if (_menuKey == 0)
            {
                if (Mw2Input.Held(158)) _menuKey = 13;       // Enter
                else if (Mw2Input.Held(159)) _menuKey = 27;  // Esc
                if (_menuKey == 0 && _menuClock > 90 && Mw2Input.Float(144) < -8192) _menuKey = 198;
                if (_menuKey == 0 && _menuClock > 90 && Mw2Input.Float(144) > 8192) _menuKey = 199;
                if (_menuKey == 0 && _menuClock > 45 && Mw2Input.Float(148) < -8192) _menuKey = 201;
                // 32 steps the selected value up and 201 steps it down in RunMainValue.
                if (_menuKey == 0 && _menuClock > 45 && Mw2Input.Float(148) > 8192) _menuKey = 32;
            }
            // Any accepted key restarts the repeat delay, along with setting inputs 154 and 157.
            if (_menuKey != 0) { _menuClock = 0; Mw2Input.Set(154); Mw2Input.Set(157); }
        }

        /// <summary>
        /// True for the ASCII codes of '0' through '9'.
        /// </summary>
        static bool IsDigit(int key) { return key > 47 && key < 58; }

        // How the cursor left this page.
        static void MainKeyToAction(int key, int type, MainPage page, ref int step)
        {
            // Only Enter, Tab or 199, Esc, and 198 or 521 act; any other key leaves both state and
            // step unchanged. Enter on Type 1, 3 or 4 rows changes nothing here.
            if (key == 13)                                          // Enter
            {
                // Type 0 rows open their Sub; Type 2 accepts; Types 5 and 6 back out like Esc.
                if (type == 0) page.State = 3;                      // sub menu pending
                else if (type == 2) page.State = 4;                 // accept
                else if (type == 5 || type == 6) page.State = 5;    // information: back out
            }
            else if (key == 9 || key == 199)                        // Tab
            {
                step = 1;                                           // cursor down
            }
            else if (key == 27)                                     // Esc
            {
                page.State = 5;                                     // exit
            }
            else if (key == 198 || key == 521)
            {
                step = -1;                                          // cursor up
            }
        }

        /// <summary>
        /// Runs the top page for one frame: it moves the cursor from the key, runs every row value,
        /// fires a Confirm, then pushes, pops or leaves the stack according to the page State.
        /// </summary>
        private void RunMainPage()
        {
            if (_mainStack.Count == 0) return;
            var page = _mainStack[_mainStack.Count - 1];
            var items = page.Items;
            int rows = items.Count;

            // dash becomes the last Type 2 or 6 row, input the last Type 3 row, or 32 when there
            // is none. inputs is 1 only when the page has both a Type 3 row and a dash row.
            int dash = -1, input = 32, inputs = 0;
            for (int c = 0; c < rows; c++)
            {
                if (items[c].Type == 2 || items[c].Type == 6) dash = c;
                if (items[c].Type == 3) { input = c; inputs = 1; }
            }
            if (dash == -1) inputs = 0;

            int selected = page.Selected;
            int step = 0;
            int key = _menuKey;

            // On the first frame after a push, state 0 becomes 1 and the key is ignored, so
            // RunMainValue loads every value through Get. Input is read from the next frame on.
            if (page.State == 0) page.State = 1;
            else
            {
                if (page.State == 1) page.State = 2;
                if (_menuKey != 0)
                {
                    if (IsDigit(_menuKey))
                    {
                        // A row number is entered by typing its number key, which moves the cursor onto it.
                        int number = _menuKey - 48;
                        // Digit 0 jumps to the dash row and acts as Enter; with no dash row it
                        // does nothing.
                        if (number == 0) { if (dash != -1) { selected = dash; key = 13; } }
                        else if (number > 0 && number < rows - inputs)
                        {
                            // When the Type 3 row lies before row number, the cursor goes to that
                            // index and _menuKey is bumped so that _menuKey - 49 matches it. For
                            // example, on the abort page (dash -1, rows 2, input 0), typing '1'
                            // selects row 1, makes _menuKey '2', and the Confirm loop fires
                            // AbortMission.
                            if (input < number) { if (++_menuKey > 57) _menuKey = 48; selected = number; }
                            else selected = _menuKey - 49;
                            key = 13;
                        }
                    }
                    MainKeyToAction(key, items[selected].Type, page, ref step);
                    // Wraps around both ends: with 6 rows, row 0 and step -1 give (0 - 1 + 6) % 6
                    // = 5.
                    if (step != 0) selected = (selected + step + rows) % rows;
                    if (selected != page.Selected) PlayMenuSound(MainSoundMove);
                }
            }
            // Defaults the step downward so the Type 3 skip below has a direction when no cursor
            // key was pressed.
            if (step == 0) step = 1;

            // Type 3 rows cannot keep the cursor; it moves one more row in the step direction.
            if (items[selected].Type == 3)                          // editable line
            {
                selected = (selected + step + rows) % rows;
                // A digit that landed on a Type 3 row is bumped again and its action is re-run
                // against the row actually selected.
                if (IsDigit(_menuKey)) { if (++_menuKey > 57) _menuKey = 48; MainKeyToAction(key, items[selected].Type, page, ref step); }
            }
            page.Selected = selected;

            // Values run on every row each frame, not just the selected one, so states 1, 4 and 5
            // load, accept or cancel every value on the page.
            for (int row = 0; row < rows; row++)
            {
                var item = items[row];
                if (item.Value != null) RunMainValue(page, row, item);
                // Fires on Enter over the selected row or on the digit matching this row. It
                // returns at once because the Confirm actions shown close the whole window.
                if (item.Confirm != null && ((row == page.Selected && _menuKey == 13) || row == _menuKey - 49))
                {
                    item.Confirm();
                    return;
                }
            }

            if (page.State == 3)                // open the sub menu
            {
                page.State = 2;
                var sub = items[page.Selected].Sub;
                // Stack depth is capped at 8 pages; a push refused by the cap, or a row without
                // Sub, still drops the state back to 2.
                if (sub != null && _mainStack.Count < 8)   // pages_avaliable
                {
                    _mainStack.Add(sub);
                    sub.Opened?.Invoke();
                    PlayMenuSound(MainSoundOpen);
                }
            }
            else if (page.State == 4 || page.State == 5)    // state 4 = yes, 5 = no
            {
                // The value rows have already run Accept or Cancel in the loop above; this adds
                // the page's own callback.
                if (page.State == 4) page.Accepted?.Invoke();
                else page.Cancelled?.Invoke();
                // Resetting State and Selected makes the next opening start at row 0 and reload
                // its values.
                page.State = 0;
                page.Selected = 0;
                _mainStack.RemoveAt(_mainStack.Count - 1);
            }
        }

        /// <summary>Runs one numbered row's value: state 1 reads it with Get, state 2 honours a
        /// step on the selected row, state 4/5 accepts or cancels.  Sliders clamp, lists wrap.</summary>
        private void RunMainValue(MainPage page, int row, MainItem item)
        {
            MainValue value = item.Value;
            bool typed = row == _menuKey - 49;
            // Refresh rows start from a fresh Get each frame; others start from the cached Value,
            // which holds last frame's stepped result.
            int v = value.Refresh && value.Get != null ? value.Get(value.Arg) : value.Value, step = 0;
            bool notify = true;
            if (page.State == 1)
            {
                // State 1 overwrites the cached value with the live setting, or 0 when there is no
                // Get.
                v = value.Get != null ? value.Get(value.Arg) : 0;
                value.Value = v;
            }
            else if (page.State == 2)
            {
                if (row == page.Selected)
                {
                    // Only the selected row steps, either by 32 or 200 (up), 201 (down), or the
                    // digit naming it (up).
                    if (_menuKey == 32 || _menuKey == 200) step = 1;
                    else if (_menuKey == 201) step = -1;
                    else if (typed) step = 1;
                }
            }
            else if (page.State == 4) { if (value.Accept != null) value.Accept(value.Arg, v); notify = false; }
            else if (page.State == 5) { if (value.Cancel != null) value.Cancel(value.Arg); notify = false; }

            // A slider moves in tenths of 65536: 32768 + 6554 = 39322, and 62000 + 6554 stops at
            // 65536. A list wraps instead: with two entries, 0 stepped by -1 gives (0 - 1 + 2) % 2
            // = 1.
            if (value.Slider) v = UnityEngine.Mathf.Clamp(v + step * 6554, 0, 0x10000);      // 6554 = 65536/10, clamped to 0..65536
            else if (value.List != null && value.List.Length > 0) v = (v + step + value.List.Length) % value.List.Length;

            if (row == page.Selected)
            {
                // Type 4 rows commit on every step, and Type 5 rows when their digit is typed;
                // other types wait for the page's accept state.
                if ((step != 0 && item.Type == 4) || (typed && item.Type == 5)) value.Accept?.Invoke(value.Arg, v);
                // No preview in states 4 and 5, where Accept or Cancel has just run.
                if (notify) value.Live?.Invoke(value.Arg, v);
            }
            // The stored value survives to the next frame, but Refresh rows replace it with Get
            // again.
            value.Value = v;
        }

        /// <summary>
        /// FreeWindows closes everything. _leaveFrames = 1 makes UpdateLeaving skip one call and
        /// leave on the second, without the timed exit.
        /// </summary>
        private void AbortMission()
        {
            FreeWindows();
            _leaveFrames = 1;
        }

        /// <summary>
        /// Sets _fled, which UpdateLeaving treats as an exit request that starts the timed exit and
        /// is later passed to MissionLeft. The combat unit is destroyed if one exists.
        /// </summary>
        private void FleeToWindows()
        {
            FreeWindows();
            _fled = true;
            if (_combat != null) _combat.Destruct();
        }

        /// <summary>
        /// _windowsFreed stops either window from opening again in UpdateMainMenu.
        /// </summary>
        private void FreeWindows()
        {
            _windowsFreed = true;
            _menu.Clear();
            CloseMainMenu();
        }

        /// <summary>
        /// Runs the mission exit. While _leaveFrames is negative, it watches for an exit trigger
        /// and runs timers in ticks of 181 per second. Once _leaveFrames is set, it counts down
        /// frames and then leaves exactly once.
        /// </summary>
        private void UpdateLeaving()
        {
            if (_left) return;
            if (_leaveFrames < 0)
            {
                // Director mission time is used when present, otherwise time since the level
                // loaded, both scaled to ticks.
                int time = (int)((_director != null ? _director.MissionTime : Time.timeSinceLevelLoad) * 181d);
                if (_radioExitAt > 0 && _radioExitAt < time)   // PSF_clear_radio_for_exit
                {
                    if (Mw2Audio.Instance != null) Mw2Audio.Instance.PruneRadioForExit();
                    _radioExitAt = 0;
                }
                bool request = _director != null && _director.ExitRequested;
                // A new director request clears any timer already running, once, so the exit
                // sequence below starts fresh.
                if (request && !_exitRequestSeen)
                {
                    _exitRequestSeen = true;
                    _exitAt = 0;
                    _exitMode = false;
                }
                if (_exitAt == 0 && !_exitMode)
                {
                    // A death camera only triggers the exit outside net games.
                    if (request || _fled || (_deathCamera && !Mw2MechCombat.NetGame))
                    {
                        _exitMode = true;
                        // For example, at time 1000 the radio is pruned once the time passes 1264,
                        // and _leaveFrames becomes 2 once it passes 1362, about two seconds after
                        // the trigger.
                        _exitAt = time + 362;
                        _radioExitAt = time + 264;
                        ShowMessage("Exiting Mission Area...", 5430);   // MISN_END_MISSION_TALK
                    }
                }
                else if (_exitAt > 0 && _exitAt < time) _leaveFrames = 2;
                // The engine's own debug key for ending the run.
                if (_leaveFrames < 0 && Mw2Input.Command(113)) _leaveFrames = 2;
                return;
            }
            // Post-decrement: a value of 2 returns on two calls and leaves on the third; 1 leaves
            // on the second.
            if (_leaveFrames-- > 0) return;
            _left = true;
            // Config is saved before the leave is reported. With no MissionLeft subscriber, the
            // application quits.
            Mw2Options.SaveConfig();
            if (MissionLeft != null) MissionLeft.Invoke(_fled);
            else { Debug.Log("MW2: mission left (no campaign shell)"); Application.Quit(); }
        }

        /// <summary>
        /// Lays the open page out in screen fractions. The row band is split into bodyRows + 2
        /// lines: the title, a hint line, then the rows.
        /// </summary>
        private void DrawMainMenu()
        {
            if ((!MainMenuOpen && !SystemsStatusOpen) || _mainStack.Count == 0) return;

            // Main Menu hangs under the chrome, top LEFT (its window sits at 0.25x/0.20y).  Systems
            // Status sits right of centre and nearer the bottom, and it has the whole screen width
            // to its right.
            float x0 = (SystemsStatusOpen ? 0.55000305f : 0.25f) * Screen.width, yt = (SystemsStatusOpen ? 0.33000183f : 0.2f) * Screen.height;
            // span2 is the band's height. For the main menu at 1080 pixels high, yt = 216, span2 =
            // 864 - 216 = 648, and each line is 648 / 11 ≈ 58.9.
            float span = Screen.width - x0, span2 = (SystemsStatusOpen ? 0.6199951f : 0.8f) * Screen.height - yt;
            float maxW = Screen.width - TextWidth("  ");

            // Only the main menu has a background; its hotspot is aligned to x0, and text is
            // limited to 94% of its width.
            if (!SystemsStatusOpen && MenuBackground != null && MenuBackground.Texture != null)
            {
                float w = MenuBackground.Texture.width * Px, h = MenuBackground.Texture.height * Py;
                float ar = x0 - MenuBackground.HotX * Px;
                GUI.DrawTexture(new Rect(ar, Screen.height / 2f - h / 2f - MenuBackground.HotY * Py, w, h), MenuBackground.Texture);
                maxW = ar + w * 0.94f;
            }

            var page = _mainStack[_mainStack.Count - 1];
            int bodyRows = SystemsStatusOpen ? 6 : 9;
            float height = span2 / (bodyRows + 2);
            float textY = yt + height / 2f;
            float cursorX = x0 + (SystemsStatusOpen ? 0 : 0.04f) * span;   // MAIN_MENU_LINE_TEXT_ADVANCE = 0.04
            float numberX = x0 + (SystemsStatusOpen ? 0.020004272f : 0.04f) * span;
            float labelX = numberX + TextWidth("00.");
            float valueX = x0 + (SystemsStatusOpen ? 0.80000305f : 0.47f) * span;

            DrawText(page.Title, new Vector2(cursorX, textY), SystemsStatusOpen ? 14 : MainNormal);
            DrawUnderline(cursorX, textY, TextWidth(page.Title), 1);

            // The dash row is drawn on the last body line and numbered 0, matching digit 0 in
            // RunMainPage.
            int dash = -1;
            for (int c = 0; c < page.Items.Count; c++) if (page.Items[c].Type == 2 || page.Items[c].Type == 6) dash = c;

            if (page.Hint != null)
            {
                string hint = page.Hint() ?? "";
                // A hint starting with '!' is drawn in the selected colour, with the mark removed.
                bool hot = hint.StartsWith("!");
                if (hot) hint = hint.Substring(1);
                DrawText(FitText(hint, maxW - cursorX), new Vector2(cursorX, textY + height * 0.8f), hot ? MainSelected : MainNormal);
            }

            // Values line up on one column, pulled in to the widest label when rows carry values.
            float widest = 0;
            // Rows with ValueParts pull the value column left to the widest such label plus three
            // spaces, but never right of its default.
            foreach (var row in page.Items)
                if (row.ValueParts != null) widest = UnityEngine.Mathf.Max(widest, TextWidth(row.Text));
            if (widest > 0) valueX = UnityEngine.Mathf.Min(valueX, labelX + widest + TextWidth("   "));

            float first = yt + 2 * height;
            int count = 0;
            for (int c = 0; c < page.Items.Count; c++)
            {
                var item = page.Items[c];
                // Systems Status draws every row in colour 14, so it shows no cursor highlight.
                int color = SystemsStatusOpen ? 14 : c == page.Selected ? MainSelected : MainNormal;
                // For example, Systems Status has its Type 6 row at index 4 with bodyRows 6, so it
                // drops by one line to the last body line.
                float y = first + c * height + (c == dash ? (bodyRows - c - 1) * height : 0);

                if (item.Type != 3)
                {
                    // Type 3 rows get no number, and the rows after them continue the count, so
                    // numbers run 1, 2, ... over the rest.
                    count = c == dash ? 0 : count + 1;
                    DrawText(count.ToString(), new Vector2(numberX, y), color);
                }
                if (item.ValueParts != null)            // one value per machine, clipped whole if too wide
                {
                    DrawText(FitText(item.Text, valueX - labelX - TextWidth(" ")), new Vector2(labelX, y), color);
                    // ValueText, when it returns a string, replaces the parts and is clipped as a
                    // single string.
                    string fixedValue = item.ValueText != null ? item.ValueText() : null;
                    float valueWidth = maxW - valueX;
                    DrawText(fixedValue != null ? FitText(fixedValue, valueWidth) : FitParts(item.ValueParts(), valueWidth), new Vector2(valueX, y), color);
                }
                else
                {
                    DrawText(item.Text, new Vector2(labelX, y), color);

                    var value = item.Value;
                    if (value == null) continue;
                    // The slider is centred on the text line by dropping half the font height.
                    if (value.Slider) DrawSlider(valueX, y + FontHeight / 2 * Py, value.Value);
                    else if (value.List != null && value.List.Length > 0)
                        DrawText(value.List[value.Value % value.List.Length], new Vector2(valueX, y), color);
                }
            }
        }

        /// <summary>The slider's end caps and bar, then the knob at 'value' out of 65536.</summary>
        private void DrawSlider(float x, float y, int value)
        {
            // Draws nothing without the bar and knob; the end caps are optional, and without a
            // left cap the bar starts at x.
            if (SliderBar == null || SliderBar.Texture == null || SliderKnob == null || SliderKnob.Texture == null) return;
            float start = x;
            if (SliderLeft != null && SliderLeft.Texture != null)
            {
                PutSprite(SliderLeft, new Vector2(x, y));
                start = x + SliderLeft.Texture.width * Px;
            }
            int barWidth = SliderBar.Texture.width;
            PutSprite(SliderBar, new Vector2(start, y));
            if (SliderRight != null && SliderRight.Texture != null) PutSprite(SliderRight, new Vector2(start + barWidth * Px, y));
            // Maps 0..65536 onto the bar in texture pixels through a long, so value × width cannot
            // overflow. For example, 32768 on a 100-pixel bar gives 50, and the knob is centred
            // there by subtracting half its width.
            int knobX = (int)((long)value * barWidth >> 16);
            PutSprite(SliderKnob, new Vector2(start + (knobX - SliderKnob.Texture.width / 2) * Px, y));
        }

        /// <summary>
        /// RadarMode is clamped to 0..5 before indexing the per-mode ranges.
        /// </summary>
        public int RadarRange { get { return _radarRanges[UnityEngine.Mathf.Clamp(RadarMode, 0, 5)]; } }

        /// <summary>
        /// Always available outside net games; in a net game it depends on the RadarKeys game
        /// option.
        /// </summary>
        public bool RadarAvailable { get { return !Mw2MechCombat.NetGame || Mw2Options.GameOptions.RadarKeys; } }

        /// <summary>
        /// For example, from mode 1, asking for 2 is immediate and asking for 4 queues the opening
        /// (3). From the map, asking for 0 queues a close (5) and remembers 0 in _radarPrevious,
        /// which UpdateRadarMode then restores.
        /// </summary>
        void RequestRadarMode(int mode)
        {
            if (RadarMode == mode) return;
            // 0-2 take effect at once, 3-5 go through the open/close animations, and a change
            // away from the map closes it first.
            if (RadarMode < 3 && mode < 3) { _radarRequest = mode; return; }
            // The requested map mode itself is not kept; the open sequence always ends in mode 4.
            if (RadarMode < 3) { _radarRequest = 3; return; }
            _radarRequest = 5;
            _radarPrevious = mode;
        }

        void ToggleMap()
        {
            // A request already under way flips back out.
            if (RadarMode == 4 && _radarRequest == 4) { _radarRequest = 5; return; }
            // The map opens only from a ground mode with no map request pending.
            if (RadarMode < 3 && _radarRequest < 3) _radarRequest = 3;
        }

        void StepRadarRange(int how)
        {
            // 0 back to the default, 1 halves the range and 2 doubles it.
            if (!Mw2Options.GameOptions.RadarKeys) return;
            int m = RadarMode;
            // Mode 0, out-of-range modes and modes whose default is 0 keep a fixed range.
            if (m <= 0 || m > 5 || RadarDefault[m] == 0) return;
            if (how == 0) _radarRanges[m] = RadarDefault[m];
            else if (how == 1)
            {
                _radarRanges[m] /= 2;
                // Stepping past either limit wraps. For example, with a minimum of 250 and a
                // maximum of 4000, halving 250 gives 125 and jumps to 4000, and doubling 4000
                // jumps back to 250.
                if (_radarRanges[m] < RadarMin[m]) _radarRanges[m] = RadarMax[m];
            }
            else
            {
                // Max(1, ...) keeps a zero range from staying zero when doubled.
                _radarRanges[m] = UnityEngine.Mathf.Max(1, _radarRanges[m] * 2);
                if (RadarMax[m] < _radarRanges[m]) _radarRanges[m] = RadarMin[m];
            }
        }

        void UpdateRadarCommands()
        {
            // Each command is read independently, so several can act in the same frame.
            if (Mw2Input.Command(69))
            {
                // The three ground modes cycle one way, and none is reached from the map.
                if (RadarMode < 3 && _radarRequest < 3) _radarRequest = (RadarMode + 1) % 3;
            }
            if (Mw2Input.Command(70)) StepRadarRange(1);
            if (Mw2Input.Command(71)) StepRadarRange(2);
            if (Mw2Input.Command(72)) StepRadarRange(0);
            if (Mw2Input.Command(73)) ToggleMap();
        }

        /// <summary>
        /// Applies a pending request over several frames. For an open, 3 turns the map view on and
        /// plays the cue, then 4 sets mode 4 and hides the reticle and nav marker. For a close, 5
        /// turns the view off and sets the request to _radarPrevious, so the ground mode returns
        /// the next frame. The frame after that, the check below restores the saved flags. Here
        /// RadarMode is only ever set to 0-2 or 4.
        /// </summary>
        void UpdateRadarMode()
        {
            if (!RadarAvailable) return;
            // Restores flags only after returning straight from the map, and only if they were
            // saved.
            if (RadarMode < 3 && _radarPrevious == 4 && _mapFlagsSaved)
            {
                ReticleShown = _savedReticle;
                NavMarkerShown = _savedNavMarker;
                _mapFlagsSaved = false;
            }
            // A destroyed unit closes the map on the next cockpit frame even when no fold was requested.
            if (RadarMode == 4 && _radarRequest == 4 && _combat != null && _combat.Destroyed) _radarRequest = 5;
            if (RadarMode == _radarRequest) return;
            var sound = Mw2Audio.Instance;
            switch (_radarRequest)
            {
                case 0: case 1: case 2:
                    // _radarPrevious records the mode being left, which the flag-restore check
                    // above depends on.
                    _radarPrevious = RadarMode; RadarMode = _radarRequest; return;
                case 3:
                    _radarRequest = 4;
                    _mapView = true;
                    if (sound != null) { sound.Play(253, transform.position, true, 100, false); sound.Computer(18); }
                    return;
                case 4:
                    _radarPrevious = RadarMode; RadarMode = 4;
                    if (!_mapFlagsSaved)
                    {
                        _savedReticle = ReticleShown; ReticleShown = false;
                        _savedNavMarker = NavMarkerShown; NavMarkerShown = false;
                        _mapFlagsSaved = true;
                    }
                    return;
                case 5:
                    _mapView = false;
                    // For a plain toggle, _radarPrevious still holds the ground mode saved when
                    // the map opened.
                    _radarRequest = _radarPrevious;
                    if (sound != null)
                    {
                        sound.Play(253, transform.position, true, 100, false);
                        if (!CockpitView) sound.Computer(17);   // I_MAP_OFF is 17
                    }
                    return;
            }
        }

        /// <summary>Asking for the camera while the map is up hands the next cockpit frame a
        /// close.  Returns true when it did.</summary>
        bool LeaveMapForCamera()
        {
            // With the map open, ToggleMap closes it only if no other request is pending, yet this
            // still returns true.
            if (RadarMode != 4) return false;
            ToggleMap();
            return true;
        }

        /// <summary>Places the view camera over the cockpit, orthographic and sized to the radar range.</summary>
        void PlaceOverheadCamera(Camera cam, int range, float aspect, float pitch)
        {
            cam.orthographic = true;
            // Orthographic size is half the view height. For example, range 1000 with aspect 0.75
            // gives 375 × U, and the far plane reaches 1000 units below the ground.
            cam.orthographicSize = range / 2f * aspect * U;
            cam.nearClipPlane = 0.3f;
            // The camera sits range units above the cockpit's ground position, tilted only by
            // pitch about the x axis.
            cam.farClipPlane = (range + 1000) * U;
            Vector3 p = transform.position;
            cam.transform.SetPositionAndRotation(new Vector3(p.x, range * U, p.z), Quaternion.Euler(pitch, 0, 0));
        }

        /// <summary>Renders the scene from above without the units and ground targets, then draws
        /// every live one over it in its side's colour with the target view shader.  Returns the
        /// camera's view-projection matrix.</summary>
        Matrix4x4 RenderOverhead(Camera main, RenderTexture tex, int range, float pitch)
        {
            // The hidden camera is created once and kept disabled, so it renders only on explicit
            // calls. CopyFrom resets its settings from the main camera each call, which undoes the
            // orthographic, clear and culling changes made here.
            if (_viewCamera == null)
            {
                var go = new GameObject("MW2 window view") { hideFlags = HideFlags.HideAndDontSave };
                _viewCamera = go.AddComponent<Camera>();
                _viewCamera.enabled = false;
            }
            var cam = _viewCamera;
            cam.CopyFrom(main);
            cam.targetTexture = tex;
            cam.rect = new Rect(0, 0, 1, 1);
            PlaceOverheadCamera(cam, range, (float)tex.height / tex.width, pitch);
            _mapRenderers.Clear();
            _mapColors.Clear();
            // Collects every enabled renderer of each unit and ground target, with a palette
            // colour chosen by side clamped to 0..2; destroyed units get -1 so they are not
            // redrawn.
            foreach (var u in Mw2MechCombat.All)
            {
                if (u == null) continue;
                int color = UnityEngine.Mathf.Clamp(u.Side, 0, 2);
                foreach (var r in u.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) continue;
                    _mapRenderers.Add(r);
                    _mapColors.Add(u.Destroyed ? -1 : MapUnitColors[color]);
                }
            }
            foreach (var gt in Mw2Destructible.All)
            {
                if (gt == null) continue;
                int color = UnityEngine.Mathf.Clamp(gt.Side, 0, 2);
                foreach (var r in gt.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) continue;
                    _mapRenderers.Add(r);
                    _mapColors.Add(MapGtColors[color]);
                }
            }
            // The first pass renders the scene with all collected renderers hidden.
            foreach (var r in _mapRenderers) r.enabled = false;
            cam.Render();
            if (TargetViewShader != null)
            {
                var saveLayer = new int[_mapRenderers.Count];
                var block = new MaterialPropertyBlock();
                for (int i = 0; i < _mapRenderers.Count; i++)
                {
                    var r = _mapRenderers[i];
                    saveLayer[i] = r.gameObject.layer;
                    // Coloured renderers move to layer 31 with a property block setting both
                    // shader colours to the same palette entry.
                    if (_mapColors[i] >= 0) { r.enabled = true; r.gameObject.layer = 31; block.SetColor("_Mw2TargetDark", Pal(_mapColors[i])); block.SetColor("_Mw2TargetLight", Pal(_mapColors[i])); r.SetPropertyBlock(block); }
                }
                cam.clearFlags = CameraClearFlags.Nothing;
                // int.MinValue has only bit 31 set, so the second pass sees only layer 31, and
                // clearing nothing keeps the first pass underneath.
                cam.cullingMask = int.MinValue;
                // Without TargetViewShader, the map shows no units or ground targets at all.
                cam.RenderWithShader(TargetViewShader, "RenderType");
                for (int i = 0; i < _mapRenderers.Count; i++)
                {
                    _mapRenderers[i].gameObject.layer = saveLayer[i];
                    _mapRenderers[i].SetPropertyBlock(null);
                }
            }
            // Every collected renderer was enabled when collected, so re-enabling all of them
            // restores the scene.
            foreach (var r in _mapRenderers) r.enabled = true;
            // The view-projection matrix is taken while the camera is still orthographic, before
            // the flag is cleared.
            Matrix4x4 projection = cam.projectionMatrix * cam.worldToCameraMatrix;
            cam.orthographic = false;
            return projection;
        }
    }
}
