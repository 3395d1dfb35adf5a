/*
 * Runs the post-mission debriefing. Open reloads the career from the combat career file and works
 * out whether salvage can be offered. It may instead start an ejection or death flic and return
 * early. Otherwise it loads the mission report, builds up to two text pages, and lets Novice or
 * Regular pick the continue button before registering Tick. Tick draws the background on its first
 * pass, types the visible page and turns clicks into screen events. Any event other than a tick
 * goes to Leave, which releases everything and then either posts the event directly or runs the
 * bankruptcy, end-of-career, damage and landing checks before advancing the career. All state
 * lives in static fields, so Open must finish before Tick runs.
 */
namespace MW2.Shell;

using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Post-mission debriefing.  The mission report and career memory images are
/// loaded, the novice/regular continuation logic runs, one or two briefing
/// pages are laid out over the results background, and the mission file
/// advances the career (Debriefing).
/// </summary>
public static class DebriefScreen
{
    /// <summary>
    /// Each entry's index is the value Hit returns and the case Tick switches on. Region 1 has no
    /// case, region 5 is always disabled, and region 6 is disabled unless salvage is offered after
    /// a success.
    /// </summary>
    private static readonly ShellRegions.Entry[] Spots = {
        new ShellRegions.Entry(400, 314, 600, 359, 0, 0, ""),
        new ShellRegions.Entry(400, 360, 600, 405, 0, 0, ""),
        new ShellRegions.Entry( 50, 416, 220, 470, 0, 0, ""), // page toggle
        new ShellRegions.Entry(451, 423, 616, 471, 0, 0, ""), // hangar or briefing
        new ShellRegions.Entry(451, 423, 597, 471, 0, 0, ""), // replay
        new ShellRegions.Entry(504, 423, 600, 471, 0, 0, ""), // unused
        new ShellRegions.Entry(251, 423, 421, 471, 0, 0, ""), // salvage
    };

    private static Mw2Shell _s;
    private static Debriefing _d;
    private static ShellRegions _regions;
    private static ShellSound _click, _ambient;
    private static ShellAnim _firstButton, _secondButton, _hangar, _briefing, _replay, _back, _salvage, _picture, _continue;
    private static ShellTextPage _page0, _page1;
    /// <summary>
    /// _second says which page is showing. _unregister is cleared when a flic or a final screen
    /// takes over, so that Leave skips Unregister.
    /// </summary>
    private static bool _second, _firstTick, _salvageAvailable, _unregister;
    /// <summary>
    /// Holds the mission report's TeamByte38. A value of 2 counts as success (DBFS text, success
    /// pay, no replay), while Regular treats 0, 3 and 4 as failure.
    /// </summary>
    private static int _state;
    /// <summary>
    /// Alternates across calls to Open, so the first call plays the ejection or death flic and the
    /// next call goes on to the debrief.
    /// </summary>
    private static bool _flicShown;
    public static bool CareerEnded;

    public static void Open(Mw2Shell s)
    {
        _s = s;
        var c = s.Career;
        // The class is static and the screen is reopened, so every button, page and leftover
        // animation from an earlier visit is cleared first.
        s.Menu.Enable(40106, true);
        _unregister = true;
        _second = false;
        _salvageAvailable = false;
        _continue = null;
        _picture = _salvage = _back = _replay = _briefing = _hangar = _secondButton = _firstButton = null;
        _page1 = _page0 = null;
        s.Anims.Clear();
        s.FlushKeys();

        // The mission's combat career file reloads the career.
        var combat = s.CombatCareerFile;
        // Without a combat file, an all-zero 80-byte buffer is used, so the outcome byte at 29
        // reads 0 and no flic plays.
        if (combat != null) c.LoadCombatCareer(combat);
        else combat = new byte[80];

        int salvageCount = 0;
        bool noOpportunity = true;
        // Salvage is offered only when the file has at least 4 bytes and its first Int32 is
        // positive; a count of 3, for example, sets salvageCount to 3.
        if (s.SalvageFile != null && s.SalvageFile.Length >= 4 && BitConverter.ToInt32(s.SalvageFile, 0) > 0)
        {
            salvageCount = BitConverter.ToInt32(s.SalvageFile, 0);
            noOpportunity = false;
            _salvageAvailable = true;
        }
        c.SetI32(342, 0);
        _d = new Debriefing(c, s.Data.Tables, s.Font11);

        // Ejection and death flics.
        if (!c.Byte23B7)
        {
            var outcome = combat[29];
            if (outcome == 2)       // ejected
            {
                // On the first pass Open plays the flic and returns before any page, button or
                // Tick exists. The next pass clears the flag, and in regular mode the ejected mech
                // is lost.
                if (!_flicShown) { _flicShown = true; s.PlayFlic("meject", 49162, 49162); return; }
                _flicShown = false;
                if (c.Mode == 1) _d.LoseEjectedMech();
            }
            else if (outcome == 4)  // killed
            {
                if (c.Mode == 0)
                {
                    if (!_flicShown) { _flicShown = true; s.PlayFlic("mdeath", 49162, 49162); return; }
                    _flicShown = false;
                }
                else if (c.Mode == 1) { s.PlayFlic("mdeath", 49195, 49195); return; }
            }
        }

        var report = s.MissionReportFile;
        ShellMissionReport missionReport = null;
        if (report != null)
        {
            missionReport = new ShellMissionReport(report);
            c.LoadMissionReport(missionReport);
        }
        else
        {
            // The blank report has only its four-character tag at the start and the rest is zero,
            // so TeamByte38 reads 0 and the mission counts as not a success.
            var blank = new byte[2516];
            System.Text.Encoding.ASCII.GetBytes("MW2M", 0, 4, blank, 0);
            missionReport = new ShellMissionReport(blank);
        }

        _state = missionReport.TeamByte38;
        string objectives = _d.Objectives(missionReport, combat);
        string mission = c.Mission;
        // Built from the first four characters of the resource name plus DBFS on success or DBFF
        // otherwise; for example "abcdX" on success gives "abcdDBFS".
        string briefId = ShellBriefing.ResourceName(mission).Substring(0, 4) + (_state == 2 ? "DBFS" : "DBFF");
        var pages = ShellBriefing.BuildPages(s.Data, briefId, c, objectives, s.Font11, s.Font7, 46, 38, 558, 355);
        // Missing pages are replaced by empty pages with the same rectangle, so later code can
        // show, hide and type both pages.
        _page0 = pages.Count > 0 ? pages[0] : new ShellTextPage(s.Font11, s.Font7, 46, 38, 558, 355);
        _page1 = pages.Count > 1 ? pages[1] : new ShellTextPage(s.Font11, s.Font7, 46, 38, 558, 355);

        // Sound takes a record and a volume. A volume of -1 keeps the default.
        _click = Sound(53, 50);
        _ambient = Sound(64, 30);
        _ambient.LoopForever();
        _ambient.Play();

        _secondButton = new ShellAnim(s.Anims, "lbbdb", 45, 422, 33, 1000);
        _firstButton = new ShellAnim(s.Anims, "lbba", 45, 422, 33, 1000);

        // This mission's bookkeeping before the advance: planet flags and the
        // Luthien promotion pay.
        if (c.Mode == 1 && c.StepType is >= 2 and <= 4)
        {
            // Planet missions are matched by their first three characters; for example "lut3x"
            // becomes "lut1scn1". The match sets the flag at 9171 + 4 × index (Luthien, index 9,
            // gives 9207). Luthien also sets 9263 and, on success, pays the success pay, charges
            // unit expenses and removes the dead.
            string planetMission = (mission.Length > 3 ? mission.Substring(0, 3) : mission) + "1scn1";
            for (int i = 0; i < Planets.Length; i++)
                if (string.Equals(Planets[i], planetMission, StringComparison.OrdinalIgnoreCase))
                {
                    c.SetI32(9171 + 4 * i, 1);
                    if (string.Equals(planetMission, "lut1scn1", StringComparison.OrdinalIgnoreCase))
                    {
                        c.SetI32(9263, 1);
                        if (_state == 2)
                        {
                            c.Funds += c.SuccessPay;
                            c.UnitExpenses(true);
                            _d.RemoveDead();
                        }
                    }
                }
        }
        // The salvage rules are applied in order, so each later line overrides the earlier ones. A
        // disallowed mission clears salvage unless CareerEnded is set. Flag 9267 with a success
        // forces it on. A zero count forces it off. An "out" mission with '3' as its fourth
        // character forces it on while the salvage screen has not been opened, even with a count
        // of 0.
        if (c.Mode == 1)
        {
            bool allow = Debriefing.SalvageAllowed(mission);
            // In regular mode the mission's own salvage rule replaces the file-based
            // noOpportunity, and SalvageNote receives it.
            noOpportunity = !allow;
            if (!allow && _salvageAvailable && !CareerEnded) _salvageAvailable = false;
            if (c.I32(9267) != 0 && _state == 2) _salvageAvailable = true;
            if (salvageCount == 0) _salvageAvailable = false;
            if (mission.Length > 3 && string.Equals(mission.Substring(0, 3), "out", StringComparison.OrdinalIgnoreCase) && mission[3] == '3' && !s.SalvageOpened)
                _salvageAvailable = true;
            if (_salvageAvailable && _state == 2)
                _salvage = new ShellAnim(s.Anims, "salv", 250, 422, 1, 1000);
        }
        else _salvageAvailable = false;
        _hangar = new ShellAnim(s.Anims, "lbcsp", 451, 433, 33, 1000);
        _briefing = new ShellAnim(s.Anims, "lbbn", 451, 423, 33, 1000);
        _replay = new ShellAnim(s.Anims, "lbrp", 451, 433, 33, 1000);
        _back = new ShellAnim(s.Anims, "lbbe", 510, 440, 33, 1000);

        _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
        _regions.Disable(5);

        if (c.Mode == 0) Novice();
        else if (c.Mode == 1) Regular(salvageCount, noOpportunity);

        // _salvage is null when no button was created, so it is hidden with a null-conditional
        // call.
        if (!_salvageAvailable || _state != 2)
        {
            _regions.Disable(6);
            _salvage?.Hide();
        }

        // The page text draws into the shell surface.
        var page0Remap = ShellSurface.MakeRemap(22);
        var valueRemap = ShellSurface.MakeRemap(17);
        foreach (var p in new[] { _page0, _page1 })
        {
            // Each page gets its own looping typing sound at the default volume.
            p.Create(s.Surface, page0Remap, valueRemap);
            p.TypeSound = Sound(50, -1);
            p.TypeSound.LoopForever();
        }
        // The background is loaded on the first Tick rather than here.
        _firstTick = true;
        s.Register(Tick);
    }

    private static ShellSound Sound(int record, int volume)
    {
        var sound = new ShellSound(_s.gameObject, _s.Db, record);
        if (volume >= 0) sound.SetVolume(volume);
        return sound;
    }

    // ---- per-mode buttons ------------------------------------------------

    private static void Novice()
    {
        var c = _s.Career;
        // Unless Byte23B7 is set, the career is restored from its copies before the outcome is
        // applied.
        if (!c.Byte23B7) _d.RestoreFromCopies();

        if (_state == 2)
        {
            c.Outcome239C = true;
            _regions.Disable(4);   // replay
            _replay.Hide();
        }
        else
        {
            // After a failure, replay becomes the continue button, so the ??= in cases 1 to 3
            // keeps it. Step type 4 overrides it with the hangar.
            c.Outcome239C = false;
            _regions.Enable(4);
            _replay.Show();
            _continue = _replay;
        }

        switch (c.StepType)
        {
            case 1:
                if (!c.Byte23B7) c.Byte23A2 = true;
                _continue ??= _briefing;
                break;
            case 2:
            case 3:
                if (!c.Byte23B7) { c.Finished239D = false; c.Byte23A2 = false; }
                _continue ??= _hangar;
                break;
            case 4:
                _continue = _hangar;
                break;
            default:
                _s.Dialog($"Novice Mode: Invalid Campaign Type {c.StepType}#Ok");
                break;
        }
        // Novice mode disables region 0. Regular mode leaves it enabled, but Tick gives it no
        // action.
        _regions.Disable(0);
        _continue?.Show();
        _firstButton.Show();
    }

    private static void Regular(int salvageCount, bool noOpportunity)
    {
        var s = _s;
        var c = s.Career;

        string text = "";
        if (_state == 2)
        {
            c.Outcome239C = true;
            // On success the compensation is the success pay and a salvage roll is made with the
            // shell's random source before the salvage note is written.
            _d.Compensation = c.SuccessPay;
            text += _d.Funds();
            _d.RollSalvage(s.Rand);
            text += _d.SalvageNote(s.SalvageFile != null, noOpportunity, salvageCount);
        }
        else if (_state == 0 || _state == 3 || _state == 4)
        {
            c.Outcome239C = false;
            _d.Compensation = c.FailPay;
            text += _d.Funds();
        }
        else s.Dialog($"Regular mode: Unknown mission outcome {c.StepType}#Ok");

        text += _d.Deaths(null);
        // Page 0 is laid out from the funds, salvage and death text, with names expanded through
        // the career.
        _page0.Layout(ShellBriefing.ExpandNames(text, c), 0);

        switch (c.StepType)
        {
            case 1:
                if (!c.Byte23B7) c.Byte23A2 = true;
                // At step 1, a unit with no mechs left goes to the hangar instead of the briefing.
                _continue = c.UnitMechs.Count == 0 ? _hangar : _briefing;
                break;
            case 2:
                if (!c.Byte23B7) { c.Finished239D = true; c.Byte23A2 = false; }
                _continue = _hangar;
                break;
            case 3:
                // At step 3 a success leads on to the next briefing, while a failure ends the step
                // as step 2 does.
                if (c.Outcome239C) _continue = _briefing;
                else
                {
                    if (!c.Byte23B7) { c.Finished239D = true; c.Byte23A2 = false; }
                    _continue = _hangar;
                }
                break;
            case 4:
                _continue = _hangar;
                break;
            default:
                s.Dialog($"Regular Mode: Invalid Campaign Type {c.StepType}#Ok");
                break;
        }
        // Replay is never offered in regular mode.
        _regions.Disable(4);   // replay
        _continue?.Show();
        _firstButton.Show();

        // The picture name is a 16-character string at 438. An empty name shows no picture.
        string pictureName = c.Str(438, 16);
        if (pictureName.Length > 0)
        {
            _picture = new ShellAnim(s.Anims, pictureName, 355, 22, 104, 1000);
            _picture.Show();
        }
    }

    // ---- event loop --------------------------------------------------------

    private static void Tick(uint ev)
    {
        var s = _s;

        if (ev == Mw2Ev.Tick)
        {
            if (_firstTick)
            {
                _firstTick = false;
                // The PCX replaces the whole backing.
                s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(38)));
                // Only page 0 starts typing at first. Page 1 starts when the toggle is clicked.
                _page0.StartTyping();
            }
            s.Anims.Step();
            // Only the visible page advances its typing.
            if (_second) _page1?.Advance();
            else _page0?.Advance();

            int hit = _regions.Hit(s.MouseX, s.MouseY);
            if (s.MouseClicked)
            {
                switch (hit)
                {
                    case 2:             // toggle between the pages
                        if (_page1 == null) break;
                        if (!_second)
                        {
                            // The pressed frame is stepped so it is drawn, the click sound plays
                            // to its end, and then the buttons swap and the other page is retyped
                            // from the start.
                            _firstButton.SetFrame(1); s.Anims.Step();
                            s.BlockUntilEnd(_click);
                            _firstButton.Hide();
                            _secondButton.SetFrame(0);
                            _secondButton.Show();
                            _page0.Hide();
                            _page1.StartTyping();
                        }
                        else
                        {
                            _secondButton.SetFrame(1); s.Anims.Step();
                            s.BlockUntilEnd(_click);
                            _secondButton.Hide();
                            _firstButton.SetFrame(0);
                            _firstButton.Show();
                            _page1.Hide();
                            _page0.StartTyping();
                        }
                        _second = !_second;
                        break;
                    case 3:             // hangar or briefing room
                        _continue?.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_click);
                        // A continue button that is neither hangar nor briefing leaves ev at Tick,
                        // so the screen stays.
                        if (_continue == _hangar) ev = 49180;            // HANGAR_SCREEN
                        else if (_continue == _briefing) ev = Mw2Ev.BriefingDone;     // BRIEFING_SCREEN
                        break;
                    case 4:             // replay the mission
                        _continue?.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_click);
                        ev = Mw2Ev.BriefingDone;     // BRIEFING_SCREEN
                        break;
                    case 6:             // the salvage screen
                        if (_salvageAvailable)
                        {
                            _salvage?.SetFrame(1); s.Anims.Step();
                            ev = 49209; // SALVAGE_SCREEN
                        }
                        break;
                }
            }
        }

        // Any event other than a tick leaves the screen, including one passed in directly by the
        // shell.
        if (ev != Mw2Ev.Tick) Leave(ev);
    }

    private static void Leave(uint ev)
    {
        var s = _s;
        var c = s.Career;

        _regions.Dispose(); _regions = null;
        s.Anims.Clear();
        _page0?.Hide();
        _page1?.Hide();
        _page0?.TypeSound?.Release();
        _page1?.TypeSound?.Release();
        _click?.Release();
        _ambient?.Release();
        // The salvage screen and 49198 still need the salvage file, so it is kept only for those
        // two events.
        if (ev != 49209 && ev != 49198) s.SalvageFile = null;   // salvage screen reads it
        s.Surface.DrawAfter.Clear();
        s.Surface.DrawBefore.Clear();

        // These events skip all the career checks and are posted at once.
        if (ev == 49198 || ev == 49154 || ev == 49209)  // DELETE_CC / DELETE_CGL / SALVAGE_SCREEN
        {
            c.Byte23B7 = true; c.Byte23B8 = false;
            s.Post(ev, 49162);
        }
        else if (!Bankrupt() && !EndOfCareer(ev) && !TooDamaged())
        {
            Landing(ref ev);
            // Advance returns the next event or 0. With 0, ev is posted only when no flic is
            // running.
            uint next = _d.Advance(s.Data);
            if (next != 0) s.Post(next, 49162);
            else if (!s.FlicRunning) s.Post(ev, 49162);
        }
        if (_unregister) s.Unregister();
        c.Byte23B7 = true; c.Byte23B8 = false;
    }

    private static bool Bankrupt()
    {
        var c = _s.Career;
        int home = c.Data[11820];
        // Only regular mode with home other than 4 can go bankrupt. For example, funds 1000 plus
        // income 200 minus expenses 1500 gives -300, and the unit disbands.
        if (c.Mode != 1 || home == 4 || c.Funds + _d.Income - c.UnitExpenses(false) >= 0) return false;
        _s.Dialog("You don't have enough funds to maintain your lance|Your unit disbands in disgrace!#Ok");
        _s.RecordHighScore();
        _unregister = false;
        _s.PlayFlic("mpoorw", 49195, 49162);
        return true;
    }

    private static bool EndOfCareer(uint ev)
    {
        var c = _s.Career;
        if (c.Mode == 0)
        {
            // Only step type 4 can end a career. In novice mode it ends only after a success. A
            // novice failure at step 4 posts ev and returns false, so Leave goes on to the other
            // checks.
            if (c.StepType != 4) return false;
            if (c.Outcome239C)          // game completed
            {
                _unregister = false;
                _s.PlayFlic("mend", 49195, 49162);
                return true;
            }
            _s.Post(ev, 49162);
            return false;
        }
        if (c.Mode == 1)
        {
            if (c.StepType != 4) return false;
            _s.RecordHighScore();
            _unregister = false;
            _s.PlayFlic("mend", 49210, 49162);
            return true;
        }
        // Modes other than 0 and 1 post ev and never end the career.
        _s.Post(ev, 49162);
        return false;
    }

    private static bool TooDamaged()
    {
        var s = _s;
        var c = s.Career;
        int home = c.Data[11820];
        // This applies only to a regular-mode unit away from home 4, before the final step, that
        // has no mechs left. ResolveDestroyedUnit picks the next event, and 0 falls back to 49180.
        if (c.Mode != 1 || home == 4 || c.StepType == 4 || c.UnitMechs.Count != 0) return false;
        uint next = c.ResolveDestroyedUnit(home, s.Data);
        if (next == 49180) s.Dialog("Your unit is too damaged to continue|Contract terminated!#Ok");
        s.Post(next == 0 ? (uint)49180 : next, 49162);
        return true;
    }

    private static void Landing(ref uint ev)
    {
        var c = _s.Career;
        // True only for step types 2 and 3.
        bool combat = c.StepType is > 1 and < 4;
        if (c.Mode == 1)
        {
            if (!combat) return;
            // A failed mission whose first fail step is DEATH swaps the event for 49195 and plays
            // no landing flic.
            if (string.Equals(c.FailStep(0), "DEATH", StringComparison.OrdinalIgnoreCase) && !c.Outcome239C) { ev = 49195; return; }
            // With movies off, ev is posted directly. With movies on, the landing flic carries ev
            // as its follow-on event.
            if (Mw2Shell.MoviesOn != 1) { _s.Post(ev, 49162); return; }
            _unregister = false;
            if (ev != 49211) _s.PlayFlic("mland", ev, 49162);
        }
        else if (c.Mode == 0)
        {
            // Novice mode lands only after a successful combat step.
            if (!combat || !c.Outcome239C) return;
            if (Mw2Shell.MoviesOn == 1) { _unregister = false; if (ev != 49211) _s.PlayFlic("mland", ev, 49162); }
            else _s.Post(ev, 49162);
        }
    }

    // The scenario resources named after each planet.
    private static readonly string[] Planets =
    {
        "mcc1SCN1", "bet1SCN1", "spa1SCN1", "iva1SCN1", "gra1SCN1", "sol1scn1",
        "sig1SCN1", "wol1scn1", "Out1SCN1", "lut1scn1", "big1scn1", "buz1scn1",
        "dom1scn1", "dou1scn1", "dow2scn1", "myb1scn1", "rec1scn1", "rev1scn1",
        "rog1scn1", "sur1scn1", "wou1scn1", "med1scn1", "mou1scn1"
    };
}
