/*
 * Shows the job board. Open reads the contract offers, picks a starting index, creates one
 * employer-mark animation per offer and shows the selected one. ShowOffer rebuilds the typed page
 * on each selection and decides which of previous and next are enabled. Tick handles accept, exit
 * and paging; on close it sets Byte23B8, frees everything and posts the event with ContractsEvent.
 */
namespace MW2.Shell;

using System.Collections.Generic;
using UnityEngine;
using MW2;

/// <summary>The job board: the contract offers, one shown at a time with its employer's mark;
/// previous/next are enabled only once the career's mission is finished.</summary>
public static class ContractsScreen
{
    const uint ComputerEvent = 49185, ContractsEvent = 49188;

    /// <summary>
    /// Tick and ShowOffer use the zero-based position: accept is 0, exit 1, previous 2 and next 3.
    /// </summary>
    static readonly ShellRegions.Entry[] Spots =
    {
        new ShellRegions.Entry(401, 431, 500, 473),  // 1 accept
        new ShellRegions.Entry(501, 431, 602, 473),  // 2 exit
        new ShellRegions.Entry(36, 379, 129, 426),   // 3 previous
        new ShellRegions.Entry(130, 379, 227, 426),  // 4 next
    };

    static Mw2Shell _shell;
    static ShellRegions _regions;
    static ShellSound _click, _exit;
    static List<ContractOffers.Offer> _offers;
    static List<ShellAnim> _employerMarks;
    static ShellTextPage _offerPage;
    static ShellAnim _previous, _next, _accept;
    /// <summary>
    /// Index into _offers, and also into _employerMarks, which has one entry per offer.
    /// </summary>
    static int _selected;

    public static void Open(Mw2Shell shell)
    {
        _shell = shell;
        if (shell.Career.Finished239D && shell.Career.StepType == 3) shell.Career.Outcome239C = true;
        // Problems reading the offers are reported to the player through the shell's dialog.
        _offers = ContractOffers.Read(shell.Career, shell.Data, shell.TickCounter,
            message => shell.Dialog(message));
        // Starts at 0 when the mission is finished, otherwise at NextChoice. It is clamped to the
        // list, so NextChoice 5 with 3 offers gives 2, and it is 0 when there are no offers.
        _selected = shell.Career.Finished239D ? 0 : shell.Career.NextChoice;
        if (_offers.Count == 0) _selected = 0;
        else _selected = Mathf.Clamp(_selected, 0, _offers.Count - 1);
        shell.Anims.Clear();
        shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(33)));
        _employerMarks = new List<ShellAnim>();
        foreach (var offer in _offers)
        {
            // The employer's mark.
            string n = offer.Employer.ToUpperInvariant();
            // Known employers get a fixed mark position and unknown names get 0,0. An empty name
            // adds null, which keeps the list aligned by index with _offers.
            int ex = n == "COMSTAR" ? 492 : n == "DRACONIS" ? 402 : n == "FEDCOM" ? 383 : n == "FREERASS" ? 424 : 0;
            int ey = n == "COMSTAR" ? 172 : n == "DRACONIS" ? 158 : n == "FEDCOM" ? 146 : n == "FREERASS" ? 160 : 0;
            _employerMarks.Add(n.Length > 0 ? new ShellAnim(shell.Anims, n, ex, ey, 97, 0) : null);
        }
        _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
        _next = new ShellAnim(shell.Anims, "ocbcn", 138, 391, 33, 0); _next.Show();
        _previous = new ShellAnim(shell.Anims, "ocbcp", 47, 389, 33, 0); _previous.Show();
        _accept = new ShellAnim(shell.Anims, "ocbca", 409, 440, 33, 0); _accept.Show();
        new ShellAnim(shell.Anims, "ocbce", 510, 440, 33, 0).Show();
        // Accept can be clicked only when the career's mission is finished.
        if (!shell.Career.Finished239D) _regions.Disable(0);
        _click = Sound(53); _exit = Sound(57);
        ShowOffer();
        shell.FlushKeys();
        shell.Register(Tick);
    }

    static ShellSound Sound(int record)
    {
        var sound = new ShellSound(_shell.gameObject, _shell.Db, record);
        sound.SetVolume(50);
        return sound;
    }

    static void ShowOffer()
    {
        // Every mark is hidden first, so only the selected offer's mark remains visible.
        _offerPage?.Hide(); _offerPage = null;
        foreach (var mark in _employerMarks) mark?.Hide();
        if (_offers.Count == 0) return;
        var text = ShellBriefing.ExpandNames(_offers[_selected].Text, _shell.Career, null);
        _offerPage = new ShellTextPage(_shell.Font11, _shell.Font7, 47, 65, 549, 286);
        _offerPage.Layout(text, 0);
        // Each call creates a fresh page with two fresh remap tables.
        _offerPage.Create(_shell.Surface, ShellSurface.MakeRemap(22), ShellSurface.MakeRemap(157));
        _offerPage.StartTyping();
        _employerMarks[_selected]?.Show();
        // Previous and next are re-enabled only when the mission is finished and a neighbour
        // exists. With 3 offers at index 0, only next is enabled.
        _regions.Disable(2); _regions.Disable(3);
        if (_shell.Career.Finished239D)
        {
            if (_selected > 0) _regions.Enable(2);
            if (_selected + 1 < _offers.Count) _regions.Enable(3);
        }
    }

    static void Tick(uint ev)
    {
        var s = _shell;
        if (ev == Mw2Ev.Tick)
        {
            s.TickCounter++;
            s.Anims.Step();
            _offerPage?.Advance();
            int hit = _regions.Hit(s.MouseX, s.MouseY);
            if (s.MouseClicked)
            {
                // A false return from AcceptContract leaves the screen open.
                if (hit == 0 && s.Career.AcceptContract(_selected, _offers))
                {
                    s.BlockUntilEnd(_click);
                    ev = ComputerEvent;
                }
                else if (hit == 1) { s.BlockUntilEnd(_exit); ev = ComputerEvent; }
                else if (hit == 2 && _selected > 0)
                { _selected--; _click.Play(); ShowOffer(); }
                else if (hit == 3 && _selected + 1 < _offers.Count)
                { _selected++; _click.Play(); ShowOffer(); }
            }
        }
        if (ev == Mw2Ev.Tick) return;
        // Set on every close, whether or not a contract was accepted.
        s.Career.Byte23B8 = true;
        _offerPage?.Hide(); _offerPage = null;
        foreach (var mark in _employerMarks) mark?.Hide();
        _employerMarks.Clear();
        _regions.Dispose(); _regions = null;
        s.Anims.Clear();
        s.Surface.DrawAfter.Clear(); s.Surface.DrawBefore.Clear();
        _click?.Release(); _exit?.Release();
        s.Unregister();
        s.Post(ev, ContractsEvent);
    }
}
