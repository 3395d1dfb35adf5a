/*
 * Runs an unmodified Fair-mode career through a requested number of sorties (default 4, at most
 * 64), either from a new career or from a save given on the command line, and records the evidence
 * in a fresh output folder. Start drives the Run coroutine by hand, catches its exceptions, tears
 * down the shell, archive and telemetry, and sets the process exit code. Run builds the shell's
 * data, enters the first contract, then loops over sorties. Each sortie goes through briefing, the
 * shell's private launch coroutine, an autopilot-flown mission, the real mission-return callback,
 * the debrief, repairs and an optional contract acceptance. Byte-for-byte save round trips are
 * checked at two points per sortie, and the JSON report is rewritten after each major step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using MW2.Formats;
using MW2.Shell;

namespace MW2.Autopilot
{
    public sealed class CareerPlaythroughChecks : MonoBehaviour
    {
        /// <summary>
        /// Supplies the game folder, output folder, seed, tactic, speed and timeout; Run reads it
        /// first, so it must be set before Start runs.
        /// </summary>
        public MissionTestPlan Plan;
        Mw2Shell _shell;
        PrjArchive _archive;
        MissionTelemetry _telemetry;
        /// <summary>
        /// Becomes true only once Run has created the output folder itself. Start writes the final
        /// report only when it is true, so a run that stops on an existing output path never writes
        /// into it.
        /// </summary>
        bool _ownsOutput;
        readonly Report _report = new Report();

        /// <summary>
        /// The shell messages this check hands to the career and the screens: the message a
        /// contract is entered with, the briefing's launch, the briefing screen that the launch
        /// returns to and the debrief's Continue opens, and the debrief's Save/Load interrupt.
        /// </summary>
        static class Entry
        {
            public const uint ResumeContract = 0xC033, DebriefOk = 0xC00A, MissionStart = Mw2Ev.LaunchMission,
                MissionLaunch = Mw2Ev.BriefingDone, DebriefAdvance = 0xC02E;
        }

        /// <summary>
        /// One sortie's evidence. Model and mek begin as the roster's assigned values and are
        /// overwritten with what the mission actually spawned. The funds fields record the balance
        /// at each stage: before launch, after return, after debrief, and after repair.
        /// </summary>
        [Serializable] sealed class Leg {
            public int sortie; public int seed; public string mission; public string model; public string mek;
            public int fundsBefore; public string result; public string classification; public int fundsReturned;
            public int fundsAfterDebrief; public int fundsAfterRepair; public int repairCost; public string nextMission;
            public string failureStep; public string assignedModel; public string assignedMek;
            public int playerId; public int mechId; public int rosterCount; public string launchMekSha256;
            public bool scriptedPlayer;
            public string returnedMekSha256; public string pendingSaveSha256; public string nextSaveSha256;
            public bool reportPreserved; public bool damageMerged; public bool pendingSaveRoundTrip;
            public bool nextSaveRoundTrip; public bool previousUnitsRemoved; public bool continuedMissionFailure;
            public int skippedUnsupportedAmmo;
            public bool salvageOffered; public int salvageWrecks; public int recoveredChassis; public int recoveredItems;
        }

        /// <summary>
        /// Serialized by ReportJson.Write into career-segment.json. The passed and routeCompleted
        /// flags are derived only at the end of Run, and Start clears passed again if any error was
        /// logged.
        /// </summary>
        [Serializable] sealed class Report
        {
            public int schema = 1;
            public string kind = "FairCareerSegment";
            public int difficulty;
            public string runtimeAssemblySha256;
            public string originalDllSha256;
            public string archiveSha256;
            public int requestedSorties = 4;
            public bool fairEligible;
            public bool passed;
            public bool storyComplete;
            public bool resumed;
            public bool startingSaveRoundTrip;
            public bool advancedStartingContract;
            public bool allowMissionFailure;
            public bool routeCompleted;
            public bool collectSalvage;
            public string startingSaveSha256;
            public string normalizedStartingSaveSha256;
            public string loadedMission;
            public string startingMission;
            public int startingFunds;
            public string stopReason = "Running";
            public string note = "Actual career roster/outcomes. A successful requested segment is not proof of a complete campaign or GUI operation.";
            public readonly List<Leg> sorties = new List<Leg>();
            public readonly List<string> errors = new List<string>();
        }

        IEnumerator Start()
        {
            Application.logMessageReceived += Log;
            var main = Run();
            while (true) {
                // Run is advanced manually because C# forbids yield return inside a try block that
                // has a catch clause. This lets any exception thrown between yields end the run
                // with HarnessError while cleanup below still executes.
                bool more; try { more = main.MoveNext(); }
                catch (Exception e) { _report.errors.Add(e.ToString()); _report.stopReason = "HarnessError"; break; }
                if (!more) break;
                yield return main.Current;
            }
            // Cleanup runs on every exit path: normal completion, yield break, or a caught
            // exception. It runs before the report is saved.
            _telemetry?.Dispose(); _telemetry = null;
            if (_shell != null) {
                _shell.enabled = false; _shell.Anims?.Clear(); _shell.Prj = null;
            }
            _archive?.Dispose();
            Mission.LooseBwd = null;
            Application.logMessageReceived -= Log;
            // Errors captured by Log after Run returned, for example during cleanup, still turn a
            // pass into a failure here.
            _report.passed &= _report.errors.Count == 0;
            if (_ownsOutput) SaveReport();
            UnityEngine.Debug.Log("MW2 CAREER SEGMENT: " + _report.stopReason + "; sorties=" + _report.sorties.Count +
                      "; passed=" + _report.passed);
            // Exit code 2 means errors were recorded, 0 means passed, and 1 means the run finished
            // cleanly without passing.
            Application.Quit(_report.errors.Count > 0 ? 2 : _report.passed ? 0 : 1);
        }

        /// <summary>
        /// Every check in Run throws through here. Start turns the exception into an error entry
        /// and the HarnessError stop reason.
        /// </summary>
        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        void Log(string message, string stack, LogType type)
        {
            // Only errors, exceptions and asserts are kept, capped at 100 entries, so a flood of
            // log errors cannot grow the report without limit.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) {
                if (_report.errors.Count < 100) _report.errors.Add(message + "\n" + stack);
            }
        }

        IEnumerator Run()
        {
            // Refuses any existing file or folder at the output path, so earlier evidence is never
            // mixed with or overwritten by this run.
            Require(!Directory.Exists(Plan.output) && !File.Exists(Plan.output),
                "Output must be new; existing evidence was preserved");
            Directory.CreateDirectory(Plan.output); _ownsOutput = true;
            string[] args = Environment.GetCommandLineArgs();
            _report.allowMissionFailure = args.Contains("--career-allow-failure");
            _report.collectSalvage = args.Contains("--career-collect-salvage");
            int limitIndex = Array.IndexOf(args, "--career-sorties");
            if (limitIndex >= 0) {
                // TryParse writes straight into requestedSorties. A missing or non-numeric value
                // makes Require throw before the range check runs.
                Require(limitIndex + 1 < args.Length && int.TryParse(args[limitIndex + 1], out _report.requestedSorties),
                    "Invalid --career-sorties");
                Require(_report.requestedSorties >= 1 && _report.requestedSorties <= 64, "Career sorties must be 1..64");
            }

            // This is an unmodified Fair career: no explicit test-only invulnerability or unlimited ammo.
            Require(Plan.mode == "Fair" && !Plan.invulnerable, "Career segment requires Fair mode");
            Mw2Input.GameFolder = Plan.gameFolder;
            DifficultyConfig.UserFolder = Application.persistentDataPath;
            DifficultyConfig options = Mw2Options.GameOptions;
            // These options are only read and checked, never changed. A user profile with any
            // cheat setting on stops the run here.
            Require(!options.Invulnerable && !options.UnlimitedAmmo && options.PlayerHeat,
                "Fair career requires invulnerability OFF, unlimited ammo OFF and player heat ON; options were not changed");
            _report.fairEligible = true; _report.difficulty = options.Difficulty;
            // Hashes of the running assembly, the game's DLL and the archive tie the report to its
            // inputs. The DLL and archive hashes are compared again after the loop.
            _report.runtimeAssemblySha256 = HashFile(typeof(CareerPlaythroughChecks).Assembly.Location);
            _report.originalDllSha256 = HashFile(Path.Combine(Plan.gameFolder, "mercsw.dll"));
            _report.archiveSha256 = HashFile(Path.Combine(Plan.gameFolder, "MW2.PRJ"));
            // captureFramerate fixes game time at 1/60 s per frame whatever the wall clock does,
            // while targetFrameRate only paces the frames. For example, speed 2 gives 120 frames
            // per second, about twice real time, and a speed of 16 or more removes the cap (-1).
            Time.timeScale = 1f; Time.captureFramerate = 60; Application.runInBackground = true;
            Application.targetFrameRate = Plan.speed >= 16f ? -1 : Mathf.RoundToInt(60f * Plan.speed);
            if (Camera.main == null) new GameObject("Career test camera") { tag = "MainCamera" }.AddComponent<Camera>();

            // The shell is disabled so this check drives its screens directly through Handler. Its
            // data, database, fonts and menu are then built here from the game folder.
            _shell = FindAnyObjectByType<Mw2Shell>(FindObjectsInactive.Include);
            Require(_shell != null, "Missing bootstrapped shell");
            _shell.enabled = false;
            _shell.GameFolder = Plan.gameFolder;
            _archive = new PrjArchive(Path.Combine(Plan.gameFolder, "MW2.PRJ"));
            _shell.Prj = _archive;
            _shell.Data = new ShellData(_archive, ShellTables.FromStore(Plan.gameFolder)!, Plan.gameFolder);
            _shell.Db = new ShellDatabase(Path.Combine(Plan.gameFolder, "DATABASE.MW2"));
            _shell.Surface = new ShellSurface();
            _shell.Anims = new ShellAnimList(_shell.Surface, Path.Combine(Plan.gameFolder, "SMK"), _shell.gameObject);
            _shell.Font7 = new ShellFont(_shell.Db.Raw(7), "shell7");
            _shell.Font11 = new ShellFont(_shell.Db.Raw(11), "shell11");
            _shell.Menu = ShellMenu.From(_shell.Data.Tables.Defaults.Menu);

            int saveIndex = Array.IndexOf(args, "--career-save");
            if (saveIndex >= 0) {
                // The value after --career-save must exist and must not itself start with "--";
                // otherwise it would be a following flag rather than a path.
                Require(saveIndex + 1 < args.Length && !args[saveIndex + 1].StartsWith("--", StringComparison.Ordinal),
                    "Missing --career-save path");
                var save = File.ReadAllBytes(Path.GetFullPath(args[saveIndex + 1]));
                _shell.Career = SaveLoadScreen.Read(_shell, save);
                // Only a registered regular career (Mode 1) whose player has a mech can be
                // resumed, because every sortie launches with that mech.
                Require(_shell.Career.Mode == 1 && _shell.Career.Registered && _shell.Career.PlayerHasMech(),
                    "Resume requires a registered regular career with an assigned player mech");
                _report.resumed = true; _report.startingSaveSha256 = HashBytes(save);
                // Re-saving the freshly read career gives the normalized hash.
                // startingSaveRoundTrip only records whether it matches the file; unlike the
                // per-sortie round trips, a mismatch does not stop the run.
                byte[] normalized = _shell.Career.Save();
                _report.normalizedStartingSaveSha256 = HashBytes(normalized);
                _report.startingSaveRoundTrip = save.SequenceEqual(normalized);
                File.WriteAllBytes(Path.Combine(Plan.output, "initial.sav"), save);
                _report.loadedMission = _shell.Career.Mission; Require(!_shell.Career.Endless,
                    "The loaded save has already completed the story");
                // A save taken with Finished239D set is advanced by accepting the first contract
                // offer (seeded with Plan.seed) and sending DebriefOk. A save with StepType 0 is
                // entered with ResumeContract. Any other save is used as it stands.
                if (_shell.Career.Finished239D) {
                    var offers = ContractOffers.Read(_shell.Career, _shell.Data, Plan.seed);
                    Require(offers.Count > 0 && _shell.Career.AcceptContract(0, offers) &&
                            _shell.Career.AdvanceAtMissionCommand(_shell.Data, Entry.DebriefOk),
                        "Cannot continue the saved finished contract");
                    _report.advancedStartingContract = true;
                } else if (_shell.Career.StepType == 0) {
                    Require(_shell.Career.AdvanceAtMissionCommand(_shell.Data, Entry.ResumeContract),
                        "Cannot enter the saved CAMP offer");
                    _report.advancedStartingContract = true;
                }
            } else {
                // A new career is created, registered and saved as initial.sav before entering its
                // first contract, so the untouched starting state is kept as evidence.
                _shell.Career = Career.New(1, _shell.Data);
                _shell.Career.Register("FAIR SEGMENT", "CAREER CHECK");
                File.WriteAllBytes(Path.Combine(Plan.output, "initial.sav"), _shell.Career.Save());
                Require(_shell.Career.AdvanceAtMissionCommand(_shell.Data, Entry.ResumeContract),
                    "Cannot enter first original CAMP offer");
            }
            _report.startingMission = _shell.Career.Mission;
            _report.startingFunds = _shell.Career.Funds;

            // LaunchMission is a private coroutine on the shell, reached by reflection so the real
            // launch path runs rather than a copy of it.
            MethodInfo launchMethod = typeof(Mw2Shell)
                .GetMethod("LaunchMission", BindingFlags.Instance | BindingFlags.NonPublic);
            Require(launchMethod != null, "Missing shell launch coroutine");
            // Writes an early report so a crash in the first sortie still leaves the starting
            // state on disk.
            SaveReport();

            for (int index = 0; index < _report.requestedSorties; index++) {
                Career beforeCareer = _shell.Career;
                // Sortie folders are numbered from 1 with three digits, for example sortie-001;
                // CollectSalvage builds the same name with "000".
                string legFolder = Path.Combine(Plan.output, "sortie-" + (index + 1).ToString("D3"));
                Directory.CreateDirectory(legFolder);
                BriefingScreen.Open(_shell);
                Require(_shell.Handler != null && beforeCareer.PlayerHasMech(),
                    "Career cannot enter briefing with its assigned mech");
                // Entering briefing and sending MissionStart must come before BuildLaunchRoster,
                // which reads beforeCareer as it stands after this message.
                _shell.Handler(Entry.MissionStart);

                // Each sortie gets its own deterministic seed. For example, seed 7 gives sortie 3
                // the value 9, which is also recorded in the leg and its telemetry plan.
                UnityEngine.Random.InitState(Plan.seed + index);
                var roster = beforeCareer.BuildLaunchRoster(_shell.Data);
                Require(roster.Count > 0 && roster[0].MekData != null, "Career has no serialized player loadout");
                Leg leg = new Leg {
                    sortie = index + 1, seed = Plan.seed + index, mission = beforeCareer.Mission,
                    failureStep = beforeCareer.FailStep(0),
                    model = roster[0].Model, mek = roster[0].MekName, fundsBefore = beforeCareer.Funds,
                    playerId = beforeCareer.UnitPilots.First(p => p.Player).Id,
                    mechId = beforeCareer.UnitPilots.First(p => p.Player).MechId, rosterCount = roster.Count,
                    launchMekSha256 = HashBytes(roster[0].MekData)
                };
                _report.sorties.Add(leg);
                File.WriteAllBytes(Path.Combine(legFolder, "launch.mek"), roster[0].MekData);
                File.WriteAllBytes(Path.Combine(legFolder, "launch.sav"), beforeCareer.Save());
                leg.assignedModel = leg.model; leg.assignedMek = leg.mek;

                // The generated userstar data is served only while the mission is loaded, to check
                // for resources. The finally block clears the loose-file hook so no later load
                // sees this roster.
                byte[] userstar = UserStar.Build(roster, beforeCareer, _shell.Data.Tables, _archive);
                Mission.LooseBwd = name => name.Equals("userstar", StringComparison.OrdinalIgnoreCase) ?
                    userstar : _shell.Data.ReadLoose(name);
                string[] missing;
                Spawn human;
                try {
                    var mission = Mission.Load(_archive, MissionCatalog.Prefix(leg.mission));
                    missing = mission.Missing.ToArray();
                    // Single requires exactly one player spawn in the mission; that spawn is the
                    // reference for the identity checks after launch.
                    human = mission.Spawns.Single(s => s.Player);
                } finally { Mission.LooseBwd = null; }
                Require(missing.Length == 0, "Missing career mission resources: " + string.Join(", ", missing));

                SaveReport();
                // The launch coroutine is forwarded frame by frame so its yields keep their
                // timing.
                var launch = (IEnumerator)launchMethod.Invoke(_shell, new object[] { roster, roster[0], Entry.MissionLaunch });
                while (launch.MoveNext()) yield return launch.Current;
                // Two extra frames let the launched scene create the mission director and player
                // before they are looked up.
                yield return null; yield return null;
                var director = FindAnyObjectByType<Mw2MissionDirector>();
                Require(_report.errors.Count == 0 && director != null && director.Player != null &&
                        director.MissionId.Equals(MissionCatalog.Prefix(leg.mission), StringComparison.OrdinalIgnoreCase),
                    "Career launch failed");
                var pilot = director.Player.GetComponent<MechAutopilot>();
                // The career mech counts as the assigned one only if the mission's player spawn
                // uses the roster's model and loadout name, ignoring case and extension. In that
                // case the pilot must be a CareerUnit. Otherwise the mission provides its own
                // scripted player mech.
                bool expectedAssigned = human.Model.Equals(roster[0].Model, StringComparison.OrdinalIgnoreCase) &&
                    human.Loadout.Equals(Path.GetFileNameWithoutExtension(roster[0].MekName), StringComparison.OrdinalIgnoreCase);
                Require(pilot != null && pilot.Combat.CareerUnit == expectedAssigned &&
                        director.PlayerModel.Equals(human.Model, StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFileNameWithoutExtension(director.PlayerMek).Equals(human.Loadout, StringComparison.OrdinalIgnoreCase) &&
                        pilot.Combat.SourceFile.Equals(human.File, StringComparison.OrdinalIgnoreCase),
                    "Career launch does not match its actual human GPS/written-MEK identity");
                leg.scriptedPlayer = !pilot.Combat.CareerUnit;
                leg.model = director.PlayerModel; leg.mek = director.PlayerMek;
                // For a scripted player, assigned.mek keeps the career's mech and launch.mek is
                // overwritten with the mech actually flown, so the two can be compared.
                if (leg.scriptedPlayer) {
                    File.WriteAllBytes(Path.Combine(legFolder, "assigned.mek"), roster[0].MekData);
                    File.WriteAllBytes(Path.Combine(legFolder, "launch.mek"), pilot.Combat.MekBytes);
                    leg.launchMekSha256 = HashBytes(pilot.Combat.MekBytes);
                }

                // The per-sortie plan reuses the run's tactic, timeout and speed, with this
                // sortie's actual mech, seed and folder for telemetry.
                MissionTestPlan legPlan = new MissionTestPlan {
                    gameFolder = Plan.gameFolder, output = legFolder, missions = director.MissionId,
                    mech = leg.model, mek = leg.mek, mode = "Fair", tactic = Plan.tactic,
                    seed = leg.seed, attempt = index + 1, timeout = Plan.timeout, speed = Plan.speed
                };
                _telemetry = new MissionTelemetry(legPlan, director, pilot, legFolder);
                _telemetry.Record.missingResources = missing;
                pilot.Tactic = (PilotTactic)Enum.Parse(typeof(PilotTactic), Plan.tactic);
                pilot.Begin();
                Application.targetFrameRate = Plan.speed >= 16f ? -1 : Mathf.RoundToInt(60f * Plan.speed);
                var wall = Stopwatch.StartNew();
                RunOutcome outcome;
                do {
                    yield return null;
                    // The wall-clock watchdog allows the mission timeout plus 180 s.
                    // RunOutcome.Evaluate returns null while the mission should keep running.
                    Require(wall.Elapsed.TotalSeconds <= Plan.timeout + 180f, "Career sortie exceeded its wall watchdog");
                    _telemetry.Sample();
                    outcome = RunOutcome.Evaluate(_telemetry.HasErrors, pilot.Combat.Destroyed, director.MissionResult.ToString(),
                        director.MissionTime, Plan.timeout, pilot.Sensors.HasTarget, pilot.Navigation.Recoveries, pilot.Combat.DeathSourceName);
                } while (outcome == null);
                // Finish ends this sortie's telemetry. Clearing the field afterwards keeps Start
                // from disposing a finished recorder.
                MissionRunRecord finished = _telemetry.Finish(outcome.result, outcome.classification, outcome.reason);
                _telemetry = null;
                pilot.StopPilot();
                leg.result = finished.result; leg.classification = finished.classification;
                byte[] recoveredMek = pilot.Combat.WriteMek();
                byte[] mekReport = director.BuildReport();
                if (recoveredMek != null) {
                    leg.returnedMekSha256 = HashBytes(recoveredMek);
                    File.WriteAllBytes(Path.Combine(legFolder, "returned.mek"), recoveredMek);
                }
                // A written mek is expected exactly when the player was the career unit. A
                // scripted player must return null and a career player must return bytes.
                Require(leg.scriptedPlayer == (recoveredMek == null),
                    "Unexpected scripted/written player return");

                Require(Mw2Cockpit.MissionLeft != null, "Missing real career return callback");
                // The real cockpit return callback merges the mission result into the career. The
                // shell is then kept disabled so this check continues to drive it.
                Mw2Cockpit.MissionLeft(false);
                _shell.enabled = false;
                leg.fundsReturned = _shell.Career.Funds;
                if (_shell.SalvageFile != null)
                    File.WriteAllBytes(Path.Combine(legFolder, "salvage.mw2"), _shell.SalvageFile);
                // The shell must hold exactly the report the director built, byte for byte.
                leg.reportPreserved = _shell.MissionReportFile.SequenceEqual(mekReport);
                File.WriteAllBytes(Path.Combine(legFolder, "mission-report.cfg"), _shell.MissionReportFile);
                File.WriteAllBytes(Path.Combine(legFolder, "combat-career.cfg"), _shell.CombatCareerFile);
                var record = _shell.Career.UnitMechs.Find(m => m.MechId == leg.mechId);
                // A scripted player wrote no mek, so its assigned mech stands in as the expected
                // return. The career's stored unit mech, found by the recorded mech id, must then
                // match it in front armor, rear armor and internal structure.
                var returned = MekLoadout.Decode(leg.scriptedPlayer ? roster[0].MekData : recoveredMek);
                var recovered = record == null ? null : MekLoadout.Decode(record.ToMek());
                leg.damageMerged = recovered != null && recovered.FrontArmor.SequenceEqual(returned.FrontArmor) &&
                    recovered.RearArmor.SequenceEqual(returned.RearArmor) && recovered.Internal.SequenceEqual(returned.Internal);
                if (leg.scriptedPlayer) {
                    // For a scripted player the stored mech must also be byte-identical to the
                    // roster mech, meaning the mission left it untouched.
                    leg.damageMerged &= record!.ToMek().SequenceEqual(roster[0].MekData);
                }
                Require(leg.reportPreserved && leg.damageMerged, "Real mission return changed the report or failed to merge damage");

                // Give the scene servicing two ordinary frames and verify the player's mission units did not persist.
                yield return null; yield return null;
                // After two frames, no mission director or combat unit may remain from the
                // finished mission.
                leg.previousUnitsRemoved = FindAnyObjectByType<Mw2MissionDirector>() == null && Mw2MechCombat.All.Count == 0;
                Require(leg.previousUnitsRemoved, "Prior mission units survived career return");

                // A non-victory is continued only with --career-allow-failure, when the outcome is
                // a mission-condition failure, and when the mission has a failure step other than
                // DEATH.
                bool continuedFailure = _report.allowMissionFailure &&
                    outcome.classification == "MissionConditionFailure" &&
                    !string.IsNullOrEmpty(leg.failureStep) && !leg.failureStep.Equals("DEATH", StringComparison.OrdinalIgnoreCase);
                // Any other non-victory ends the run with a stop reason such as "Mission" plus the
                // result, and saves the career as stopped.sav.
                if (outcome.result != "Victory" && !continuedFailure) {
                    _report.stopReason = "Mission" + outcome.result;
                    File.WriteAllBytes(Path.Combine(legFolder, "stopped.sav"), _shell.Career.Save());
                    SaveReport(); yield break;
                }
                DebriefScreen.Open(_shell);
                Require(_shell.Handler != null && !_shell.FlicRunning, "Successful career report did not enter debrief");
                // before-salvage.sav records the debrief state before any optional salvage changes
                // the career.
                File.WriteAllBytes(Path.Combine(legFolder, "before-salvage.sav"), _shell.Career.Save());

                if (_report.collectSalvage) CollectSalvage(leg);
                // DebriefAdvance leaves the debrief. The career is then saved, reloaded and
                // compared. RoundTrip replaces _shell.Career with the reloaded copy, so every
                // later step works on the career read back from disk.
                _shell.Handler(Entry.DebriefAdvance);
                leg.pendingSaveRoundTrip = RoundTrip(legFolder, "pending", out leg.pendingSaveSha256);
                Require(leg.pendingSaveRoundTrip, "Pending debrief save did not round-trip byte for byte");

                // Accept the original branch when the current report is a victory or nonfatal failure.
                DebriefScreen.Open(_shell);
                // StepType is read before Continue. If it was 1 on a continued failure, the career
                // must now be at the mission that the decoded failure step names.
                int stepBeforeContinue = _shell.Career.StepType;
                _shell.Handler(Entry.MissionLaunch);
                if (continuedFailure && stepBeforeContinue == 1) {
                    var next = Campaign.Decode(leg.failureStep, _shell.Data.ReadBwd(leg.failureStep));
                    Require(next != null && _shell.Career.Mission.Equals(next.Mission, StringComparison.OrdinalIgnoreCase),
                        "Nonfatal failure did not follow its original CPGN failure link");
                }
                leg.fundsAfterDebrief = _shell.Career.Funds;
                // A career left without an assigned mech cannot launch again, so the run stops
                // cleanly here instead of failing at the next briefing.
                if (!_shell.Career.PlayerHasMech()) {
                    _report.stopReason = "NoAssignedMech"; SaveReport(); yield break;
                }
                var repair = new MechRepair(_shell.Career, _shell.Data.Tables);
                // RepairAll(false) queues every available repair, and Answer(0) pays for it.
                // repairCost is the drop in funds; for example, 500000 before and 420000 after
                // gives 80000.
                repair.Open(); repair.RepairAll(false);
                int fundsBeforeRepair = _shell.Career.Funds;
                Require(repair.Answer(0), "Career cannot pay for the available repairs");
                leg.fundsAfterRepair = _shell.Career.Funds;
                leg.repairCost = fundsBeforeRepair - leg.fundsAfterRepair;

                // When a contract has finished and the story has not, the first new offer is
                // accepted with this sortie's seed and advanced with DebriefOk, as on resume.
                if (_shell.Career.Finished239D && !_shell.Career.Endless) {
                    var offers = ContractOffers.Read(_shell.Career, _shell.Data, leg.seed);
                    Require(offers.Count > 0 && _shell.Career.AcceptContract(0, offers) &&
                            _shell.Career.AdvanceAtMissionCommand(_shell.Data, Entry.DebriefOk),
                        "Cannot accept the next original contract offer");
                }
                leg.nextMission = _shell.Career.Mission;
                // The second round trip checks the career as it is ready for the next sortie,
                // after repairs and any contract acceptance.
                leg.nextSaveRoundTrip = RoundTrip(legFolder, "next", out leg.nextSaveSha256);
                Require(leg.nextSaveRoundTrip, "Ready-for-next-mission save did not round-trip byte for byte");
                leg.continuedMissionFailure = continuedFailure;
                _report.storyComplete = _shell.Career.Endless;
                SaveReport();
                // Once the career reaches its endless state, the story is complete and no more
                // sorties are flown, even if fewer than requested ran.
                if (_report.storyComplete) break;
            }

            // The game's archive and DLL must hash the same as at the start, so the segment is
            // proven not to have altered its inputs.
            Require(_report.archiveSha256 == HashFile(Path.Combine(Plan.gameFolder, "MW2.PRJ")) &&
                    _report.originalDllSha256 == HashFile(Path.Combine(Plan.gameFolder, "mercsw.dll")),
                "Original inputs changed during the segment");
            // The route counts as completed when no errors were logged and every leg either won or
            // continued a failure and passed all its checks. It also needs the requested number of
            // sorties, or a completed story.
            _report.routeCompleted = _report.errors.Count == 0 && _report.sorties.All(l =>
                (l.result == "Victory" || l.continuedMissionFailure) && l.reportPreserved && l.damageMerged &&
                l.pendingSaveRoundTrip && l.nextSaveRoundTrip && l.previousUnitsRemoved) &&
                (_report.sorties.Count == _report.requestedSorties || _report.storyComplete);
            // A pass needs all sorties to be victories. A route completed through continued
            // failures is reported with its own stop reason but does not pass.
            _report.passed = _report.routeCompleted && _report.sorties.All(l => l.result == "Victory");
            _report.stopReason = _report.passed ? "RequestedSegmentComplete" : _report.routeCompleted ?
                "RequestedRouteCompleteWithFailures" : "SegmentIncomplete";
        }

        void CollectSalvage(Leg leg)
        {
            BindingFlags all = BindingFlags.Static | BindingFlags.NonPublic;
            // The debrief's salvage state lives in private static fields. Salvage is treated as
            // offered only when it is available and the state equals 2.
            bool offered = (bool)typeof(DebriefScreen).GetField("_salvageAvailable", all).GetValue(null)!;
            int state = (int)typeof(DebriefScreen).GetField("_state", all).GetValue(null)!;
            leg.salvageOffered = offered && state == 2;
            if (!leg.salvageOffered) return;
            Career career = _shell.Career;
            var file = SalvageFile.Read(_shell.SalvageFile);
            leg.salvageWrecks = file.Wrecks.Count;
            var candidates = new List<SalvageRecovery.Candidate>();
            for (int index = 0; index < file.Wrecks.Count; index++) {
                var candidate = SalvageRecovery.Prepare(file.Wrecks[index], _shell.Data,
                    file.Wrecks[index].Rolls[Math.Min(index, 95)]);
                if (candidate != null) candidates.Add(candidate);
            }
            if (career.Mission.StartsWith("out3", StringComparison.OrdinalIgnoreCase)) {
                // The out3 mission adds the Kodiak as an extra salvage candidate.
                var kodiak = SalvageRecovery.PrepareKodiak(_shell.Data);
                if (kodiak != null) candidates.Add(kodiak);
            }
            var skipped = new List<string>();
            foreach (var wreck in candidates) {
                var mech = SalvageRecovery.Commit(wreck, career, _shell.Data.Tables);
                // A wreck that Commit accepts as a whole chassis is counted and skipped; otherwise
                // its criticals are taken one slot at a time.
                if (mech != null) { leg.recoveredChassis++; continue; }
                for (int section = 0; section < 8; section++) {
                    // Sections 0, 6 and 7 are walked over 6 slots, and sections 1 through 5 over
                    // 12.
                    for (int slot = 0; slot < (section == 0 || section >= 6 ? 6 : 12); slot++) {
                        int criticalWord = wreck.Current.Crit(section, slot);
                        // The type index is recorded in the skipped list. For example, code 10512
                        // gives (10512 - 10000) / 100 = 5.
                        int criticalType = (criticalWord - 10000) / 100;
                        // Criticals flagged here are logged and left in place rather than passed
                        // to TakeCritical.
                        if (UnsupportedSalvageAmmo(criticalWord)) {
                            leg.skippedUnsupportedAmmo++;
                            skipped.Add("section=" + section + ";slot=" + slot + ";code=" + criticalWord +
                                ";index=" + criticalType);
                            continue;
                        }
                        if (SalvageRecovery.TakeCritical(wreck, section, slot, career.UnitWeapons, career.UnitAmmo,
                                _shell.Data.Tables, out _) != null) { leg.recoveredItems++; }
                    }
                }
            }
            // The skipped criticals are written into this sortie's folder only if there were any.
            if (skipped.Count > 0)
                File.WriteAllLines(Path.Combine(Plan.output, "sortie-" + leg.sortie.ToString("000"), "salvage-skipped.txt"), skipped);
            // After collection, salvage is marked as opened and the salvage file is cleared on
            // both the shell and the career.
            _shell.SalvageOpened = true;
            _shell.SalvageFile = null;
            career.SalvageFile = null;
        }

        // Flags ammo criticals whose item index lies outside the original equipment list,
        // without mutating the preserved archive salvage.
        internal static bool UnsupportedSalvageAmmo(int code)
        {
            // Kind 4 codes map to an index with the same arithmetic as in CollectSalvage. For
            // example, 16700 gives 67, which is 66 or more and so is flagged; 10300 gives 3, which
            // is not.
            int index = (code - 10000) / 100;
            return SalvageRecovery.CriticalKind(code) == 4 &&
                (index < 0 || index >= 66);
        }

        bool RoundTrip(string folder, string name, out string digest)
        {
            // The bytes are written to disk and read back from the file, not from memory. The
            // reloaded career replaces the shell's career before being saved again and compared
            // with the first save.
            byte[] saved = _shell.Career.Save();
            File.WriteAllBytes(Path.Combine(folder, name + ".sav"), saved);
            digest = HashBytes(saved);
            _shell.Career = SaveLoadScreen.Read(_shell, File.ReadAllBytes(Path.Combine(folder, name + ".sav")));
            return saved.SequenceEqual(_shell.Career.Save());
        }

        void SaveReport()
        {
            // Writing to a temporary file and then moving it over the old report means the output
            // folder never holds a half-written career-segment.json.
            string temporary = Path.Combine(Plan.output, "career-segment.json.tmp");
            string final = Path.Combine(Plan.output, "career-segment.json");
            File.WriteAllText(temporary, ReportJson.Write(_report));
            if (File.Exists(final)) File.Delete(final);
            File.Move(temporary, final);
        }

        static string HashFile(string path)
        {
            // A missing file is recorded as "absent" rather than throwing, so both runs of the
            // end-of-run comparison agree when the file is missing.
            if (!File.Exists(path)) return "absent";
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            // The digest becomes 64 lowercase hex characters with the dashes that BitConverter
            // inserts removed; HashBytes formats its result the same way.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static string HashBytes(byte[] data)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
