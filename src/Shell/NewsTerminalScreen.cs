/*
 * Shows the career's news on the office terminal. Open loads the picture, buttons and sounds,
 * builds the text from a translation if one exists or else from the raw news, lays it into pages
 * and starts typing the first page. Tick advances the typing of the current page and, in the typed
 * career step, shows the letter animation once typing is done, then starts the ambient loop after
 * it ends. Page keys and the two scroll spots turn pages. Any non-tick event, including the exit
 * click, hides the pages, releases the sounds and regions and posts the event on.
 */
using System.Collections.Generic;
using System.Text;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    // The office's news terminal. The career's news text, with the names expanded, is laid out in pages
    // at (34,67,429,378) and typed out one page at a time; the scroll buttons and Page Up / Page Down turn
    // the pages.
    public static class NewsTerminalScreen
    {
        // Shown when the career has no news of its own.
        const string MissingNews = "The Comstar Newsfeed is temporarily unavailable. Thank you for your interest in this quality news service, but we are currently experiencing difficulties. Please try again later.";

        /// <summary>
        /// The position of each entry is the hit index used in Tick: 0 exits, 2 and 3 turn the
        /// page, and entry 1 triggers nothing.
        /// </summary>
        static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(510, 423, 621, 474, 0, 0, ""),    // exit
            new ShellRegions.Entry(493, 3, 623, 402, 0, 0, ""),
            new ShellRegions.Entry(400, 35, 424, 57, 0, 0, ""),      // page up
            new ShellRegions.Entry(427, 35, 451, 57, 0, 0, ""),      // page down
        };
        static ShellRegions _regions;

        static Mw2Shell _shell;
        static ShellSound _exitSound;
        static ShellSound _pageSound;
        static ShellSound _typing;
        static ShellSound _ambient;
        /// <summary>
        /// Exists only in the typed case, and is destroyed once it stops running.
        /// </summary>
        static ShellAnim _letter;
        /// <summary>
        /// Makes the letter Show only once per Open.
        /// </summary>
        static bool _letterShown;
        static List<ShellTextPage> _pages;
        /// <summary>
        /// The index into _pages of the page on screen.
        /// </summary>
        static int _page;

        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            _page = 0;
            _letter = null;
            _letterShown = false;
            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(36)));
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
            new ShellAnim(shell.Anims, "scrollu", 400, 35, 33).Show();
            new ShellAnim(shell.Anims, "scrolld", 427, 35, 33).Show();
            new ShellAnim(shell.Anims, "nsexit", 523, 438, 33).Show();
            _exitSound = Sound(57, 50);
            _pageSound = Sound(52, 50);
            // The typed-out news with the letter comes with this step of the career only.
            bool typed = shell.Career.StepType == 3 && shell.Career.Mode == 1;
            // In the typed case the ambient loop starts only after the letter animation has ended.
            _ambient = Sound(63, 1);
            _ambient.LoopForever();
            if (!typed) _ambient.Play();
            // Null outside the typed case, so the pages then type without sound.
            _typing = typed ? Sound(50, 10) : null;
            _typing?.LoopForever();
            // Created here but shown only once typing is done.
            if (typed) _letter = new ShellAnim(shell.Anims, "mletter", 0, 0, 4, 1000);
            string news = shell.Career.News;
            // News starting with this fixed line is replaced by MissingNews.
            if (news.StartsWith("None, why are you reading this?! Oops! Bug! Report me! Bzzzzzzzzz."))
                news = MissingNews;
            string translated = ShellBriefing.NewsTranslation(shell.Data, news);
            // A translation is expanded as a string. Otherwise the news is converted to ASCII
            // bytes, its names are expanded, and the result is decoded as Latin-1.
            _pages = BuildPages(translated != null
                    ? ShellBriefing.ExpandNames(translated, shell.Career, (string)null)
                    : ShellBriefing.Latin1(ShellBriefing.ExpandNames(Encoding.ASCII.GetBytes(news),
                        shell.Career, (string)null)),
                shell.Font11, shell.Font7);
            foreach (ShellTextPage page in _pages)
            {
                // Each page draws on the shell surface with two colour remaps and types with the
                // shared typing sound.
                page.Create(shell.Surface, ShellSurface.MakeRemap(17), ShellSurface.MakeRemap(68));
                page.TypeSound = _typing;
            }
            // Only the first page starts typing here; ChangePage starts each later page.
            if (_pages.Count > 0) _pages[0].StartTyping();
            shell.FlushKeys();
            shell.Register(Tick);
        }

        static ShellSound Sound(int record, int volume)
        {
            ShellSound snd = new ShellSound(_shell.gameObject, _shell.Db, record);
            snd.SetVolume(volume);
            return snd;
        }

        // Lays the text out page after page until a page takes nothing more or the text is used up.
        public static List<ShellTextPage> BuildPages(string text, ShellFont font, ShellFont large)
        {
            // A null text gives an empty list, which Tick treats as done.
            List<ShellTextPage> pages = new List<ShellTextPage>();
            if (text == null) return pages;
            int start = 0;
            do
            {
                ShellTextPage page = new ShellTextPage(font, large, 34, 67, 429, 378);
                // Layout returns the offset where the next page starts, or a negative one at the
                // end. For example, returns of 500 and then -1 give two pages. The page from each
                // call is always added, and a return equal to start ends the loop so it cannot
                // spin.
                int next = page.Layout(text, start);
                pages.Add(page);
                if (next == start) break;
                start = next;
            } while (start >= 0);
            return pages;
        }

        static void ChangePage(int direction)
        {
            int page = _page + direction;
            // A turn past either end is ignored, with no sound.
            if (page < 0 || page >= _pages.Count) return;
            _pages[_page].Hide();
            _page = page;
            _pageSound?.Play();
            // The page is typed out again from the start each time it is shown.
            _pages[_page].StartTyping();
        }

        static void Tick(uint ev)
        {
            Mw2Shell s = _shell;
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                // An empty page list counts as done.
                bool done = _pages.Count == 0 || _pages[_page].Advance();
                if (_letter != null)
                {
                    if (done && !_letterShown)
                    {
                        _letterShown = true;
                        _letter.Show();
                    }
                    if (!_letter.Running)
                    {
                        _letter.Destroy();
                        _letter = null;
                        _ambient?.Play();
                    }
                }
                // Computed every tick but used only when there is a click.
                int hit = _regions.Hit(s.MouseX, s.MouseY);
                // A press turns one page, however long the key is held.
                if (Input.GetKeyDown(KeyCode.PageUp)) ChangePage(-1);
                else if (Input.GetKeyDown(KeyCode.PageDown)) ChangePage(1);
                if (s.MouseClicked)
                {
                    if (hit == 0)
                    {
                        s.BlockUntilEnd(_exitSound);
                        // The new event makes the cleanup below run this tick.
                        ev = 49180;
                    }
                    else if (hit == 2) ChangePage(-1);
                    else if (hit == 3) ChangePage(1);
                }
            }
            // Everything below runs only when the screen is left.
            if (ev == Mw2Ev.Tick) return;
            foreach (ShellTextPage page in _pages) page.Hide();
            _typing?.Release();
            _typing = null;
            _ambient?.Release();
            _ambient = null;
            _regions.Dispose();
            _regions = null;
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _exitSound?.Release();
            _pageSound?.Release();
            s.Unregister();
            // Unlike Mission settings, the handler is unregistered before the event is posted.
            s.Post(ev, 49190);
        }
    }
}
