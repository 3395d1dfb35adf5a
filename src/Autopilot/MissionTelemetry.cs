/*
 * Parses command-line switches into a validated MissionTestPlan that chooses the missions,
 * loadout, mode and output folder, then records one mission attempt through MissionTelemetry. A
 * MissionTelemetry instance registers itself in a static slot, so game code can report notes,
 * damage, criticals, deaths and shots through static methods without holding a reference to it.
 * The caller invokes Sample repeatedly, and each call compares the live mission state with the
 * previous sample and appends timeline events for what changed. Finish runs one last sample, fills
 * the MissionRunRecord, writes result.json and disposes the instance, so it must be the final
 * call. Timeline events stream to events.jsonl, and an optional tactical log is written only when
 * the process was started with --pilot-tactical-log.
 */
using MW2.Formats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace MW2.Autopilot;

/// <summary>
/// Field initializers are the defaults for switches that are absent. Parse overrides them and
/// Validate checks the final combination.
/// </summary>
[Serializable]
public sealed class MissionTestPlan
{
    public string gameFolder = Mw2GameFolder.Default;
    public string missions = "BET3";
    /// <summary>
    /// The boolean flags are set just by the presence of their switch and take no value. attempts
    /// is a count, while attempt is the index of the current try.
    /// </summary>
    public string campaign = ""; public string mech = "COMMANDO"; public string mek = "CMD00STD"; public string output = ""; public string mode = "Fair"; public string tactic = "Balanced"; public bool child, invulnerable, quit, headless; public int attempts = 1; public int seed = 12345; public int attempt = 1;
    public string mekFile = "";
    public float timeout = 600, speed = 1;
    /// <summary>
    /// Walks args once. The local Next advances the shared loop index, so an option's value is
    /// consumed and never re-read as a switch. A trailing option with no value throws
    /// ArgumentException naming it. There is no default branch, so unrecognized arguments fall
    /// through without effect. Numbers use the invariant culture, so "--speed 2.5" parses the same
    /// in every locale, and non-numeric text throws FormatException. Example:
    /// ["--speed","2","--headless"] gives speed 2 and headless true.
    /// </summary>
    public static MissionTestPlan Parse(string[] args)
    { var plan = new MissionTestPlan(); for (int i = 0; i < args.Length; i++) { string Next() => ++i < args.Length ? args[i] : throw new ArgumentException("Missing value after " + args[i-1]);
        switch (args[i]) { case "--mw2-child": plan.child = true; break; case "--game-folder": plan.gameFolder = Next(); break; case "--mission": case "--missions": plan.missions = Next(); break; case "--campaign": plan.campaign = Next(); break; case "--mech": plan.mech = Next(); break; case "--mek": plan.mek = Next(); break; case "--mek-file": plan.mekFile = Next(); break; case "--output": plan.output = Next(); break; case "--attempts": plan.attempts = int.Parse(Next(), CultureInfo.InvariantCulture); break; case "--attempt": plan.attempt = int.Parse(Next(), CultureInfo.InvariantCulture); break; case "--seed": plan.seed = int.Parse(Next(), CultureInfo.InvariantCulture); break; case "--timeout": plan.timeout = float.Parse(Next(), CultureInfo.InvariantCulture); break; case "--speed": plan.speed = float.Parse(Next(), CultureInfo.InvariantCulture); break; case "--mode": plan.mode = Next(); break; case "--tactic": plan.tactic = Next(); break; case "--invulnerable": plan.invulnerable = true; break; case "--quit": plan.quit = true; break; case "--headless": plan.headless = true; break; } }
        // Validation runs after every switch is read, so cross-field rules such as invulnerability
        // needing Validation mode see the final values.
        plan.Validate(); return plan;
    }
    /// <summary>
    /// Throws ArgumentException at the first broken rule. As a side effect it also fills in and
    /// absolutizes output, so the plan is mutated here.
    /// </summary>
    public void Validate()
    {
        // attempts must be 1 to 100000, while attempt only has a lower bound of 1.
        if (attempts is < 1 or > 100000 || attempt < 1) throw new ArgumentException("Attempts must be 1..100000");
        // NaN compares false against every bound, so it needs its own check. Without it, NaN would
        // pass both range comparisons.
        if (float.IsNaN(timeout) || float.IsInfinity(timeout) || timeout < 1 || timeout > 86400) throw new ArgumentException("Timeout must be 1..86400 seconds");
        // The same NaN reasoning applies here. Infinity is already rejected by the upper bound of
        // 16.
        if (float.IsNaN(speed) || speed < 1 || speed > 16) throw new ArgumentException("Speed must be 1..16");
        // The comparison is exact and case-sensitive, so "fair" is rejected.
        if (mode != "Fair" && mode != "Validation") throw new ArgumentException("Mode must be Fair or Validation");
        if (invulnerable && mode != "Validation") throw new ArgumentException("Invulnerability is allowed only in Validation");
        // This Enum.TryParse overload is case-sensitive and also accepts numeric strings.
        if (!Enum.TryParse<PilotTactic>(tactic, out _)) throw new ArgumentException("Unknown tactic " + tactic);
        // An empty campaign means the explicit missions list is used. Otherwise only "mercenaries"
        // is accepted, in any letter case.
        if (!string.IsNullOrEmpty(campaign) && !string.Equals(campaign, "mercenaries", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Unsupported campaign: " + campaign + ". This archive is Mercenaries, not Wolf/Jade Falcon 31st Century Combat.");
        if (string.IsNullOrWhiteSpace(mech) || string.IsNullOrWhiteSpace(mek)) throw new ArgumentException("Explicit mech and MEK required");
        // With no output given, a folder under MissionTests is named from the UTC time down to
        // milliseconds. GetFullPath then resolves it against the current directory.
        if (string.IsNullOrWhiteSpace(output)) output = Path.Combine("MissionTests", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        output = Path.GetFullPath(output);
    }
    /// <summary>
    /// If a campaign is set, the story missions come from the catalog and the missions string is
    /// ignored. Otherwise the comma-separated list is mapped through MissionCatalog.Prefix and then
    /// deduplicated case-insensitively, so repeats that differ only in case after Prefix collapse
    /// into one entry.
    /// </summary>
    public List<string> MissionList(PrjArchive prj)
    {
        if (!string.IsNullOrEmpty(campaign)) return MissionCatalog.StoryMissions(prj);
        return missions.Split(',').Select(MissionCatalog.Prefix).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

public sealed class MissionTelemetry : IDisposable
{
    /// <summary>
    /// The target of every static hook. The most recently constructed instance takes the slot, and
    /// Dispose clears it only while it still points at that instance.
    /// </summary>
    static MissionTelemetry s_current;

    /// <summary>
    /// A per-unit row for the tactical log. The armor arrays are the unit's own arrays, not copies,
    /// so they are serialized with the values they hold at write time.
    /// </summary>
    [Serializable] sealed class UnitObservation
    {
        public int id, gp, team, side, flags, armorFactor, power, targetId;
        public string name, file, aiState, aiStatus, deathSource;
        public bool destroyed, poweredDown, shutdown, legLost, trigger;
        public float x, y, z, heat, speedFactor;
        public int[] front, rear, structure;
    }
    /// <summary>
    /// One line of tactical.jsonl. Single events fill unitId and detail, while snapshots fill the
    /// sensor fields and the units array.
    /// </summary>
    [Serializable] sealed class TacticalObservation
    {
        public float seconds;
        public string kind, detail;
        public int unitId;
        public UnitObservation[] units;
        public float reticleError, sensorRange;
        public bool clear, attackable;
        public int sensorGp;
        public string sensorTarget;
    }

    public readonly MissionRunRecord Record;
    readonly Mw2MissionDirector _director;
    readonly MechAutopilot _pilot;
    /// <summary>
    /// These hold the last logged signature per unit instance id and per (team, order).
    /// SampleTactical uses them to write only changes.
    /// </summary>
    readonly Dictionary<int, string> _tacticalStates = new();
    readonly Dictionary<(int Team, int Order), string> _tacticalOrders = new();
    readonly StreamWriter _events, _tactical;
    /// <summary>
    /// Mission time at which the next periodic tactical snapshot is due.
    /// </summary>
    float _nextTactical;
    readonly List<string> _errors = new();
    readonly List<TimelineEvent> _timeline = new();
    readonly Dictionary<int, string> _objectiveStates = new();
    /// <summary>
    /// For each order, the sequence of states seen, keeping only changes between consecutive
    /// samples.
    /// </summary>
    readonly Dictionary<(int Team, int Order), List<string>> _teamStates = new();
    /// <summary>
    /// _deaths has a key for every non-player unit seen, and its value is the last destroyed flag.
    /// Having no key means the unit has not been registered yet. _airborne holds the last flight
    /// state.
    /// </summary>
    readonly Dictionary<Mw2MechCombat, bool> _deaths = new(), _airborne = new();
    /// <summary>
    /// Player armor and structure as of the previous sample, used to compute per-sample losses.
    /// </summary>
    int[] _armor, _rear, _internal;
    readonly Stopwatch _watch = Stopwatch.StartNew();
    /// <summary>
    /// Throttles on mission time: the full sample runs every 0.1 s and the position line every 5 s.
    /// </summary>
    float _nextSample, _nextPosition;
    bool _finished;
    readonly string _folder;
    readonly MissionValidationMode _validation;
    /// <summary>
    /// The last player critical item and the Unity frame it happened in, so Death can tell whether
    /// a critical hit the player in the same frame.
    /// </summary>
    int _lastCritical = -1, _criticalFrame = -1;
    readonly List<WeaponRecord> _weapons = new();
    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// Creates the attempt folder and refuses one that already holds result.json, so a finished
    /// attempt is never overwritten. events.jsonl is truncated and auto-flushed. The tactical
    /// writer depends on the process command line, not on the plan.
    /// </summary>
    public MissionTelemetry(MissionTestPlan plan, Mw2MissionDirector director, MechAutopilot pilot, string folder)
    {
        _director = director; _pilot = pilot; _folder = folder; Directory.CreateDirectory(folder);
        if (File.Exists(Path.Combine(folder, "result.json"))) throw new IOException("Attempt already exists: " + folder);
        _events = new StreamWriter(Path.Combine(folder, "events.jsonl"), false) { AutoFlush = true };
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--pilot-tactical-log") >= 0)
            _tactical = new StreamWriter(Path.Combine(folder, "tactical.jsonl"), false);
        var difficulty = Mw2Options.GameOptions;
        // fairEligible requires Fair mode, no invulnerability, no unlimited ammo and player heat
        // enabled, all read from the live game options.
        Record = new MissionRunRecord { mission = director.MissionId, mech = director.PlayerModel, mek = director.PlayerMek, mode = plan.mode, tactic = plan.tactic, seed = plan.seed, attempt = plan.attempt,
            difficulty = difficulty.Difficulty, invulnerable = difficulty.Invulnerable, unlimitedAmmo = difficulty.UnlimitedAmmo, playerHeat = difficulty.PlayerHeat,
            fairEligible = plan.mode == "Fair" && !difficulty.Invulnerable && !difficulty.UnlimitedAmmo && difficulty.PlayerHeat,
            processId = Process.GetCurrentProcess().Id, runtimeAssemblySha256 = Hash(typeof(MissionTelemetry).Assembly.Location),
            originalDllSha256 = Hash(Path.Combine(plan.gameFolder, "mercsw.dll")) };
        // The arrays are cloned so the baseline does not alias the live arrays. Otherwise Sample
        // would compare each array with itself and never see damage.
        _armor = (int[])pilot.Combat.Front.Clone(); _rear = (int[])pilot.Combat.Rear.Clone(); _internal = (int[])pilot.Combat.Internal.Clone();
        // Weapons are recorded in Combat.Weapons order. Shot and Finish find entries by that same
        // index.
        foreach (var w in pilot.Combat.Weapons) _weapons.Add(new WeaponRecord { name = w.Def.Name, group = w.Group, ammo = w.Ammo });
        // Becomes current before the log subscription and the start event, so hooks fired from
        // here on reach this instance.
        s_current = this;
        if (plan.mode == "Validation") _validation = new MissionValidationMode(director, plan.invulnerable);
        Application.logMessageReceived += OnLog;
        Event("start", plan.mode + "; explicit loadout " + plan.mech + "/" + plan.mek);
    }
    /// <summary>
    /// Entry point for other code. It does nothing while no telemetry is active, and it also
    /// mirrors the player_orders and lance_command kinds into the tactical log.
    /// </summary>
    public static void Note(string kind, string detail)
    {
        if (s_current == null) return;
        s_current.Event(kind, detail);
        if (kind is "player_orders" or "lance_command") s_current.TacticalEvent(kind, null, detail);
    }
    /// <summary>
    /// Returns "absent" for a missing file, otherwise the 64-character lowercase hex SHA-256 of its
    /// contents.
    /// </summary>
    static string Hash(string file)
    {
        if (!File.Exists(file)) return "absent";
        using var sha = SHA256.Create(); using var stream = File.OpenRead(file);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Every unit's damage goes to the tactical log. Only the player's damage is added to
    /// rawDamageTaken and the timeline. A null or destroyed source yields id 0 and "unknown". The
    /// timeline keeps three decimals, so 12.34567 is written as 12.346.
    /// </summary>
    public static void Damage(Mw2MechCombat unit, int location, float amount, bool rear, Mw2MechCombat source)
    {
        var t = s_current;
        if (t != null) t.TacticalEvent("damage", unit, "section=" + location + ";amount=" + amount.ToString(CultureInfo.InvariantCulture) + ";rear=" + rear + ";sourceId=" + (source ? source.GetInstanceID() : 0));
        if (t != null && unit == t._pilot.Combat)
        {
            t.Record.rawDamageTaken += amount;
            t.Event("damage", string.Format(CultureInfo.InvariantCulture, "section={0};amount={1:0.###};rear={2};source={3}", location, amount, rear,
                source ? source.DisplayName : "unknown"));
        }
    }
    /// <summary>
    /// For the player, it stores the item and the frame before logging, so a Death in the same
    /// frame can classify the loss.
    /// </summary>
    public static void Critical(Mw2MechCombat unit, int location, int item, bool silent, Mw2MechCombat source)
    {
        var t = s_current;
        if (t != null) t.TacticalEvent("critical", unit, "section=" + location + ";item=" + item + ";silent=" + silent + ";sourceId=" + (source ? source.GetInstanceID() : 0));
        if (t != null && unit == t._pilot.Combat)
        {
            t._lastCritical = item; t._criticalFrame = Time.frameCount;
            t.Event("critical", "section=" + location + ";item=" + item + ";silent=" + silent + ";source=" + (source ? source.DisplayName : "unknown"));
        }
    }
    /// <summary>
    /// The player's mechanism is chosen in order. A same-frame critical with item at or above 10000
    /// gives AmmoCriticalChain, and item 7750 gives EngineCritical. A self-sourced death with heat
    /// above 100 gives OverheatDestruction, and any other self-sourced death needs a trace.
    /// Anything else is DamageDestruction. Example: heat 120, source equal to unit and no critical
    /// this frame gives OverheatDestruction.
    /// </summary>
    public static void Death(Mw2MechCombat unit, Mw2MechCombat source)
    {
        var t = s_current; if (t == null) return;
        if (unit == t._pilot.Combat)
            t.Record.deathMechanism = t._criticalFrame == Time.frameCount && t._lastCritical >= 10000 ? "AmmoCriticalChain" :
                t._criticalFrame == Time.frameCount && t._lastCritical == 7750 ? "EngineCritical" :
                (unit.Heat > 100 && source == unit ? "OverheatDestruction" : source == unit ? "SelfAttributedDestructionTraceRequired" : "DamageDestruction");
        t.TacticalEvent("death", unit, "sourceId=" + (source ? source.GetInstanceID() : 0) + ";source=" + (source ? source.DisplayName : "unknown"));
        t.Event("death", unit.DisplayName + ";source=" + (source ? source.DisplayName : "unknown") + ";heat=" + unit.Heat.ToString(CultureInfo.InvariantCulture));
        // Marking the unit here makes Sample see it as already dead, so unit_destroyed is not
        // logged a second time.
        if (!unit.IsPlayer) t._deaths[unit] = true;
    }
    /// <summary>
    /// Shots from any unit go to the tactical log. Only player shots update the per-weapon
    /// counters.
    /// </summary>
    public static void Shot(Mw2MechCombat owner, Mw2MechCombat.MountedWeapon weapon)
    {
        var t = s_current;
        if (t == null) return;
        t.TacticalEvent("shot", owner, weapon.Def.Name + ";group=" + weapon.Group + ";heat=" + owner.Heat.ToString(CultureInfo.InvariantCulture) + ";targetId=" + (owner.Target ? owner.Target.GetInstanceID() : 0));
        if (owner != t._pilot.Combat) return;
        // The weapon's position in owner.Weapons selects its record. An index outside the list
        // recorded at construction is dropped.
        int index = owner.Weapons.IndexOf(weapon);
        if (index < 0 || index >= t._weapons.Count)
            return;
        t._weapons[index].shots++;
        // Adds the listed damage for every shot fired, whether or not it hits.
        t._weapons[index].damagePotential += weapon.Def.Damage;
        t.Event("shot", weapon.Def.Name + "; target=" + t._pilot.Sensors.TargetName);
    }
    /// <summary>
    /// Ignored after Finish. At 10000 entries it sets timelineTruncated and drops the rest. A
    /// failed file write is kept as an error (at most 100 errors), but the entry stays in the
    /// timeline.
    /// </summary>
    public void Event(string kind, string detail)
    {
        if (_finished) return;
        if (_timeline.Count >= 10000) { Record.timelineTruncated = true; return; }
        var entry = new TimelineEvent { seconds = _director ? _director.MissionTime : 0, kind = kind, detail = detail };
        _timeline.Add(entry);
        try { _events.WriteLine(ReportJson.Write(entry)); }
        catch (IOException e) { if (_errors.Count < 100) _errors.Add("Telemetry write failed: " + e.Message); }
    }
    /// <summary>
    /// Only errors, exceptions and asserts count. The stored error includes the stack trace, while
    /// the timeline keeps just the message.
    /// </summary>
    void OnLog(string message, string trace, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            if (_errors.Count < 100) _errors.Add(message + "\n" + trace);
            Event("unity_error", message);
        }
    }
    public void Sample()
    {
        // The tactical change check runs on every call, before the 0.1 s throttle, so tactical
        // transitions are caught at frame resolution.
        if (_finished || _director == null || _pilot.Combat == null) return;
        SampleTactical();
        if (_director.MissionTime < _nextSample) return;
        _nextSample = _director.MissionTime + .1f;
        if (_validation != null) _validation.Sample();
        Mw2MechCombat c = _pilot.Combat;
        for (int i = 0; i < _internal.Length; i++)
        {
            // Adds only drops, summed over front, rear and internal for each section, so repairs
            // never reduce the total. Example: front 20→15 and internal 10→8 add 7.
            Record.damageTaken += Mathf.Max(0, _armor[i] - c.Front[i]) + Mathf.Max(0, _rear[i] - c.Rear[i]) + Mathf.Max(0, _internal[i] - c.Internal[i]);
            // Fires once, on the sample where a section's structure first reaches zero.
            if (_internal[i] > 0 && c.Internal[i] <= 0) Event("component_lost", "section=" + i);
            _armor[i] = c.Front[i]; _rear[i] = c.Rear[i]; _internal[i] = c.Internal[i];
        }
        Record.peakHeat = Mathf.Max(Record.peakHeat, c.Heat);
        foreach (var team in _director.Teams)
            for (int i = 0; i < team.Orders.Count; i++)
            {
                var key = (team.Team, i); string state = _director.StateOf(team.Team, i).ToString();
                if (!_teamStates.TryGetValue(key, out var history)) _teamStates[key] = history = new List<string>();
                // Appends only when the state differs from the last entry, so A, A, B, A is
                // recorded as A, B, A.
                if (history.Count == 0 || history[^1] != state) history.Add(state);
            }
        // Team 0 is treated as the player's side. The first observation of each objective is also
        // logged as a change.
        var player = _director.Teams.Find(t => t.Team == 0);
        for (int i = 0; player != null && i < player.Orders.Count; i++)
        {
            string state = _director.StateOf(0, i).ToString();
            if (!_objectiveStates.TryGetValue(i, out string old) || old != state)
            { _objectiveStates[i] = state; Event("objective", i + ": " + player.Orders[i].Text + " -> " + state); }
        }
        // The first sight of a unit logs unit_registered, and unit_destroyed fires only on the
        // live-to-destroyed transition. Flight changes are tracked only for units with
        // Mw2MechController. Since a missing entry counts as grounded, a unit airborne at first
        // sight logs "airborne".
        foreach (var unit in Mw2MechCombat.All)
        {
            if (unit == null || unit.IsPlayer) continue;
            bool oldDead = _deaths.TryGetValue(unit, out bool d) && d;
            if (!_deaths.ContainsKey(unit)) Event("unit_registered", unit.DisplayName + ";flags=" + unit.GamepieceFlags);
            if (unit.Destroyed && !oldDead) Event("unit_destroyed", unit.DisplayName + "; side=" + unit.Side);
            _deaths[unit] = unit.Destroyed;
            if (unit.TryGetComponent(out Mw2MechController flight))
            {
                if ((_airborne.TryGetValue(unit, out bool prior) && prior) != flight.Airborne)
                    Event(flight.Airborne ? "airborne" : "landed", unit.DisplayName);
                _airborne[unit] = flight.Airborne;
            }
        }
        // Every 5 s of mission time, this logs position and pilot state, plus inspection and
        // structure-target lines when those apply.
        if (_director.MissionTime >= _nextPosition)
        {
            _nextPosition = _director.MissionTime + 5;
            Vector3 p = c.transform.position;
            Event("position", string.Format(CultureInfo.InvariantCulture, "x={0:0.0};z={1:0.0};heat={2:0.0};state={3};target={4};recoveries={5};heading={6:0.0};speed={7:0.0};range={8:0.0}",
                p.x, p.z, c.Heat, _pilot.State, _pilot.Sensors.TargetName, _pilot.Navigation.Recoveries, _pilot.Controller.HeadingDeg, _pilot.Controller.SpeedKph, _pilot.Sensors.Distance));
            if (_pilot.Sensors.InspectTarget)
                Event("inspection", "requested=" + _pilot.Sensors.TargetName + ";selected=" + (c.Target ? c.Target.DisplayName : c.TargetStructure ? c.TargetStructure.DisplayName : "none") + ";status=" + c.InspectStatus + ";positionRange=" + Vector3.Distance(p, _pilot.Sensors.InspectionPoint).ToString("0.0", CultureInfo.InvariantCulture));
            if (_pilot.Sensors.Structure && _pilot.Sensors.Attackable)
                Event("structure_target", _pilot.Sensors.TargetName + ";strength=" + _pilot.Sensors.Structure.Strength.ToString("0.0", CultureInfo.InvariantCulture));
        }
    }
    public MissionRunRecord Finish(string result, string classification, string reason)
    {
        // Resetting _nextSample forces the last Sample past its throttle before the record is
        // read.
        _nextSample = 0; Sample(); Event("finish", result + ": " + reason);
        Mw2MechCombat c = _pilot.Combat;
        Record.durationSeconds = _director.MissionTime; Record.wallSeconds = (float)_watch.Elapsed.TotalSeconds; Record.result = result; Record.classification = classification; Record.reason = reason;
        Record.directorResult = _director.MissionResult.ToString();
        Record.lastNav = _pilot.Objectives.LastNav; Record.finalPilotState = _pilot.State.ToString(); Record.lastDecision = _pilot.Reason;
        Record.deathSource = c.Destroyed ? c.DeathSourceName : "";
        Record.armor = (int[])c.Front.Clone(); Record.rearArmor = (int[])c.Rear.Clone(); Record.structure = (int[])c.Internal.Clone();
        // enemiesDestroyed counts side-1 units observed as destroyed. The Unity bool check
        // excludes keys whose objects are gone.
        Record.enemiesDestroyed = _deaths.Count(x => x.Key && x.Key.Side == 1 && x.Value);
        Record.enemiesRemaining = Mw2MechCombat.All.Count(x => x && x.Side == 1 && !x.Destroyed);
        Record.enemiesDestroyedByPlayer = Mw2MissionDirector.Stats[7] + Mw2MissionDirector.Stats[68];
        var playerOrders = _director.Teams.Find(t => t.Team == 0); var objectives = new List<ObjectiveRecord>();
        for (int i = 0; playerOrders != null && i < playerOrders.Orders.Count; i++) { var o = playerOrders.Orders[i];
            objectives.Add(new ObjectiveRecord { index = i, text = o.Text, mask = o.Mask.ToString("x"), state = _director.StateOf(0, i).ToString(), visible = o.Vital, mandatory = o.Mandatory }); }
        Record.objectives = objectives.ToArray();
        // Every team's orders are exported with the state history gathered by Sample. An order
        // never sampled gets an empty history.
        Record.allTeamObjectives = _director.Teams.SelectMany(orders => orders.Orders.Select((o, i) => {
                var key = (orders.Team, i); return new TeamObjectiveRecord { team = orders.Team, index = i, target = o.Target, mask = o.Mask.ToString("x"), state = _director.StateOf(orders.Team, i).ToString(), visible = o.Vital, mandatory = o.Mandatory, boundTargets = _director.OrderTargets(orders.Team, i).Count,
                    observedStates = _teamStates.TryGetValue(key, out var s) ? s.ToArray() : Array.Empty<string>() }; })).ToArray();
        // Refreshes ammo by index against the player's current weapon list.
        for (int i = 0; i < _weapons.Count; i++) _weapons[i].ammo = c.Weapons[i].Ammo;
        Record.weapons = _weapons.ToArray(); Record.errors = _errors.ToArray(); Record.timeline = _timeline.ToArray();
        if (_validation != null) { _validation.Finish(); Record.validation = _validation.Coverage; }
        TacticalSnapshot("finish");
        // _finished is set before writing, so later hooks and events are ignored. The record goes
        // to a temp file and is then moved, so result.json appears only once it is complete.
        // Dispose ends the instance.
        _finished = true; string tmp = Path.Combine(_folder, "result.json.tmp"); File.WriteAllText(tmp, Record.ToJson()); File.Move(tmp, Path.Combine(_folder, "result.json")); Dispose(); return Record;
    }
    void TacticalEvent(string kind, Mw2MechCombat unit, string detail)
    {
        if (_tactical == null || _finished) return;
        // A null unit is written as unitId 0.
        _tactical.WriteLine(ReportJson.Write(new TacticalObservation { seconds = _director.MissionTime, kind = kind, unitId = unit ? unit.GetInstanceID() : 0, detail = detail }));
    }
    /// <summary>
    /// A unit without Mw2MechAI is given the autopilot's state and reason instead of an AI state.
    /// </summary>
    UnitObservation Observe(Mw2MechCombat u)
    {
        u.TryGetComponent(out Mw2MechAI ai);
        Vector3 p = u.transform.position;
        return new UnitObservation { id = u.GetInstanceID(), gp = u.GamepieceIndex, name = u.DisplayName, file = u.SourceFile, team = u.Team, side = u.Side, flags = u.GamepieceFlags, armorFactor = u.ArmorFactor, power = u.PowerState, poweredDown = u.PoweredDown, shutdown = u.ShutDown, destroyed = u.Destroyed, legLost = u.LegLost, speedFactor = u.SpeedFactor, heat = u.Heat, trigger = u.Trigger, targetId = u.Target ? u.Target.GetInstanceID() : 0, aiState = ai ? ai.PilotState.ToString() : _pilot.State.ToString(), aiStatus = ai ? ai.Status : _pilot.Reason, deathSource = u.DeathSourceName, x = p.x, y = p.y, z = p.z, front = u.Front, rear = u.Rear, structure = u.Internal };
    }
    /// <summary>
    /// Writes a full snapshot of sensor state and all live units. It flushes explicitly because
    /// this writer has no AutoFlush.
    /// </summary>
    void TacticalSnapshot(string kind)
    {
        if (_tactical == null) return;
        _tactical.WriteLine(ReportJson.Write(new TacticalObservation { seconds = _director.MissionTime, kind = kind, reticleError = _pilot.ReticleError, sensorRange = _pilot.Sensors.Distance, clear = _pilot.Sensors.Clear, attackable = _pilot.Sensors.Attackable, sensorGp = _pilot.Sensors.Unit ? _pilot.Sensors.Unit.GamepieceIndex : -1, sensorTarget = _pilot.Sensors.TargetName, units = Mw2MechCombat.All.Where(u=>u).Select(Observe).ToArray() }));
        _tactical.Flush();
    }
    /// <summary>
    /// Compares each unit's flags, power, leg and speed signature and each order's state with the
    /// last logged value. Any change triggers an immediate "transition" snapshot and restarts the 1
    /// s timer. Otherwise a "sample" snapshot is written once per mission second.
    /// </summary>
    void SampleTactical()
    {
        if (_tactical == null) return;
        bool changed = false;
        foreach (var u in Mw2MechCombat.All)
        {
            if (u == null) continue;
            string signature = u.GamepieceFlags + ";power=" + u.PowerState + ";leg=" + u.LegLost + ";speedFactor=" + u.SpeedFactor.ToString(CultureInfo.InvariantCulture);
            int id = u.GetInstanceID();
            if (!_tacticalStates.TryGetValue(id, out var old) || old != signature)
            {
                TacticalEvent("unit_state", u, signature);
                _tacticalStates[id] = signature;
                changed = true;
            }
        }
        foreach (var team in _director.Teams)
            for (int i = 0; i < team.Orders.Count; i++)
            {
                string signature = _director.StateOf(team.Team, i).ToString();
                var key = (team.Team, i);
                if (!_tacticalOrders.TryGetValue(key, out var old) || old != signature)
                {
                    TacticalEvent("order", null, "team=" + team.Team + ";order=" + i + ";state=" + signature + ";target=" + team.Orders[i].Target);
                    _tacticalOrders[key] = signature;
                    changed = true;
                }
            }
        if (changed || _director.MissionTime >= _nextTactical)
        {
            TacticalSnapshot(changed ? "transition" : "sample");
            _nextTactical = _director.MissionTime + 1;
        }
    }
    /// <summary>
    /// Detaches from the Unity log and clears the static slot only if no newer instance has
    /// replaced it, then closes both writers. Finish calls it.
    /// </summary>
    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        if (s_current == this) s_current = null;
        _events.Dispose(); _tactical?.Dispose();
    }
}
