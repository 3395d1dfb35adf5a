/*
 * Shows the finance report as text typed out in a page over a background. Career.Byte23B9 selects
 * both the background and the exit button animation. Open reads the report, lays out the page,
 * flushes keys and registers Tick. Each tick advances the typing. An exit click counts only when
 * Career.Mode is 1; it then waits for the exit sound and posts 49206 or 49185, depending on
 * Byte23B9, after tearing the screen down.
 */
namespace MW2.Shell
{
    public static class FinanceScreen
    {
        private static Mw2Shell _shell;
        private static ShellRegions _regions;
        private static ShellSound _exit;
        private static ShellTextPage _page;

        private static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(500,432,602,472)
        };

        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(
                shell.Career.Byte23B9 ? 46 : 30)));
            new ShellAnim(shell.Anims, shell.Career.Byte23B9 ? "occfe" : "ocbfe",
                510, 440, 33, 0).Show();
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots,
                () => true);
            _exit = new ShellSound(shell.gameObject, shell.Db, 57);
            _exit.SetVolume(30);
            ShowReport(FinanceReport.Read(shell.Career, shell.Data.Tables));
            shell.FlushKeys();
            shell.Register(Tick);
        }

        private static void ShowReport(FinanceReport r)
        {
            // The page covers a 407 by 291 area at (180, 109).
            _page = new ShellTextPage(_shell.Font11, _shell.Font7, 180, 109, 407, 291);
            string text = FinanceReport.PageText(r, _shell.Career, _shell.Font11, _shell.Font7);
            _page.Layout(text, 0);
            _page.Create(_shell.Surface, ShellSurface.MakeRemap(17), ShellSurface.MakeRemap(68));
            _page.StartTyping();
        }

        private static void Tick(uint ev)
        {
            Mw2Shell s = _shell;
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                _page?.Advance();
                // Only region 0, the single exit spot, is tested.
                if (s.MouseClicked && _regions.Hit(s.MouseX, s.MouseY) == 0 && s.Career.Mode == 1)
                {
                    s.BlockUntilEnd(_exit);
                    ev = (uint)(s.Career.Byte23B9 ? 49206 : 49185);
                }
            }
            if (ev == Mw2Ev.Tick)
                return;

            // Cleanup runs only once the event is no longer a tick; the screen unregisters before
            // posting the event on.
            _page?.Hide();
            _page = null;
            _regions.Dispose();
            _regions = null;
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _exit?.Release();
            s.Unregister();
            s.Post(ev, 49184);
        }
    }
}
