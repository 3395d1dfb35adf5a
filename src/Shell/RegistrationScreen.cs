/*
 * Runs a two-step name entry screen. Open loads the background, sounds and animations, resets both
 * names and registers Tick. Each tick types keyboard input into the pilot name and, after the
 * first accept, into the unit name, and redraws both fields when they change. Accepting the unit
 * name registers both names with the career, keeps the returned message in _pendingNext and waits
 * for the accept sound, and the next call to Tick leaves with that message. A non-tick event
 * leaves at once through Leave, which releases everything and posts the message.
 */
using System;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>Registration: pilot name and unit name entry over an animated
    /// ComStar display.</summary>
    public static class RegistrationScreen
    {
        static readonly byte[] EditingRemap = ShellSurface.MakeRemap(17);  // white text
        static readonly byte[] FinalRemap = ShellSurface.MakeRemap(22);

        /// <summary>
        /// Entries 0 and 1 share a rectangle; Tick only tests index 1, which Open disables and the
        /// pilot-name accept enables.
        /// </summary>
        static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(502, 431, 602, 472, 289, 365),  // button
            new ShellRegions.Entry(502, 431, 602, 472, 289, 365),
            new ShellRegions.Entry(317, 196, 520, 224, 0, 0),
        };

        static Mw2Shell _s;
        static ShellRegions _regions;
        static ShellText _pilotText, _unitText;
        static ShellSound _accepted, _prompt, _ambient;
        static ShellAnim _button, _comstar;
        /// <summary>
        /// False while the pilot name is being edited, true while the unit name is.
        /// </summary>
        static bool _unitStage;
        static string _pilot, _unit;
        /// <summary>
        /// Holds the message returned by Career.Register; while it is nonzero, the next Tick leaves
        /// with it.
        /// </summary>
        static uint _pendingNext;

        public static void Open(Mw2Shell shell)
        {
            _s = shell;
            _unitStage = false;
            _pendingNext = 0;
            _pilot = "";
            // In career mode 0 the unit name starts as a preset; in other modes it starts empty.
            _unit = shell.Career.Mode == 0 ? "HANSON'S ROUGHRIDERS" : "";

            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(24)));
            _accepted = Sound(57);
            _prompt = Sound(80);
            _ambient = Sound(63);
            _ambient.LoopForever();
            _ambient.Play();

            _button = new ShellAnim(shell.Anims, "oraccp", 510, 441);
            _button.Show();
            _comstar = new ShellAnim(shell.Anims, "rcomstar", 51, 84, 32u);
            _comstar.Show();
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
            _regions.Disable(0);
            _regions.Disable(1);
            shell.FlushKeys();
            _prompt.Play();
            DrawNames();
            shell.Register(Tick);
        }

        static ShellSound Sound(int record)
        {
            var sound = new ShellSound(_s.gameObject, _s.Db, record);
            sound.SetVolume(50);
            return sound;
        }

        /// <summary>Editable text uses the editing remap with a trailing underscore;
        /// a completed field drops the underscore and uses the final remap.</summary>
        static void DrawNames()
        {
            _pilotText?.Hide(); _unitText?.Hide();
            // The trailing underscore and editing remap mark the active field, so while the pilot
            // name "AB" is being edited it shows as "AB_".
            _pilotText = new ShellText(_s.Surface, _s.Font6, _pilot + (_unitStage ? "" : "_"), 330, 312,
                _unitStage ? FinalRemap : EditingRemap, false);
            _pilotText.Show(0);
            _unitText = new ShellText(_s.Surface, _s.Font6, _unit + (_unitStage ? "_" : ""), 330, 350,
                _unitStage ? EditingRemap : FinalRemap, false);
            _unitText.Show(0);
        }

        static void Tick(uint ev)
        {
            var s = _s;

            // A deferred exit: accept pressed, the click sound finished.
            if (_pendingNext != 0)
            {
                Leave(_pendingNext);
                return;
            }

            if (ev != Mw2Ev.Tick)
            {
                Leave(ev);
                return;
            }
            s.TickCounter++;

            s.Anims.Step();
            int region = _regions.Hit(s.MouseX, s.MouseY);
            bool dirty = false;
            bool accept = false;

            // Unity's inputString holds the characters typed during this frame, so several keys
            // can be handled in one tick.
            string keys = Input.inputString;
            foreach (char c in keys)
            {
                if (c == '\b')
                {
                    // Backspace only affects the active field and does nothing when that field is
                    // empty.
                    if (_unitStage && _unit.Length > 0)
                    {
                        _unit = _unit.Substring(0, _unit.Length - 1);
                        dirty = true;
                    }
                    else if (!_unitStage && _pilot.Length > 0)
                    {
                        _pilot = _pilot.Substring(0, _pilot.Length - 1);
                        dirty = true;
                    }
                }
                else if (c == '\r' || c == '\n')
                {
                    accept = true;
                }
                else if (c > 31 && c < 128 && c != '~')
                {
                    string text = _unitStage ? _unit : _pilot;
                    if (text.Length < 28 && s.Font6.Width(text + c + "_") < 230)
                    {
                        if (_unitStage)
                        {
                            _unit += c;
                        }
                        else
                        {
                            _pilot += c;
                        }
                        dirty = true;
                    }
                }
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape restores the active field's starting value instead of deleting one
                // character.
                if (_unitStage)
                {
                    _unit = s.Career.Mode == 0 ? "HANSON'S ROUGHRIDERS" : "";
                }
                else
                {
                    _pilot = "";
                }
                dirty = true;
            }

            if (s.MouseClicked && region == 1)
            {
                accept = true;
            }

            // An accept with an empty pilot name is ignored, so the screen stays on the pilot
            // field.
            if (!_unitStage && accept && _pilot.Length > 0)
            {
                _pilot = _pilot.ToUpperInvariant();
                _unitStage = true;
                _regions.Enable(1);
                dirty = true;
            }
            else if (_unitStage && accept)
            {
                // An empty unit name becomes the preset only in mode 0; other modes register it
                // empty.
                _unit = (_unit.Length == 0 && s.Career.Mode == 0 ? "HANSON'S ROUGHRIDERS" : _unit)
                    .ToUpperInvariant();
                _button.SetFrame(1);
                s.Anims.Step();
                _pendingNext = s.Career.Register(_pilot, _unit);
                if (s.Career.Mode == 0 || s.Career.Mode == 1)
                {
                    s.Menu.Enable(40106, true);
                }
                // Returns without DrawNames, and Leave hides both fields on the next call.
                s.BlockUntilEnd(_accepted);
                return;
            }

            if (dirty)
            {
                DrawNames();
            }
        }

        static void Leave(uint msg)
        {
            _pilotText?.Hide(); _unitText?.Hide(); _unitText = null; _pilotText = null;
            _regions?.Dispose();
            _regions = null;
            _s.Anims.Clear();
            _s.Surface.DrawAfter.Clear();
            _s.Surface.DrawBefore.Clear();
            _accepted?.Release(); _prompt?.Release(); _ambient?.Release();
            // Posts the message with 49171u after every screen resource is released, and
            // Unregister comes last.
            _s.Post(msg, 49171u);
            _s.Unregister();
        }
    }
}
