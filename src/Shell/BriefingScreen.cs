/*
 * Runs the pre-launch briefing as a shell callback. Open clears every static field, loads the
 * background and button animations, and disables regions according to the career mode. It then
 * builds up to two typed pages, or a notice page when no briefing can be given, and registers
 * Tick. Tick handles each event: on a plain tick it steps animations, types text, matches the
 * cheat word and turns a click on a region into a page switch, a news flic, a launch check or an
 * exit. Any other event, including one a click produces, tears everything down and posts that
 * event with Mw2Ev.BriefingDone.
 */
namespace MW2.Shell;

using System.Collections.Generic;
using UnityEngine;
using MW2;

/// <summary>The pre-launch briefing: the mission picture beside the typed briefing pages, a page
/// switch, and a news flic played in the picture's place until it ends. Launch checks the crew
/// against the drop ship's slots.</summary>
public static class BriefingScreen
{
    /// <summary>
    /// Posted when the exit region is clicked, in place of a launch.
    /// </summary>
    const uint ExitEvent = 49206;

    /// <summary>
    /// Tick's switch uses each entry's zero-based position, while the trailing labels count from
    /// one. So "2 page switch" is case 1, news is case 3, launch is case 4, exit is case 6 and
    /// cheat is case 7.
    /// </summary>
    static readonly ShellRegions.Entry[] Spots =
    {
        new ShellRegions.Entry(212, 0, 423, 40),
        new ShellRegions.Entry(104, 416, 275, 470),  // 2 page switch
        new ShellRegions.Entry(400, 314, 600, 359),
        new ShellRegions.Entry(447, 257, 548, 300),  // 4 news
        new ShellRegions.Entry(338, 423, 503, 471),  // 5 launch
        new ShellRegions.Entry(400, 360, 600, 405),
        new ShellRegions.Entry(504, 427, 600, 473),  // 7 exit
        new ShellRegions.Entry(20, 20, 35, 35),      // 8 cheat
    };
    /// <summary>"MERCS": typed in full, posts the cheat event.</summary>
    static readonly char[] Cheat = { 'M', 'E', 'R', 'C', 'S' };

    static Mw2Shell _s;
    static ShellRegions _regions;
    static ShellSound _click, _ambient, _backSound;
    static ShellAnim _picture, _viewButton, _pageButton, _launchButton, _backButton, _news;
    static ShellTextPage _page0, _page1, _current;
    /// <summary>
    /// _second is true while _page1 is on screen. _canLaunch becomes true only when a real briefing
    /// was built, and it gates both the news flic and launching.
    /// </summary>
    static bool _second, _canLaunch;
    /// <summary>
    /// Counts how many letters of Cheat in a row have been typed so far, from 0 to 4.
    /// </summary>
    static int _cheat;
    static byte[] _remap11, _largeRemap;
    /// <summary>
    /// Texts shown on the notice path, kept here so Tick can hide them when the screen closes.
    /// </summary>
    static readonly List<ShellText> Notes = new List<ShellText>();

    public static void Open(Mw2Shell s)
    {
        _s = s;
        var career = s.Career;
        career.Byte23B7 = false;
        // The fields are static and outlive a previous opening, so every reference is cleared
        // before this session builds its own.
        _news = null;
        _backButton = _launchButton = _pageButton = _viewButton = null;
        _picture = null;
        _current = _page1 = _page0 = null;
        _second = _canLaunch = false;
        _cheat = 0;
        Notes.Clear();
        _remap11 = ShellSurface.MakeRemap(17);
        _largeRemap = _remap11;
        s.Anims.Clear();
        s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(37)));
        _click = Sound(53);
        // The picture exists only when the career string is non-empty. Otherwise _picture stays
        // null, which is why every later use is null-conditional.
        if (career.Str(438, 16).Length > 0)
            _picture = new ShellAnim(s.Anims, career.Str(438, 16), 355, 22, 104, 1000);
        _viewButton = new ShellAnim(s.Anims, "lbav", 456, 264, 33, 1000);
        _pageButton = new ShellAnim(s.Anims, "lbas", 114, 422, 33, 1000);
        // Kept local and stored in _launchButton only on the briefing path, so on the notice path
        // the launch button is never shown.
        var launch = new ShellAnim(s.Anims, "lbal", 351, 433, 33, 1000);
        _backButton = new ShellAnim(s.Anims, "lbbe", 510, 440, 33, 1000);
        _backButton.Show();
        _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
        bool missionDone = false;
        // Mode 0 disables the "3" spot. Mode 1 also disables launch and reads Finished239D. Mode 2
        // disables the "3" spot and exit. Any other mode leaves every region enabled.
        if (career.Mode == 0) _regions.Disable(2);
        else if (career.Mode == 1)
        {
            missionDone = career.Finished239D;
            _regions.Disable(5); _regions.Disable(2);
        }
        else if (career.Mode == 2) { _regions.Disable(2); _regions.Disable(6); }

        var built = ShellBriefing.BuildPages(s.Data, ShellBriefing.ResourceName(career.Mission),
            career, "", s.Font11, s.Font7, 34, 29, 301, 370);
        // Falls back to an empty page so that _page0, and therefore _current, is never null.
        _page0 = built.Count > 0 ? built[0] : new ShellTextPage(s.Font11, s.Font7, 0, 0, 100, 100);
        if (built.Count > 1) _page1 = built[1];

        bool hasMech = career.PlayerHasMech();
        // Both built pages are replaced by a single notice page, and _canLaunch stays false.
        if (missionDone || !hasMech)
        {
            // No briefing possible: a notice instead, launch disabled.
            _page0 = new ShellTextPage(s.Font11, s.Font7, 34, 29, 301, 370);
            _page1 = null;
            Note(s.Font7, "IN DOCK", 464, 126);
            if (missionDone)
                _page0.Layout("You must choose a contract before proceeding to your next destination."
                    + "  Proceed to the office, log on to the computer and c", 0);
            if (!hasMech)
                Note(s.Font7, "PLAYER MUST BE ASSIGNED A MECH", 46, 92);
            // When Byte23A2 is set, the title spot and launch are disabled. Otherwise launch is
            // disabled and exit is enabled again, undoing mode 2's Disable(6).
            if (career.Byte23A2) { _regions.Disable(0); _regions.Disable(4); }
            else { _regions.Disable(4); _regions.Enable(6); }
        }
        else
        {
            _canLaunch = true;
            _launchButton = launch;
            _picture?.Show();
            _pageButton.Show();
            _viewButton.Show();
        }
        // Each existing page gets its own typing sound at the default volume, set to loop. Tick
        // stops these sounds when a news flic starts and releases them on close.
        foreach (var page in new[] { _page0, _page1 })
            if (page != null)
            {
                page.Create(s.Surface, _remap11, _largeRemap);
                page.TypeSound = Sound(50, -1);
                page.TypeSound.LoopForever();
            }
        s.FlushKeys();
        _current = _page0;
        // Typing always begins on the first page.
        _current.StartTyping();
        _launchButton?.Show();
        // The ambient loop runs at volume 30. Tick stops it for a news flic and restarts it once
        // the flic is gone.
        _ambient = Sound(64, 30);
        _ambient.LoopForever();
        _ambient.Play();
        _backSound = Sound(57, 50);
        // From here on the shell feeds every event to Tick until Tick unregisters.
        s.Register(Tick);
    }

    static ShellSound Sound(int record, int volume = -1)
    {
        var sound = new ShellSound(_s.gameObject, _s.Db, record);
        // A negative volume, the default, leaves the sound at its own level.
        if (volume >= 0) sound.SetVolume(volume);
        return sound;
    }

    static void Note(ShellFont font, string text, int x, int y)
    {
        // Drawn with the screen's shared remap table and recorded in Notes for removal on close.
        var text1 = new ShellText(_s.Surface, font, text, x, y, _remap11);
        text1.Show(1);
        Notes.Add(text1);
    }

    static void Tick(uint ev)
    {
        var s = _s;
        var career = s.Career;
        if (ev == Mw2Ev.Tick)
        {
            // A finished news flic puts the picture back.
            if (_news != null && !_news.Running)
            {
                _news.Hide(); s.Anims.Step(); _news.Destroy(); _news = null;
                _picture?.Show();
            }
            s.Anims.Step(); _current?.Advance();
            // Each typed character is upper-cased and compared with the next cheat letter. A match
            // advances the count, and the fifth match turns this tick into the cheat event. A
            // mismatch resets the count to 0 even when the character is 'M', so "MMERCS" never
            // completes but "mercs" does.
            foreach (char ch in Input.inputString)
                if (char.ToUpperInvariant(ch) == Cheat[_cheat])
                {
                    if (++_cheat > 4) { ev = Mw2Ev.ShipViewerCheat; _cheat = 0; }
                }
                else _cheat = 0;
            int hit = _regions.Hit(s.MouseX, s.MouseY);
            // Clicks are handled only while ev is still a plain tick, so a cheat finished in the
            // same tick takes priority.
            if (s.MouseClicked && ev == Mw2Ev.Tick)
                switch (hit)
                {
                    case 1:
                        if (_page1 == null) break;
                        // Frame 1 marks the second page. For example, with _second false, the
                        // button goes to frame 1, _page1 starts typing and _second becomes true.
                        _pageButton.SetFrame(_second ? 0 : 1); s.Anims.Step();
                        _current.Hide(); _current = _second ? _page0 : _page1; _current.StartTyping();
                        _second = !_second;
                        break;
                    case 3:
                        if (!_canLaunch) break;
                        _viewButton.SetFrame(1); s.Anims.Step(); _viewButton.SetFrame(0);
                        // The picture is hidden even when the click is then ignored because a flic
                        // is already running.
                        _picture?.Hide();
                        // An empty flic name is replaced with "nodata" before the flic is created.
                        if (career.NewsFlic.Length == 0) career.SetStr(374, "nodata");
                        if (_news != null && _news.Running) break;
                        _ambient?.Stop(); _page0.TypeSound?.Stop(); _page1?.TypeSound?.Stop();
                        _news = new ShellAnim(s.Anims, career.NewsFlic, 377, 26, 36, 1000);
                        _news.Show();
                        break;
                    case 4:
                        _launchButton?.SetFrame(1); s.Anims.Step();
                        // Launch is refused when the crew outnumbers the drop ship's slots, for
                        // example 5 crew against 4 slots. The button is then returned to frame 0
                        // after the dialog.
                        if (career.CrewCountForLaunch() > career.DropShipSlots)
                        {
                            s.Dialog($"You can assign only {career.DropShipSlots} starmates|for this mission#Ok");
                            _launchButton?.SetFrame(0);
                        }
                        else
                        {
                            s.BlockUntilEnd(_click);
                            // The click sound finishes first. Launch is posted only on the
                            // briefing path.
                            if (_canLaunch) ev = Mw2Ev.LaunchMission;
                        }
                        break;
                    case 6:
                        _backButton.SetFrame(1); s.Anims.Step();
                        // The exit sound plays to its end before the screen closes.
                        s.BlockUntilEnd(_backSound);
                        ev = ExitEvent;
                        break;
                    case 7:
                        // Clicking the small cheat spot has the same effect as typing the word.
                        ev = Mw2Ev.ShipViewerCheat; _cheat = 0;
                        break;
                }
            // Resumes the ambient loop once no flic is playing, after the flic stopped it.
            if (_news == null && _ambient != null && !_ambient.Playing) _ambient.Play();
        }
        // From here on a non-tick event closes the screen. Regions, pages, typing sounds, notes,
        // animations and draw hooks are all released before the event is posted.
        if (ev == Mw2Ev.Tick) return;
        _regions.Dispose(); _regions = null;
        _page0?.Hide(); _page1?.Hide();
        _page0?.TypeSound?.Release(); _page1?.TypeSound?.Release();
        foreach (var text in Notes) text.Hide();
        Notes.Clear();
        _backSound?.Release();
        s.Anims.Clear();
        _ambient?.Release(); _click?.Release();
        s.Surface.DrawAfter.Clear(); s.Surface.DrawBefore.Clear();
        s.Post(ev, Mw2Ev.BriefingDone);
        s.Unregister();
    }
}
