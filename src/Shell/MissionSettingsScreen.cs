/*
 * Runs the instant-action settings picture, where three difficulty buttons, three mission-type
 * buttons and a planet cycler write each choice straight into InstantAction.Params. Open loads the
 * sounds, background and button animations, builds the click regions, shows the current Params by
 * setting the matching buttons to frame 1, and then registers Tick with the shell. Tick steps the
 * animations, maps a click to a region index and updates Params. Any non-tick event, including the
 * one the exit button sets, goes to Leave, which releases everything once and posts the event on.
 * All state is held in static fields, so only one copy of the screen can be open at a time.
 */
using System;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    // The instant-action settings screen, where a pilot picks the planet, difficulty and type of the next
    // mission. The selections are not mirrored here: they are written straight into InstantAction.Params.
    public static class MissionSettingsScreen
    {
        /// <summary>
        /// The position of each entry is the hit index that Tick switches on, so reordering entries
        /// changes which action a click triggers.
        /// </summary>
        static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(500, 430, 602, 474, 0, 0, ""),    // exit
            new ShellRegions.Entry(148, 430, 354, 474, 0, 0, ""),    // disabled
            new ShellRegions.Entry(178, 71, 241, 105, 0, 0, ""),
            new ShellRegions.Entry(178, 55, 243, 91, 0, 0, ""),      // difficulty 1
            new ShellRegions.Entry(244, 55, 307, 91, 0, 0, ""),      // difficulty 2
            new ShellRegions.Entry(308, 55, 372, 91, 0, 0, ""),      // difficulty 3
            new ShellRegions.Entry(178, 92, 268, 126, 0, 0, ""),     // type 1
            new ShellRegions.Entry(269, 92, 357, 126, 0, 0, ""),     // type 2
            new ShellRegions.Entry(358, 92, 447, 126, 0, 0, ""),     // type 3
            new ShellRegions.Entry(188, 127, 280, 162, 0, 0, ""),    // next planet
        };

        static Mw2Shell _s;
        static ShellRegions _regions;
        static ShellSound _ambient, _exit, _click;
        static ShellAnim _exitButton;
        /// <summary>
        /// Slot i holds the button for value i + 1 of Difficulty or Type, and frame 1 marks the
        /// selected button.
        /// </summary>
        static readonly ShellAnim[] _difficulty = new ShellAnim[3], _type = new ShellAnim[3];
        static ShellText _planet;
        /// <summary>
        /// Only the next-planet spot changes this index, and only forwards.
        /// </summary>
        static int _index;                     // 0..14, the selected planet
        /// <summary>
        /// Set by Leave so that a second non-tick event cannot release the regions and sounds
        /// again; Open resets it.
        /// </summary>
        static bool _closed;

        /// <summary>
        /// Callers keep i within 0..14, the only range the screen ever uses.
        /// </summary>
        static string Planet(int i) { return _s.Data.Tables.Instant.Planets[i].Name; }

        public static void Open(Mw2Shell s)
        {
            _s = s; _closed = false;
            s.Anims.Clear();
            _ambient = Sound(55, 30);
            _ambient.LoopForever();
            _ambient.Play();
            _exit = Sound(57, 30);
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(22)));
            _click = Sound(53, 50);
            _exitButton = Button("iabexit", 510, 440, 33);
            _difficulty[0] = Button("laaeasy", 183, 62, 33);
            _difficulty[1] = Button("laamed", 247, 62, 33);
            _difficulty[2] = Button("laahard", 311, 62, 33);
            _type[0] = Button("laadest", 183, 98, 33);
            _type[1] = Button("laadefd", 272, 98, 33);
            _type[2] = Button("laarecn", 361, 98, 33);
            Button("solarsys", 88, 193, 40);
            Button("ships", 356, 193, 40);
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            _regions.Disable(1);
            // A planet that is not in the table shows the first one.
            _index = 0;
            string p = InstantAction.Params.Planet;
            // The match is exact string equality, and only the first 15 table entries are
            // searched.
            for (int i = 0; i < 15; i++) if (Planet(i) == p) { _index = i; break; }
            ShowPlanet();
            RandomMissionParams prm = InstantAction.Params;
            // A value outside 1..3 lights no button. For example, Difficulty 2 sets _difficulty[1]
            // to frame 1.
            if (prm.Difficulty >= 1 && prm.Difficulty <= 3) _difficulty[prm.Difficulty - 1].SetFrame(1);
            if (prm.Type >= 1 && prm.Type <= 3) _type[prm.Type - 1].SetFrame(1);
            // Registered last, because Tick uses the regions and buttons built above.
            s.Register(Tick);
        }

        static ShellSound Sound(int record, int volume)
        {
            ShellSound snd = new ShellSound(_s.gameObject, _s.Db, record);
            snd.SetVolume(volume);
            return snd;
        }

        static ShellAnim Button(string name, int x, int y, uint flags)
        {
            ShellAnim a = new ShellAnim(_s.Anims, name, x, y, flags);
            a.Show();
            return a;
        }

        // The selected planet's name, printed at (205, 134).
        static void ShowPlanet()
        {
            // The old name is hidden before a new text object replaces it.
            if (_planet != null) _planet.Hide();
            _planet = new ShellText(_s.Surface, _s.Font7, Planet(_index), 205, 134, ShellSurface.MakeRemap(22));
            _planet.Show(1);
        }

        static void Tick(uint ev)
        {
            Mw2Shell s = _s;
            RandomMissionParams p = InstantAction.Params;
            if (ev == Mw2Ev.Tick)
            {
                s.Anims.Step();
                // Without a click, hit is -1, which matches no case.
                int hit = s.MouseClicked ? _regions.Hit(s.MouseX, s.MouseY) : -1;
                switch (hit)
                {
                    case 0:
                        // The button first, then the exit sound is played to its end.
                        _exitButton.SetFrame(1);
                        // An extra step draws the pressed frame before BlockUntilEnd holds the
                        // screen for the sound.
                        s.Anims.Step();
                        s.BlockUntilEnd(_exit);
                        // Replacing ev makes the check after the switch leave the screen with this
                        // event.
                        ev = 49193;
                        break;
                    case 3:
                    case 4:
                    case 5:
                        // hit - 3 picks the button and hit - 2 gives the 1-based value. For
                        // example, spot 4 lights only _difficulty[1] and stores Difficulty 2.
                        for (int i = 0; i < 3; i++) _difficulty[i].SetFrame(i == hit - 3 ? 1 : 0);
                        p.Difficulty = hit - 2;
                        _click.Play();
                        break;
                    case 6:
                    case 7:
                    case 8:
                        // Same scheme with an offset of 6: spot 8 lights only _type[2] and stores
                        // Type 3.
                        for (int i = 0; i < 3; i++) _type[i].SetFrame(i == hit - 6 ? 1 : 0);
                        p.Type = hit - 5;
                        _click.Play();
                        break;
                    case 9:
                        // The index is incremented and then wrapped, so a click at 14 gives 0.
                        if (++_index > 14) _index = 0;
                        // Open only reads the planet name; here the new choice is written back
                        // into Params.
                        p.Planet = Planet(_index);
                        _click.Play();
                        ShowPlanet();
                        break;
                }
            }
            // Any event other than Mw2Ev.Tick leaves the screen, including the 49193 set by the exit
            // button.
            if (ev != Mw2Ev.Tick) Leave(ev);
        }

        // Releases the regions, the text, the animations and the sounds, then passes the event on.
        static void Leave(uint ev)
        {
            // Makes Leave run at most once per Open.
            if (_closed) return;
            _closed = true;
            Mw2Shell s = _s;
            _regions.Dispose();
            _regions = null;
            if (_planet != null) _planet.Hide();
            _planet = null;
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _ambient.Release();
            _exit.Release();
            _click.Release();
            // The event is posted with a second code before Tick is unregistered.
            s.Post(ev, 49201);
            s.Unregister();
        }
    }
}
