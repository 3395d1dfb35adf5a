/*
 * Shows the dropship menu and turns clicks into screen events. Open loads the background, sounds,
 * ship logo, back arrow and five buttons. Regular mode adds a cash box; novice mode lays
 * relabelled overlays on buttons 1 to 3 and switches to regions 5 to 7. Open also fits the crew to
 * the dropship's capacity. Tick highlights the hovered button and maps a click to an event, then
 * tears the screen down and posts it.
 */
namespace MW2.Shell;

using UnityEngine;

/// <summary>
/// The dropship: the ship logo, the five menu buttons, the novice overlays
/// and the back arrow.
/// </summary>
public static class DropShipScreen
{
    /// <summary>
    /// Regions 5 to 7 repeat the rectangles of 1 to 3 for novice mode. The career mode decides
    /// which set is enabled.
    /// </summary>
    private static readonly ShellRegions.Entry[] Spots =
    {
        new ShellRegions.Entry( 13,   7, 238,  97, 0, 0, ""),
        new ShellRegions.Entry( 13,  98, 238, 191, 0, 0, ""),
        new ShellRegions.Entry( 13, 192, 238, 286, 0, 0, ""), // duty roster
        new ShellRegions.Entry( 13, 287, 238, 378, 0, 0, ""), // last minute
        new ShellRegions.Entry( 13, 379, 238, 469, 0, 0, ""), // launch
        new ShellRegions.Entry( 13,  98, 238, 191, 0, 0, ""), // novice: action
        new ShellRegions.Entry( 13, 192, 238, 286, 0, 0, ""), // novice: duty roster
        new ShellRegions.Entry( 13, 287, 238, 378, 0, 0, ""), // novice: briefing
        new ShellRegions.Entry(512, 426, 618, 471, 0, 0, ""), // back arrow
    };

    private static Mw2Shell _s;
    private static ShellRegions _regions;
    private static ShellSound _exit, _select, _ambient;
    private static ShellAnim[] _buttons;
    private static ShellAnim _back;
    /// <summary>
    /// Region index currently highlighted, or -1 for none.
    /// </summary>
    private static int _hover;

    public static void Open(Mw2Shell s)
    {
        _s = s;
        _hover = -1;
        s.Anims.Clear();

        s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(44)));
        _exit = Sound(57);
        _select = Sound(53);
        _ambient = Sound(64);
        _ambient.LoopForever();
        _ambient.Play();

        new ShellAnim(s.Anims, "lship", 350, 115, 40, 0).Show();
        _back = new ShellAnim(s.Anims, "dsbe", 525, 437, 33, 0);
        _back.Show();

        _buttons = new[]
        {
            new ShellAnim(s.Anims, "dsbf", 19,  11, 33, 0),
            new ShellAnim(s.Anims, "dsbi", 19, 104, 33, 0),
            new ShellAnim(s.Anims, "dsbd", 19, 198, 33, 0),
            new ShellAnim(s.Anims, "dsbr", 19, 292, 33, 0),
            new ShellAnim(s.Anims, "dsbm", 19, 385, 33, 0),
        };
        foreach (var b in _buttons) b.Show();

        if (s.Career.Mode == 1)
            new ShellAnim(s.Anims, "cashboxc", 474, 0, 33, 0).Show();
        else
        {
            new ShellAnim(s.Anims, "dsnmlab", 19, 104, 33, 0).Show();
            new ShellAnim(s.Anims, "dsnduty", 19, 198, 33, 0).Show();
            new ShellAnim(s.Anims, "dsnlnch", 19, 292, 33, 0).Show();
        }

        _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
        // Novice mode keeps regions 1, 5, 6, 7 and the back arrow. Regular mode keeps 0 to 4 and
        // the back arrow.
        if (s.Career.Mode == 0) foreach (int i in new[] { 0, 2, 3, 4 }) _regions.Disable(i);
        else foreach (int i in new[] { 5, 6, 7 }) _regions.Disable(i);

        // Fit the crew to the dropship's capacity.
        s.Career.LoadBriefingCapacity(s.Data);
        s.Career.TrimDropShipCrew();
        s.Register(Tick);
    }

    private static ShellSound Sound(int record)
    {
        var sound = new ShellSound(_s.gameObject, _s.Db, record);
        sound.SetVolume(30);
        return sound;
    }

    private static void Tick(uint ev)
    {
        var s = _s;
        if (ev == Mw2Ev.Tick)
        {
            s.TickCounter++;
            s.Anims.Step();
            int hit = _regions.Hit(s.MouseX, s.MouseY);
            // Only indices 0 to 4 have button frames. Moving from region 2 to the back arrow (8),
            // for example, resets button 2 and highlights nothing.
            if (hit != _hover)
            {
                if (_hover >= 0 && _hover < 5) _buttons[_hover].SetFrame(0);
                _hover = hit;
                if (hit >= 0 && hit < 5) _buttons[hit].SetFrame(1);
            }
            if (s.MouseClicked)
            {
                switch (hit)
                {
                    case 0: ev = 49184; break;
                    case 1: ev = 49183; break;
                    case 2: case 6: ev = 49189; break; // UNIT_ROSTER_SCREEN
                    case 3: ev = 49192; break;  // LAST_MINUTE_SCREEN
                    case 4:
                        // A failed launch check is only logged. ev stays at Tick, so the screen
                        // stays open.
                        if (!s.Career.PlayerHasMech()) UnityEngine.Debug.Log("Assign yourself a mech on the duty roster.");
                        else if (s.Career.CrewCountForLaunch() > s.Career.DropShipSlots)
                            UnityEngine.Debug.Log($"You can assign only {s.Career.DropShipSlots} starmates.");
                        else ev = Mw2Ev.BriefingDone;        // BRIEFING_SCREEN
                        break;
                    case 5:
                        if (!s.Career.PlayerHasMech()) UnityEngine.Debug.Log("Assign yourself a mech on the duty roster.");
                        else ev = 49199;        // ACTION
                        break;
                    case 7: ev = 49170; break;  // BRIEFING_SCREEN
                    case 8:
                        _back.SetFrame(1); s.Anims.Step();
                        ev = 49174;             // CAREER_CHOICE_SCREEN
                        break;
                }
                // The back arrow plays the exit sound and every other choice plays the select
                // sound, each to its end before leaving.
                if (ev != Mw2Ev.Tick) s.BlockUntilEnd(ev == 49174 ? _exit : _select);
            }
        }

        if (ev == Mw2Ev.Tick) return;   // nothing selected: stay put
        _regions.Dispose(); _regions = null;
        s.Anims.Clear();
        s.Surface.DrawAfter.Clear();
        s.Surface.DrawBefore.Clear();
        _exit?.Release(); _select?.Release(); _ambient?.Release();
        // Teardown releases the regions, animations, draw hooks and sounds before the event is
        // posted with 49206 and the handler is unregistered.
        s.Post(ev, 49206);              // UNREGISTER
        s.Unregister();
    }
}
