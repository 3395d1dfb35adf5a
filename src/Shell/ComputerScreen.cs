/*
 * Shows the office computer menu: Open loads the background and six animations, starts the ambient
 * loop and registers Tick. Tick maps a clicked region to its event through Destinations, waits for
 * that choice's sound, tears the screen down and posts the event with ComputerEvent.
 */
namespace MW2.Shell;

using MW2;

/// <summary>The office computer's menu: the contracts, personnel, inventory and finances buttons
/// over the office background, and the exit button. A choice plays its click, closes the screen
/// and posts its event.</summary>
public static class ComputerScreen
{
    const uint ContractsEvent = 49188, PersonnelEvent = 49186, InventoryEvent = 49183,
        FinancesEvent = 49184, ExitEvent = 49178, ComputerEvent = 49185;

    static readonly ShellRegions.Entry[] Spots =
    {
        new ShellRegions.Entry(13, 10, 296, 125),    // 1 contracts
        new ShellRegions.Entry(13, 126, 296, 240),   // 2 personnel
        new ShellRegions.Entry(13, 241, 296, 356),   // 3 inventory
        new ShellRegions.Entry(13, 357, 296, 471),   // 4 finances
        new ShellRegions.Entry(511, 425, 617, 473),  // 5 exit
    };
    /// <summary>
    /// Indexed by the zero-based region hit, in the same order as Spots. Index 4 is exit, which
    /// plays the exit sound instead of the select sound.
    /// </summary>
    static readonly uint[] Destinations =
        { ContractsEvent, PersonnelEvent, InventoryEvent, FinancesEvent, ExitEvent };

    static Mw2Shell _shell;
    static ShellRegions _regions;
    static ShellSound _ambient, _exitSound, _selectSound;

    public static void Open(Mw2Shell shell)
    {
        _shell = shell;
        shell.Anims.Clear();
        shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(34)));
        new ShellAnim(shell.Anims, "offlogo", 352, 111, 40, 0).Show();
        new ShellAnim(shell.Anims, "ooexit", 525, 436, 33, 0).Show();
        new ShellAnim(shell.Anims, "oocont", 19, 18, 33, 0).Show();
        new ShellAnim(shell.Anims, "oopers", 19, 135, 33, 0).Show();
        new ShellAnim(shell.Anims, "ooinvt", 19, 251, 33, 0).Show();
        new ShellAnim(shell.Anims, "oofina", 19, 366, 33, 0).Show();
        _ambient = Sound(61, 30); _ambient.LoopForever(); _ambient.Play();
        _exitSound = Sound(57, 50);
        _selectSound = Sound(53, 50);
        _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
        shell.FlushKeys();
        shell.Register(Tick);
    }

    static ShellSound Sound(int record, int volume)
    {
        var sound = new ShellSound(_shell.gameObject, _shell.Db, record);
        sound.SetVolume(volume);
        return sound;
    }

    static void Tick(uint ev)
    {
        var s = _shell;
        if (ev == Mw2Ev.Tick)
        {
            // Counts ticks on the shared counter that ContractsScreen passes to
            // ContractOffers.Read.
            s.TickCounter++;
            s.Anims.Step();
            int hit = _regions.Hit(s.MouseX, s.MouseY);
            // A hit outside 0..4 is ignored, so a click on no region does nothing.
            if (s.MouseClicked && hit >= 0 && hit < Destinations.Length)
            {
                // The sound finishes before the screen closes.
                s.BlockUntilEnd(hit == 4 ? _exitSound : _selectSound);
                ev = Destinations[hit];
            }
        }
        if (ev == Mw2Ev.Tick) return;
        _regions.Dispose(); _regions = null;
        s.Anims.Clear();
        s.Surface.DrawAfter.Clear(); s.Surface.DrawBefore.Clear();
        _ambient?.Release(); _exitSound?.Release(); _selectSound?.Release();
        s.Unregister();
        s.Post(ev, ComputerEvent);
    }
}
