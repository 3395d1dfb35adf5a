/*
 * Shows one biography page and waits for EXIT. Open clears the shell's animations and loads the
 * background. It builds a single EXIT click region with its button animation and loads the click
 * and typing sounds. It picks the text key by CreditsScreen.SelectedIndex, starts the typing and
 * registers Tick with the shell. Tick drives the animation and typing on each tick event, while a
 * click on EXIT, or any other event, tears the page down and posts back to the credits.
 */
#nullable enable
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

#pragma warning disable CS1591

namespace MW2.Shell
{
    /// <summary>
    /// A team member's biography page, opened from the credits: the text types itself
    /// out over the shell background with a looping typing sound, and a click on EXIT
    /// returns to the credits.
    /// </summary>
    public static class CreditsBioScreen
    {
        const uint EvTick = Mw2Ev.Tick;
        /// <summary>
        /// Tick turns a click on EXIT into this event before the teardown.
        /// </summary>
        const uint EvCancel = 49176;
        const uint EvCreditsRetn = 49208;

        /// <summary>The biography text keys, one per clickable name.</summary>
        static readonly string[] Biographies = { "CREW01BIO", "CREW02BIO", "CREW03BIO",
            "CREW04BIO", "CREW05BIO", "CREW06BIO", "CREW07BIO", "CREW08BIO", "CREW09BIO",
            "CREW10BIO", "CREW11BIO", "CREW12BIO", "CREW13BIO", "CREW14BIO", "CREW15BIO", "CREW16BIO" };

        /// <summary>The EXIT button's click region.</summary>
        static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(501, 431, 602, 473, 0, 0, ""),
        };

        /// <summary>
        /// Open sets these fields and Tick's teardown clears them, so only one page can run at a
        /// time.
        /// </summary>
        static Mw2Shell _shell = null!;
        static ShellRegions _regions = null!;
        static ShellAnim _exitButton = null!;
        static ShellSound _exitSound = null!, _typing = null!;
        static ShellTextPage _page = null!;

        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(33)));
            _regions = new ShellRegions(shell.Surface, shell.Font6, false, Spots, () => true);
            _exitButton = new ShellAnim(shell.Anims, "ocbce", 510, 440, 33u, 0);
            _exitButton.Show();
            _exitSound = Sound(57, 50);
            _typing = Sound(50, 10);
            // The typing sound loops until it is released in the teardown.
            _typing.LoopForever();
            // SelectedIndex indexes Biographies directly. CreditsScreen sets it only from its 16
            // name regions, which match the 16 keys here.
            int pilot = CreditsScreen.SelectedIndex;
            List<ShellTextPage> pages = ShellBriefing.BuildPages(shell.Data, Biographies[pilot],
                shell.Career, "",
                shell.Font11, shell.Font7, 47, 65, 549, 286);
            // When BuildPages returns no pages, an empty page with the same layout is used, so the
            // calls on _page below still work.
            _page = pages.Count > 0 ? pages[0] : new ShellTextPage(shell.Font11, shell.Font7, 47, 65, 549, 286);
            _page.Create(shell.Surface, ShellSurface.MakeRemap(22),
                ShellSurface.MakeRemap(17));
            _page.TypeSound = _typing;
            _page.StartTyping();
            // Keys pressed on the credits page are flushed so they are not read here.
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
                _page.Advance();
                // Region 0 is the only spot, the EXIT button.
                int hit = _regions.Hit(shell.MouseX, shell.MouseY);
                if (shell.MouseClicked && hit == 0)
                {
                    // Stepping once more shows the lit frame while the click sound plays to its
                    // end.
                    _exitButton.SetFrame(1);          // the EXIT button lit
                    shell.Anims.Step();
                    shell.BlockUntilEnd(_exitSound);
                    ev = EvCancel;
                }
            }
            if (ev == EvTick) return;
            // The teardown runs for any event that is not a tick, so the shell can also end the
            // page.
            _page.Hide();
            _page = null!;
            _regions.Dispose();
            _regions = null!;
            shell.Anims.Clear();
            shell.Surface.DrawAfter.Clear();
            shell.Surface.DrawBefore.Clear();
            _exitSound?.Release();
            _typing?.Release();
            shell.Unregister();
            // ev is EvCancel after an EXIT click, or whatever other event arrived.
            shell.Post(ev, EvCreditsRetn);   // back to the credits
        }
    }
}
