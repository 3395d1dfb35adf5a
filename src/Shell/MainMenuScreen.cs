/*
 * Runs the campaign hub, with three clickable areas: the drop ship door, the terminal and the
 * office door. Open resets two career flags and stops early with a flic when a Mode 1 career
 * cannot afford any mech. Otherwise it loads sounds that depend on registration and completion,
 * and registers Tick. Tick plays background chatter and starts door animations or leaves through
 * the terminal; on any non-tick event it releases everything and posts that event.
 */
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>The campaign starting screen: the drop ship door, the terminal and the office door.</summary>
    public static class MainMenuScreen
    {
        /// <summary>
        /// Region 3, the unlabelled one, is always disabled in Open; region 2, the office, is
        /// disabled in Mode 0.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(413, 256, 525, 414, 419, 265, "BOARD DROP SHIP"),
            new ShellRegions.Entry(209, 267, 319, 371, 243, 375, "TERMINAL"),
            new ShellRegions.Entry(72, 247, 165, 422, 125, 249, "OFFICE"),
            new ShellRegions.Entry(511, 105, 602, 162, 144, 133, null),
        };
        /// <summary>
        /// Sound records for the chatter; 119 fills 6 of the 25 slots, so it is picked most often.
        /// </summary>
        private static readonly int[] Chatter =
        {
            106, 107, 108, 109, 110, 111, 112, 113, 114, 115,
            86, 87, 88, 89, 90, 91, 92, 93,
            118, 119, 119, 119, 119, 119, 119,
        };

        private static Mw2Shell _s;
        private static ShellRegions _regions;
        private static ShellAnim _doorFromOffice, _door;
        private static ShellSound _office, _ambient, _noMech, _registerLaunch, _finished,
            _terminal, _register, _notRegistered, _chat;

        public static void Open(Mw2Shell s)
        {
            _s = s;
            var a = s.Career;
            _regions = null; _doorFromOffice = _door = null;
            // Sounds not created on this visit stay null, which the null checks in Tick and the
            // release list depend on.
            _chat = _notRegistered = _register = _terminal = _finished = _registerLaunch = _noMech = _ambient = _office = null;
            a.Byte23A2 = false;
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(16)));
            a.Byte23B9 = false;
            if (a.Mode == 1 && !ShellEconomy.CanAffordAnyMech(a, s.Data.Tables))
            {
                Debug.Log("You cannot afford even the cheapest BattleMech.");
                // Returns before Tick is registered, so this screen handles no events on this
                // path.
                s.PlayFlic("mpoorw", 49195u, 49180u);
                return;
            }
            _office = Sound(67, 30);
            // When the message is 49178, the value the office door hands to HoldUntilEnd, the
            // sdoorab anim is shown and the office sound plays at the end of Open.
            if (a.Msg23C3 == 49178u)
            {
                _doorFromOffice = new ShellAnim(s.Anims, "sdoorab", 95, 259, 4, 1000);
                _doorFromOffice.Show();
            }
            new ShellAnim(s.Anims, "smon", 239, 291, 8, 1000).Show();
            new ShellAnim(s.Anims, "slightb", 513, 103, 8, 1000).Show();
            s.Anims.Step();
            // Each sound is created only for the career state that can play it; the others stay
            // null.
            if (a.Registered && !a.Finished239D && a.UnitMechs.Count == 0) _noMech = Sound(72, 50);
            if (a.Registered && !a.Finished239D) _registerLaunch = Sound(68, 40);
            if (a.Finished239D) _finished = Sound(71, 40);
            _terminal = Sound(84, 20);
            if (!a.Registered)
            {
                _register = Sound(69, 50);
                // The registration prompt starts at once, and Chat stays silent until it ends.
                _register.Play();
                _notRegistered = Sound(70, 50);
            }
            _ambient = new ShellSound(s.gameObject, s.Db, 63);
            _ambient.LoopForever();
            _ambient.Play();
            s.FlushKeys();
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            _regions.Disable(3);
            if (a.Mode == 0) _regions.Disable(2);
            s.Register(Tick);
            if (_doorFromOffice != null) _office.Play();
        }

        private static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_s.gameObject, _s.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        private static void Tick(uint ev)
        {
            var s = _s;
            var a = s.Career;
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                int region = _regions.Hit(s.MouseX, s.MouseY);
                Chat();
                if (region == 0 && s.MouseClicked)
                {
                    // The drop ship needs registration first. Outside Mode 1 the door always
                    // opens; in Mode 1, an unfinished career needs at least one mech, and a
                    // finished one only replays its sound.
                    if (!a.Registered) _notRegistered?.Play();
                    else if (a.Mode != 1)
                        OpenDoor("sdoorb", 438, 286, 68, _registerLaunch, 49203u);
                    else if (!a.Finished239D)
                    {
                        // Mode 1 opens the door with flags 4 instead of 68.
                        if (a.UnitMechs.Count != 0) OpenDoor("sdoorb", 438, 286, 4, _registerLaunch, 49203u);
                        else _noMech?.Play();
                    }
                    else if (_finished != null && !_finished.Playing) _finished.Play();
                }
                else if (region == 1 && s.MouseClicked)
                {
                    // The terminal sound plays to its end before the screen leaves: with 49190
                    // when registered, otherwise 49171.
                    s.BlockUntilEnd(_terminal);
                    ev = a.Registered ? 49190u : 49171u;
                }
                else if (region == 2 && s.MouseClicked)
                {
                    if (a.Registered)
                    {
                        var close = new ShellAnim(s.Anims, "sdoora", 95, 259, 68, 1000);
                        _office.Play();
                        close.Show();
                        // Unlike the terminal, the office door does not set ev; it hands 49178 to
                        // HoldUntilEnd together with the animation.
                        s.HoldUntilEnd(close, 49178u);
                    }
                    else _notRegistered?.Play();
                }
            }
            if (ev == Mw2Ev.Tick) return;
            _regions.Dispose(); _regions = null;
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            // Every sound field is released, skipping the null ones, before the event is posted
            // with 49180 and Tick is unregistered.
            foreach (var sound in new[] { _ambient, _office, _registerLaunch, _terminal, _finished, _notRegistered, _noMech, _chat, _register })
                sound?.Release();
            s.Post(ev, 49180u);
            s.Unregister();
        }

        private static void OpenDoor(string name, int x, int y, uint flags, ShellSound sound, uint msg)
        {
            var anim = new ShellAnim(_s.Anims, name, x, y, flags, 1000);
            anim.Show();
            sound?.Play();
            _s.HoldUntilEnd(anim, msg);
        }

        /// <summary>Plays a randomly picked chatter sound whenever the previous one has ended, unless the
        /// registration prompt is still playing.</summary>
        private static void Chat()
        {
            if (_register != null && _register.Playing) return;
            if (_chat != null)
            {
                if (_chat.Playing) return;
                _chat.Release();
                _chat = null;
            }
            // Rand() modulo 25 can pick any of the 25 slots.
            int pick = Chatter[_s.Rand() % 25];
            if (pick == 1) return;
            _chat = Sound(pick, pick < 10 ? 5 : 15);
            _chat.Play();
        }
    }
}
