/*
 * Runs the office hub picture. Open loads the background, plays the door closing when arriving
 * back from the starport, starts the monitor and star-map animations and builds five click areas,
 * switching off the first and the last. On a click, Tick either shows a door animation and hands
 * it to HoldUntilEnd with the event for the next screen, or waits for the computer sound and
 * leaves. Leaving disposes the regions, clears animations and draw lists, releases the sounds,
 * unregisters Tick and posts the event.
 */
using UnityEngine;

namespace MW2.Shell
{
    // The office: five sensitive areas over the 640x480 picture, with the monitor and the star map
    // animating on arrival. The two doors animate before their screens are entered; the computer plays
    // its sound first. The first and the last area are switched off.
    public static class OfficeScreen
    {
        /// <summary>
        /// Each entry holds a click rectangle, a label position and the label. The index is the hit
        /// value in Tick, which acts on 1 to 3.
        /// </summary>
        static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(538, 102, 639, 297, 532, 83, "DUTY ROSTER"),
            new ShellRegions.Entry(417, 183, 500, 385, 449, 149, "MECH BAY"),
            new ShellRegions.Entry(89, 160, 210, 354, 112, 147, "STARPORT"),
            new ShellRegions.Entry(138, 355, 319, 463, 278, 339, "COMPUTER"),
            new ShellRegions.Entry(230, 164, 436, 311, 292, 122, "STAR CHART"),
        };

        static Mw2Shell _shell;
        static ShellRegions _regions;
        /// <summary>
        /// _arrivalSound stays null unless the door-closing arrival plays.
        /// </summary>
        static ShellSound _doorSound, _computerSound, _arrivalSound;

        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            _arrivalSound = null;
            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(15)));
            // Back from the starport: its door shuts behind the player.
            if (shell.Career.Msg23C3 == 49180)
            {
                new ShellAnim(shell.Anims, "offdoorc", 103, 194, 68, 1000).Show();
                _arrivalSound = Sound(67, 25);
                _arrivalSound.Play();
            }
            new ShellAnim(shell.Anims, "omon", 156, 363, 40, 1000).Show();
            new ShellAnim(shell.Anims, "starmap", 263, 296, 40, 1000).Show();
            _doorSound = Sound(67, 40);
            _computerSound = Sound(62, 55);
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
            _regions.Disable(0);
            _regions.Disable(4);
            shell.FlushKeys();
            shell.Register(Tick);
        }

        static ShellSound Sound(int record, int volume)
        {
            ShellSound snd = new ShellSound(_shell.gameObject, _shell.Db, record);
            snd.SetVolume(volume);
            return snd;
        }

        static void Tick(uint ev)
        {
            Mw2Shell s = _shell;
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                // Computed every tick, but used only when there is a click.
                int hit = _regions.Hit(s.MouseX, s.MouseY);
                if (s.MouseClicked)
                {
                    if (hit == 1)
                    {
                        ShellAnim door = new ShellAnim(s.Anims, "offdoorb", 427, 157, 68, 1000);
                        door.Show();
                        _doorSound.Play();
                        // The door animation decides when to leave, so returning here skips the
                        // cleanup below on this tick.
                        s.HoldUntilEnd(door, 49179);
                        return;
                    }
                    if (hit == 2)
                    {
                        ShellAnim door = new ShellAnim(s.Anims, "offdoora", 103, 194, 68, 1000);
                        door.Show();
                        _doorSound.Play();
                        s.HoldUntilEnd(door, 49180);
                        return;
                    }
                    if (hit == 3)
                    {
                        s.BlockUntilEnd(_computerSound);
                        // The computer leaves only after its sound has played out.
                        ev = 49185;
                    }
                }
            }
            if (ev == Mw2Ev.Tick) return;
            _regions.Dispose();
            _regions = null;
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _doorSound?.Release();
            _computerSound?.Release();
            // The null check covers the case where no arrival took place.
            _arrivalSound?.Release();
            s.Unregister();
            s.Post(ev, 49178);
        }
    }
}
