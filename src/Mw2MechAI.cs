/*
 * Runs the pilot of a computer-controlled mech each frame. Update advances a fire clock of 181
 * ticks per second, and lets a team commander (an AI with no Leader) hand the team's current order
 * to idle lance members. It then evaluates the event rules of the current pilot state, and either
 * moves by the simple state movement or, in Attack, runs a state machine that selects, starts,
 * updates and ends numbered maneuvers. Pilot states come from the director's rule tables and
 * change only through EnterState, which rebuilds the active rules; a stack holds the state to
 * return to. Look caches bearing, distances and pitch of one target in hundredths of a metre, and
 * most steering, firing and line-of-sight helpers read that cache, so each must follow the Look it
 * depends on.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Pilot brain for a computer-controlled mech: a rule-driven pilot state machine fed by team orders,
    /// with attack maneuvers and weapon fire decisions layered on the same movement core.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    [RequireComponent(typeof(Mw2MechController))]
    public class Mw2MechAI : MonoBehaviour
    {
        /// <summary>
        /// Mission director whose orders, rule tables and navpoints drive this pilot; Update does
        /// nothing while it is null, and the team scans compare it so AIs of another director are
        /// skipped.
        /// </summary>
        public Mw2MissionDirector Director;
        /// <summary>
        /// Team index used to look up orders and lance members; team 0 starts with engage-at-will
        /// off in Start, and its lance positions count from 1.
        /// </summary>
        public int Team;

        /// <summary>
        /// Transform to follow in formation; a null Leader makes this AI its team's commander,
        /// which dispatches orders in Update and registers itself with the director in Start.
        /// </summary>
        public Transform Leader;

        [Tooltip("Formation slot, MW2 local metres (x right, z forward), relative to the leader.")]
        public Vector3 FormationOffset;

        [Tooltip("Distance to keep from an attack target, metres.")]
        public float EngageDistance = 150;

        /// <summary>
        /// NearRange, FarRange and DetectRange are chosen by the rule distance codes -4, -1 and -2
        /// in ResolveDistance and compared with FlatDistance, which measures metres.
        /// </summary>
        public int NearRange = 250;

        public int FarRange = 250;

        public int DetectRange = 250;

        [Tooltip("Pilot style 0..7 from GPS parameter 6 (0x10007f35, 0x100081c1).")]
        [Range(0, 7)] public int PilotStyleId;

        [Tooltip("Pilot voice table index 0..32 from GPS body +0x16 (0x10007f35 -> 0x10010b36).")]
        public int PilotVoiceId;

        /// <summary>
        /// Current attack maneuver number, -1 while none runs; UpdateAttack selects a new one
        /// whenever it is -1.
        /// </summary>
        public int ManeuverId = -1;

        [Header("Read-only")]
        public string Status;
        /// <summary>
        /// Assigned only in EnterState, so the active rules are rebuilt with every change of state.
        /// </summary>
        public Formats.AiState PilotState;

        Mw2MechController _controller;
        Mw2MechCombat _combat;

        /// <summary>
        /// At each check FireDecision draws 0..FireChance-1; only a draw of 0 may fire, and the
        /// draw times 22 ticks delays the next check, so FireChance 2 gives a chance to fire on
        /// half the checks.
        /// </summary>
        [Tooltip("Fire check divisor +0x186: GPS AI parameter 0 (at least 1) + 1 (0x10007f35).")]
        public int FireChance = 2;

        /// <summary>
        /// Shared buffer returned by SingleFire and GroupFire; the caller must use the list before
        /// the next call clears it.
        /// </summary>
        readonly List<int> _fireChoice = new();

        [Tooltip("Pilot skill +0x187 (GPS body +0x10, 0 -> 1, 1..6; 1 = best).")]
        [Range(1, 6)] public int PilotSkill = 1;

        /// <summary>
        /// Compared with a 0..99 roll using &lt;=, so 33 sends 34 of 100 armed-out pilots into
        /// Flee; in that flee-or-ram branch, pilots without skill bit 32 flee whatever the roll.
        /// </summary>
        [Tooltip("+0x1ac: percent of armed-out pilots that flee rather than ram (GPS body +0x12: 0 / 1 -> 33, 2 -> 100).")]
        public int FleePercent = 33;

        /// <summary>
        /// Fractional tick count; maneuver timers, fire checks and torso sweeps all compare against
        /// its whole part through FireNow and Ticks.
        /// </summary>
        double _fireClock;                                  // fire clock, 181 Hz
        /// <summary>
        /// Tick deadlines on the same clock: the next fire check and the next torso sweep step.
        /// </summary>
        int _nextFireCheck, _nextSweep;
        bool _sweepRight;
        /// <summary>
        /// Whole ticks gained during the last frame, handed to the lead predictor.
        /// </summary>
        int _fireFrameTicks;

        /// <summary>
        /// Maneuver requested from outside the running one: 0 means none, -2 means flee, other
        /// values are a maneuver number; any non-zero value ends the current maneuver and
        /// SelectManeuver consumes it.
        /// </summary>
        int _forcedManeuver;

        /// <summary>
        /// Tick at which the maneuver times out; 0 disables the timeout.
        /// </summary>
        int _maneuverEnd;
        int _phaseTick;                                     // range sample / phase timer
        float _lastRange;                                   // distance sample for the closing rate
        /// <summary>
        /// Maneuver scratch value: a doubled attack slot index in maneuver 1, a turn sign of +1 or
        /// -1 in maneuver 3, a step counter in maneuvers 5 and 9, a random 0..15 in maneuver 13.
        /// </summary>
        int _phase;
        /// <summary>
        /// Maneuver flag; in maneuver 1, -1 asks for a slot pick, 0 means approaching the slot
        /// navpoint and 1 means turning in place.
        /// </summary>
        int _phaseFlag;
        /// <summary>
        /// While set, Bumped reports no wall hit and HopToTurn does not release the jets.
        /// </summary>
        bool _holdControls;                                 // maneuver holds throttle/turn
        /// <summary>
        /// Reset to the pilot target when a maneuver ends or when a private navpoint it points at
        /// is dropped.
        /// </summary>
        AiTarget _steer;                                    // navpoint/target the maneuver steers to
        bool _maneuverInit;
        /// <summary>
        /// Last finished maneuver, -1 before the first; SelectManeuver uses it to choose the
        /// transition row.
        /// </summary>
        int _prevManeuver = -1;

        float _flat;               // flat (XZ) distance to the looked-at target, units
        float _dist3;              // 3D distance to the looked-at target, units
        /// <summary>
        /// Absolute compass bearing in degrees from the last Look; RelativeBearing subtracts the
        /// hull heading.
        /// </summary>
        float _targetBearing;
        float _targetY;            // target height, units
        AiTarget _sceneTarget;     // what line-of-sight rays stop at
        bool _sceneTargetValid;
        Vector3 _sceneTargetPoint; // line-of-sight endpoint
        /// <summary>
        /// Pitch from the last Look; FireDecision and the torso aim use it negated.
        /// </summary>
        float _targetPitch;
        /// <summary>
        /// Tick of the previous attack update, from which UpdateAttack derives dt.
        /// </summary>
        int _lastManeuverTick;

        /// <summary>
        /// Turn command on a scale of ±819.2 (see BearingTurn); ApplyControls and StateMovement
        /// divide it by 1024, so full lock is 0.8 on the controller.
        /// </summary>
        float _turnControl;

        /// <summary>
        /// Target of the current pilot state; null for states without one.
        /// </summary>
        AiTarget _pilotTarget;
        AiTarget _eventTarget;                        // event trigger candidate
        AiTarget _pendingDetection;                   // detection report travelling up the lance chain
        /// <summary>
        /// When set, ReceiveDetection may assign reported enemies to this AI; lance command 3
        /// toggles it and command 5 clears it.
        /// </summary>
        bool _engageAtWill;

        /// <summary>
        /// Index of the director rule table selected by the order; 0 or an index out of range
        /// leaves only base table 1 in effect.
        /// </summary>
        int _orderTable;
        /// <summary>
        /// Bits from the order's pilot mode or the last lance command: bit 1 stops retaliation,
        /// bits 1 and 2 stop detection hand-offs except under order 4, and any set bit stops event
        /// 7 rules.
        /// </summary>
        int _orderPilotFlags;

        /// <summary>
        /// Private navpoints made by the running maneuver; steered to in turn and cleared when the
        /// maneuver ends.
        /// </summary>
        readonly List<AiTarget> _privateNavs = new();
        readonly List<Formats.AiRule> _activeRules = new();
        readonly List<AiTarget> _candidates = new();
        /// <summary>
        /// Saved (state, target) pairs; rule check 3 pops one to return to, and most state changes
        /// clear it first.
        /// </summary>
        readonly Stack<(Formats.AiState state, AiTarget target)> _stateStack = new();

        /// <summary>
        /// Shared by all AIs: for each attacked unit, how many attackers hold each of its eight
        /// attack slots, so that maneuver 1 spreads attackers out; UpdateAttack counts up and
        /// counts down again when the slot is renewed or the maneuver ends.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Mw2MechCombat, int[]> s_attackSlots = new();

        // 16 attack slot directions around a unit.
        static readonly Vector2[] SlotDirections = {
            new(0, 1), new(2, 1), new(1, 1), new(1, 2), new(1, 0), new(1, -2), new(1, -1), new(2, -1),
            new(0, -1), new(-2, -1), new(-1, -1), new(-1, -2), new(-1, 0), new(-1, 2), new(-1, 1), new(-2, 1),
        };

        /// <summary>Every AI of the team re-reads its order.</summary>
        public static void TeamOrderChanged(Mw2MissionDirector director, int team)
        {
            // Only AIs of the given director and team re-read their order; other mechs and mechs
            // without an AI are skipped.
            foreach (var mech in Mw2MechCombat.All)
            {
                if (mech == null || !mech.TryGetComponent(out Mw2MechAI ai) || ai.Director != director || ai.Team != team) continue;
                ai.RefreshOrder();
            }
        }

        /// <summary>Lance position: 1..n for team 0 (spawn order), 0..n-1 for other teams.</summary>
        public int LancePosition { get; private set; }

        /// <summary>
        /// Static and shared by every AI, so DispatchTeamOrder must finish with it before another
        /// AI reuses it.
        /// </summary>
        static readonly List<Mw2MechAI> _members = new();   // reused for the lance of a mech

        public AiTarget PilotTarget => _pilotTarget;

        /// <summary>
        /// Builds a new list of the team's non-player AIs in hierarchy sibling order and renumbers
        /// their LancePosition as a side effect; e.g. three team-0 wingmen get positions 1, 2 and
        /// 3, those of another team 0, 1 and 2.
        /// </summary>
        public static List<Mw2MechAI> LanceOf(int team)
        {
            var result = new List<Mw2MechAI>();
            foreach (var mech in Mw2MechCombat.All)
            {
                if (mech != null && !mech.IsPlayer && mech.TryGetComponent(out Mw2MechAI ai) && ai.Team == team)
                    result.Add(ai);
            }
            // Sibling order fixes the numbering, so reordering children in the scene changes the
            // lance positions.
            result.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
            for (var i = 0; i < result.Count; i++) result[i].LancePosition = team == 0 ? i + 1 : i;
            return result;
        }

        /// <summary>Lance command from the player: 3 toggles engage-at-will, 2 attack, 5 follow, 7 patrol,
        /// 8 go to the team nav target, 11 shut down.</summary>
        public bool LanceCommand(int command, AiTarget target)
        {
            // Refuses commands while this AI cannot act and returns false without changing
            // anything.
            if (_combat == null || _combat.Destroyed || _combat.IsPlayer || Director == null || PilotState == Formats.AiState.Dead)
                return false;
            // Command 3 only flips engage-at-will and clears the pilot-mode bits, so detection
            // hand-offs and event 7 rules apply again; the pilot state is untouched.
            if (command == 3)
            {
                if (!StateIsListed(Formats.AiState.Attack))
                    return false;
                _engageAtWill = !_engageAtWill;
                _orderPilotFlags &= ~0x03;
                return true;
            }
            Formats.AiState state;
            switch (command)
            {
                case 2: state = Formats.AiState.Target; break;
                case 5:
                    // Follow falls back to the director's player as leader when no leader is set.
                    if (Leader == null && Director != null && Director.Player != null) Leader = Director.Player;
                    state = Formats.AiState.Follow; target = TargetForLeader(); break;
                case 7: state = Formats.AiState.Patrol; break;
                // 0x2100 is selector 8448, which ResolveNewTarget hands to FillCandidates, and
                // FillCandidates maps to the team nav target.
                case 8: state = Formats.AiState.GoDirect; target = ResolveNewTarget(0x2100, null); break;
                case 11: state = Formats.AiState.Shutdown; target = null; break;
                default: return false;
            }
            // An unlisted state leaves the stack, state and flags unchanged.
            if (!StateIsListed(state))
                return false;
            // The stack keeps only the state this command interrupted; patrol leaves it empty.
            _stateStack.Clear();
            if (command != 7)                                    // patrol resets with no state to return to
                _stateStack.Push((PilotState, _pilotTarget));
            EnterState(state, target);
            // Attack sets bit 1 (no retaliation), follow sets bits 1 and 2 (also no detection
            // hand-off), the others bit 2; any set bit also stops event 7 rules.
            _orderPilotFlags = command == 2 ? 1 : command == 5 ? 3 : 2;
            if (command == 5) _engageAtWill = false;
            return true;
        }

        void RefreshOrder()
        {
            if (_combat == null) return;             // not started yet: Start re-reads once gameplay is initialised
            RefreshPilotOrder();
            // Zeroes throttle and turn until the movement of the new state runs.
            Drive(0, 0);
        }

        void Start()
        {
            _controller = GetComponent<Mw2MechController>();
            _combat    = GetComponent<Mw2MechCombat>();
            // Non-zero teams accept detection hand-offs from the start; team 0 waits for lance
            // command 3.
            _engageAtWill = Team != 0;
            // The controller takes input only from this AI: no keyboard control and no follow
            // camera.
            _controller.KeyboardControl = false;
            _controller.FollowCamera = false;

            // Battlemechs with pilot skill 6 get a frozen torso.
            if (_combat != null && _combat.GamepieceType == 1 && PilotSkill >= 6
                && TryGetComponent(out Mw2TorsoTwist twist)) twist.Limit = 0;

            // Only a commander registers itself; followers already have a leader.
            if (Leader == null && Director != null) Director.RegisterLeader(Team, transform);
            // A negative current order means the team has none yet, so the state stays unchanged.
            if (Director != null && Director.CurrentOrder(Team) >= 0) RefreshOrder();
        }

        void Update()
        {
            // Dead pilots and AIs without a director do nothing, not even advance the fire clock.
            if (Director == null || PilotState == Formats.AiState.Dead) return;

            // The clock advances before anything reads it, so every timer sees this frame's ticks.
            TickFireClock();
            if (Leader == null) DispatchTeamOrder();        // team commander hands out the order

            // Rules run before the power check, so a powered-down mech can still change state, and
            // EnterState clears PoweredDown for states that are not Silent, Shutdown or Dead.
            var ruleFired = UpdatePilotRules();

            // Powered down: cut the buses and hold still; resume when told to.
            if (_combat != null)
            {
                // Any one of the three power flags cuts the controller's power.
                _controller.PowerEnabled = !_combat.PoweredDown && !_combat.ShutDown && !_combat.PoweringUp;
                if (!_controller.PowerEnabled)
                {
                    _combat.Trigger = false;
                    Drive(0, 0);
                    Status = "shutdown";
                    Look(_pilotTarget);     // keep tracking the enemy while dark
                    return;
                }
            }

            // Weapon targets are set even when a rule fired; the state action runs only when no
            // rule fired this frame.
            UpdateWeapons();
            if (ruleFired) Status = $"{PilotState} (AIT rule)";
            else UpdatePilotStateAction();
            // The final Look leaves the cache on the pilot target for the next frame.
            Look(_pilotTarget);
        }

        void UpdatePilotStateAction()
        {
            if (StateMovement()) return;

            if (PilotState == Formats.AiState.Attack && _pilotTarget is { Destroyed: false })
            {
                UpdateAttack();
                Status = $"Attack {_pilotTarget.Kind} maneuver {ManeuverId}";
            }
            else { Drive(0, 0); Status = "Attack (no target)"; }
        }

        /// <summary>Hands the combat component the current unit or structure target while targeting or attacking.</summary>
        void UpdateWeapons()
        {
            // The trigger is cleared every frame; shots come only from the explicit FireWeapon
            // calls in FireDecision.
            if (_combat == null || _combat.Destroyed) return;
            _combat.Trigger = false;

            var engaging = (PilotState == Formats.AiState.Target || PilotState == Formats.AiState.Attack)
                && _pilotTarget is { Destroyed: false };
            // A nav target, or any state other than Target and Attack, clears both combat targets.
            _combat.Target = engaging && _pilotTarget.Kind == AiTarget.TargetKind.Unit ? _pilotTarget.Unit : null;
            _combat.TargetStructure = engaging && _pilotTarget.Kind == AiTarget.TargetKind.Structure ? _pilotTarget.Structure : null;
        }

        /// <summary>
        /// Throttle here is on the controller's own scale, unlike ThrottleControl, which multiplies
        /// by 64.
        /// </summary>
        void Drive(float throttle, float turn)
        {
            _controller.Throttle = throttle;
            _controller.Turn = turn;
            _controller.Reverse = false;
        }

        static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

        int FireNow => (int)_fireClock;
        /// <summary>
        /// At 60 frames per second each frame adds about 3.02 ticks, so _fireFrameTicks is usually
        /// 3 and now and then 4.
        /// </summary>
        void TickFireClock() { var before = FireNow; _fireClock += Time.deltaTime * 181d; _fireFrameTicks = FireNow - before; }

        /// <summary>
        /// Weapon ranges in metres become units by dividing by 0.01, e.g. 300 m gives 30000 units;
        /// the result is 3 inside the minimum range, 2 between minimum and maximum, 1 only at
        /// exactly the maximum, 0 beyond it.
        /// </summary>
        static int RangeCheck(Formats.WeaponDef def, float flatUnits)
        {
            var min = def.MinRangeMeters / 0.01f;
            var max = def.RangeMeters / 0.01f;
            if (flatUnits < min) return 3;
            if (flatUnits < max) return 2;
            return flatUnits <= max ? 1 : 0;
        }

        /// <summary>Scripted-fire decision: random check cadence, torso/range/angle checks, optional target lead,
        /// then the torso aim.</summary>
        bool FireDecision(float bearing)
        {
            // The bearing passed in is relative to the hull; subtracting the twist angle gives the
            // aim relative to the torso.
            if (_combat == null || _combat.Destroyed) return false;
            TryGetComponent(out Mw2TorsoTwist twist);
            var twistAngle = twist != null ? twist.Current : 0.0f;
            var torsoPitch = twist != null ? twist.Pitch : 0.0f;
            var hasTarget = _pilotTarget is { Destroyed: false } && _pilotTarget.Kind != AiTarget.TargetKind.Nav;
            var flat = _flat;
            var targetPitch = -_targetPitch;
            var style = Formats.AiTables.Styles[Mathf.Clamp(PilotStyleId, 0, Formats.AiTables.Styles.Length - 1)];
            // A style with LeadTarget aims at the predicted point and narrows the fire cone from
            // ±10 to ±1 degree.
            var usesFrames = style.LeadTarget != 0;
            var aim = bearing - twistAngle;
            var elevationLimit = 10f;
            var elevation = targetPitch;
            if (usesFrames && hasTarget)
            {
                bearing = LeadBearing(bearing, ref elevation);
                aim = bearing - twistAngle;
                elevationLimit = 1f;
            }
            var headingDiff = bearing - twistAngle;
            var fired = false;
            var jammed = false;
            // Checks run at a random cadence: draw r in 0..FireChance-1 and wait r×22 ticks; with
            // FireChance 2 the waits are 0 or 22 ticks (about 0.12 s), and only r = 0 may fire.
            if (FireNow >= _nextFireCheck)
            {
                var random = UnityEngine.Random.Range(0, Mathf.Max(1, FireChance));
                _nextFireCheck = FireNow + random * 22;
                // Body pitch, torso pitch and target elevation together decide in FirePitchAllowed
                // whether the shot geometry is allowed.
                var pitchOk = Formats.AiFireGeometry.FirePitchAllowed(_controller != null ? _controller.BodyPitch : 0f, -torsoPitch, -elevation);
                var unit = hasTarget && _pilotTarget.Kind == AiTarget.TargetKind.Unit ? _pilotTarget.Unit : null;
                if (hasTarget && headingDiff < elevationLimit && headingDiff > -elevationLimit && pitchOk)
                {
                    // The player is shot at as soon as the checks pass; any other target needs a
                    // further 1 in 3 roll.
                    if ((unit != null && unit.IsPlayer) || UnityEngine.Random.Range(0, 3) == 0)
                    {
                        // Without target lead the Look is refreshed, so weapon range and pitch use
                        // a fresh sample; with lead the earlier cache stays.
                        if (!usesFrames) Look(_pilotTarget);
                        // The torso pitch set below follows the pitch this Look cached.
                        flat = _flat;
                        targetPitch = -_targetPitch;
                        if (random == 0)
                        {
                            var choice = style.GroupFire == 0
                                ? SingleFire(flat, style, out jammed)
                                : GroupFire(flat, style, out jammed);
                            // A weapon choice fires only when the aim lies in front and the aim
                            // ray reaches the line-of-sight target.
                            if (choice != null && AimRayClear(twist, flat))
                            {
                                foreach (var c in choice) _combat.FireWeapon(c);
                                fired = true;
                                // Records whom this mech is attacking on the combat component.
                                if (unit != null) _combat.Attacking = unit;
                            }
                        }
                    }
                }
            }
            // After a lock-on weapon fired, TryAiLock gets a 0..99 roll; a lock on the player
            // plays sound 92 at the player's position.
            if (jammed && fired && _combat.TryAiLock(PilotStyleId, UnityEngine.Random.Range(0, 100))
                && _pilotTarget.Kind == AiTarget.TargetKind.Unit && _pilotTarget.Unit != null && _pilotTarget.Unit.IsPlayer
                && Mw2Audio.Instance != null)
                Mw2Audio.Instance.Play(92, _pilotTarget.Unit.transform.position, true, 100, false);
            if (twist != null)
            {
                // The torso gets a new aim even without a shot: 4096 × aim / 11520 clamped to ±64,
                // so an aim of 90 degrees gives 32 and 180 saturates; pitch uses 1/3840 and
                // saturates at 60 degrees, e.g. 30 degrees gives -32 after the sign flip.
                twist.Target = (int)(4096f * Mathf.Clamp(aim * 8.680556e-05f, -0.015625f, 0.015625f));
                twist.PitchTarget = -(int)(4096f * Mathf.Clamp(targetPitch * 0.00026041668f, -0.015625f, 0.015625f));
            }
            return fired;
        }

        /// <summary>Single-weapon mode: walks the weapon ring until a ready, in-range weapon within the heat limit
        /// passes its recycle roll.</summary>
        List<int> SingleFire(float flatUnits, Formats.PilotStyle style, out bool lockOn)
        {
            // Tries at most one pass per weapon, starting at the selected weapon and advancing the
            // selection after each failure, so another weapon may be left selected even when
            // nothing fires.
            lockOn = false;
            _fireChoice.Clear();
            var found = false;
            var count = _combat.Weapons.Count;
            for (var pass = 0; pass < count && !found; pass++)
            {
                var sel = _combat.SelectedWeapon;
                if (sel >= 0 && sel < count)
                {
                    var mount = _combat.Weapons[sel];
                    var check = RangeCheck(mount.Def, flatUnits);
                    // Heat plus the weapon's heat must stay strictly under the style's limit, and
                    // the recycle roll passes 1 time in RecycleTicks/90 + 1.
                    found = check > 0 && check < 3 && _combat.Heat + mount.Def.Heat < style.HeatLimit
                        && _combat.IsReady(sel) && UnityEngine.Random.Range(0, mount.Def.RecycleTicks / 90 + 1) == 0;
                }
                if (!found) _combat.SelectNextWeapon(true);
            }
            if (!found) return null;
            var selected = _combat.SelectedWeapon;
            // Tells FireDecision whether the chosen weapon locks on, which decides the lock cue.
            lockOn = _combat.Weapons[selected].Def.LockOn;
            _fireChoice.Add(selected);
            return _fireChoice;
        }

        /// <summary>Group mode: groups every in-range weapon with ammo until the heat limit would be exceeded
        /// (then nothing fires), selects a ready lock-on weapon if any, else fires the group.</summary>
        List<int> GroupFire(float flatUnits, Formats.PilotStyle style, out bool lockOn)
        {
            // Every call first resets all groups to 0, so only this call's choice ends up grouped.
            lockOn = false;
            _fireChoice.Clear();
            var heat = 0f;
            var lockIndex = -1;                        // first lockable grouped weapon that's firable now
            for (var i = 0; i < _combat.Weapons.Count; i++)
            {
                var mount = _combat.Weapons[i];
                mount.Group = 0;
                // A weapon joins only with a valid Look, the target in its band (check 2), ammo
                // not zero and a working mount.
                if (!_sceneTargetValid || RangeCheck(mount.Def, flatUnits) != 2
                    || mount.Ammo == 0 || !_combat.Works(i)) continue;
                // Any heat beyond the limit empties the group; player-piloted mechs ignore it.
                if (!_combat.IsPlayer && style.HeatLimit <= _combat.Heat + heat + mount.Def.Heat)
                {
                    _fireChoice.Clear();
                    // A failed group advances the selection, the same as a failed single choice.
                    _combat.SelectNextWeapon(true);
                    return null;
                }
                mount.Group = 1;
                _fireChoice.Add(i);
                heat += mount.Def.Heat;
                // The first grouped lock-on weapon in state 1 becomes the selected weapon.
                if (lockIndex < 0 && mount.Def.LockOn && mount.State == 1) lockIndex = i;
            }
            if (_fireChoice.Count == 0)
            {
                _combat.SelectNextWeapon(true);
                return null;
            }
            if (lockIndex >= 0) { _combat.SelectedWeapon = lockIndex; lockOn = true; }
            else _combat.SelectGroup(1);
            // Only weapons in state 1 are returned, so the group can shrink to nothing after the
            // selection.
            _fireChoice.RemoveAll(i => _combat.Weapons[i].State != 1);
            return _fireChoice;
        }

        /// <summary>
        /// Fails when the aim is not in front; otherwise the weapon aim ray is cast over the flat
        /// distance in metres. No hit means clear, and a hit counts only if it belongs to the
        /// line-of-sight unit or structure, so anything hit blocks a nav target.
        /// </summary>
        bool AimRayClear(Mw2TorsoTwist twist, float flatUnits)
        {
            if (!Formats.AiFireGeometry.AimInFront(transform.eulerAngles.y, twist != null ? twist.Current : 0f,
                    _targetBearing, true)) return false;
            AimRay(twist, out var origin, out var direction);
            var unitRange = flatUnits * 0.01f;
            if (!_combat.FirstHit(origin, direction, unitRange, out var hit)) return true;
            if (_sceneTarget == null) return false;
            if (_sceneTarget.Kind == AiTarget.TargetKind.Unit)
                return hit.collider.GetComponentInParent<Mw2MechCombat>() == _sceneTarget.Unit;
            return _sceneTarget.Kind == AiTarget.TargetKind.Structure && hit.collider.GetComponentInParent<Mw2Destructible>() == _sceneTarget.Structure;
        }

        void AimRay(Mw2TorsoTwist twist, out Vector3 origin, out Vector3 direction)
        {
            _combat.WeaponAimRay(twist, out origin, out direction);
        }

        /// <summary>Leads a unit target for the selected weapon; falls back to the raw bearing when no
        /// prediction is possible.</summary>
        float LeadBearing(float bearing, ref float elevation)
        {
            // Only unit targets are led; nav and structure targets, or a selected index out of
            // range, return the bearing unchanged.
            if (_pilotTarget.Kind != AiTarget.TargetKind.Unit || _pilotTarget.Unit == null) return bearing;
            var target = _pilotTarget.Unit;
            var targetVelocity = target.TryGetComponent(out Mw2MechController tc)
                ? tc.PhysicsVelocityUnits : Vector3.zero;
            var weaponIndex = _combat.SelectedWeapon;
            if (weaponIndex < 0 || weaponIndex >= _combat.Weapons.Count) return bearing;
            var def = _combat.Weapons[weaponIndex].Def;
            // Positions are converted to units to match the 3D distance and the target velocity in
            // units, so Predict works in one scale.
            var launcher = _combat.Origin / 0.01f;
            var quarry = target.Origin / 0.01f;
            var unitNow = new Formats.AiLeadPoint.Vector(launcher.x, launcher.y, launcher.z);
            var unitThen = new Formats.AiLeadPoint.Vector(quarry.x, quarry.y, quarry.z);
            var unitVelocity = new Formats.AiLeadPoint.Vector(targetVelocity.x, targetVelocity.y, targetVelocity.z);
            var point = new Formats.AiLeadPoint.Vector();
            // Predict takes the pitch with the opposite sign to elevation, so it is negated going
            // in and coming out; elevation changes only when Predict reports success, while
            // bearing keeps whatever Predict leaves in it.
            var turn = -elevation;
            if (Formats.AiLeadPoint.Predict(unitNow, unitThen, unitVelocity,
                    _dist3, def.Speed, def.LifetimeTicks, _fireFrameTicks, transform.eulerAngles.y, ref point,
                    ref bearing, ref turn))
                elevation = -turn;
            return bearing;
        }

        /// <summary>
        /// Battlemechs only: moves the torso target 5 per step, every 32 ticks (about 0.18 s) when
        /// moving or 64 ticks (about 0.35 s) when stopped.
        /// </summary>
        void TorsoSweep()
        {
            if (_combat == null || _combat.GamepieceType != 1 || !TryGetComponent(out Mw2TorsoTwist twist)) return;
            // Moving: 32-tick sweep steps; stopped: 64. Swap direction beyond 45.
            var ticks = Mathf.Abs(_controller.Throttle) >= 1e-7f ? 32 : 64;
            var now = FireNow;
            // Pulls a far deadline closer, so switching from stopped to moving shortens the wait
            // at once.
            if (now + ticks < _nextSweep) _nextSweep = now + ticks;
            if (_nextSweep > now) return;
            twist.Target += _sweepRight ? 5f : -5f;
            // The sweep direction flips once the twist target's magnitude passes 45.
            if (Mathf.Abs(twist.Target) > 45f) _sweepRight = !_sweepRight;
            _nextSweep = now + ticks;
        }

        /// <summary>Per-unit count of attackers in each of its eight attack slots.</summary>
        static int[] SlotsOf(Mw2MechCombat unit)
        {
            // A null unit gets a fresh, unshared table, so counting for no target changes nothing
            // kept.
            if (unit == null) return new int[8];
            if (!s_attackSlots.TryGetValue(unit, out var table))
                s_attackSlots[unit] = table = new int[8];
            return table;
        }

        int Ticks => FireNow;

        /// <summary>
        /// Skill bits, where skill 1 is best: a skill 1 battlemech has all seven bits (127), a
        /// skill 4 battlemech 88 (bits 8, 16, 64), skill 6 none. Bit 1 allows jump-turns, bit 2
        /// jump maneuvers, bit 32 ramming when armed out.
        /// </summary>
        int SkillFlags
        {
            get
            {
                var skill = Mathf.Clamp(PilotSkill, 1, 6);
                var mech = _combat != null && _combat.GamepieceType == 1;
                return (skill < 4 ? 1 : 0) | (skill < 4 ? 2 : 0) | (skill < 3 ? 4 : 0) | (mech && skill < 6 ? 8 : 0)
                     | (skill < 5 ? 16 : 0) | (mech && skill < 2 ? 32 : 0) | (skill < 6 ? 64 : 0);
            }
        }

        /// <summary>
        /// The style's attack range in units, or 15000 (150 m) when the style gives 0.
        /// </summary>
        float AttackRangeUnits
        {
            get
            {
                var range = Formats.AiTables.Styles[Mathf.Clamp(PilotStyleId, 0, Formats.AiTables.Styles.Length - 1)].AttackRange;
                return range != 0 ? range : 15000f;
            }
        }

        float AttackRangeMeters => AttackRangeUnits * 0.01f;

        /// <summary>
        /// The count returned in first leaves that many rows at the end of the table out of the
        /// random first pick: five for battlemechs, two for types 2 and 8, one otherwise.
        /// </summary>
        static (int Ode, int[] Next)[] TableFor(int gpType, out int first)
        {
            if (gpType == 1) { first = 5; return Formats.AiTables.MechManeuvers; }
            if (gpType == 2 || gpType == 8) { first = 2; return Formats.AiTables.AircraftManeuvers; }
            first = 1;
            return Formats.AiTables.GroundManeuvers;
        }

        /// <summary>Aim point on a target: its feet for low-aiming styles against battlemechs, else its origin.</summary>
        public Vector3 TargetPoint(Mw2MechCombat target)
        {
            // The feet are the transform position, otherwise the combat origin; a null target
            // gives this mech's own position.
            if (target != null && target.GamepieceType == 1
                && Formats.AiTables.Styles[Mathf.Clamp(PilotStyleId, 0, Formats.AiTables.Styles.Length - 1)].AimLow == 1)
                return target.transform.position;
            return target != null ? target.Origin : transform.position;
        }

        /// <summary>Samples bearing, distances, pitch and height of a target and makes it the line-of-sight target.</summary>
        bool Look(AiTarget t)
        {
            // The line-of-sight target is replaced even when sampling fails, and _sceneTargetValid
            // stays false until a sample succeeds, so GroupFire takes no weapons after a failed
            // Look.
            _sceneTarget = t;
            _sceneTargetValid = false;
            // Null, destroyed or self targets keep the previous bearing and distances.
            if (t == null || t.Destroyed || (t.Kind == AiTarget.TargetKind.Unit && t.Unit == _combat)) return false;
            var point = t.Kind == AiTarget.TargetKind.Unit && t.Unit != null ? TargetPoint(t.Unit) : t.Position;
            var origin = _combat != null ? _combat.Origin : transform.position;
            // The offset in units is split by Spherical into absolute bearing, 3D distance, flat
            // distance and pitch.
            var delta = (point - origin) / 0.01f;
            Formats.AiLeadPoint.Spherical(new Formats.AiLeadPoint.Vector(delta.x, delta.y, delta.z),
                out _targetBearing, out _dist3, out _flat, out _targetPitch);
            _targetY = point.y / 0.01f;
            _sceneTargetPoint = point;
            _sceneTargetValid = true;
            return true;
        }

        /// <summary>
        /// Wraps to -180..180; e.g. a target bearing of 10 with heading 350 gives 20.
        /// </summary>
        float RelativeBearing() => Mathf.Repeat(_targetBearing - transform.eulerAngles.y + 180f, 360f) - 180f;

        /// <summary>
        /// Scales the controller throttle by 64: 0.015625 (1/64) is 1.0 on the controller, 0.0125
        /// is 0.8 and 0.0015625 is 0.1.
        /// </summary>
        float ThrottleControl
        {
            get => _controller.Throttle / 64f;
            set => _controller.Throttle = value * 64f;
        }

        /// <summary>
        /// Sets the turn from the bearing of the last Look and returns that relative bearing.
        /// </summary>
        float Steer()
        {
            var bearing = RelativeBearing();
            _turnControl = BearingTurn(bearing);
            return bearing;
        }

        /// <summary>
        /// Lets the controller's obstacle avoidance rewrite turn and throttle; true means it did,
        /// and callers then skip their own steering.
        /// </summary>
        bool Avoiding()
        {
            var turn = _turnControl;
            var throttle = ThrottleControl;
            if (!_controller.AiAvoid(RelativeBearing(), ref turn, ref throttle)) return false;
            _turnControl = turn;
            ThrottleControl = throttle;
            return true;
        }

        bool OnGround => !_controller.Airborne;

        void Jets(bool on) => _controller.Jump = on;

        void JetDirection(bool forward)
        {
            _controller.JumpForward = forward;
            _controller.JumpBackward = !forward;
        }

        /// <summary>
        /// Needs jump MP, more than 5 fuel, jumping enabled and floored heat under the limit; e.g.
        /// heat 39.9 floors to 39, which passes a limit of 40 but not 20.
        /// </summary>
        bool CanJump(int heatLimit) =>
            _controller.JumpMp > 0 && _controller.JumpFuel > 5 && !_controller.JumpDisabled
            && (_combat == null || Mathf.FloorToInt(_combat.Heat) < heatLimit);

        /// <summary>
        /// Distance gained per tick since the last sample, positive when closing: from 10000 to
        /// 9000 units over 10 ticks gives 100; dt 0 returns 0 and keeps the old sample.
        /// </summary>
        float ClosingRate(int dt)
        {
            if (dt == 0) return 0f;
            var rate = (_lastRange - _flat) / dt;
            _lastRange = _flat;
            return rate;
        }

        /// <summary>
        /// A wall hit counts only when driving forward, not holding controls and not already in
        /// escape maneuver 10.
        /// </summary>
        bool Bumped() => _controller.WallHit && !_controller.Reverse && !_holdControls && ManeuverId != 10;

        /// <summary>
        /// Within ±5 degrees no turn is needed and false is returned; otherwise a stopped mech gets
        /// the minimum throttle 0.0015625 (0.1 on the controller).
        /// </summary>
        bool TurnInPlace(float bearing)
        {
            if (bearing <= 5f && bearing >= -5f) return false;
            if (ThrottleControl == 0f) ThrottleControl = 0.0015625f;
            return true;
        }

        /// <summary>Jump-turn: skilled pilots fire the jets when the goal lies beyond the torso twist limit.</summary>
        void HopToTurn()
        {
            if ((SkillFlags & 1) == 0 || _controller.AvoidSide != 0 || ManeuverId == 10) return;
            Look(_steer);
            var offset = Mathf.Abs(RelativeBearing());
            // A goal beyond the torso twist limit fires the jets if a jump under heat 20 is
            // allowed and the mech stands with jets off; inside the limit, jets the maneuver does
            // not hold are cut once grounded.
            if ((TryGetComponent(out Mw2TorsoTwist twist) ? twist.Limit : 0f) <= offset)
            {
                if (CanJump(20) && OnGround && !_controller.Jump) Jets(true);
            }
            else if (!_holdControls && _controller.Jump && OnGround) Jets(false);
        }

        /// <summary>Brakes a descent with the jets below 20000 units of height; returns whether on the ground.</summary>
        bool DescentJets()
        {
            // Without jump MP, or with negative fuel, the jets are left alone and only the ground
            // state is returned.
            if (_controller.JumpFuel < 0 || _controller.JumpMp <= 0) return OnGround;
            var jets = _controller.Jump;
            // Below 20000 units (200 m) of height the jets switch with a gap between thresholds:
            // on when falling faster than 13.73, off when slower than 12.12, unchanged in between.
            if ((_combat != null ? _combat.Origin.y : transform.position.y) / 0.01f < 20000f)
            {
                if (_controller.VerticalSpeedUnits < -13.730763f) jets = true;
                else if (_controller.VerticalSpeedUnits > -12.115379f) jets = false;
            }
            Jets(jets);
            return OnGround;
        }

        void CreatePrivateNav(Vector3 position)
        {
            // Every private navpoint has a 30 m radius.
            _privateNavs.Add(AiTarget.ForNav(new Mw2MissionDirector.NavInfo { Position = position, Radius = 30f }));
        }

        void DropPrivateNavs()
        {
            // Steering at a private navpoint falls back to the pilot target, so _steer does not
            // keep a dropped navpoint.
            if (_privateNavs.Contains(_steer)) _steer = _pilotTarget;
            _privateNavs.Clear();
        }

        void SteerToNextPrivateNav()
        {
            if (_privateNavs.Count == 0) return;
            // IndexOf gives -1 when the steer point is not private, so the first navpoint is
            // taken; otherwise the list is walked round-robin.
            var index = _privateNavs.IndexOf(_steer);
            _steer = _privateNavs[(index + 1) % _privateNavs.Count];
        }

        void NavAtSlot(Transform around, int slot, float d)
        {
            // The slot is masked to 0..15 and each direction component divides the distance: slot
            // 2 (1,1) at 15000 gives 15000 units right and ahead, slot 1 (2,1) gives 7500 right
            // and 15000 ahead; a zero component gives 0.
            var direction = SlotDirections[slot & 15];
            var x = direction.x == 0f ? 0f : d / direction.x;
            var z = direction.y == 0f ? 0f : d / direction.y;
            // The point is in the local frame of around, scaled from units to metres, so it turns
            // with that transform.
            var point = around.TransformPoint(new Vector3(x, 0f, z) * 0.01f);
            var heading = around.eulerAngles.y;
            // The heading times 0.01 goes into the navpoint's height.
            CreatePrivateNav(new Vector3(point.x, heading * 0.01f, point.z));
            SteerToNextPrivateNav();
        }

        Mw2MechCombat TargetUnit =>
            _pilotTarget == null || _pilotTarget.Kind != AiTarget.TargetKind.Unit ? null : _pilotTarget.Unit;

        /// <summary>Picks a free attack slot around the target from the side this mech approaches.</summary>
        int PickAttackSlot()
        {
            var unit = _pilotTarget != null && _pilotTarget.Kind == AiTarget.TargetKind.Unit ? _pilotTarget.Unit : null;
            var side = 0;
            if (unit != null)
            {
                var away = transform.position - unit.transform.position;
                // Octant of this mech around the target relative to the target's facing, rounded
                // to the nearest 45 degrees: standing straight ahead gives 0, to the target's
                // right (90 degrees) 2, behind it 4.
                side = (int)((Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg - unit.transform.eulerAngles.y + 360f) % 360f / 45f + 0.5f);
                if (side > 7) side = 0;
            }
            var slots = SlotsOf(unit);
            int slot;
            // From the front octants the slot is fixed: 1 becomes 3, 7 becomes 5, and straight
            // ahead takes 2 or 6 at random.
            if (side == 0 || side == 1 || side == 7)
            {
                slot = side;
                if (slot == 0)
                {
                    slot = UnityEngine.Random.Range(0, 2) != 0 ? 2 : 6;
                    if (SlotsOf(_combat)[slot] != 0) slot = slot != 2 ? 2 : 6;
                }
                if (slot == 1) slot = 3;
                if (slot == 7) slot = 5;
            }
            else if (side < 5)
            {
                // Octants up to 4 search slots 2 to 4 for a free one, the others 6 down to 4; all
                // taken falls back to 4.
                for (slot = 2; slot < 5 && slots[slot] != 0; slot++) { }
                if (slot == 5) slot = 4;
            }
            else
            {
                for (slot = 6; slot > 3 && slots[slot] != 0; slot--) { }
                if (slot == 3) slot = 4;
            }
            // Doubled to index the 16 slot directions, so the result is an even index from 4 to
            // 12.
            return slot << 1;
        }

        void NavsAround() => NavsAround(_steer);

        /// <summary>Four private navpoints around a target at its wanted distance.</summary>
        void NavsAround(AiTarget around)
        {
            // A null or destroyed target makes no navpoints.
            if (around == null || around.Destroyed) return;
            var radius = WantedDistance(around);
            // The radius is WantedDistance (the radius for navpoints, 10000 units for objects)
            // except for structures, which use 25000; the four navpoints sit west, south, east and
            // north of the centre.
            if (around.Kind == AiTarget.TargetKind.Structure) radius = 25000f;
            var centre = around.Kind == AiTarget.TargetKind.Unit && around.Unit != null ? around.Unit.Origin : around.Position;
            var r = radius * 0.01f;
            CreatePrivateNav(centre + new Vector3(-r, 0f, 0f));
            CreatePrivateNav(centre + new Vector3(0f, 0f, -r));
            CreatePrivateNav(centre + new Vector3(r, 0f, 0f));
            CreatePrivateNav(centre + new Vector3(0f, 0f, r));
            SteerToNextPrivateNav();
        }

        /// <summary>Attack state: picks a maneuver, runs it until it ends, times out or is forced out.</summary>
        void UpdateAttack()
        {
            // The trigger is cleared at each attack update; shots come only from FireWeapon in
            // FireDecision.
            if (_combat != null) _combat.Trigger = false;
            if (!_maneuverInit)
            {
                _maneuverInit = true;
                _steer = _pilotTarget;
            }
            // dt is the tick count since the previous attack update, used for closing rates.
            var now = Ticks;
            var dt = now - _lastManeuverTick;
            _lastManeuverTick = now;
            if (_steer == null) _steer = _pilotTarget;
            // With no maneuver running one is selected and started, and its first update waits for
            // the next frame.
            if (ManeuverId == -1)
            {
                ManeuverId = SelectManeuver();
                if (ManeuverId != -1) StartManeuver();
                ApplyControls();
                return;
            }
            var done = false;
            switch (ManeuverId)
            {
                case 0: DescentJets(); CloseIn(); break;
                case 1:
                    // Every 543 ticks (3 s) the slot navpoint is rebuilt: the old slot count is
                    // released, a slot is picked only on the first round, and the navpoint is
                    // placed 15000 units out along that slot's direction.
                    if (_phaseTick <= now)
                    {
                        DropPrivateNavs();
                        var slots = SlotsOf(TargetUnit);
                        // _phase is 0 only before the first pick, so the first round releases
                        // nothing.
                        if (_phase != 0) slots[_phase / 2 & 7]--;
                        _phaseTick = now + 543;
                        if (_phaseFlag == -1) { _phase = PickAttackSlot(); _phaseFlag = 0; }
                        // Without a unit target no navpoint is made, and the count goes to an
                        // unshared table.
                        if (TargetUnit != null) NavAtSlot(TargetUnit.transform, _phase, 15000f);
                        slots[_phase / 2 & 7]++;
                    }
                    DescentJets();
                    OffsetApproach();
                    break;
                case 2: DescentJets(); done = Pass(dt); break;
                case 3:
                    DescentJets();
                    done = Pass(dt);
                    if (!Avoiding()) _turnControl += _phase * 450 << 16;
                    // The weave side flips every 543 ticks.
                    if (_phaseTick <= now)
                    {
                        _phase = -_phase;
                        _phaseTick = now + 543;
                    }
                    break;
                case 4: done = Climb(); break;
                // Jet close ends on the ground or at a wall, or when fuel drops below 1.
                case 5: done = JetClose(dt) || _controller.JumpFuel < 1; break;
                case 6: done = Ram(); break;
                case 7: DescentJets(); done = Flank(); break;
                case 8: DescentJets(); done = Retreat(); break;
                case 9: done = HopObstacle(); break;
                case 10: Escape(); break;
                case 11: done = TurnOnly(); break;
                case 12: DescentJets(); done = Circle(); break;
                case 13: Strafe(); break;
            }
            // Armed-out pilots either flee, ram or jump away.
            if (_controller.MaxSpeedUnits != 0f && Unarmed && !_holdControls && ManeuverId != 6 && PilotState != Formats.AiState.Flee)
            {
                // One time in four, after a jet close, or when no jump under heat 40 is possible,
                // the armed-out pilot flees or rams; otherwise it is forced into jump maneuver 4.
                // Mechs with zero max speed are not forced.
                if (UnityEngine.Random.Range(0, 4) == 0 || _prevManeuver == 5 || !CanJump(40))
                {
                    _forcedManeuver = UnityEngine.Random.Range(0, 100) <= FleePercent ? -2 : 6;
                    // Pilots without skill bit 32 never ram and always flee.
                    if ((SkillFlags & 32) == 0) _forcedManeuver = -2;
                }
                else
                {
                    _forcedManeuver = 4;
                    _phaseFlag = 1;
                }
            }
            // Only battlemechs end a maneuver on a wall bump.
            if (_combat != null && _combat.GamepieceType == 1 && Bumped()) done = true;
            if (_maneuverEnd != 0 && _maneuverEnd <= now) done = true;
            if (_forcedManeuver != 0) done = true;
            // Several end conditions in one update still end the maneuver only once.
            if (done) EndManeuver();
            ApplyControls();
        }

        void ApplyControls()
        {
            // Only the turn is applied here; maneuvers set the throttle themselves through
            // ThrottleControl.
            _controller.Turn = _turnControl / 1024f;
        }

        /// <summary>Picks the next maneuver: battlemech escapes and obstacle jumps first, then the maneuver table
        /// (random first pick, then the previous maneuver's transitions), with jump/twist/ground rerolls.</summary>
        int SelectManeuver()
        {
            // ground holds the number of trailing table rows left out of first picks.
            var table = TableFor(_combat != null ? _combat.GamepieceType : 1, out var ground);
            for (var attempt = 0; attempt < 64; attempt++)
            {
                // Each attempt samples the steer target again, because the checks below read the
                // Look cache.
                Look(_steer);
                if (_forcedManeuver != 0) break;
                if (_combat != null && _combat.GamepieceType == 1)
                {
                    // For battlemechs a wall bump wins with escape maneuver 10, and a target that
                    // is not a unit gets maneuver 0.
                    if (Bumped()) return 10;
                    if (_pilotTarget == null || _pilotTarget.Kind != AiTarget.TargetKind.Unit) return 0;
                    if (CanJump(20) && (SkillFlags & 2) != 0 && ObstacleJump() && SceneClear(_targetY))
                    {
                        // After maneuver 0 the pick is obstacle jump 9; after any other it is 0,
                        // turned into retreat 8 half the time.
                        var jump = _prevManeuver != 0 ? 0 : 9;
                        if (jump == 0 && UnityEngine.Random.Range(0, 2) != 0) jump = 8;
                        return jump;
                    }
                }
                int id;
                if (_prevManeuver == -1)
                {
                    // The first pick is uniform over all rows except the trailing ones; with a
                    // 12-row table a battlemech draws from the first 7.
                    id = table[UnityEngine.Random.Range(0, Mathf.Max(1, table.Length - ground))].Ode;
                }
                else
                {
                    // Later picks follow the previous maneuver's transition list; a previous
                    // maneuver not in the table uses row 0.
                    var row = Array.FindIndex(table, r => r.Ode == _prevManeuver);
                    if (row < 0) row = 0;
                    var next = table[row].Next;
                    id = next[UnityEngine.Random.Range(0, next.Length)];
                }
                // A finished jump maneuver with phase flag 1 is followed by jet close 5.
                if (_prevManeuver == 4 && _phaseFlag == 1) return 5;
                // The jump maneuver needs a jump under heat 20 and skill bit 2, else this attempt
                // is rerolled.
                if (id == 4 && (!CanJump(20) || (SkillFlags & 2) == 0)) id = -1;
                if (id == 4)
                {
                    Look(_steer);
                    TryGetComponent(out Mw2TorsoTwist prepTwist);
                    // The jump maneuver becomes plain closing in when the signed relative bearing
                    // exceeds the torso twist limit.
                    if ((prepTwist != null ? prepTwist.Limit : 0f) < RelativeBearing()) id = 0;
                }
                if (id == 3)
                {
                    if ((TryGetComponent(out Mw2TorsoTwist twist) ? twist.Limit : 0f) < 655360f) id = 2;
                }
                // Jet close needs to be airborne; on the ground it becomes 0.
                if (id == 5 && OnGround) id = 0;
                if (id != -1) return id;
            }
            // Reached after a forced maneuver or 64 rejected attempts: -2 enters Flee and returns
            // -1 so no maneuver starts, otherwise the forced number is returned, which is 0 when
            // nothing was forced.
            var forced = _forcedManeuver;
            _forcedManeuver = 0;
            if (forced == -2) { EnterState(Formats.AiState.Flee, _pilotTarget); return -1; }
            return forced;
        }

        /// <summary>Per-maneuver setup and end time.</summary>
        void StartManeuver()
        {
            var now = Ticks;
            // The pilot target becomes the steer point, which equals it unless a previous maneuver
            // moved it.
            _pilotTarget = _steer;
            _phaseTick = 0; _lastRange = 0; _phase = 0; _phaseFlag = 0;
            _holdControls = false;
            // Default timeout is 9050 ticks (50 s); maneuver 0 lasts 8 to 12 seconds (1448 to 2172
            // ticks).
            _maneuverEnd = now + 9050;
            switch (ManeuverId)
            {
                case 0: _maneuverEnd = now + (UnityEngine.Random.Range(0, 5) + 8) * 181; break;
                case 1: _maneuverEnd = now + 3620; _phaseFlag = -1; break;
                case 3: _phase = UnityEngine.Random.Range(0, 2) != 0 ? 1 : -1; break;
                // Jump maneuver: throttle and turn off, jets on, 905 ticks (5 s).
                case 4: _controller.Throttle = 0; _turnControl = 0; _holdControls = true; Jets(true);
                    _maneuverEnd = now + 905; break;
                // ClosingRate(1) seeds the range sample with the current flat distance.
                case 5: Look(_steer); ClosingRate(1); _holdControls = true;
                    break;
                // Flank navpoint 10000 units out: slot 3 or 15 when the target is 4000 units or
                // more away, otherwise directly to a side at slot 4 or 12.
                case 7: Look(_steer); NavAtSlot(transform, _flat >= 4000f ? UnityEngine.Random.Range(0, 2) != 0 ? 3 : 15 : UnityEngine.Random.Range(0, 2) != 0 ? 4 : 12, 10000f); break;
                // Retreat reverses for 10 to 20 seconds.
                case 8: _maneuverEnd = now + (UnityEngine.Random.Range(0, 11) + 10) * 181;
                    _controller.Reverse = true; break;
                case 9: _phase = 0; _turnControl = 0; _holdControls = true; break;
                // Escape reverses for 1448 ticks (8 s), but a repeated wall hit on something that
                // is not a unit drives forward for 724 ticks (4 s) instead.
                case 10: if (!_controller.WallHit || _prevManeuver != 10 || _controller.WallHitUnit)
                    { _controller.Reverse = true; _maneuverEnd = now + 1448; } else _maneuverEnd = now + 724; break;
                case 11: _turnControl = 0; _holdControls = true;
                    // Jumps to the left with the jets for 362 ticks (2 s).
                    _controller.JumpLeft = true; Jets(true); _maneuverEnd = now + 362; break;
                // Circle and strafe run up to 18100 ticks (100 s).
                case 12: _maneuverEnd = now + 18100;
                    NavsAround(); break;
                case 13: _maneuverEnd = now + 18100; _phase = UnityEngine.Random.Range(0, 16); break;
            }
        }

        /// <summary>
        /// Undoes what StartManeuver set up: slot counts, private navpoints, reverse and jump
        /// directions; the jets are cut in every case.
        /// </summary>
        void EndManeuver()
        {
            switch (ManeuverId)
            {
                // Releases the attack slot held by maneuver 1.
                case 1: DropPrivateNavs(); if (TargetUnit != null) SlotsOf(TargetUnit)[_phase / 2 & 7]--; break;
                case 5: _controller.JumpForward = _controller.JumpBackward = false; break;
                case 7: case 12: case 13: DropPrivateNavs(); break;
                case 8: case 10: _controller.Reverse = false; break;
                case 11: _controller.JumpForward = _controller.JumpBackward = _controller.JumpLeft = _controller.JumpRight = false; break;
            }
            Jets(false);
            _prevManeuver = ManeuverId;
            ManeuverId = -1;
            _phaseTick = 0; _maneuverEnd = 0;
            _steer = _pilotTarget;
            _phaseFlag = 0;
            _phase = 0;
            // Points the cache back at the pilot target, so later checks do not read the
            // maneuver's steer point.
            Look(_pilotTarget);
        }

        /// <summary>A unit target is blocked from here, lies more than 800 units above us and there is jump fuel.</summary>
        bool ObstacleJump()
        {
            if (_pilotTarget == null || _pilotTarget.Kind != AiTarget.TargetKind.Unit) return false;
            Look(_pilotTarget);
            // Heights in units; the target must be more than 800 units (8 m) above this mech.
            var height = _combat != null ? _combat.Origin.y / 0.01f : transform.position.y / 0.01f;
            return !SceneClear(height) && _targetY - 800f > height && _controller.JumpFuel >= 0;
        }

        /// <summary>Line of sight from our position at the given height to the line-of-sight target.</summary>
        bool SceneClear(float heightUnits)
        {
            // Without combat data the line counts as clear.
            if (_combat == null) return true;
            var eye = _combat.Origin;
            // Casts from this mech's XZ position at the given height, so ObstacleJump tests from
            // its own height and SelectManeuver from the target's height.
            var cast = new Vector3(eye.x, heightUnits * 0.01f, eye.z);
            var displacement = _sceneTargetPoint - cast;
            var distance = displacement.magnitude;
            // A target closer than 1e-4 m, or no hit at all, counts as clear.
            if (distance < 1e-4f || !_combat.FirstHit(cast, displacement / distance, distance, out var hit)) return true;
            if (_sceneTarget == null) return false;
            if (_sceneTarget.Kind == AiTarget.TargetKind.Unit) return hit.collider.GetComponentInParent<Mw2MechCombat>() == _sceneTarget.Unit;
            return _sceneTarget.Kind == AiTarget.TargetKind.Structure && hit.collider.GetComponentInParent<Mw2Destructible>() == _sceneTarget.Structure;
        }

        /// <summary>Looks at a target and runs the fire decision; returns the bearing.</summary>
        float FireAt(AiTarget combatTarget)
        {
            Look(combatTarget);
            var bearing = RelativeBearing();
            FireDecision(bearing);
            return bearing;
        }

        /// <summary>Maneuver 0: close to attack range; too close forces the escape maneuver.</summary>
        void CloseIn()
        {
            Look(_steer);
            float bearing;
            if (!Avoiding())
            {
                ThrottleControl = StateThrottle(_flat, AttackRangeUnits);
                bearing = Steer();
                TurnInPlace(bearing);
            }
            else bearing = RelativeBearing();
            // Within min(attack range, 4500) units (at most 45 m) escape maneuver 10 is forced.
            if (_flat < Mathf.Min(AttackRangeUnits, 4500f)) _forcedManeuver = 10;
            FireDecision(bearing);
            HopToTurn();
        }

        /// <summary>Maneuver 1: approach the attack slot navpoint, then turn in place towards the target until it
        /// drifts beyond 4500 units.</summary>
        void OffsetApproach()
        {
            // Fires at the pilot target first, which leaves the bearing to it; the later Look
            // switches to the slot navpoint.
            var bearing = FireAt(_pilotTarget);
            if (_phaseFlag == 0)
            {
                Look(_steer);
                if (!Avoiding()) { Steer(); ThrottleControl = StateThrottle(_flat, 4000f); }
                // Standing still at the navpoint with any bearing left switches to turning in
                // place.
                if (Mathf.Abs(ThrottleControl) < 1e-7f && Mathf.Abs(bearing) > 0f) _phaseFlag = 1;
                HopToTurn();
            }
            if (_phaseFlag == 1)
            {
                var steer = Avoiding() ? RelativeBearing() : Steer();
                if (!TurnInPlace(steer)) ThrottleControl = 0;
                else HopToTurn();
                Look(_steer);
                if (_flat > 4500f) _phaseFlag = 0;
            }
        }

        /// <summary>Pass: close on the steer point; done once within 8000 units per closing step.</summary>
        bool Pass(int dt)
        {
            Look(_steer);
            float bearing;
            if (!Avoiding()) { bearing = Steer(); ThrottleControl = StateThrottle(_flat, 5500f); }
            else bearing = RelativeBearing();
            FireDecision(bearing);
            // The closing rate is divided by 7.7 and floored at 1: 15.4 units per tick gives 2, so
            // the pass ends within 16000 units; slower closing ends it within 8000.
            var closing = ClosingRate(dt) / 7.7f;
            if (closing < 1) closing = 1;
            var reachedWanted = _flat <= closing * 8000;
            HopToTurn();
            return reachedWanted;
        }

        /// <summary>Maneuver 7: close to 3000 units of the flank navpoint.</summary>
        bool Flank()
        {
            FireAt(_pilotTarget);
            Look(_steer);
            if (!Avoiding())
            {
                ThrottleControl = StateThrottle(_flat, 3000f);
                Steer();
            }
            HopToTurn();
            // 3000 units is 30 m.
            return _flat <= 3000f;
        }

        bool Climb()
        {
            FireAt(_steer);
            var height = _combat != null ? _combat.Origin.y : transform.position.y;
            // Done once this mech is 2000 units (20 m) above the steer target height sampled by
            // FireAt.
            return _targetY + 2000f <= height / 0.01f;
        }

        /// <summary>Maneuver 5: jet towards or away from the goal depending on the closing rate and side angle.</summary>
        bool JetClose(int dt)
        {
            var bearing = FireAt(_steer);

            var onGround = OnGround || _controller.WallHit;
            if (_phase != 2)
            {
                TryGetComponent(out Mw2TorsoTwist twist);
                var limit = twist != null ? twist.Limit : 0f;
                var absoluteBearing = Mathf.Abs(bearing);
                // Sideways means the bearing lies beyond the twist limit but under three times it.
                var sideways = !(absoluteBearing <= limit) && !(3 * limit <= absoluteBearing);
                // Within 1000 units the jets stop; each arrival there with jets on counts the
                // phase up, and at phase 2 the jets are no longer driven.
                if (_flat <= 1000f)
                {
                    if (_controller.Jump) _phase++;
                    Jets(false);
                    _controller.JumpForward = _controller.JumpBackward = false;
                }
                else
                {
                    // Within 6000 units a closing rate up to 9 per tick, further out up to 36,
                    // jets forward unless sideways; faster closing reverses that choice.
                    var closing = ClosingRate(dt);
                    var speedLimit = _flat <= 6000f ? 9f : 36f;
                    JetDirection(closing <= speedLimit ? !sideways : sideways);
                    Jets(true);
                    // Without a jump under heat 40 the maneuver reports done.
                    if (!CanJump(40)) onGround = true;
                }
            }

            return onGround;
        }

        bool Ram()
        {
            Look(_steer);

            // Steering stays on the target when avoidance would only dodge the target itself.
            if (!Avoiding() || ObstacleIsTarget())
            {
                Steer();
                ThrottleControl = StateThrottle(_flat, 0);
            }

            // Within 2000 units in 3D the mech starts its self-destruct and the maneuver ends.
            var hit = _dist3 <= 2000f;
            if (hit && _combat != null) _combat.StartSelfDestruct();
            return hit;
        }

        bool ObstacleIsTarget()
        {
            var hit = _controller.AvoidObstacle;
            if (hit == null || _steer == null) return false;
            if (_steer.Kind == AiTarget.TargetKind.Unit && _steer.Unit != null)
                return hit.transform.IsChildOf(_steer.Unit.transform);
            return _steer.Kind == AiTarget.TargetKind.Structure && _steer.Structure != null && hit.transform.IsChildOf(_steer.Structure.transform);
        }

        /// <summary>Maneuver 8: drive away at full throttle; done on hitting a wall.</summary>
        bool Retreat()
        {
            Look(_steer);
            var bearing = Steer();
            FireDecision(bearing);
            var hitWall = _controller.WallHit;
            // Full throttle while StartManeuver's Reverse stays set, so the mech backs away.
            ThrottleControl = 0.015625f;
            HopToTurn();
            return hitWall;
        }

        /// <summary>Maneuver 9: jump over the obstacle between us and the target, hold the jets for a second,
        /// then land.</summary>
        bool HopObstacle()
        {
            // Phase 0 jets while an obstacle still blocks; once clear, or no jump under heat 40 is
            // possible, the jets cut, one time in four a jet close is forced if a jump under heat
            // 20 is possible, and a 181-tick (1 s) hold starts.
            FireAt(_steer);
            if (_phase == 0)
            {
                if (!CanJump(40) || !ObstacleJump())
                {
                    Jets(false);
                    _phase = 1;
                    if (CanJump(20) && UnityEngine.Random.Range(0, 4) == 0) _forcedManeuver = 5;
                    _phaseTick = Ticks + 181;
                }
                else Jets(true);
            }
            else if (_phase == 1)
            {
                // Phase 1 jets again while steering until the hold runs out; phase 2 ends the
                // maneuver once DescentJets reports ground.
                if (_phaseTick < Ticks) { _phase = 2; Jets(false); }
                else Jets(true);
                Look(_steer);
                Steer();
            }
            else if (_phase == 2 && DescentJets()) return true;
            return false;
        }

        /// <summary>Maneuver 10: full-throttle escape.</summary>
        void Escape()
        {
            Look(_steer);
            // While reversing, avoidance is skipped.
            var bearing = _controller.Reverse ? Steer() : (Avoiding() ? RelativeBearing() : Steer());
            FireDecision(bearing);
            ThrottleControl = 0.015625f;
            HopToTurn();
        }

        /// <summary>Maneuver 11: fire at the target while the jump runs; ends on the maneuver timeout.</summary>
        bool TurnOnly()
        {
            FireAt(_steer);
            // Ends only through its timeout or the general end checks in UpdateAttack.
            return false;
        }

        /// <summary>Maneuver 12: circle the target over private navpoints, renewing them on a timer; ends on the
        /// maneuver timeout.</summary>
        bool Circle()
        {
            Look(_pilotTarget);
            if (_phaseTick < Ticks)
            {
                // Renewal every 1448 ticks (8 s). The centre is saved first because
                // DropPrivateNavs resets the steer point; a private navpoint gives way to the
                // pilot target.
                if (_flat > 0)
                {
                    var steer = _privateNavs.Contains(_steer) ? _pilotTarget : _steer;
                    DropPrivateNavs();
                    NavsAround(steer);
                }
                // Renewal every 1448 ticks (8 s).
                _phaseTick = Ticks + 1448;
            }
            FireAt(_pilotTarget);
            Look(_steer);
            if (!Avoiding()) { ThrottleControl = StateThrottle(_flat, 3000f); Steer(); }
            HopToTurn();
            // Within 3000 units of a navpoint the next of the four is taken, so the mech goes
            // round the target.
            if (_flat <= 3000f) SteerToNextPrivateNav();
            return false;
        }

        /// <summary>Maneuver 13: strafe between the target and a navpoint beside it.</summary>
        void Strafe()
        {
            FireAt(_pilotTarget);
            Look(_steer);
            if (!Avoiding()) { ThrottleControl = StateThrottle(_flat, 3000f); Steer(); }
            if (_flat <= 3000f)
            {
                // Reaching the target places a navpoint at slot 1 of this mech (11250 units right,
                // 22500 ahead); reaching that navpoint steers back to the target.
                var steerWasTarget = ReferenceEquals(_steer, _pilotTarget);
                DropPrivateNavs();
                if (steerWasTarget) NavAtSlot(transform, 1, 22500f);
                else
                {
                    Look(_pilotTarget); _steer = _pilotTarget;
                }
            }
        }

        /// <summary>
        /// Order mask to the pilot state the commander hands out; -1 means the order is not
        /// dispatched.
        /// </summary>
        static int StateForOrder(uint type) => type switch
        {
            4u => (int)Formats.AiState.Patrol,
            1u or 2u or 8u => (int)Formats.AiState.Target,
            32u or 256u or 512u or 1024u => (int)Formats.AiState.GoDirect,
            4096u => (int)Formats.AiState.Idle,
            8192u => (int)Formats.AiState.Flee,
            _ => -1,
        };

        /// <summary>Whether an order target needs no more work: destroyed objects, or identified units,
        /// structures and visited navpoints for detection orders.</summary>
        bool TargetDone(AiTarget t, uint type)
        {
            // A null target needs no work; masks 1, 2, 4 and 4096 finish when an object target is
            // destroyed (navpoints never), masks 8 and 256 when the target is identified by any
            // team or its navpoint visited, other masks never.
            if (t == null) return true;
            if (type is 1u or 2u or 4u or 4096u)
                return t.Kind != AiTarget.TargetKind.Nav && t.Destroyed;
            if (type is 8u or 256u)
            {
                if (t.Kind == AiTarget.TargetKind.Unit) return t.Unit != null && t.Unit.IdentifiedTeams != 0;
                if (t.Kind == AiTarget.TargetKind.Structure) return t.Structure != null && t.Structure.IdentifiedTeams != 0;
                // A nav target is matched in the director's list by file and position; no match
                // gives -1 for NavVisited.
                var source = Director.Navs.FindIndex(n => n.File == t.Nav.File && n.Position == t.Nav.Position);
                return Director.NavVisited(source);
            }
            return false;
        }

        /// <summary>Whether a lance member already works the order on this target.</summary>
        static bool Engaged(Mw2MechAI m, AiTarget t, uint type)
        {
            if (!SameTarget(m._pilotTarget, t)) return false;
            var state = m.PilotState;
            if (type == 4u) return state == Formats.AiState.Patrol;
            if (type is 1u or 2u) return state == Formats.AiState.Target || state == Formats.AiState.Attack;
            if (type == 8u) return state == Formats.AiState.Target;
            if (type is 32u or 256u or 512u or 1024u) return state == Formats.AiState.GoDirect;
            // Mask 4096 counts any member on the same target, whatever its state.
            if (type == 4096u) return true;
            return type == 8192u && state == Formats.AiState.Flee;
        }

        static bool SameTarget(AiTarget a, AiTarget b)
        {
            if (a == null || b == null || a.Kind != b.Kind) return false;
            if (a.Kind == AiTarget.TargetKind.Unit) return a.Unit == b.Unit;
            if (a.Kind == AiTarget.TargetKind.Structure) return a.Structure == b.Structure;
            // Navpoints compare by file and position, not by reference.
            return a.Nav.File == b.Nav.File && a.Nav.Position == b.Nav.Position;
        }

        /// <summary>Has weapons, but none of them can fire any more.</summary>
        bool Unarmed => _combat != null && _combat.Weapons.Count > 0 && !_combat.HasWeapons;

        /// <summary>Team commander: finds the first order target that still needs work and hands it to an idle
        /// (or following, armed) lance member, else to itself when idle.</summary>
        void DispatchTeamOrder()
        {
            if (Leader != null || Director == null || _combat == null || _combat.Destroyed) return;
            var bit = Director.CurrentOrder(Team);
            var order = Director.Order(Team, bit);
            // Returns on a missing or empty order and on masks sharing any bit with 3600.
            if (order == null || order.Mask == 0 || (order.Mask & 3600u) != 0) return;
            var type = order.Mask;
            var newState = StateForOrder(type);

            // Members exclude destroyed, player and powered-down mechs and include this commander.
            _members.Clear();
            foreach (var mech in Mw2MechCombat.All)
            {
                if (mech == null || mech.Destroyed || mech.IsPlayer || mech.PoweredDown) continue;
                if (!mech.TryGetComponent(out Mw2MechAI ai) || ai.Director != Director || ai.Team != Team) continue;
                _members.Add(ai);
            }
            if (_members.Count == 0) return;

            AiTarget obj = null;
            foreach (var candidate in Director.OrderTargets(Team, bit))
            {
                if (TargetDone(candidate, type)) continue;
                // Needed assignees are the order's count or the whole lance, less each member
                // already on the target: with 2 wanted and one engaged, 1 remains and the target
                // is chosen; a count of exactly 0 moves on to the next target.
                var wanted = order.Assignees != 0 ? order.Assignees : _members.Count;
                foreach (var ai in _members)
                    if (Engaged(ai, candidate, type)) --wanted;
                if (wanted != 0) { obj = candidate; break; }
            }
            if (obj == null || newState < 0) return;

            Mw2MechAI pick = null;
            // The first idle member, or following member that still has weapons, takes the order;
            // the commander takes it only when nobody else qualifies and it is idle and armed.
            foreach (var ai in _members)
            {
                if (ai == this) continue;
                if (ai.PilotState == Formats.AiState.Idle || (ai.PilotState == Formats.AiState.Follow && !ai.Unarmed))
                { pick = ai; break; }
            }
            if (pick == null)
            {
                if (PilotState != Formats.AiState.Idle || Unarmed) return;
                pick = this;
            }

            // Index of the lowest set mask bit, e.g. mask 32 gives 5; it selects the order's rule
            // table.
            var index = 0; for (; index < 16 && (type & (1u << index)) == 0; index++) { }
            pick._orderTable = Formats.AiTables.TableFor(index, pick == this);
            // An empty stack enters the state now; otherwise the order replaces the saved state,
            // and the member takes it when it next pops back.
            if (pick._stateStack.Count == 0)
            {
                pick.EnterState((Formats.AiState)newState, obj);
                return;
            }
            pick._stateStack.Clear();
            pick._stateStack.Push(((Formats.AiState)newState, obj));
        }

        /// <summary>
        /// Proportional up to 45 degrees, then saturated: 22.5 degrees gives 409.6, which
        /// ApplyControls turns into 0.4.
        /// </summary>
        static float BearingTurn(float bearing) =>
            bearing > 45 ? 819.2f : bearing < -45 ? -819.2f : 819.2f * (bearing / 45f);

        /// <summary>Throttle from flat and wanted distance: full beyond twice the wanted distance, 0.0125 beyond it,
        /// else stop; air units cruise; hard turns and heat above 65 reduce it.</summary>
        float StateThrottle(float flatUnits, float wantedUnits)
        {
            // With wanted 3000, a flat distance of 7000 gives 1/64 (1.0 on the controller), 4000
            // gives 0.0125 (0.8) and 2000 stops; a turn of 819.2 cuts any non-zero duty to about
            // 0.0073.
            var duty = flatUnits > wantedUnits * 2 ? 0.015625f
                     : flatUnits >= wantedUnits ? 0.0125f : 0f;
            var air = _combat != null && (_combat.GamepieceType == 2 || _combat.GamepieceType == 8);
            if (air) duty = 0.015625f;
            if (duty != 0 && Mathf.Abs(_turnControl) > 45f)
            {
                duty = 0.015625f - Mathf.Abs(_turnControl) / 1.5f / 65536f;
                if (duty < 0.0015625f) duty = 0.0015625f;
            }
            // Heat above 65 halves the duty; anything under 0.0015625 after that becomes 0, and
            // air units never keep 0.0125.
            if (_combat != null && _combat.Heat > 65) duty /= 2;
            if (duty < 0.0015625f) duty = 0;
            if (air && duty == 0.0125f) duty = 0;
            return duty;
        }

        /// <summary>Wanted distance to a target in units: the nav radius for navpoints, 10000 for objects, at least 100.</summary>
        static float WantedDistance(AiTarget t)
        {
            // A nav radius in metres is converted to units, so a 30 m private navpoint gives 3000.
            var wanted = t == null ? 100f
                       : t.Kind == AiTarget.TargetKind.Nav ? t.Nav.Radius / 0.01f : 10000f;
            return wanted < 100f ? 100f : wanted;
        }

        /// <summary>Movement for the non-combat pilot states. Returns false for Attack, which runs the maneuvers.</summary>
        bool StateMovement()
        {
            switch (PilotState)
            {
                case Formats.AiState.Attack: return false;
                case Formats.AiState.Idle: case Formats.AiState.Shutdown: case Formats.AiState.Dead:
                    _controller.Throttle = 0; _controller.Turn = _turnControl / 1024f;
                    Status = $"{PilotState}"; return true;
                case Formats.AiState.Avoid: case Formats.AiState.Rest:
                case Formats.AiState.Silent:
                    // 0.8 here is on the controller scale directly, the same as a duty of 0.0125.
                    _controller.Throttle = 0.8f; _controller.Turn = _turnControl / 1024f;
                    Status = $"{PilotState}"; return true;
            }

            Vector3 targetPos;
            float wanted;
            // Follow aims at the formation slot in the leader's frame with height dropped, wanting
            // 3000 units (30 m).
            if (PilotState == Formats.AiState.Follow && Leader != null)
            { targetPos = Leader.TransformPoint(new Vector3(FormationOffset.x, 0, FormationOffset.z)); wanted = 3000f; }
            else if (_pilotTarget is { Destroyed: false })
            { targetPos = _pilotTarget.Position; wanted = WantedDistance(_pilotTarget); }
            else { _controller.Throttle = 0; _controller.Turn = _turnControl / 1024f; Status = $"{PilotState} (no target)"; return true; }

            // The torso sweeps only while travelling in these states, not in Flee or Target.
            if (PilotState is Formats.AiState.Follow or Formats.AiState.Recon or Formats.AiState.Patrol or Formats.AiState.GoDirect)
                TorsoSweep();

            var diff = targetPos - transform.position;
            // Flat distance in units for StateThrottle, and a bearing relative to the heading
            // wrapped to -180..180.
            var dist = new Vector2(diff.x, diff.z).magnitude / 0.01f;
            var bearing = Mathf.Atan2(diff.x, diff.z) * Mathf.Rad2Deg - transform.eulerAngles.y;
            bearing = Mathf.Repeat(bearing + 180, 360) - 180;

            float throttle;
            if (PilotState == Formats.AiState.Flee)
            {
                // Turn away from the target at full throttle.
                bearing = Mathf.Repeat(bearing + 360, 360) - 180;
                throttle = 0.015625f;
            }
            else throttle = StateThrottle(dist, wanted);

            var turn = _turnControl;
            if (!_controller.AiAvoid(bearing, ref turn, ref throttle))
                turn = BearingTurn(bearing);
            _turnControl = turn;
            _controller.Throttle = throttle * 64f;
            _controller.Turn = turn / 1024f;

            // Only the Target state fires while moving; Attack fires inside its maneuvers.
            if (PilotState == Formats.AiState.Target)
                FireDecision(bearing);
            // Shows "slot" when following a leader without a pilot target.
            Status = $"{PilotState} {(_pilotTarget != null ? _pilotTarget.Kind.ToString() : "slot")} {dist * 0.01f:0} m";
            return true;
        }

        /// <summary>Re-reads the team's current order: pilot mode, order table and the starting state.</summary>
        void RefreshPilotOrder()
        {
            var order = Director.Order(Team, Director.CurrentOrder(Team));
            // A missing order counts as mask 512.
            var type = order?.Mask ?? 512u;
            // Pilot mode 1 sets bit 2 and mode 2 sets bit 1; any other mode clears both.
            _orderPilotFlags = order?.PilotMode switch { 1 => 2, 2 => 1, _ => 0 };
            var index = 0; for (; index < 16 && (type & (1u << index)) == 0; index++) { }
            _orderTable = Formats.AiTables.TableFor(index, Leader == null);

            // Only masks 1024, 2048 and 16 pick a state here; any other mask idles a commander and
            // makes a follower follow until dispatch or rules change it.
            var newState = type switch
            {
                1024u => Formats.AiState.Silent,
                2048u or 16u => Formats.AiState.Shutdown,
                _ => Leader == null ? Formats.AiState.Idle : Formats.AiState.Follow,
            };
            _stateStack.Clear();
            AiTarget target = null;
            // Only a follower gets a follow target; a commander idles with none.
            if (newState == Formats.AiState.Follow && Leader != null) target = TargetForLeader();
            EnterState(newState, target);
        }

        AiTarget TargetForLeader()
        {
            if (Leader == null) return null;
            // A leader with combat data is followed as a unit, otherwise as a navpoint at its
            // current position.
            if (Leader.TryGetComponent(out Mw2MechCombat combat)) return AiTarget.ForUnit(combat);
            return AiTarget.ForNav(new Mw2MissionDirector.NavInfo { Position = Leader.position });
        }

        /// <summary>Whether the current order table or the base table lists this pilot state.</summary>
        bool StateIsListed(Formats.AiState state)
        {
            // Table 1 is the base table every AI falls back to; table 0 is never read here.
            var tables = Director.Rules;
            return _orderTable > 0 && _orderTable < tables.Length && tables[_orderTable] != null && tables[_orderTable].Lists((int)state) ||
                   tables.Length > 1 && tables[1] != null && tables[1].Lists((int)state);
        }

        /// <summary>Enters a pilot state (when listed): ends an attack maneuver, resets targets and rebuilds the rules.</summary>
        void EnterState(Formats.AiState state, AiTarget target)
        {
            if (state == Formats.AiState.Follow && target is { Kind: AiTarget.TargetKind.Unit } t && t.Unit == _combat)
            { state = Formats.AiState.Idle; target = null; }       // following itself means idling
            if (!StateIsListed(state)) return;
            if (PilotState == Formats.AiState.Attack)
            { EndManeuver(); _turnControl = 0; _controller.Turn = 0; }
            PilotState = state;
            // Stopping states zero the throttle and the flat distance.
            if (state is Formats.AiState.Idle or Formats.AiState.Silent or Formats.AiState.Shutdown)
            { _controller.Throttle = 0; _flat = 0; }
            _pilotTarget = target;
            _steer = target;
            // The pilot state sets the combat power flag, so entering any other state powers the
            // mech back up.
            _combat.PoweredDown = state is Formats.AiState.Silent or Formats.AiState.Shutdown or Formats.AiState.Dead;
            _combat.Trigger = false;
            _combat.Target = null;
            ManeuverId = -1;
            RebuildRules();
        }

        void RebuildRules()
        {
            _activeRules.Clear();
            var tables = Director.Rules;
            // Order-table rules are added first, so for the same event and first parameter they
            // win over the base table.
            AddRules(_orderTable > 0 && _orderTable < tables.Length ? tables[_orderTable] : null);
            AddRules(tables.Length > 1 ? tables[1] : null);
        }

        void AddRules(Formats.AiTable table)
        {
            if (table == null) return;
            foreach (var group in table.States)
            {
                if (group.State != (int)PilotState) continue;
                foreach (var rule in group.Rules)
                {
                    if (rule.Event == 0) break;      // zero event ends the rule list
                    var duplicate = false;
                    foreach (var existing in _activeRules)
                        if (existing.Event == rule.Event && existing.A == rule.A) { duplicate = true; break; }
                    if (!duplicate) _activeRules.Add(rule);
                }
            }
        }

        /// <summary>Event rules of the current state. Returns true when a state-changing rule fired, so the
        /// per-state action stays disabled for the rest of the tick.</summary>
        bool UpdatePilotRules()
        {
            // Retaliation and a queued detection run before the rules and can change the state in
            // the same tick.
            if (_combat == null || _combat.Destroyed) return false;
            RetaliateAgainstAttacker();
            if (_pendingDetection != null) { var d = _pendingDetection; _pendingDetection = null; ReceiveDetection(d); }
            if (_activeRules.Count == 0) return false;
            for (var i = 0; i < _activeRules.Count; i++)
            {
                var rule = _activeRules[i];
                if (!EventFires(rule, out _eventTarget)) continue;
                // Check 4 only reports a detected unit and lets later rules run.
                if (rule.Check == 4)
                {
                    ReportToLeader(_eventTarget);
                    continue;
                }
                if (rule.Check == 1) _stateStack.Clear();
                if (rule.Check == 2) { _stateStack.Clear(); _stateStack.Push((PilotState, _pilotTarget)); }
                // Check 3 with an empty stack falls through to the ordinary state change.
                if (rule.Check == 3 && _stateStack.Count > 0)         // pop back to the saved state
                {
                    var (state, target) = _stateStack.Pop();
                    // Popping returns to the saved state and discards any older entries.
                    _stateStack.Clear();
                    EnterState(state, target);
                    continue;
                }
                // Any fired rule that is not a report returns true, even when its new state is out
                // of range or unlisted.
                if (rule.NewState >= 0 && rule.NewState <= 12 && StateIsListed((Formats.AiState)rule.NewState))
                {
                    _stateStack.Clear();
                    EnterState((Formats.AiState)rule.NewState, ResolveNewTarget(rule.Target, _eventTarget));
                }
                return true;
            }
            return false;
        }

        /// <summary>Detection events are passed up the lance chain to the lance leader.</summary>
        void ReportToLeader(AiTarget target)
        {
            // Only one pending detection is held; a report arriving while one is pending is
            // dropped.
            if (target == null || target.Kind != AiTarget.TargetKind.Unit || target.Destroyed) return;
            if (Leader != null && Leader.TryGetComponent(out Mw2MechAI leader))
            { if (leader._pendingDetection == null) leader._pendingDetection = target; }
            else if (_pendingDetection == null) _pendingDetection = target;
        }

        /// <summary>Lance reply when a player-team wingman at lance position 1 or 2 reports a destroyed target.</summary>
        void ReportDestroyedTarget()
        {
            // Calling LanceOf also renumbers the team's lance positions.
            if (Team != 0 || _combat == null || _combat.IsPlayer || Mw2Audio.Instance == null) return;
            foreach (var ai in LanceOf(0))
            {
                if (ai != this) continue;
                var position = ai.LancePosition;
                if (position is 1 or 2) Mw2Audio.Instance.LanceReply(5, ai.LancePosition);
                return;
            }
        }

        /// <summary>Turns on an enemy mech that is attacking this mech, saving the interrupted state.</summary>
        void RetaliateAgainstAttacker()
        {
            // Skipped under pilot-mode bit 1 or when the Target state is not listed.
            if ((_orderPilotFlags & 1) != 0 || !StateIsListed(Formats.AiState.Target)) return;
            foreach (var mech in Mw2MechCombat.All)
            {
                // The first AI of another side attacking this mech is answered; an ongoing Target
                // or Attack on that same mech is kept.
                if (mech == null || mech.Destroyed || mech.Side == _combat.Side || !mech.TryGetComponent(out Mw2MechAI ai)) continue;
                if (ai.PilotState != Formats.AiState.Attack || ai._pilotTarget == null || ai._pilotTarget.Kind != AiTarget.TargetKind.Unit || ai._pilotTarget.Unit != _combat) continue;
                if (PilotState == Formats.AiState.Target || PilotState == Formats.AiState.Attack)
                    if (_pilotTarget != null && _pilotTarget.Kind == AiTarget.TargetKind.Unit && _pilotTarget.Unit == mech) return;
                _stateStack.Clear();
                _stateStack.Push((PilotState, _pilotTarget));
                EnterState(Formats.AiState.Target, AiTarget.ForUnit(mech));
                return;
            }
        }

        /// <summary>Hands a reported target to the lance: to every member under order 4, else to the follower with
        /// the closest combat value, else to the first free leader.</summary>
        void ReceiveDetection(AiTarget target)
        {
            if (target == null || target.Kind != AiTarget.TargetKind.Unit || target.Destroyed || Director == null || Director.CurrentOrder(Team) < 0) return;
            var lance = LanceOf(Team);
            // Under current order number 4, every member that can accept gets the target.
            if (Director.CurrentOrder(Team) == 4)
            {
                foreach (var ai in lance) if (ai.Director == Director && ai.CanAcceptDetection(false)) ai.AcceptDetection(target);
                return;
            }
            Mw2MechAI best = null;
            // Followers are ranked by the difference in combat value from the target: values 40
            // and 55 against 50 pick the second (5 against 10); ties keep the earlier member.
            var bestDelta = 32767;
            foreach (var ai in lance)
            {
                if (ai.Director != Director || ai.Leader == null || !ai.CanAcceptDetection(true)) continue;
                var d = Mathf.Abs(ai._combat.PilotCombatValue - target.Unit.PilotCombatValue);
                if (d < bestDelta) { best = ai; bestDelta = d; }
            }
            // Without a suitable follower, the first leader that can accept takes the target.
            if (best == null)
                foreach (var ai in lance)
                    if (ai.Director == Director && ai.Leader == null && ai.CanAcceptDetection(true)) { best = ai; break; }
            best?.AcceptDetection(target);
        }

        /// <summary>
        /// Accepting needs a live, armed, non-player AI not already in Target or Attack, with
        /// engage-at-will on and Target listed, and when asked, no pilot-mode bits 1 or 2.
        /// </summary>
        bool CanAcceptDetection(bool checkPilotMode)
        {
            if (_combat != null && !_combat.Destroyed && !_combat.IsPlayer && !Unarmed && PilotState != Formats.AiState.Target && PilotState != Formats.AiState.Attack && _engageAtWill
                && (!checkPilotMode || (_orderPilotFlags & 3) == 0) && StateIsListed(Formats.AiState.Target))
                return true;
            return false;
        }

        /// <summary>
        /// Saves the current state so a later pop can return to it.
        /// </summary>
        void AcceptDetection(AiTarget target)
        {
            _stateStack.Clear();
            _stateStack.Push((PilotState, _pilotTarget));
            EnterState(Formats.AiState.Target, target);
        }

        /// <summary>
        /// Fixed selectors name a known target; others take the first candidate from
        /// FillCandidates, falling back to the event target.
        /// </summary>
        AiTarget ResolveNewTarget(int selector, AiTarget eventTarget)
        {
            switch (selector)
            {
                case 37: return eventTarget;
                case 42: return _steer;
                case 64: return _pilotTarget;
                case 8705: return TargetForLeader();
                case 0: return null;
            }
            FillCandidates(selector, _candidates);
            return _candidates.Count > 0 ? _candidates[0] : eventTarget;
        }

        bool EventFires(Formats.AiRule rule, out AiTarget candidate)
        {
            candidate = null;
            switch (rule.Event)
            {
                // Event 4 always fires, event 5 never.
                case 4: return true;
                case 5: return false;
                case 6:
                    FillCandidates(rule.A, _candidates);
                    // Event 6 fires on the first destroyed candidate and plays the
                    // destroyed-target lance reply.
                    foreach (var c in _candidates) if (c.Destroyed) { candidate = c; ReportDestroyedTarget(); return true; }
                    return false;
                case 7:
                    // Event 7 works like event 1 but only with no pilot-mode bits set.
                    if (_orderPilotFlags != 0) return false;
                    FillCandidates(rule.A, _candidates);
                    return PickNearest(_candidates, ResolveDistance(rule.B), out candidate);
                case 1:
                    FillCandidates(rule.A, _candidates);
                    return PickNearest(_candidates, ResolveDistance(rule.B), out candidate);
                case 3:
                    FillCandidates(rule.A, _candidates);
                    // Event 3 with a distance works like event 1; without one it fires when a live
                    // candidate is inside its arrival radius in metres: the nav radius (at least
                    // 1) or 100 for objects.
                    if (rule.B != 0) return PickNearest(_candidates, ResolveDistance(rule.B), out candidate);
                    foreach (var c in _candidates)
                    {
                        var threshold = c.Kind == AiTarget.TargetKind.Nav ? Mathf.Max(1f, c.Nav.Radius) : 100f;
                        if (!c.Destroyed && FlatDistance(c) < threshold) { candidate = c; return true; }
                    }
                    return false;
                case 2:
                    FillCandidates(rule.A, _candidates);
                    // Event 2 fires on the farthest live candidate beyond the threshold; code -3
                    // accepts any distance.
                    var threshold2 = rule.B == -3 ? 0f : ResolveDistance(rule.B);
                    foreach (var c in _candidates) { if (c.Destroyed) continue; var d = FlatDistance(c); if (d > threshold2) { candidate = c; threshold2 = d; } }
                    return candidate != null;
            }
            return false;
        }

        /// <summary>
        /// Codes -4 to -1 pick a range field or no limit, 0 becomes 1 m, and other values are used
        /// as metres.
        /// </summary>
        float ResolveDistance(int value) => value switch
        {
            -4 => NearRange,
            -3 => float.MaxValue,
            -2 => DetectRange,
            -1 => FarRange,
            0 => 1f,
            _ => value,
        };

        /// <summary>The closest live candidate within the threshold.</summary>
        bool PickNearest(List<AiTarget> choices, float threshold, out AiTarget nearest)
        {
            // Candidates must be strictly closer than the threshold; ties keep the earlier one.
            nearest = null; var best = threshold;
            foreach (var c in choices)
            {
                if (c.Destroyed) continue;
                var d = FlatDistance(c);
                if (d < best) { nearest = c; best = d; }
            }
            return nearest != null;
        }

        /// <summary>
        /// Metres on the XZ plane, unlike the unit distances from Look.
        /// </summary>
        float FlatDistance(AiTarget target)
        {
            var diff = target.Position - transform.position; return new Vector2(diff.x, diff.z).magnitude;
        }

        /// <summary>First target of the team's order with mask 32, else of its first order.</summary>
        AiTarget TeamNavTarget()
        {
            if (Director == null) return null;
            var orders = Director.Teams.Find(t => t.Team == Team);
            if (orders == null || orders.Orders.Count == 0) return null;
            // A team without a mask-32 order uses its first order.
            var index = orders.Orders.FindIndex(o => o.Mask == 32u);
            var targets = Director.OrderTargets(Team, index >= 0 ? index : 0);
            return targets.Count > 0 ? targets[0] : null;
        }

        void FillCandidates(int selector, List<AiTarget> result)
        {
            result.Clear();
            // Selector 8449, and any selector not handled below, leaves the list empty.
            if (selector == 8449) return;
            if (selector == 64)
            {
                if (_pilotTarget != null) result.Add(_pilotTarget);
            }
            else if (selector == 42)
            {
                if (_steer != null) result.Add(_steer);
            }
            else if (selector == 8705)
            {
                var leader = TargetForLeader();
                if (leader != null) result.Add(leader);
            }
            else if (selector == 8448)
            {
                var nav = TeamNavTarget();
                if (nav != null) result.Add(nav);
            }
            else if (selector == 16896 || selector == 16897)
            {
                // 16896 collects every other mech on side 0, 16897 every mech neither on this
                // mech's side nor on side 2; destroyed mechs and this mech are left out.
                foreach (var mech in Mw2MechCombat.All)
                {
                    if (mech == null || mech.Destroyed || mech == _combat) continue;
                    if (selector == 16897 ? mech.Side != _combat.Side && mech.Side != 2 : mech.Side == 0)
                        result.Add(AiTarget.ForUnit(mech));
                }
            }
        }
    }
}
