using System;
using MW2.Formats;
using UnityEngine;
using System.Collections.Generic;

namespace MW2.Shell
{
    public sealed partial class Mw2Shell
    {
        // Screens a save or load returns to; they bring the Exit command back.
        private static readonly uint[] SaveLoadBack =
        {
            0xC00A, 0xC010, 0xC012, 0xC013, 0xC016, 0xC01A, 0xC01B, 0xC01C, 0xC01D,
            0xC01E, 0xC01F, 0xC020, 0xC021, 0xC022, 0xC024, 0xC025, 0xC026, 0xC028,
            0xC029, 0xC02F, 0xC030, 0xC031, 0xC032, 0xC036, 0xC039,
        };

        // Each screen message installs its screen, plays a flic or asks a
        // question; a message with no screen yet returns to the main menu.
        private void WindowProc(uint msg, uint wParam)
        {
            // Exit comes back on the title, and when a save or load (wParam 0xC02E) returns to one
            // of the SaveLoadBack screens.
            if (msg == 0xC02B || (wParam == 0xC02E && Array.IndexOf(SaveLoadBack, msg) >= 0)) Menu.Enable(40087, true);
            switch (msg)
            {
                case 0xC002: // Exit To Windows
                    // DestroyWindow lets the message loop return once the queue
                    // empties, and WinMain heap-checks on the way out.
                    Application.Quit();
                    break;
                case 0xC01C: // Main menu
                    // Msg23C7 holds the screen now up, which HotKey and MenuCommand compare
                    // against; Msg23C3 holds the wParam it came with.
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    MainMenuScreen.Open(this);
                    break;
                case 0xC02B: // Title screen
                    // The title leaves Msg23C3 as it was.
                    Career.Msg23C7 = msg;
                    TitleScreen.Open(this);
                    break;
                case 0xC013: // Registration
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    RegistrationScreen.Open(this);
                    break;
                case 0xC016: // Mission command center
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg; Career.AdvanceAtMissionCommand(Data, wParam);
                    MissionCommandScreen.Open(this);
                    break;
                case 0xC012: // Briefing
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    BriefingScreen.Open(this);
                    break;
                case 0xC011: // Mission Launch screen -> launch frame -> the flight
                    Career.Msg23C7 = msg;
                    // Instant action (mode 2) builds its roster from InstantAction; careers build
                    // it from Career.
                    var roster = Career.Mode == 2 ? InstantAction.LaunchRoster(Data)
                        : Career.BuildLaunchRoster(Data);
                    var player = roster.Find(e => e.Slot == 0);
                    // The launch takes the first four characters of the mission, so anything
                    // shorter goes back to the briefing instead.
                    if (player == null || string.IsNullOrEmpty(player.Model) || Career.Mission.Length < 4)
                    { Debug.LogError("MW2 shell: mission launch has no player mech or mission"); Post(0xC012, msg); break; }
                    // While _launching is set, Update does nothing and OnGUI draws only the launch
                    // window, until the coroutine clears it.
                    _launching = true;
                    _launchScreen = gameObject.AddComponent<Mw2LaunchScreen>();
                    _launchScreen.Begin(GameFolder);
                    StartCoroutine(LaunchMission(roster, player, msg));
                    break;
                case 0xC036: // Drop ship
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    DropShipScreen.Open(this);
                    break;
                case 0xC026: // News terminal
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    NewsTerminalScreen.Open(this);
                    break;
                case 0xC01A: // Office
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    OfficeScreen.Open(this);
                    break;
                case 0xC01B: // Mech bay
                    // The mech bay stores its own message in Msg23C3, not the wParam it came with.
                    Career.Msg23C3 = 0xC01B; Career.Msg23C7 = msg;
                    MechBayScreen.Open(this);
                    break;
                case 0xC032: // Mech Ops
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    MechOpsScreen.Open(this);
                    break;
                case 0xC018: // Credits
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    CreditsScreen.Open(this);
                    break;
                case 0xC038: // the developer bios behind Credits
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    CreditsBioScreen.Open(this);
                    break;
                case 0xC021: // Computer
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    ComputerScreen.Open(this);
                    break;
                case 0xC022: // Personnel
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    PersonnelScreen.Open(this);
                    break;
                case 0xC025: // Duty roster
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    DutyRosterScreen.Open(this, wParam);
                    break;
                case 0xC037: // the unit disbands
                    Dialog("You cannot afford even the cheapest mech|Your unit disbands in disgrace!#Ok", _ =>
                    {
                        RecordHighScore();
                        PlayFlic("mpoorw", 0xC02B, 0xC01C);
                    });
                    break;
                case 0xC01D: // Mech factory
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    MechFactoryScreen.Open(this);
                    break;
                case 0xC030: // Weapon grouping
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    WeaponGroupingScreen.Open(this);
                    break;
                case 0xC02F: // Customizing
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    CustomizingScreen.Open(this);
                    break;
                case 0xC01E: // Arms dealer
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    ArmsDealerScreen.Open(this);
                    break;
                case 0xC028: // Repair shop
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    RepairScreen.Open(this);
                    break;
                case 0xC024: // Contracts terminal
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    ContractsScreen.Open(this);
                    break;
                case 0xC020: // Finance
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    FinanceScreen.Open(this);
                    break;
                case 0xC01F: // Inventory
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    InventoryScreen.Open(this);
                    break;
                case 0xC00A: // Debriefing
                    Career.Msg23C7 = msg;
                    DebriefScreen.Open(this);
                    break;
                case 0xC039: // Salvage shop: the bidding
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    SalvageScreen.Open(this);
                    break;
                case 0xC03A: // story complete: continue offered
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    Dialog("The story is now complete|but further campaigns await. |Do you want to continue your career?|Continue ?|#Yes|No",
                        answer =>
                        {
                            if (answer == 0)
                            {
                                Career.Byte23A2 = false; Career.Byte23B8 = false;
                                Career.Finished239D = true;
                                // Sets the twenty ints from 9026 at a 4-byte stride, 9026 to 9102,
                                // to -1.
                                for (int sk = 0; sk < 20; sk++) Career.SetI32(9026 + sk * 4, -1);
                                Career.SetI32(9263, 1); Post(0xC01C, 0xC00A);
                                return;
                            }
                            Menu.Enable(40106, false); RecordHighScore();
                            // Example: 9,000,000 in funds plus 5,000,000 in assets is below
                            // 15,000,000, so mpoorw plays; anything at 15,000,000 or more plays
                            // mrich.
                            PlayFlic(Career.Funds + ShellEconomy.UnitAssets(Career, Data.Tables) < 15000000 ? "mpoorw" : "mrich", 0xC02B, 0xC00A);
                        });
                    break;
                case 0xC029: // Instant Action Screen
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    InstantActionScreen.Open(this);
                    break;
                case 0xC031: // Mission settings
                    Career.Msg23C3 = wParam; Career.Msg23C7 = msg;
                    MissionSettingsScreen.Open(this);
                    break;
                case 0xC02E: // Load/Save game
                    // Msg23C7 is not changed, so hot keys and menu checks still see the screen the
                    // save or load was opened from.
                    Career.Msg23C3 = wParam; Menu.Enable(40087, false);
                    SaveLoadScreen.Open(this, wParam);
                    break;
                case 0xC03B: // game ending: the ending flic, else back to the title in instant action
                    Menu.Enable(40106, false); DebriefScreen.CareerEnded = true;
                    if (Career.Mode == 1) RecordHighScore();
                    var fin = Career.EndingFlic(Data.Tables);
                    if (fin != null) PlayFlic(fin, 0xC02B, 0xC00A);
                    else if (Career.Mode == 2) Post(0xC02B, 0xC02B);
                    break;
                case 0xC033: PlayFlic("mto", 0xC016, 0xC016); break; // Take Off
                case 0xC034: PlayFlic("mland", 0xC01C, 0xC01C); break; // landing
                case 0xC035: PlayFlic("mland2", 0xC01C, 0xC01C); break; // landing, variant
                default:
                    // Any message without a case is logged and sent back to the main menu.
                    Debug.LogWarning($"MW2 shell: screen 0x{msg:x} (from 0x{wParam:x}) is not ported yet; back to the main menu");
                    Post(0xC01C, msg);
                    break;
            }
        }

        // ShellLaunchFrame + ShellLaunchMekMission + ShellPlayMekMissionLaunch
        // (ShellCore.c:15152/13193/13345): the window pumps through the flic's
        // frames while the archive loader and game load run, then returns to the
        // screen that opened it. In the game the mission is played after the
        // window retires; here the flight runs from this coroutine directly.
        private System.Collections.IEnumerator LaunchMission(List<Career.LaunchEntry> roster,
                                                             Career.LaunchEntry player, uint source)
        {
            // Realtime waiting keeps the two seconds independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(2f); // the window's own timer
            GameObject mission = null;
            try
            {
                // mission scripts read userstar as a loose file; a mission loads
                // only that file of the campaign state, not the savegame
                var tgt = Career.Mission.Substring(0, 4);
                var userstar = Career.Mode == 2 ? Data.ReadLoose("userstar") : UserStar.Build(roster, Career, Data.Tables, Prj);
                // userstar comes from memory and every other loose file from Data. The finally
                // below resets this whether the build succeeds or throws.
                Mission.LooseBwd = name => string.Equals(name, "userstar", StringComparison.OrdinalIgnoreCase)
                    ? userstar
                    : Data.ReadLoose(name);
                try
                {
                    var meks = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (var e in roster)
                        if (e.MekData != null)
                            meks[e.MekName.Length > 8 ? e.MekName.Substring(0, 8) : e.MekName] = e.MekData;
                    mission = Mw2MissionBuilder.Build(Prj,
                        GameFolder,
                        tgt,
                        player.Model.ToLowerInvariant(), 1, player.MekName,
                        // slot 0 is given by its mek data
                        null, player.MekData,
                        name => meks.TryGetValue(name, out var m) ? m : Career.Mode == 2
                            ? InstantAction.LoadMek(Data, name) : null);
                }
                finally
                {
                    Mission.LooseBwd = null;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // ShellLaunchMekMission closes the window on any result; this is
                // the same path with nothing to play
            }
            // The launch window closes whether or not a mission was built.
            Destroy(_launchScreen);
            _launchScreen = null;
            _launching = false;
            // With no mission, the shell goes back to the briefing.
            if (mission == null) { Post(0xC012, source); yield break; }
            Mw2Cockpit.MissionLeft = OnMissionLeft;
            // The shell stays off while the mission runs. OnMissionLeft turns it on again.
            enabled = false;
        }
    }
}
