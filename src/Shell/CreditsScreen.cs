/*
 * Shows the credits picture with sixteen clickable names and an EXIT strip, using the same Open,
 * Tick and teardown pattern as the biography page. Open may play an arrival voice, then loads the
 * background and the select sound, builds the click regions and registers Tick. On a tick with a
 * click, Tick maps the region hit to an event. Region 16 leaves, and any other region stores its
 * index in SelectedIndex for the biography page. Any non-tick event ends the screen and posts it
 * with EvContinue.
 */
#nullable enable
using MW2.Formats;
using UnityEngine;

#pragma warning disable CS1591

namespace MW2.Shell
{
    /// <summary>
    /// The credits page of the shell menu: the team over the shell background, each
    /// name clickable to open that person's biography, and EXIT to leave.
    /// </summary>
    public static class CreditsScreen
    {
        const uint EvTick = Mw2Ev.Tick;
        const uint EvContinue = 49176;
        const uint EvMsg23C3 = 49179;
        const uint EvCreditsRetn = 49208;

        /// <summary>The clickable names, in biography order, and EXIT last.</summary>
        static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry( 50, 300,  70, 320, 274, 125, "ALAN REEVE"),
            new ShellRegions.Entry(110, 270, 130, 290, 274, 125, "BORIS LANE"),
            new ShellRegions.Entry(155, 267, 170, 280, 274, 125, "CARL ODELL"),
            new ShellRegions.Entry(175, 260, 190, 275, 274, 125, "DEREK HOLT"),
            new ShellRegions.Entry(195, 250, 206, 260, 274, 125, "EVAN PRICE"),
            new ShellRegions.Entry(212, 235, 225, 250, 274, 125, "FRED MARSH"),
            new ShellRegions.Entry(236, 230, 255, 250, 274, 125, "GARY NOLAN"),
            new ShellRegions.Entry(262, 230, 283, 250, 274, 125, "HUGO BRANT"),
            new ShellRegions.Entry(305, 220, 330, 250, 274, 125, "IVAN COLE"),
            new ShellRegions.Entry(375, 215, 400, 240, 274, 125, "JOEL WARD"),
            new ShellRegions.Entry(410, 215, 430, 240, 274, 125, "KARL DUNN"),
            new ShellRegions.Entry(480, 250, 500, 275, 274, 125, "LENA ROSS"),
            new ShellRegions.Entry(580, 200, 610, 230, 274, 125, "MILO GRANT"),
            new ShellRegions.Entry(200, 335, 225, 360, 274, 125, "NINA PAGE"),
            new ShellRegions.Entry(240, 365, 270, 400, 274, 125, "OTTO REID"),
            new ShellRegions.Entry(190, 400, 210, 425, 274, 125, "PAUL VANCE"),
            // "EXIT": the strip along the top.
            new ShellRegions.Entry(0, 0, 640, 30, 315, 20, "EXIT"),
        };

        /// <summary>
        /// Open sets these and Tick's teardown releases them.
        /// </summary>
        static Mw2Shell _shell = null!;
        static ShellRegions _regions = null!;
        static ShellSound _select = null!, _arrival = null!;

        /// <summary>The index of the name last clicked.</summary>
        public static int SelectedIndex { get; private set; }

        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            // The reset leaves nothing to release on visits where the arrival voice does not play.
            _arrival = null!;
            shell.Anims.Clear();
            // The arrival voice plays when the career holds that message.
            if (shell.Career.Msg23C3 == EvMsg23C3)
            {
                // The voice plays only when the career's stored message equals the same value this
                // screen posts on EXIT.
                _arrival = Sound(121, 50);
                _arrival.Play();
            }
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(48)));
            _select = Sound(54, 50);
            _regions = new ShellRegions(shell.Surface, shell.Font6, false, Spots, () => true);
            shell.FlushKeys();
            shell.Register(Tick);
        }

        static ShellSound Sound(int record, int volume)
        {
            ShellSound sound = new ShellSound(_shell.gameObject, _shell.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        static void Tick(uint ev)
        {
            Mw2Shell shell = _shell;
            if (ev == EvTick)
            {
                shell.TickCounter++;
                shell.Anims.Step();
                // Only a hit of 0 or more is acted on, so a click outside every region changes
                // nothing.
                int hit = _regions.Hit(shell.MouseX, shell.MouseY);
                if (shell.MouseClicked)
                {
                    // 16 is the EXIT entry, the last of the 17 spots.
                    if (hit == 16) ev = EvMsg23C3;   // "EXIT"
                    else if (hit >= 0)
                    {
                        // The select sound plays to its end before the screen leaves.
                        shell.BlockUntilEnd(_select);
                        // For example, clicking the fourth name stores 3, and the biography page
                        // reads Biographies[3].
                        SelectedIndex = hit;
                        ev = EvCreditsRetn;
                    }
                }
            }
            // Ticks without a valid click keep the screen open.
            if (ev == EvTick) return;
            _regions.Dispose();
            _regions = null!;
            shell.Anims.Clear();
            shell.Surface.DrawAfter.Clear();
            shell.Surface.DrawBefore.Clear();
            _select?.Release();
            // _arrival is null when no voice played.
            _arrival?.Release();
            shell.Unregister();
            // ev is EvMsg23C3 after EXIT, EvCreditsRetn after a name, or whatever other event
            // arrived.
            shell.Post(ev, EvContinue);
        }
    }
}
