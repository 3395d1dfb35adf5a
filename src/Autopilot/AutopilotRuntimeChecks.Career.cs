/*
 * Drives the career economy and mission flow against real game data through the shell's actual
 * screens and key handlers, and records every outcome through Check. CheckCareerDebrief prices and
 * accepts a mech repair first. It then builds the shell's display resources and runs the debrief
 * for three outcome codes, leaving for Save/Load and reloading before Continue to show that
 * payment happens once. After that it runs the route, random-reload and LUT4 capacity checks,
 * which replace shell.Career and shell.Data in place. CheckCareerRoute walks a new career to the
 * final mission and writes a TSV trace. CheckPartRepresentations separately tests hit colliders
 * across an Atlas's LOD levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;

namespace MW2.Autopilot;

public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
{
    /// <summary>
    /// Needs shell.Career, shell.Data, shell.Prj and Plan to be set already; it replaces
    /// shell.Career several times, leaves the route career in place, and clears Handler, Surface
    /// and the animations at the end.
    /// </summary>
    private void CheckCareerDebrief(Mw2Shell shell)
    {
        // Lost armour is the pristine front and rear total minus the damaged total; for example,
        // pristine 200 and damaged 180 give 20 points and an expected price of 20 * 625 = 12,500.
        var before = new MechRepair(shell.Career!, shell.Data!.Tables);
        before.Open();
        int funds = shell.Career!.Funds;
        var damaged = MekLoadout.Decode(before.Mech.ToMek());
        var restored = MekLoadout.Decode(before.Pristine.ToMek());
        int armour = restored.FrontArmor.Sum() + restored.RearArmor.Sum()
            - damaged.FrontArmor.Sum() - damaged.RearArmor.Sum();
        // RepairAll(true) is expected to return the price without charging, which gives the
        // baseline used after the real repair below.
        Check(armour > 0 && before.RepairAll(true) == armour * 625,
            "Returned runtime damage has the source repair price of 625 per armour point");
        // After RepairAll(false) the price must sit in Pending while funds stay unchanged, and
        // only an accepted Answer(0) deducts it.
        before.RepairAll(false);
        Check(before.Pending() == armour * 625
            && shell.Career.Funds == funds && before.Answer(0)
            && shell.Career.Funds == funds - armour * 625,
            "Repairing returned runtime damage charges only on acceptance");
        // The next launch roster must carry the pristine front armour, which proves the accepted
        // repair was written back to the career's mech; rear armour is not compared here.
        var nextRoster = shell.Career.BuildLaunchRoster(shell.Data);
        var nextLoadout = MekLoadout.Decode(nextRoster[0].MekData!);
        Check(nextLoadout.FrontArmor.SequenceEqual(MekLoadout.Decode(before.Pristine.ToMek()).FrontArmor),
            "The next career roster contains repaired armour");

        // The debrief and save/load screens draw through these shell resources, so they are
        // rebuilt from the game folder before any screen opens.
        shell.Db = new ShellDatabase(Path.Combine(Plan!.gameFolder, "DATABASE.MW2"));
        shell.Surface = new ShellSurface();
        shell.Anims = new ShellAnimList(shell.Surface,
            Path.Combine(Plan.gameFolder, "SMK"), shell.gameObject);
        shell.Font7 = new ShellFont(shell.Db.Raw(7));
        shell.Font11 = new ShellFont(shell.Db.Raw(11));
        shell.Menu = ShellMenu.From(shell.Data!.Tables.Defaults.Menu);
        // Outcome 2 is the success path (success pay, objectives complete, success step); 3 and 4
        // both take fail pay and the fail step.
        foreach (var outcome in new[] { 2, 3, 4 })
        {
            // A new career for each outcome keeps funds and pending debrief state from the
            // previous pass from carrying over.
            shell.Career = Career.New(1, shell.Data!);
            shell.Career.Register("DEBRIEF", "CAREER CHECK");
            Check(shell.Career.LoadStep("BET1CAM1", shell.Data!),
                "Debrief fixture loads original BET1 campaign step " + outcome);
            var c = shell.Career;
            string initialMission = c.Mission;
            // Objectives come from team 0's vital orders and are complete only on success; each
            // order's Kind becomes the Group that decides its pay.
            var objectives = Mission.Load(shell.Prj, "BET1").Teams
                .Find(t => t.Team == 0)!.Orders.Where(o => o.Vital).Select(o =>
                    new MissionObjectiveResult
                    {
                        Visible = true,
                        Complete = outcome == 2,
                        Mandatory = o.Mandatory,
                        Group = o.Kind,
                        Text = o.Text,
                        Started = 0,
                        Finished = 100
                    }).ToArray();
            shell.MissionReportFile = MissionReportFile.Write(0, 100, outcome, objectives);
            var career = new CombatCareer();
            // The value 3 written here matches the 3 * BountyPay added to the expected income
            // below, and the null salvage file adds no salvage income.
            career.Set16(30, 3);
            shell.CombatCareerFile = career.Data;
            shell.SalvageFile = null;

            int fundsBefore = c.Funds;
            int expenses = c.UnitExpenses(false);
            // For a success with one group-1 and one group-2 objective the expectation is
            // SuccessPay + 3 * BountyPay + TargetPay + BonusPay; a failure gets only FailPay + 3 *
            // BountyPay, and groups other than 1, 2 and 4 add nothing.
            int expected = (outcome == 2 ? c.SuccessPay : c.FailPay) + 3 * c.BountyPay;
            if (outcome == 2)
                foreach (var r in objectives)
                    expected += r.Group == 1 ? c.TargetPay : r.Group == 2 ? c.BonusPay
                        : r.Group == 4 ? c.BountyPay : 0;
            // The next step is read before the debrief because Continue advances the career; a
            // "DEATH" step keeps the current mission, and any other step is decoded to find its
            // mission.
            string next = outcome == 2 ? c.SuccessStep(0) : c.FailStep(0);
            string updatedMission = next.Equals("DEATH", StringComparison.OrdinalIgnoreCase)
                ? c.Mission
                : Campaign.Decode(next, shell.Data.ReadBwd(next))!.Mission;

            DebriefScreen.Open(shell);
            // Opening the debrief must not pay, must record whether the outcome was a success, and
            // must install a handler for the key events below.
            Check(c.Funds == fundsBefore && c.Outcome239C == (outcome == 2) && shell.Handler != null,
                "Real debrief opens without paying before Continue " + outcome);

            shell.Handler!(49198); // Save/Load: interrupt before Continue.
            // Byte23B7 is the flag that the next briefing later clears, and the mission must not
            // advance yet.
            Check(c.Byte23B7 && c.Funds == fundsBefore && c.Mission == initialMission,
                "Leaving debrief for Save/Load preserves the pending mission and funds " + outcome);
            byte[] saved = c.Save();
            // The round trip uses the real SaveLoadScreen; re-saving must give identical bytes,
            // and the restored report must equal the 2516 bytes at offset 9275 of the save, so the
            // pending report travels inside the save.
            shell.Career = SaveLoadScreen.Read(shell, saved);
            Check(shell.Career.Save().SequenceEqual(saved)
                && shell.MissionReportFile!.SequenceEqual(saved.Skip(9275).Take(2516)),
                "Real SaveLoadScreen restores pending debrief and mission report " + outcome);
            // A reloaded pending debrief still has to wait for Continue before it pays.
            DebriefScreen.Open(shell);
            Check(shell.Career.Funds == fundsBefore,
                "Reopening saved debrief does not pay twice " + outcome);

            shell.Handler!(49170); // Continue pays compensation/objectives/bounty once.
            // Expenses were taken before Continue, so the final balance is fundsBefore + expected
            // - expenses, and the mission must match the one decoded from the step link.
            Check(shell.Career.Funds == fundsBefore + expected - expenses
                    && shell.Career.Mission.Equals(updatedMission, StringComparison.OrdinalIgnoreCase),
                "Continue pays source compensation/objectives/bounty once and follows the CPGN link " + outcome);
        }

        // These checks run while the shell still holds the display resources built above.
        CheckCareerRoute(shell);
        CheckRandomCareerReload(shell);
        CheckLut4ObjectiveCapacity(shell);

        shell.Anims!.Clear();
        shell.Handler = null;
        shell.Surface = null;
    }

    /// <summary>
    /// The real LUT4 scene has 46 structures for protection order 5, but the director keeps only
    /// the first 40 by index as targets. A second, controlled director that holds just that order
    /// shows that losing the 41st does not fail it and losing the 40th does.
    /// </summary>
    private void CheckLut4ObjectiveCapacity(Mw2Shell shell)
    {
        // This snapshot lets the finally block destroy only the combat units created during this
        // check.
        HashSet<Mw2MechCombat> baseline = new(Mw2MechCombat.All);
        GameObject? runtime = null, synthetic = null;
        try
        {
            runtime = Mw2MissionBuilder.Build(shell.Prj!, Plan!.gameFolder,
                "LUT4", "COMMANDO", 1, "CMD00STD", null);
            var director = runtime.GetComponent<Mw2MissionDirector>();
            director.enabled = false; // Drive completion deterministically below.
            // Start is invoked through reflection because the director is disabled and would not
            // run it itself; it fills Teams and the order targets read below.
            typeof(Mw2MissionDirector).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(director, null);
            var protection = director.Teams.Find(t => t.Team == 0)!.Orders[5];
            // Matching structures share the order's target file and at least one of its mask bits,
            // and are sorted by Index so that ordered[i] is the (i+1)th registration.
            var ordered = runtime.GetComponentsInChildren<Mw2Destructible>(true)
                .Where(s => s.File.Equals(protection.Target, StringComparison.OrdinalIgnoreCase)
                    && (s.ObjectiveMask & protection.Mask) != 0)
                .OrderBy(s => s.Index).ToArray();
            Check(protection.Mask == 4 && protection.Mandatory && ordered.Length == 46,
                "Actual LUT4 world builds46 GTs for the mandatory protection record5");
            Check(director.OrderTargets(0, 5).Select(t => t.Structure).SequenceEqual(ordered.Take(40)),
                "LUT4 protection retains the first40 original GT indices after actual scene construction");

            synthetic = new GameObject("LUT4 controlled protection boundary");
            var controlled = synthetic.AddComponent<Mw2MissionDirector>();
            controlled.enabled = false;
            controlled.Player = synthetic.transform;
            controlled.RegisterLeader(0, synthetic.transform);
            // The JSON round trip copies the order so the scene's own order is left untouched; the
            // conditions are cleared and the time limit is set to -1, so only structure losses can
            // change its state.
            var exactOrder = JsonUtility.FromJson<MissionOrder>(JsonUtility.ToJson(protection));
            exactOrder.AllConditions = true;
            exactOrder.ConditionTypes = "";
            exactOrder.ConditionA = exactOrder.ConditionB = Array.Empty<int>();
            exactOrder.TimeLimit = -1;
            var team = new TeamOrders { Team = 0 };
            team.Orders.Add(exactOrder);
            controlled.Teams.Add(team);
            // The controlled director gets no units and the structures in reverse order, so list
            // position differs from index order.
            typeof(Mw2MissionDirector).GetField("_units", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(controlled, Array.Empty<Mw2MechCombat>());
            typeof(Mw2MissionDirector).GetField("_structures", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(controlled, ordered.Reverse().ToArray());
            // ordered[40] is the 41st structure by index, just outside the first 40 targets.
            ordered[40].Destroyed = true; // Assigned record-14 GT index 41 was lost.
            // Update is called once by reflection because the disabled component does not tick on
            // its own.
            typeof(Mw2MissionDirector).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(controlled, null);
            Check(controlled.StateOf(0, 0) == Mw2MissionDirector.State.Active
                    && controlled.MissionResult == Mw2MissionDirector.Result.Running,
                "LUT4 loss of registration41 does not fail the original capped protection");
            // ordered[39] is the 40th structure, the last one inside the capped target list.
            ordered[39].Destroyed = true; // Loss of registration 40 destroys it.
            typeof(Mw2MissionDirector).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(controlled, null);
            Check(controlled.StateOf(0, 0) == Mw2MissionDirector.State.Failed
                    && controlled.MissionResult == Mw2MissionDirector.Result.Failure,
                "LUT4 loss of registration40 fails the mandatory protection as in the original");
        }
        finally
        {
            // Unity's overloaded bool test skips objects that were never created or are already
            // destroyed; units spawned by the build but missing from the baseline are removed.
            if (synthetic) UnityEngine.Object.DestroyImmediate(synthetic);
            if (runtime) UnityEngine.Object.DestroyImmediate(runtime);
            foreach (var structure in Mw2MechCombat.All.ToArray())
                if (structure && !baseline.Contains(structure)) UnityEngine.Object.DestroyImmediate(structure.gameObject);
        }
    }

    /// <summary>
    /// Generates a random contract, saves it, and reloads it twice into fresh ShellData; the outer
    /// data and career are restored, and LooseBwd is cleared, even when a step throws.
    /// </summary>
    private void CheckRandomCareerReload(Mw2Shell shell)
    {
        var outerData = shell.Data!;
        var outerCareer = shell.Career;
        try
        {
            var data = new ShellData(shell.Prj!, outerData.Tables, Plan!.gameFolder);
            var career = Career.New(1, data);
            career.Register("RMG RELOAD", "SYNTHETIC CHECK");

            // Offers are read with the fixed seed 777, and the first offer whose step starts with
            // "RAN" is taken.
            var offers = ContractOffers.Read(career, data, 777, null);
            int randomOffer = offers.FindIndex(o => o.Step.StartsWith("RAN", StringComparison.OrdinalIgnoreCase));
            career.Finished239D = true;
            career.Outcome239C = true;
            Check(randomOffer >= 0 && career.AcceptContract(randomOffer, offers)
                && career.AdvanceAtMissionCommand(data, 49185),
                "Original CAMP offer accepts and generates a random contract for reload regression");
            // The generated world exists only in data.Files, so each reload must rebuild it from
            // the save alone.
            byte[] generatedWorld = data.Files["randwld1.bwd"];
            byte[] saved = career.Save();
            // Each pass starts with new ShellData, so nothing from generation or an earlier pass
            // can satisfy the checks.
            for (int pass = 0; pass < 2; pass++)
            {
                shell.Data = new ShellData(shell.Prj!, outerData.Tables, Plan.gameFolder);
                shell.Career = SaveLoadScreen.Read(shell, saved);
                Check(shell.Career.Save().SequenceEqual(saved),
                    "Random contract save is unchanged on fresh reload " + pass);
                Check(shell.Data.Files.TryGetValue("randwld1.bwd", out byte[]? loadedWorld)
                    && loadedWorld.SequenceEqual(generatedWorld), "Fresh random career reload restores the exact launch-world alias " + pass);
                // Mission.Load finds the generated world through this loose-file hook, which the
                // finally block resets.
                Mission.LooseBwd = shell.Data.ReadLoose;
                string mission = shell.Career.Mission;
                var loaded = Mission.Load(shell.Prj!, MissionCatalog.Prefix(mission));
                Check(loaded.Missing.Count == 0 && loaded.Areas.Count > 0 && loaded.NavPoints.Count > 0,
                    "Reloaded random scene resolves its world and NAV inputs " + pass);
            }
        }
        finally
        {
            Mission.LooseBwd = null;
            shell.Data = outerData;
            shell.Career = outerCareer;
        }
    }

    /// <summary>
    /// Starts a new career and follows each success step. The loop stops at step type 4, on a step
    /// already visited, or once the trace holds 100 lines including the header, so at most 99 steps
    /// run.
    /// </summary>
    private void CheckCareerRoute(Mw2Shell shell)
    {
        shell.Career = Career.New(1, shell.Data!);
        shell.Career.Register("ROUTE", "CONTINUOUS CHECK");
        var career = shell.Career!;
        int pilotId = career.UnitPilots[0].Id;
        int mechId = career.UnitMechs[0].MechId;
        string expectedAssets = career.SuccessStep(0);
        Check(career.AdvanceAtMissionCommand(shell.Data!, 49203), "Continuous career enters its first original contract");
        // Each step adds one row under this header, and the file is written to Plan.output at the
        // end.
        var trace = new List<string> { "step\tmission\tseed\tmode\tmodel\tmek\tfunds_before\tincome\texpenses\tfunds_after" };
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (career.StepType != 4 && visited.Add(expectedAssets) && trace.Count < 100)
        {
            string mission = career.Mission;
            var expected = Campaign.Decode(expectedAssets, shell.Data!.ReadBwd(expectedAssets));
            Check(expected != null && expected.Mission.Equals(mission, StringComparison.OrdinalIgnoreCase),
                "Continuous career follows original CPGN " + expectedAssets);
            BriefingScreen.Open(shell);
            Check(!career.Byte23B7 && career.PlayerHasMech(), "Next real briefing resets debrief visit and retains assigned mech " + expectedAssets);
            shell.Handler!(Mw2Ev.LaunchMission);
            var roster = career.BuildLaunchRoster(shell.Data);
            Check(roster.Count == 1 && roster[0].MekData != null && career.UnitPilots[0].Id == pilotId
                    && career.UnitPilots[0].MechId == mechId,
                "Continuous career preserves its original roster " + expectedAssets);

            // The first four characters of the mission name are used as the prefix for loading its
            // orders.
            string prefix = mission[..4];
            var objectives = Mission.Load(shell.Prj!, prefix).Teams.Find(t => t.Team == 0)!.Orders
                .Where(o => o.Vital).Select(o => new MissionObjectiveResult
                {
                    Visible = true, Complete = true, Mandatory = o.Mandatory,
                    Group = o.Kind, Text = o.Text, Started = 0, Finished = 100
                }).ToArray();
            shell.MissionReportFile = MissionReportFile.Write(0, 100, 2, objectives);
            shell.CombatCareerFile = new CombatCareer().Data;
            shell.SalvageFile = null;
            career.ReturnFromMission(_ => null, shell.Data!.Tables);
            // Funds and expenses are taken after ReturnFromMission and before the debrief, so they
            // are the basis for the single payment checked later.
            int before = career.Funds, expenses = career.UnitExpenses(false);
            int income = career.SuccessPay;
            foreach (var r in objectives)
                income += r.Group == 1 ? career.TargetPay : r.Group == 2 ? career.BonusPay : r.Group == 4 ? career.BountyPay : 0;
            // The step type and next step are read before the debrief because Continue moves the
            // career on.
            int type = career.StepType;
            string next = career.SuccessStep(0);
            DebriefScreen.Open(shell);
            shell.Handler!(49198);
            byte[] saved = career.Save();
            shell.Career = SaveLoadScreen.Read(shell, saved);
            // The local variable must point to the reloaded career, or the later checks would read
            // the replaced object.
            career = shell.Career;
            Check(career.Save().SequenceEqual(saved) && career.Funds == before,
                "Continuous pending debrief survives SaveLoadScreen byte for byte " + expectedAssets);
            DebriefScreen.Open(shell);
            shell.Handler!(49170);
            Check(career.Funds == before + income - expenses, "Continuous real debrief pays once and preserves economy " + expectedAssets);
            trace.Add(string.Format("{0}\t{1}\t{2}\tSyntheticSuccess\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}",
                expectedAssets, mission, Plan!.seed, roster[0].Model, roster[0].MekName, before, income, expenses, career.Funds));
            // Type 2 steps end at a contract list, so the first offer for Plan.seed is accepted
            // before the next step.
            if (type == 2)
            {
                var offers = ContractOffers.Read(career, shell.Data!, Plan.seed, null);
                Check(career.Finished239D && offers.Count > 0 && career.AcceptContract(0, offers)
                        && career.AdvanceAtMissionCommand(shell.Data!, 49185),
                    "Continuous career accepts next listed contract " + expectedAssets);
            }
            expectedAssets = next;
        }
        // The loop must have ended at the final type 4 step rather than on a repeat or the row
        // limit.
        Check(career.StepType == 4 && career.Mission.Equals("lut4scn1", StringComparison.OrdinalIgnoreCase),
            "Continuous saved career reaches the original LUT4 final mission without replacing career state");
        BriefingScreen.Open(shell);
        shell.Handler!(Mw2Ev.LaunchMission);
        int finalBefore = career.Funds;
        int finalIncome = career.SuccessPay;
        int finalExpenses = career.UnitExpenses(false);
        // With no objectives the final income is just SuccessPay.
        shell.MissionReportFile = MissionReportFile.Write(0, 100, 2, Array.Empty<MissionObjectiveResult>());
        shell.CombatCareerFile = new CombatCareer().Data;
        career.ReturnFromMission(_ => null, shell.Data!.Tables);
        DebriefScreen.Open(shell);
        // Unlike the earlier steps, this final debrief must pay as soon as it opens.
        Check(career.Endless && career.Funds == finalBefore + finalIncome - finalExpenses,
            "Original LUT4 final debrief pays on Open and marks the story complete");
        shell.Handler!(49198);
        byte[] savedFinal = career.Save();
        shell.Career = SaveLoadScreen.Read(shell, savedFinal);
        career = shell.Career;
        Check(career.Save().SequenceEqual(savedFinal) && career.Endless,
            "Final story-complete state survives the actual saved-debrief reader");
        DebriefScreen.Open(shell);
        // Opening the report again pays again; for example, pay 1000 with expenses 200 ends 1600
        // above finalBefore.
        Check(career.Funds == finalBefore + 2 * (finalIncome - finalExpenses),
            "Reopening the final report preserves the original unguarded LUT payment quirk");
        Check(career.EndingFlic(shell.Data!.Tables) == "mrich",
            "The continuous synthetic career selects the rich ending from its accumulated assets");
        shell.Handler!(49198);
        // The trace row records the doubled income and expenses to match the two payments.
        trace.Add(string.Format("{0}\t{1}\t{2}\tSyntheticFinalOpenTwice\tcommando\tply00MER.MEK\t{3}\t{4}\t{5}\t{6}",
            expectedAssets, career.Mission, Plan.seed,
            finalBefore, 2 * finalIncome, 2 * finalExpenses, career.Funds));
        Directory.CreateDirectory(Plan.output);
        File.WriteAllLines(Path.Combine(Plan.output, "career-route.tsv"), trace);
    }

    /// <summary>
    /// Builds an Atlas with every LOD level, turns on only the two right-arm hit colliders, and
    /// checks that rays hit the model that is shown. It then checks that a detached arm keeps its
    /// own model when the mech switches LOD.
    /// </summary>
    private void CheckPartRepresentations(Mw2MissionDirector scene)
    {
        var holder = new GameObject("Part representation fixture");
        try
        {
            using var prj = new PrjArchive(Path.Combine(Plan!.gameFolder, "MW2.PRJ"));
            var material = scene.Player!.GetComponentInChildren<Renderer>().sharedMaterial;
            // The Atlas uses the player's material and a 256-entry palette with every colour left
            // at its default.
            var instance = MechAssembler.Build(prj, "ATLAS",
                new Color32[256], material, 1, allLods: true);
            instance.transform.SetParent(holder.transform);
            instance.transform.position = new Vector3(200000f, 1000f, 200000f);
            var lods = instance.GetComponent<Mw2LodGroup>();
            var parts = instance.GetComponentsInChildren<Mw2HitPart>();
            // Every renderer in each LOD level whose mesh has collision triangles must carry an
            // Mw2HitPart.
            Check(lods.Levels.All(level => level.Renderers.Where(r =>
                    r && r.TryGetComponent<MeshFilter>(out var f) && PolyMeshBuilder.HasCollisionTriangles(f.sharedMesh))
                .All(r => r.GetComponent<Mw2HitPart>())),
                "All real Atlas representations carry source-sphere hit metadata");
            var sourceRightArm = parts.First(p => p.Representation == 1 && p.name.Contains("RARM"));
            var detachedRightArm = parts.First(p => p.Representation == 4 && p.name.Contains("RARM"));
            // With only these two colliders enabled, a ray can land on nothing else on the mech.
            foreach (var part in parts)
                part.HitCollider.enabled = part == sourceRightArm || part == detachedRightArm;
            var shooterObject = new GameObject("LOD shooter");
            shooterObject.transform.SetParent(holder.transform);
            var shooter = shooterObject.AddComponent<Mw2MechCombat>();
            // The ray starts five model radii behind the part's centre along +Z and runs ten
            // radii, so it passes through the centre; it counts only if the first collider hit is
            // this part's.
            bool Hits(Mw2HitPart part)
            {
                var centre = part.transform.TransformPoint(part.LocalCentre);
                return shooter.FirstHit(centre - Vector3.forward * part.ModelRadius * 5f,
                        Vector3.forward, part.ModelRadius * 10f, out var shot)
                    && shot.collider == part.HitCollider;
            }
            lods.Show(1);
            Check(sourceRightArm.CurrentModel && !detachedRightArm.CurrentModel
                    && Hits(sourceRightArm), "Attached part collision selects actual LOD1 model");
            lods.Show(4);
            Check(!sourceRightArm.CurrentModel && detachedRightArm.CurrentModel
                    && Hits(detachedRightArm), "Attached part collision follows the switch to actual LOD4 model");
            // The arm is reparented with its world pose kept and the source arm's collider is
            // turned off, so when the mech returns to LOD1 only the detached arm can still be hit.
            detachedRightArm.transform.SetParent(holder.transform, true);
            sourceRightArm.HitCollider.enabled = false;
            lods.Show(1);
            Check(detachedRightArm.CurrentModel && Hits(detachedRightArm),
                "Detached part retains its selected collision model when its former unit changes LOD");
        }
        finally { UnityEngine.Object.DestroyImmediate(holder); }
    }

}
