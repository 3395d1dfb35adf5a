/*
 * Runs scripted behavioral checks against the mission director. It loads the story missions plus
 * TRA1 from the MW2.PRJ archive, inventories their orders, then drives a disabled
 * Mw2MissionDirector through cases by injecting targets, leader positions and mission-clock
 * seconds through reflection. Each case takes a real archived order from Find or StorySource and
 * builds a Fixture that either isolates that order or rebuilds the whole archived mission. Each
 * Step records an Observation comparing the director's state and result with the expected pair.
 * The suites run in a fixed order inside one try block, so an exception outside a case skips the
 * later suites and becomes a report error. Results, hashes and errors go to mission-behavior.json,
 * and the process exits with 0 or 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    /// <summary>
    /// Controlled world state and injected seconds. Every case names a real archived order; the
    /// runtime still uses the archived separate mandatory/vital evaluators and report fields.
    /// </summary>
    public sealed class MissionBehaviorChecks : MonoBehaviour
    {
        /// <summary>
        /// Serialized root of mission-behavior.json; passed is true only with no errors, at least
        /// one case and every case passed.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public int schema = 1;
            public string kind = "SyntheticBehavioral";
            public string note = "Controlled world state/clock. dependenciesIsolated=true cases bypass MTBL dependencies; false cases preserve full archived tables. No combat or career playthrough claim.";
            /// <summary>
            /// Lowercase hex SHA-256 of the running assembly, the game's mercsw.dll and MW2.PRJ, or
            /// the literal "absent" when a file does not exist.
            /// </summary>
            public string runtimeAssemblySha256, originalDllSha256, archiveSha256;
            public bool passed, fairEligible;
            /// <summary>
            /// storyMissionsInventoried is taken before TRA1 is appended, so it excludes TRA1;
            /// missionsInventoried includes it.
            /// </summary>
            public int missionsInventoried, storyMissionsInventoried, casesPassed, casesTotal;
            public OrderInventory[] orderInventory;
            public Case[] cases;
            public string[] errors;
        }
        /// <summary>
        /// One row per distinct order mask across all loaded missions. The three bound counts tally
        /// how many of those records bind to a spawn, a destructible or a NAV point, so one record
        /// can count in more than one column.
        /// </summary>
        [Serializable] public sealed class OrderInventory
        {
            public string mask;
            public int records, unitBound, structureBound, navBound;
        }
        /// <summary>
        /// Snapshot after an evaluator pass: expected and actual order state and mission result as
        /// enum names, the observed indexes, the vital objectives and the mission clock.
        /// </summary>
        [Serializable] public sealed class Observation
        {
            public string action, expectedState, state, expectedResult, result;
            public int team, order, currentOrder;
            public ObjectiveRecord[] visibleObjectives;
            public float seconds;
            public bool passed;
        }
        /// <summary>
        /// One scenario tied to an archived order; the source fields copy that order, while
        /// testTimeLimit and testTeam record what the fixture changed.
        /// </summary>
        [Serializable] public sealed class Case
        {
            public string name, mission, target, mask, sourceConditions, error;
            public int sourceTeam, sourceOrder, sourceTimeLimit, testTimeLimit, testTeam;
            public bool passed;
            /// <summary>
            /// Stays true for fixtures built around one stripped copy of an order; FullMission sets
            /// it false when the whole archived table is loaded.
            /// </summary>
            public bool dependenciesIsolated = true;
            /// <summary>
            /// Filled by Fixture.Observe; a case with no observations cannot pass.
            /// </summary>
            public readonly List<Observation> observations = new();
        }
        /// <summary>
        /// An archived order located by mission, team number and index in that team's order list.
        /// </summary>
        private sealed class Source
        {
            public Mission mission;
            public int team, index;
            public MissionOrder order;
        }

        /// <summary>
        /// Supplies gameFolder, the root holding MW2.PRJ and mercsw.dll, and output, the report
        /// directory.
        /// </summary>
        public MissionTestPlan Plan;
        /// <summary>
        /// Flags used to reach the director's private fields and its Update method by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly List<Case> _cases = new();
        private readonly List<string> _errors = new();
        /// <summary>
        /// Story missions in catalog order with TRA1 appended last; Find scans in this order, so a
        /// match in an earlier mission wins.
        /// </summary>
        private List<Mission> _missions;

        private void Start()
        {
            // Subscribed first so any Unity error, exception or assert logged during the checks
            // lands in _errors and fails the report.
            Application.logMessageReceived += Log;
            Report report = new();
            try
            {
                Directory.CreateDirectory(Plan.output);
                // Refuses to run over an earlier report so each run's output stays separate; the
                // write step checks again before writing.
                if (File.Exists(Path.Combine(Plan.output, "mission-behavior.json")))
                    throw new IOException("Mission behavior report already exists; choose a new output directory");
                // Fixes Unity's frame time at 60 frames per second; the cases themselves set the
                // director's clock directly in Step.
                Time.captureFramerate = 60;
                Mw2Input.GameFolder = Plan.gameFolder;
                using (PrjArchive prj = new(Path.Combine(Plan.gameFolder, "MW2.PRJ")))
                {
                    // The archive is disposed when this block ends, so every mission must be fully
                    // loaded inside it.
                    _missions = MissionCatalog.StoryMissions(prj).Select(p => Mission.Load(prj, p)).ToList();
                    report.storyMissionsInventoried = _missions.Count;
                    // TRA1 is added after the story count is taken, so it is inventoried and
                    // searchable without counting as a story mission.
                    _missions.Add(Mission.Load(prj, "TRA1"));
                }
                report.missionsInventoried = _missions.Count;
                // Flattens every mission/order pair, groups by exact mask in ascending order and
                // counts bindings; for example a mask seen in three records, two of which name a
                // spawn file carrying that mask bit, yields records=3 and unitBound=2.
                report.orderInventory = _missions.SelectMany(m => m.Teams.SelectMany(t => t.Orders.Select(o => (m, o))))
                    .GroupBy(x => x.o.Mask).OrderBy(g => g.Key).Select(g => new OrderInventory {
                        mask = g.Key.ToString("x"),
                        records = g.Count(),
                        unitBound = g.Count(x => UnitBound(x.m, x.o)),
                        structureBound = g.Count(x => StructureBound(x.m, x.o)),
                        navBound = g.Count(x => x.m.NavPoints.Any(n => n.File.Equals(x.o.Target, StringComparison.OrdinalIgnoreCase))),
                    }).ToArray();
                report.runtimeAssemblySha256 = Hash(typeof(MissionBehaviorChecks).Assembly.Location);
                report.originalDllSha256 = Hash(Path.Combine(Plan.gameFolder, "mercsw.dll"));
                report.archiveSha256 = Hash(Path.Combine(Plan.gameFolder, "MW2.PRJ"));
                // Isolated suites run first, then the full archived tables. Anything thrown here
                // outside Run, such as Find finding no source, skips every later suite.
                Navigation();
                Objects();
                TimersAndResults();
                OriginalTrainingTables();
                OriginalStoryTables();
            }
            catch (Exception e) { _errors.Add(e.ToString()); }
            report.cases = _cases.ToArray();
            report.errors = _errors.ToArray();
            report.casesTotal = _cases.Count;
            report.casesPassed = _cases.Count(c => c.passed);
            // An empty case list counts as failure, as does any captured error or any failed case.
            report.passed = _errors.Count == 0 && _cases.Count > 0 && _cases.All(c => c.passed);
            // Unsubscribed before writing, so a logged write failure never reaches _errors;
            // instead it clears report.passed, which changes the exit code.
            Application.logMessageReceived -= Log;
            try
            {
                string path = Path.Combine(Plan.output, "mission-behavior.json");
                // If a report appeared in the meantime it is left untouched and nothing is
                // written.
                if (!File.Exists(path))
                {
                    // Writes to a temporary file and then moves it into place, so a partly written
                    // report never carries the final name.
                    string temporary = path + ".tmp";
                    File.WriteAllText(temporary, ReportJson.Write(report));
                    File.Move(temporary, path);
                }
            }
            catch (Exception e) { Debug.LogError(e); report.passed = false; }
            Debug.Log("MW2 MISSION BEHAVIOR: " + report.casesPassed + "/" + report.casesTotal + "; passed=" + report.passed);
            // Exit code 0 on overall pass and 2 otherwise, for callers that inspect the process
            // status.
            Application.Quit(report.passed ? 0 : 2);
        }

        /// <summary>
        /// Keeps only error, exception and assert messages, each with its stack trace; warnings and
        /// plain logs are ignored.
        /// </summary>
        private void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                _errors.Add(message + "\n" + stack);
        }

        private static string Hash(string path)
        {
            // A missing file yields "absent" instead of throwing, so hashing cannot abort the run.
            if (!File.Exists(path)) return "absent";
            using SHA256 hash = SHA256.Create();
            using FileStream stream = File.OpenRead(path);
            // Hex digest with the separators removed and lowercased, 64 characters for SHA-256.
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first order whose mask equals the requested value exactly, not just sharing
        /// a bit, and that passes the optional filter, scanning missions, then teams, then order
        /// indexes. It throws when nothing matches.
        /// </summary>
        private Source Find(uint mask, Func<Mission, MissionOrder, bool> bound = null)
        {
            foreach (Mission m in _missions)
                foreach (TeamOrders team in m.Teams)
                    for (int i = 0; i < team.Orders.Count; i++)
                    {
                        MissionOrder o = team.Orders[i];
                        if (o.Mask == mask && (bound == null || bound(m, o)))
                            return new Source { mission = m, team = team.Team, index = i, order = o };
                    }
            throw new InvalidOperationException("No archived source for mask " + mask.ToString("x"));
        }

        /// <summary>
        /// Builds a Case from the archived order, runs the body on a fresh Fixture and derives pass
        /// or fail. timeLimit replaces the order limit for the test only: passing 2 gives
        /// testTimeLimit 2 while sourceTimeLimit keeps the archived value.
        /// </summary>
        private void Run(string name, Source source, Action<Fixture> body, int? timeLimit = null)
        {
            Case c = new()
            {
                name = name,
                mission = source.mission.Prefix,
                sourceTeam = source.team,
                sourceOrder = source.index,
                target = source.order.Target,
                mask = source.order.Mask.ToString("x"),
                sourceConditions = source.order.ConditionTypes,
                sourceTimeLimit = source.order.TimeLimit,
                testTimeLimit = timeLimit ?? source.order.TimeLimit,
            };
            // Added before the body runs so a case that throws is still reported with its error
            // text.
            _cases.Add(c);
            try
            {
                using Fixture fixture = new(c, source.order, c.testTimeLimit);
                body(fixture);
                // A body that throws, for example from CheckReport, goes to the catch and fails
                // the case whatever its observations were.
                c.passed = c.observations.Count > 0 && c.observations.All(o => o.passed);
            }
            catch (Exception e) { c.error = e.ToString(); c.passed = false; }
        }

        private void Navigation()
        {
            const uint Arrive = 1u << 8;
            // First arrive order whose target names an archived NAV point, so the copied order
            // carries a real NAV filename for the fixture's nav.
            Source source = Find(Arrive, (m, o) => m.NavPoints.Any(n => n.File.Equals(o.Target, StringComparison.OrdinalIgnoreCase)));
            // Local wrapper fixes the source; this.Run is called directly below for cases with
            // other sources.
            void Run(string n, Action<Fixture> b, int? limit = null) => this.Run(n, source, b, limit);
            // With the nav at the origin and radius 10, x=11 is outside and x=10 lies exactly on
            // the radius. The case expects the boundary to count as arrival and success to persist
            // when the leader leaves at second 1.
            Run("goto: outside -> exact radius -> terminal state retained", f =>
            {
                f.Nav(); f.Leader.position = Vector3.right * 11f;
                f.Step(0, "outside radius", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Leader.position = Vector3.right * 10f;
                f.Step(0, "exact radius", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
                f.Leader.position = Vector3.right * 11f;
                f.Step(1, "leave after completion", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
            });
            Run("goto: altitude prevents premature arrival", f =>
            {
                // Moves along y only, so the case expects distance measured in three dimensions:
                // y=11 stays active and y=10 arrives.
                f.Nav(); f.Leader.position = Vector3.up * 11f;
                f.Step(0, "same x/z, above radius", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Leader.position = Vector3.up * 10f;
                f.Step(0, "vertical boundary", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
            });
            Run("goto: strict objective deadline and report failure", f =>
            {
                f.Nav(); f.Leader.position = Vector3.right * 11f;
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // Order limit 2: second 2 must still be Active and second 3 Failed, so the
                // deadline is expected to fire only once the clock is strictly past the limit.
                f.Step(2, "equal limit remains active", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(3, "past limit", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
                f.CheckReport(3, false);
            }, 2);
            // An arrive order whose target matches no archived NAV, and Nav() is never called, so
            // the director has no destination at all; the case expects immediate success instead
            // of a stuck objective.
            Source empty = Find(Arrive, (m, o) => !m.NavPoints.Any(n => n.File.Equals(o.Target, StringComparison.OrdinalIgnoreCase)));
            this.Run("goto: original empty NAV binding completes without inventing a destination", empty, f =>
            {
                f.Step(0, "no bound NAVPs", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
            });

            // The leave case expects the radius boundary x=10 to still count as inside, so only
            // x=11 succeeds.
            Source leave = Find(1u << 13, (m, o) => m.NavPoints.Any(n => n.File.Equals(o.Target, StringComparison.OrdinalIgnoreCase)));
            this.Run("leave: inside and boundary wait, outside succeeds", leave, f =>
            {
                f.Nav(); f.Leader.position = Vector3.zero;
                f.Step(0, "inside", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Leader.position = Vector3.right * 10f;
                f.Step(0, "boundary is still inside", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Leader.position = Vector3.right * 11f;
                f.Step(0, "outside", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
                f.CheckReport(2, true);
            });
        }

        /// <summary>
        /// An order binds to a spawn when the spawn's objective mask shares any bit with the order
        /// mask and its file matches the target case-insensitively; StructureBound applies the same
        /// rule to destructibles.
        /// </summary>
        private static bool UnitBound(Mission m, MissionOrder o)
        {
            return m.Spawns.Any(s => (s.ObjectiveMask & o.Mask) != 0 && s.File.Equals(o.Target, StringComparison.OrdinalIgnoreCase));
        }

        private static bool StructureBound(Mission m, MissionOrder o)
        {
            return m.Destructibles.Any(s => (s.ObjectiveMask & o.Mask) != 0 && s.File.Equals(o.Target, StringComparison.OrdinalIgnoreCase));
        }

        private void Objects()
        {
            // A one-element mask list; each mask is tried once against spawns (GPS) and once
            // against destructibles (GT).
            foreach (uint mask in new uint[] { 1u << 1 })
                foreach (bool structure in new[] { false, true })
                {
                    // The chosen filter guarantees the source order has an archived target of the
                    // matching kind.
                    Source s = Find(mask, structure ? StructureBound : UnitBound);
                    Run("destroy " + mask.ToString() + (structure ? " GT" : " GPS") + ": all matching targets required", s, f =>
                    {
                        // Two controlled targets share the order's file and mask; success is
                        // expected only after both are destroyed.
                        f.Targets(structure, 2);
                        f.Step(0, "both alive", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                        f.DestroyTarget(0);
                        f.Step(0, "one alive", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                        f.DestroyTarget(1);
                        f.Step(0, "all destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
                    });
                }

            Source destroy = Find(1u << 1, UnitBound);
            // Limit 2: a surviving target keeps the order Active at second 2 and fails it at
            // second 3.
            Run("destroy: surviving target fails after deadline", destroy, f =>
            {
                f.Targets(false, 1);
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(2, "equal limit", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(3, "past limit", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
            }, 2);

            Source protect = Find(1u << 2, StructureBound);
            // Protect inverts the deadline: standing targets are expected to succeed only once the
            // clock is strictly past the limit.
            Run("protect: surviving targets succeed only past deadline", protect, f =>
            {
                f.Targets(true, 2);
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(2, "equal limit", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(3, "past limit, all stand", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
            }, 2);
            // -1 replaces the archived limit; one loss among two protected targets is expected to
            // fail both the order and the mission at second 0.
            Run("protect: one lost target fails the player", protect, f =>
            {
                f.Targets(true, 2);
                f.Step(0, "both stand", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyTarget(0);
                f.Step(0, "one lost", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
            }, -1);
            Run("protect: AI partial loss stays reevaluable as FailedOther", protect, f =>
            {
                // Must come before Targets, because Targets checks the binding for the observed
                // team.
                f.AsAiTeam();
                f.Targets(true, 2);
                f.Step(0, "both stand", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyTarget(0);
                // For the AI team a partial loss is expected to show FailedOther while the result
                // stays Running, and a second pass at second 2 must not change it.
                f.Step(1, "partial loss", Mw2MissionDirector.State.FailedOther, Mw2MissionDirector.Result.Running);
                f.Step(2, "state 8 remains reevaluable", Mw2MissionDirector.State.FailedOther, Mw2MissionDirector.Result.Running);
                f.DestroyTarget(1);
                // Losing the last target turns the order Failed, while the expected result stays
                // Running; team 0 here holds only the unfinished order added by AsAiTeam.
                f.Step(3, "all lost becomes terminal failure", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Running);
            }, -1);

            // The same first match the GPS iteration of the loop below finds, reused for the
            // timeout case.
            Source recon = Find(1u << 3, UnitBound);
            foreach (bool structure in new[] { false, true })
            {
                Source source = Find(1u << 3, structure ? StructureBound : UnitBound);
                Run("recon" + (structure ? " GT" : " GPS") + ": correct team must identify every target", source, f =>
                {
                    f.Targets(structure, 2);
                    f.Step(0, "unidentified", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                    // Identification by team 1 sets bit 1 only; the case expects no progress until
                    // team 0's bit is set on both targets.
                    f.IdentifyTarget(0, 1); f.IdentifyTarget(1, 1);
                    f.Step(0, "other team identified", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                    f.IdentifyTarget(0, 0);
                    f.Step(0, "one identified by player", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                    f.IdentifyTarget(1, 0);
                    f.Step(0, "both identified by player", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
                });
            }
            Run("recon: timeout cannot be undone by late identification", recon, f =>
            {
                f.Targets(false, 1);
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(2, "equal limit", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(3, "past limit", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
                // Identifying after the failure at second 3 is expected to leave the order Failed,
                // so a terminal failure is not turned back into success.
                f.IdentifyTarget(0, 0);
                f.Step(4, "too late to identify", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
            }, 2);
        }

        private void TimersAndResults()
        {
            const uint Arrive = 1u << 8;
            Source source = Find(Arrive, (m, o) => m.NavPoints.Any(n => n.File.Equals(o.Target, StringComparison.OrdinalIgnoreCase)));
            // Every case here passes an explicit order limit; -1 is used where only the team
            // deadline should act.
            void Run(string n, Action<Fixture> b, int limit) => this.Run(n, source, b, limit);
            Run("team deadline: equality ends an unfinished mission", f =>
            {
                f.Nav(); f.Leader.position = Vector3.right * 11f;
                // Team limit 2 with the leader outside: at second 2 the case expects TimeExceeded
                // while the objective stays Active, so the team deadline is expected to act on
                // equality, unlike the strictly-past order deadline.
                f.Team.TimeLimit = 2;
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(1, "before team limit", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(2, "at team limit", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.TimeExceeded);
                // Report state 4 and incomplete are expected after the team deadline.
                f.CheckReport(4, false);
            }, -1);
            Run("mandatory success beats simultaneous team deadline", f =>
            {
                f.Nav(); f.Leader.position = Vector3.right * 11f;
                f.Team.TimeLimit = 2;
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // The leader moves onto the nav before the pass at second 2, so arrival and the
                // team limit fall in one pass and success is expected to win.
                f.Leader.position = Vector3.zero;
                f.Step(2, "arrival at team limit", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
            }, -1);
            Run("mandatory failure beats simultaneous team deadline", f =>
            {
                f.Nav(); f.Leader.position = Vector3.right * 11f;
                // Order limit 2 and team limit 3: at second 3 both have expired, and the order's
                // Failure is expected instead of TimeExceeded.
                f.Team.TimeLimit = 3;
                f.Step(0, "activate", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(3, "objective and team expired", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
            }, 2);
            Run("optional failure does not end unfinished mandatory objective", f =>
            {
                f.Nav(); f.Leader.position = Vector3.right * 11f;
                // Making the copied order optional and adding an unfinished mandatory record with
                // limit -1 means the optional deadline failure at second 3 must leave the mission
                // Running.
                f.Team.Orders[0].Mandatory = false;
                f.Team.Orders.Add(new MissionOrder { Mask = 1u << 10, Mandatory = true, AllConditions = true, TimeLimit = -1 });
                f.Step(0, "activate optional and mandatory", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.Step(3, "optional failed, mandatory waiting", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Running);
            }, 2);
        }

        private void OriginalTrainingTables()
        {
            // Single throws if TRA1 is missing or duplicated; that reaches Start as an error.
            Mission train = _missions.Single(m => m.Prefix == "TRA1");
            List<MissionOrder> orders = train.Teams.Single(t => t.Team == 0).Orders;
            // Index of the first arrive order on team 0, used as the default observed order.
            int nav = orders.FindIndex(o => o.Mask == 1u << 8);
            Source source = new() { mission = train, team = 0, index = nav, order = orders[nav] };
            void Run(string name, Action<Fixture> body) => this.Run(name, source, body);
            Run("TRA1 original full table: complete the five NAV objectives", f =>
            {
                // Replaces the isolated single-order team with the whole archived TRA1 table: all
                // teams, navs, spawns and structures.
                f.FullMission(source);
                f.Step(0, "original start activates Alpha", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                (MissionOrder order, int index)[] visits = orders.Select((o, i) => (o, i)).Where(x => x.o.Mask == 1u << 8).ToArray();
                // Guards the expectation of exactly five arrive records; any other count fails
                // this case with an error.
                if (visits.Length != 5) throw new Exception("TRA1 archived route changed");
                for (int i = 0; i < visits.Length; i++)
                {
                    // Each visit moves the leader onto the nav named by that order and advances
                    // the clock one second; the third visit steps at second 3 and checks order
                    // visits[2].index, and only the fifth expects mission Success.
                    f.GoTo(visits[i].order.Target);
                    f.Step(i + 1, "visit " + visits[i].order.Text,
                        Mw2MissionDirector.State.Succeeded,
                        i == visits.Length - 1 ? Mw2MissionDirector.Result.Success : Mw2MissionDirector.Result.Running,
                        visits[i].index);
                }
                f.CheckFullReport(2, true);
            });
            Run("TRA1 original full table: leaving the map triggers mission failure", f =>
            {
                f.FullMission(source);
                f.Step(0, "original start", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // The last leave record is observed, since the table can hold more than one.
                int leave = orders.FindLastIndex(o => o.Mask == 1u << 13);
                // A point far from every archived nav puts the leader outside all leave areas; the
                // leave order is expected Succeeded while the mission result becomes Failure.
                f.Leader.position = Vector3.one * 100000f;
                f.Step(1, "outside original leave NAVs", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Failure, leave);
                f.CheckFullReport(3, false);
            });
            Run("TRA1 original full table: loss of protected player triggers failure group", f =>
            {
                f.FullMission(source);
                f.Step(0, "original start", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // First protect record; DestroyBoundTargets destroys whatever the director binds
                // to it.
                int order = orders.FindIndex(o => o.Mask == 1u << 2);
                f.DestroyBoundTargets(order);
                f.Step(1, "protected GPS destroyed", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure, order);
                f.CheckFullReport(3, false);
            });
            Run("TRA1 original full table: forbidden structure destruction triggers failure group", f =>
            {
                f.FullMission(source);
                f.Step(0, "original start", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // First destroy record; destroying its bindings is expected to mark it Succeeded
                // yet drive the mission to Failure.
                int order = orders.FindIndex(o => o.Mask == 1u << 1);
                f.DestroyBoundTargets(order);
                f.Step(1, "forbidden GTs destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Failure, order);
                f.CheckFullReport(3, false);
            });
        }

        /// <summary>
        /// Fetches a team 0 order by fixed index and throws if its mask differs, so a changed
        /// archive fails loudly instead of testing another record.
        /// </summary>
        private Source StorySource(string prefix, int index, uint mask)
        {
            Mission m = _missions.Single(x => x.Prefix == prefix);
            MissionOrder o = m.Teams.Single(t => t.Team == 0).Orders[index];
            if (o.Mask != mask) throw new Exception(prefix + " archived order identity changed: " + index);
            return new Source { mission = m, team = 0, index = index, order = o };
        }

        private void OriginalStoryTables()
        {
            // BET1 order 2 is the bank-floor record; the cases below also treat order 3 as the
            // return and order 4 as the floor bonus group.
            Source bank = StorySource("BET1", 2, 1u << 1);
            Run("BET1 full table: bank floor then return completes mission", bank, f =>
            {
                f.FullMission(bank);
                f.Step(0, "start bank contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyBoundTargets(2);
                f.Step(1, "destroy required bank floor", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Running);
                // Observe reads state without a new pass, so this checks that the pass completing
                // order 2 already activated order 3.
                f.Observe("return activates after floor destruction", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running, 3);
                f.GoTo(f.Team.Orders[3].Target);
                f.Step(2, "return to Nav Beta", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success, 3);
                f.Observe("original group completes intact-floor bonus", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success, 4);
                f.CheckFullReport(2, true);
            });
            Run("BET1 full table: losing optional floors does not block mandatory success", bank, f =>
            {
                f.FullMission(bank);
                f.Step(0, "start bank contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // Destroying order 4's bindings first is expected to fail only that bonus record
                // while the mission keeps Running.
                f.DestroyBoundTargets(4);
                f.Step(1, "forbidden floors lost", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Running, 4);
                f.DestroyBoundTargets(2);
                f.Step(2, "required floor destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Running);
                f.GoTo(f.Team.Orders[3].Target);
                f.Step(3, "return with failed bonus", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success, 3);
                // After success the failed bonus must stay Failed, so a later mission success does
                // not overwrite terminal record states.
                f.Observe("success group preserves terminal bonus failure", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Success, 4);
                f.CheckFullReport(2, true);
            });
            Run("BET1 full table: enemy group completes bonus without skipping bank goal", bank, f =>
            {
                f.FullMission(bank);
                f.Step(0, "start bank contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // Orders 6 through 9 hold the four enemy bindings; destroying all of them is
                // expected to complete group order 5 while order 2 stays Active.
                for (int order = 6; order <= 9; order++) f.DestroyBoundTargets(order);
                f.Step(1, "all four enemy bindings destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Running, 5);
                f.Observe("bank objective still required", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running, 2);
                f.DestroyBoundTargets(2);
                f.Step(2, "bank floor destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Running);
                f.GoTo(f.Team.Orders[3].Target);
                f.Step(3, "return after bank objective", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success, 3);
                f.CheckFullReport(2, true);
            });

            // BET2 order 1 is the protect record for the escorted car; orders 4 and 6 are the
            // required enemy groups and order 15's target is Beta.
            Source escort = StorySource("BET2", 1, 1u << 2);
            Run("BET2 full table: visiting Beta alone cannot complete escort; enemy groups can", escort, f =>
            {
                f.FullMission(escort);
                f.Step(0, "start escort contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.GoTo(f.Team.Orders[15].Target);
                f.Step(1, "player at Beta, protected car still stands", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyBoundTargets(4);
                f.Step(2, "first required enemy group destroyed", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyBoundTargets(6);
                f.Step(3, "both required enemy groups destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
                f.Observe("destroy-all visible goal completed by source group", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success, 3);
                f.CheckFullReport(2, true);
            });
            Run("BET2 full table: governor car loss fails mandatory escort", escort, f =>
            {
                f.FullMission(escort);
                f.Step(0, "start escort contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // Destroying order 1's own bindings, the protected car, is expected to fail the
                // mission at once.
                f.DestroyBoundTargets(1);
                f.Step(1, "governor car destroyed", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Failure);
                f.CheckFullReport(3, false);
            });
            Run("BET2 full table: optional allied loss does not fail surviving escort", escort, f =>
            {
                f.FullMission(escort);
                f.Step(0, "start escort contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // Order 2 is an optional protect record; its loss must leave the mission Running
                // and stay Failed after success.
                f.DestroyBoundTargets(2);
                f.Step(1, "optional ally lost", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Running, 2);
                f.DestroyBoundTargets(4);
                f.DestroyBoundTargets(6);
                f.Step(2, "required enemy groups destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success);
                f.Observe("optional loss retained in successful mission", Mw2MissionDirector.State.Failed, Mw2MissionDirector.Result.Success, 2);
                f.CheckFullReport(2, true);
            });

            // BET3 order 1 is the default observed record; it is expected to turn Succeeded once
            // the leader groups of orders 2 and 3 are destroyed, with no nav visit.
            Source rebels = StorySource("BET3", 1, 1u << 8);
            Run("BET3 full table: hidden destroy groups complete visible goals with next-pass dependency", rebels, f =>
            {
                f.FullMission(rebels);
                f.Step(0, "start rebel contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyBoundTargets(2);
                f.Step(1, "first leader group destroyed", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                f.DestroyBoundTargets(3);
                f.Step(2, "both leader groups destroyed", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Running);
                f.Observe("other forces still required", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running, 4);
                f.DestroyBoundTargets(6);
                f.Step(3, "one remaining force group destroyed", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running, 4);
                f.DestroyBoundTargets(16);
                // Order 16 comes later in the table than group order 4; completing it is expected
                // to leave order 4 Active until another pass, which is why second 4 is stepped
                // twice.
                f.Step(4, "later table record completes", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Running, 16);
                f.Observe("earlier group waits until next pass", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running, 4);
                f.Step(4, "next evaluator pass completes group", Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Success, 4);
                f.CheckFullReport(2, true);
            });
            Run("BET3 full table: identification is not a substitute for destruction", rebels, f =>
            {
                f.FullMission(rebels);
                f.Step(0, "start rebel contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                // Identifying the bindings of recon orders 7 and 8 sets team 0's bit; both are
                // expected to succeed while visible destroy goal order 1 stays Active.
                f.IdentifyBoundTargets(7);
                f.IdentifyBoundTargets(8);
                f.Step(1, "identify both leader groups", Mw2MissionDirector.State.Succeeded,
                    Mw2MissionDirector.Result.Running, 7);
                f.Observe("second recon order completes", Mw2MissionDirector.State.Succeeded,
                    Mw2MissionDirector.Result.Running, 8);
                f.Observe("visible destruction goal remains active", Mw2MissionDirector.State.Active,
                    Mw2MissionDirector.Result.Running, 1);
            });
            // Each story source also gets a map-exit case; the last leave record is expected
            // Succeeded with mission Failure.
            foreach (Source source in new[] { bank, escort, rebels })
                Run(source.mission.Prefix + " full table: original map exit fails mission", source, f =>
                {
                    f.FullMission(source);
                    f.Step(0, "start original contract", Mw2MissionDirector.State.Active, Mw2MissionDirector.Result.Running);
                    int leave = f.Team.Orders.FindLastIndex(o => o.Mask == 1u << 13);
                    f.Leader.position = Vector3.one * 100000f;
                    f.Step(1, "outside both original map boundaries",
                        Mw2MissionDirector.State.Succeeded, Mw2MissionDirector.Result.Failure, leave);
                    f.CheckFullReport(3, false);
                });
        }

        /// <summary>
        /// Owns one root GameObject holding a disabled director and every controlled leader, unit
        /// and structure; nothing evaluates on its own, each pass comes from Step invoking Update
        /// after setting the clock.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            private readonly GameObject _root;
            private readonly Case _case;
            private readonly Mw2MissionDirector _director;
            private readonly List<Mw2MechCombat> _units = new();
            private readonly List<Mw2Destructible> _structures = new();
            /// <summary>
            /// Order and team read by Observe when no order is given; they start at order 0 of team
            /// 0 and are changed by FullMission and AsAiTeam.
            /// </summary>
            private int _observedOrder, _observedTeam;

            public Transform Leader { get; }
            public TeamOrders Team { get; private set; }

            public Fixture(Case c, MissionOrder source, int limit)
            {
                _case = c;
                _root = new GameObject("Isolated mission behavior: " + c.name);
                _director = _root.AddComponent<Mw2MissionDirector>();
                // Disabled so Unity never calls Update itself; only Step's reflective call runs
                // the evaluator.
                _director.enabled = false;
                Leader = Child("Controlled leader").transform;
                _director.Player = Leader;
                _director.RegisterLeader(0, Leader);
                // A JSON round trip gives a separate copy, so the edits below leave the loaded
                // mission untouched for later cases.
                MissionOrder o = JsonUtility.FromJson<MissionOrder>(JsonUtility.ToJson(source));
                // Stripping conditions and forcing mandatory and vital cuts the order off from its
                // archived dependencies, which dependenciesIsolated=true records.
                o.AllConditions = true;
                o.ConditionTypes = "";
                o.ConditionA = o.ConditionB = Array.Empty<int>();
                o.Mandatory = true;
                o.Vital = true;
                o.TimeLimit = limit;
                // Cases that test the team deadline overwrite this team limit.
                Team = new TeamOrders { Team = 0, TimeLimit = 0 };
                Team.Orders.Add(o);
                _director.Teams.Add(Team);
            }

            /// <summary>
            /// Parents every created object under the root so Dispose removes them together.
            /// </summary>
            private GameObject Child(string name)
            {
                GameObject child = new(name);
                child.transform.SetParent(_root.transform);
                return child;
            }

            public void Nav()
            {
                // One nav at the origin with radius 10 named after the order target, which makes
                // x=10 the exact boundary in the navigation cases.
                _director.Navs.Add(new Mw2MissionDirector.NavInfo { File = Team.Orders[0].Target, Position = Vector3.zero, Radius = 10, Type = 1 });
            }

            public void Targets(bool structure, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (structure)
                    {
                        Mw2Destructible d = Child("Controlled GT " + i).AddComponent<Mw2Destructible>();
                        d.enabled = false;
                        d.File = Team.Orders[0].Target;
                        d.ObjectiveMask = (int)Team.Orders[0].Mask;
                        _structures.Add(d);
                    }
                    else
                    {
                        Mw2MechCombat u = Child("Controlled GPS " + i).AddComponent<Mw2MechCombat>();
                        u.enabled = false;
                        u.SourceFile = Team.Orders[0].Target;
                        u.ObjectiveMask = (int)Team.Orders[0].Mask;
                        _units.Add(u);
                    }
                }
                // Injects the controlled objects into the director's private arrays, replacing
                // both arrays' earlier contents.
                typeof(Mw2MissionDirector).GetField("_units", Private).SetValue(_director, _units.ToArray());
                typeof(Mw2MissionDirector).GetField("_structures", Private).SetValue(_director, _structures.ToArray());
                // Confirms the director binds exactly count targets to the observed team's order
                // 0.
                if (_director.OrderTargets(_observedTeam, 0).Count != count)
                    throw new Exception("Controlled targets did not bind to original target filename/mask");
            }

            public void AsAiTeam()
            {
                // Moves the isolated order to team 1 and adds a team 0 holding only an unfinished
                // mandatory order, so team 1 can be observed while team 0 still exists.
                Team.Team = 1;
                _observedTeam = 1;
                _case.testTeam = 1;
                _director.RegisterLeader(1, Leader);
                TeamOrders dummyUser = new() { Team = 0, TimeLimit = 0 };
                dummyUser.Orders.Add(new MissionOrder { Mask = 1u << 10, Mandatory = true, AllConditions = true, TimeLimit = -1 });
                _director.Teams.Add(dummyUser);
            }

            public void DestroyTarget(int index)
            {
                // Uses structures whenever any exist, otherwise units; index follows creation
                // order in Targets.
                if (_structures.Count > 0)
                    _structures[index].Destroyed = true;
                else _units[index].Destroyed = true;
            }

            public void IdentifyTarget(int index, int team)
            {
                if (_structures.Count > 0)
                    _structures[index].IdentifiedTeams |= 1 << team;
                else _units[index].IdentifiedTeams |= 1 << team;
            }

            /// <summary>
            /// Rebuilds the director from the whole archived mission: deep-copied teams, converted
            /// navs, team starts as leaders and a disabled object for every spawn and destructible.
            /// Call it before the first Step, since it discards the isolated team.
            /// </summary>
            public void FullMission(Source source)
            {
                Mission mission = source.mission;
                _case.dependenciesIsolated = false;
                // The default observed order becomes the archived source index on team 0.
                _observedOrder = source.index;
                _director.Teams.Clear();
                foreach (TeamOrders team in mission.Teams)
                    _director.Teams.Add(new TeamOrders
                    {
                        Team = team.Team,
                        TimeLimit = team.TimeLimit,
                        SuccessSound = team.SuccessSound,
                        FailureSound = team.FailureSound,
                        Orders = team.Orders.Select(o => JsonUtility.FromJson<MissionOrder>(JsonUtility.ToJson(o))).ToList(),
                    });
                // Team now points at the copied team 0, so GoTo lookups, observations and report
                // checks use the archived orders.
                Team = _director.Teams.Single(t => t.Team == 0);
                // Positions pass through PolyMeshBuilder.ToUnity so nav centers share the Unity
                // space used for the leader.
                foreach (NavPoint nav in mission.NavPoints)
                    _director.Navs.Add(new Mw2MissionDirector.NavInfo
                    {
                        File = nav.File,
                        Name = nav.Name,
                        Position = PolyMeshBuilder.ToUnity(nav.Position),
                        Radius = nav.Radius,
                        Type = nav.Type,
                        Flags = nav.Flags,
                        Team = nav.Team,
                    });
                foreach (TeamOrders team in mission.Teams)
                {
                    // Every team in the table needs an archived start; team 0's start moves the
                    // shared Leader transform.
                    if (!mission.TryGetTeamStart(team.Team, out NavPoint start))
                        throw new Exception("Missing archived team start");
                    Transform tr = team.Team == 0 ? Leader : Child("Controlled team " + team.Team).transform;
                    tr.position = PolyMeshBuilder.ToUnity(start.Position);
                    _director.RegisterLeader(team.Team, tr);
                }
                foreach (Spawn spawn in mission.Spawns)
                {
                    Mw2MechCombat u = Child("Archived GPS " + spawn.File).AddComponent<Mw2MechCombat>();
                    u.enabled = false;
                    u.SourceFile = spawn.File;
                    u.ObjectiveMask = spawn.ObjectiveMask;
                    u.Team = spawn.Team;
                    u.IsPlayer = spawn.Player;
                    _units.Add(u);
                }
                foreach (Destructible d in mission.Destructibles)
                {
                    Mw2Destructible s = Child("Archived GT " + d.File).AddComponent<Mw2Destructible>();
                    s.enabled = false;
                    s.File = d.File;
                    s.ObjectiveMask = d.ObjectiveMask;
                    s.Flags = d.Flags;
                    _structures.Add(s);
                }
                typeof(Mw2MissionDirector).GetField("_units", Private).SetValue(_director, _units.ToArray());
                typeof(Mw2MissionDirector).GetField("_structures", Private).SetValue(_director, _structures.ToArray());
                // Any order targeting userstar whose mask is carried by a player spawn must bind a
                // unit flagged IsPlayer, or the fixture throws before any step.
                foreach (TeamOrders team in _director.Teams)
                    for (int i = 0; i < team.Orders.Count; i++)
                        if (string.Equals(team.Orders[i].Target, "userstar", StringComparison.OrdinalIgnoreCase) &&
                            mission.Spawns.Any(s => s.Player && (s.ObjectiveMask & team.Orders[i].Mask) != 0) &&
                            !_director.OrderTargets(team.Team, i).Any(t => t.Kind == AiTarget.TargetKind.Unit && t.Unit.IsPlayer))
                            throw new Exception("Original userstar order did not bind the controlled player");
            }

            public void GoTo(string target)
            {
                // Takes the first nav whose file matches case-insensitively; First throws if none
                // does, failing the case.
                Leader.position = _director.Navs.First(n => n.File.Equals(target, StringComparison.OrdinalIgnoreCase)).Position;
            }

            public void DestroyBoundTargets(int order)
            {
                // Always uses team 0's order; throws if it binds nothing, so a case never passes
                // without destroying anything.
                List<AiTarget> targets = _director.OrderTargets(0, order);
                if (targets.Count == 0) throw new Exception("Original table has no targets to destroy");
                foreach (AiTarget target in targets)
                {
                    if (target.Kind == AiTarget.TargetKind.Unit) target.Unit.Destroyed = true;
                    else if (target.Kind == AiTarget.TargetKind.Structure) target.Structure.Destroyed = true;
                    else throw new Exception("Unexpected NAV in destruction fixture");
                }
            }

            public void IdentifyBoundTargets(int order)
            {
                List<AiTarget> targets = _director.OrderTargets(0, order);
                if (targets.Count == 0) throw new Exception("Original recon record has no bound targets");
                foreach (AiTarget target in targets)
                {
                    // Sets bit 0 only, identification by team 0.
                    if (target.Kind == AiTarget.TargetKind.Unit) target.Unit.IdentifiedTeams |= 1;
                    else if (target.Kind == AiTarget.TargetKind.Structure) target.Structure.IdentifiedTeams |= 1;
                    else throw new Exception("Unexpected NAV in recon fixture");
                }
            }

            public void Step(float seconds, string action, Mw2MissionDirector.State state, Mw2MissionDirector.Result result, int? order = null)
            {
                // Writes the clock into the private field, then runs one evaluator pass; repeating
                // the same seconds gives an extra pass with no time change.
                typeof(Mw2MissionDirector).GetField("_missionClock", Private).SetValue(_director, seconds);
                typeof(Mw2MissionDirector).GetMethod("Update", Private).Invoke(_director, null);
                Observe(action, state, result, order);
            }

            public void Observe(string action, Mw2MissionDirector.State state, Mw2MissionDirector.Result result, int? order = null)
            {
                // State is read for the given order or the default observed one, while the result
                // is mission-wide; only vital orders appear in visibleObjectives.
                Observation observation = new()
                {
                    action = action,
                    expectedState = state.ToString(),
                    state = _director.StateOf(_observedTeam, order ?? _observedOrder).ToString(),
                    expectedResult = result.ToString(),
                    result = _director.MissionResult.ToString(),
                    team = _observedTeam,
                    order = order ?? _observedOrder,
                    currentOrder = _director.CurrentOrder(_observedTeam),
                    visibleObjectives = Team.Orders.Select((o, i) => new ObjectiveRecord
                    {
                        index = i,
                        text = o.Text,
                        state = _director.StateOf(Team.Team, i).ToString(),
                        mask = o.Mask.ToString("x"),
                        visible = o.Vital,
                        mandatory = o.Mandatory,
                    }).Where(o => o.visible).ToArray(),
                    seconds = _director.MissionTime
                };
                // Only state and result decide the observation; currentOrder and the objective
                // list are recorded for reading.
                observation.passed = observation.state == observation.expectedState && observation.result == observation.expectedResult;
                _case.observations.Add(observation);
            }

            public void CheckReport(int expectedState, bool complete)
            {
                byte[] b = _director.BuildReport();
                // Compares the Int32 values at byte offsets 16, 4 and 20 of the built report with
                // the expected state, 1 and the completion flag (1 or 0); any mismatch throws and
                // fails the case.
                if (BitConverter.ToInt32(b, 16) != expectedState || BitConverter.ToInt32(b, 4) != 1 || BitConverter.ToInt32(b, 20) != (complete ? 1 : 0))
                    throw new Exception("Mission report does not match the evaluator outcome");
            }

            public void CheckFullReport(int expectedState, bool mandatoryComplete)
            {
                byte[] b = _director.BuildReport();
                // The Int32 at offset 4 must equal the number of vital orders on team 0, and the
                // one at 16 the expected state.
                int count = BitConverter.ToInt32(b, 4);
                if (BitConverter.ToInt32(b, 16) != expectedState ||
                    count != Team.Orders.Count(o => o.Vital))
                    throw new Exception("Full-table report omitted original visible objectives or changed mission result");
                bool mandatory = true;
                for (int i = 0; i < count; i++)
                {
                    // Records start at byte 20 and sit 52 bytes apart, so the third starts at 124;
                    // one with a nonzero word at +16 and zero at +0 clears mandatory.
                    int record = 20 + i * 52;
                    if (BitConverter.ToInt32(b, record + 16) != 0 && BitConverter.ToInt32(b, record) == 0)
                        mandatory = false;
                }
                if (mandatory != mandatoryComplete)
                    throw new Exception("Full-table report mandatory completion mismatch");
            }

            /// <summary>
            /// DestroyImmediate removes the root and all its children at once, so nothing carries
            /// over into the next case.
            /// </summary>
            public void Dispose() { UnityEngine.Object.DestroyImmediate(_root); }
        }
    }
}
