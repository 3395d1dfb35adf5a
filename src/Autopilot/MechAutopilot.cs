/*
 * Replaces the player mech's keyboard and mouse input with synthesized controls while the pilot is
 * active. Update watches Ctrl+Shift hotkeys. Begin reads command-line switches, snapshots
 * chain-fire and weapon selection, and claims a single static control slot. StopPilot hands
 * control back and restores that snapshot. The static ApplyInput takes the InputSystem and command
 * list, filters the commands, runs Step to build one PilotControls frame, and writes that frame
 * into the input's float slots and button bytes. Step rescans sensors, polls an optional orders
 * file, picks a PilotState, and then overrides destination, throttle and turn in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    /// <summary>Replaces human keyboard/mouse input with bounded mech intentions.</summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class MechAutopilot : MonoBehaviour
    {
        /// <summary>
        /// When something sets this true outside Begin, Update calls Begin on the next frame. Begin
        /// stays pending while no director can be found.
        /// </summary>
        public bool Active;
        public bool ShowDebug;
        public bool GroupFire;
        public bool HeadAim;
        public bool ObjectivesFirst;
        /// <summary>
        /// Zero or less turns off reverse-away spacing in ApplyCombatSpacing. ReadPlayerOrders
        /// clamps negative values to zero.
        /// </summary>
        public float MinimumCombatDistance;
        public bool FaceTarget;
        public bool LanceStandOff;
        /// <summary>
        /// Mission time before which ApplyLanceStandOff issues no further reform order. Each order
        /// sets it two seconds ahead.
        /// </summary>
        private float _nextStandOff;
        public bool LanceFocusTarget;
        public bool LanceEngageAtWill;
        /// <summary>
        /// Matched case-insensitively against a player NAV's File or Name. It only takes effect
        /// when such a NAV exists in the director.
        /// </summary>
        public string HoldNav;
        /// <summary>Explicit test-tactic bearing, not a hidden mission AI.</summary>
        public float TravelBearing = float.NaN;
        public PilotTactic Tactic;
        public string Reason = "Manual control";
        public PilotState State;
        public float ReticleError { get { return _combat.LastAimError; } }

        /// <summary>Independent sensing/mechanism records shared by all tactics.</summary>
        public readonly AutopilotObjectives Objectives = new AutopilotObjectives();
        public readonly AutopilotSensors Sensors = new AutopilotSensors();
        public readonly AutopilotNavigation Navigation = new AutopilotNavigation();
        /// <summary>
        /// Aiming and weapon choice. It supplies the preferred range used for spacing and the last
        /// aim error shown as ReticleError.
        /// </summary>
        private readonly AutopilotCombat _combat = new AutopilotCombat();

        public Mw2MechCombat Combat { get; private set; }
        public Mw2MechController Controller { get; private set; }
        public Mw2MissionDirector Director { get; private set; }
        private Mw2TorsoTwist _twist;
        /// <summary>
        /// Chain-fire mode captured at Begin. The owning instance restores it in StopPilot.
        /// </summary>
        private bool _chainBefore;
        /// <summary>
        /// Guards Begin against running twice. It is cleared together with Active in StopPilot.
        /// </summary>
        private bool _begun;
        private string _ordersFile;
        /// <summary>
        /// Last orders text that was applied, so an unchanged file is not parsed again.
        /// </summary>
        private string _lastOrders;
        private float _nextOrders;
        /// <summary>
        /// Counts reform requests already sent. Whenever the orders file sets a different value in
        /// _pendingReform, ApplyLanceFocus sends one Reform order and copies the value across.
        /// </summary>
        private int _reform;
        private int _pendingReform;
        /// <summary>
        /// Ensures Engage at Will is sent at most once per Begin.
        /// </summary>
        private bool _lanceCommandSent;
        /// <summary>
        /// Last unit for which an attack-selected order was sent, so the same order is not repeated
        /// every frame. A reform clears it.
        /// </summary>
        private Mw2MechCombat _lastFocusTarget;
        private int _weaponBefore;
        /// <summary>
        /// Pilot clock that advances only inside Step. Because ApplyInput returns before Step while
        /// paused or while a window is open, it does not run during those times.
        /// </summary>
        private float _now;
        private float _nextScan;
        private float _nextEvade;
        /// <summary>
        /// Cover or flank point, reused for three seconds between recomputations.
        /// </summary>
        private Vector3 _evadePoint;
        /// <summary>
        /// At most one instance owns control. Begin stops any other owner, and the static
        /// ApplyInput acts only on this instance.
        /// </summary>
        private static MechAutopilot s_control;
        public static bool HasControl { get { return s_control != null && s_control.Active; } }

        /// <summary>
        /// Deserialized with JsonUtility from the orders file. Negative integers act as "none" for
        /// preferGp and travelBearing.
        /// </summary>
        [Serializable]
        public sealed class PlayerOrders
        {
            /// <summary>
            /// Only a change in this value matters. Going from 0 to 1 sends one Reform, repeating 1
            /// sends nothing, and 2 sends another.
            /// </summary>
            public int reform;
            public float minimumCombatDistance;
            public bool groupFire;
            public string tactic = "Guard";
            public int preferGp = -1;
            /// <summary>
            /// Must be between -1 and 7. Any other value makes ReadPlayerOrders ignore the whole
            /// file.
            /// </summary>
            public int aimSection = -1;
            /// <summary>
            /// Whole degrees. A negative value clears any travel bearing.
            /// </summary>
            public int travelBearing = -1;
            public int[] avoidGps = Array.Empty<int>();
            /// <summary>
            /// Values above zero are clamped to 0.05 to 3, so 0.01 becomes 0.05 and 10 becomes 3.
            /// Zero or less falls back to 3.
            /// </summary>
            public float aimTolerance = 3f;
            public bool headAim = true;
            public bool faceTarget = true;
            public bool lanceFocus = true;
            public bool standoff = true;
        }

        /// <summary>
        /// Any of these components may be missing. Update and Begin check Combat and Controller
        /// before using them.
        /// </summary>
        private void Awake()
        {
            Combat = GetComponent<Mw2MechCombat>();
            Controller = GetComponent<Mw2MechController>();
            _twist = GetComponent<Mw2TorsoTwist>();
        }

        private void Update()
        {
            // Only the player's mech responds to hotkeys or drives the pilot.
            if (Combat == null || !Combat.IsPlayer) return;
            if (Director == null) Director = FindAnyObjectByType<Mw2MissionDirector>();
            // All three hotkeys need a Control key and a Shift key held together.
            bool modifiers = (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            if (modifiers && Input.GetKeyDown(KeyCode.F8))
            {
                if (Active) StopPilot(); else Begin();
            }
            if (modifiers && Input.GetKeyDown(KeyCode.F9)) ShowDebug = !ShowDebug;
            if (modifiers && Input.GetKeyDown(KeyCode.F10) && Director != null) MissionTestRunner.StartInteractive(Director);
            // Retries Begin every frame while Active is set, since Begin returns quietly when no
            // director exists yet.
            if (Active && !_begun) Begin();
            if (Active) Mw2Input.Poll();
        }

        public void Begin()
        {
            // Begin does nothing if it already ran or the mech is not a player with a controller.
            if (_begun || Combat == null || !Combat.IsPlayer || Controller == null) return;
            Director = FindAnyObjectByType<Mw2MissionDirector>();
            if (Director == null) return;
            // Takes control from another instance so that only one pilot writes input.
            if (s_control != null && s_control != this) s_control.StopPilot();
            // Boolean switches are OR-ed with their current values, so a switch can turn an option
            // on but never off. CloseNav, UseMapRoute and AvoidAutocannons are assigned outright,
            // so a missing switch clears them.
            GroupFire = GroupFire || Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "--pilot-group-fire") >= 0;
            HeadAim = HeadAim || Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "--pilot-head-aim") >= 0;
            ObjectivesFirst = ObjectivesFirst || Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "--pilot-objectives-first") >= 0;
            Objectives.CloseNav = Array.IndexOf(System.Environment.GetCommandLineArgs(), "--pilot-close-nav") >= 0;
            var args = System.Environment.GetCommandLineArgs();
            int ordersIndex = Array.IndexOf(args, "--pilot-orders-file");
            // Switches that take a value read the next argument. A switch given as the last
            // argument is ignored.
            if (ordersIndex >= 0 && ordersIndex + 1 < args.Length) _ordersFile = args[ordersIndex + 1];
            int holdIndex = Array.IndexOf(args, "--pilot-hold-nav");
            if (holdIndex >= 0 && holdIndex + 1 < args.Length) HoldNav = args[holdIndex + 1];
            Navigation.UseMapRoute = Array.IndexOf(args, "--pilot-map-route") >= 0;
            FaceTarget = FaceTarget || Array.IndexOf(args,
                "--pilot-face-target") >= 0;
            LanceStandOff = LanceStandOff || Array.IndexOf(args,
                "--pilot-lance-standoff") >= 0;
            LanceFocusTarget = LanceFocusTarget || Array.IndexOf(args,
                "--pilot-lance-focus") >= 0;
            LanceEngageAtWill = LanceEngageAtWill || Array.IndexOf(args,
                "--pilot-lance-engage-at-will") >= 0;
            _combat.AvoidAutocannons = Array.IndexOf(args, "--pilot-no-autocannon") >= 0;
            int preferIndex = Array.IndexOf(args, "--pilot-prefer-target-name");
            if (preferIndex >= 0 && preferIndex + 1 < args.Length) Sensors.PreferredTargetName = args[preferIndex + 1];
            int manualIndex = Array.IndexOf(args, "--pilot-manual-structure-name");
            // Empty entries are dropped, so "a,,b" yields two names.
            if (manualIndex >= 0 && manualIndex + 1 < args.Length) Sensors.ManualStructureNames = args[manualIndex + 1].Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
            int nearNavIndex = Array.IndexOf(args, "--pilot-search-nav");
                if (nearNavIndex >= 0 && nearNavIndex + 1 < args.Length) Objectives.SearchNav = args[nearNavIndex + 1];
            int navSeqIndex = Array.IndexOf(args, "--pilot-route-nav");
            if (navSeqIndex >= 0 && navSeqIndex + 1 < args.Length) Objectives.RouteNavs = args[navSeqIndex + 1].Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
            int avoidIndex = Array.IndexOf(args, "--pilot-avoid-unit-name");
            if (avoidIndex >= 0 && avoidIndex + 1 < args.Length) Sensors.AvoidUnitName = args[avoidIndex + 1];
            int bearingIndex = Array.IndexOf(args, "--pilot-travel-bearing");
            // Unlike the other switches, a missing or non-finite bearing throws. The throw leaves
            // Begin before Active is set, while the settings already assigned above remain
            // changed.
            if (bearingIndex >= 0)
            {
                float requestedBearing;
                if (bearingIndex + 1 >= args.Length
                    || !float.TryParse(args[bearingIndex + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out requestedBearing)
                    || float.IsNaN(requestedBearing) || float.IsInfinity(requestedBearing))
                {
                    throw new ArgumentException("--pilot-travel-bearing requires a finite heading in degrees");
                }
                // Wraps the heading into 0 to 360, so 725 becomes 5.
                TravelBearing = Mathf.Repeat(requestedBearing, 360f);
            }
            // Control is claimed only after every switch parsed without error.
            Active = _begun = true;
            s_control = this;
            // Snapshot that StopPilot restores when control ends.
            _chainBefore = Mw2MechCombat.ChainFire;
            _weaponBefore = Combat.SelectedWeapon;
            Controller.PrepareTestPilot();
            Navigation.Reset();
            // Zeroed timers make the first Step scan sensors and read orders at once.
            _now = _nextScan = _nextEvade = _nextOrders = 0f;
            _lanceCommandSent = false;
            _lastFocusTarget = null;
            _nextStandOff = 0f;
            MissionTelemetry.Note("pilot_enabled", Tactic + (GroupFire
                ? "; group fire"
                : "; single fire") + (Objectives.CloseNav ? "; close public NAV" : ""));
        }

        public void StopPilot()
        {
            // Only the owner restores input state. A non-owner just clears its own flags.
            bool owner = s_control == this;
            Active = _begun = false;
            if (owner)
            {
                s_control = null;
                Mw2MechCombat.ChainFire = _chainBefore;
                if (Combat != null)
                    Combat.SelectedWeapon = _weaponBefore;
                if (Controller != null) Controller.PrepareTestPilot();
                if (Mw2Input.System != null)
                {
                    var test = Mw2Input.System;
                    // Zeroes the throttle and turn slots that ApplyInput writes at offsets 8 and
                    // 16.
                    test.SetFloat(8, 0f);
                    test.SetFloat(16, 0f);
                    // Releases the button bytes the pilot may have held, including fire 37,
                    // reverse 48, jump 29 and 32, and target-selection 55, so no synthesized press
                    // outlasts the pilot.
                    foreach (int button in new[] { 29, 30, 31, 32, 33, 37, 39, 40, 41, 42, 44, 48, 55, 59 })
                        test.Block[button] = 0;
                    test.Block[36] = test.Block[24] = test.Block[28] = 1;
                }
                MissionTelemetry.Note("pilot_disabled", "Manual control restored");
            }
            Reason = "Manual control";
        }

        /// <summary>
        /// Disabling the component hands control back, so the static slot never refers to a
        /// disabled pilot.
        /// </summary>
        private void OnDisable() { if (_begun) StopPilot(); }

        public static void ApplyInput(InputSystem input, List<int> commands)
        {
            if (!HasControl) return;
            MechAutopilot self = s_control;
            // A lost director or combat component ends control instead of dereferencing null.
            if (self.Director == null || self.Combat == null) { self.StopPilot(); return; }
            // Keeps only ids 2 to 18, 19, 20, 37 and 42. For example, [1, 5, 25, 37] becomes [5,
            // 37]. Filtering happens even when the pause check below returns early.
            commands.RemoveAll(id => id != 19
                && id != 20
                && id != 42
                && id != 37
                && (id < 2 || id > 18));
            if (Mw2Pause.PauseMode || Mw2Input.WindowOpen) return;
            PilotControls frame = self.Step();
            // Engage at Will is appended only while powered (PowerState 2), alive and with the
            // mission running. Here and below, 25 is paired with a second id for lance orders
            // addressed to all, as the telemetry text records.
            if (self.LanceEngageAtWill && !self._lanceCommandSent
                && self.Combat.PowerState == 2 && !self.Combat.Destroyed
                && self.Director.MissionResult == Mw2MissionDirector.Result.Running)
            {
                commands.Add(25);
                commands.Add(31);
                self._lanceCommandSent = true;
                MissionTelemetry.Note("lance_command", "All: Engage at Will (ordinary input)");
            }
            // Every button byte is cleared each frame, so a press lasts only as long as this
            // frame's decisions set it again.
            Array.Clear(input.Block, 0, input.Block.Length);
            // Throttle is clamped to 0 to 1 and divided by 64, so full throttle writes 0.015625.
            // Turn is clamped to ±1 and scaled by 1024, so 0.8 writes 819.2. Pitch and pan pass
            // through unclamped.
            input.SetFloat(8, Mathf.Clamp01(frame.throttle) / 64f);
            input.SetFloat(16, Mathf.Clamp(frame.turn, -1f, 1f) * 1024f);
            input.SetFloat(0, frame.pitch);
            input.SetFloat(4, frame.pan);
            input.Block[48] = frame.reverse ? (byte)1 : (byte)0;
            input.Block[29] = input.Block[32] = frame.jump ? (byte)1 : (byte)0;
            if(self.Sensors.HasTarget)
            {
                // Button 59 is held while a sensed target is within 200 m or is marked for
                // inspection.
                if(self.Sensors.Distance < 200f || self.Sensors.InspectTarget) input.Block[59] = 1;
            }
            // Editor-named non-attackable geometry is inspected, not fired at,
            // but still requires an ordinary target-selection edge.
            if(self.Sensors.InspectTarget && (self.Sensors.Structure != null && self.Combat.TargetStructure != self.Sensors.Structure
                || self.Sensors.Unit != null && self.Combat.Target != self.Sensors.Unit))
                input.Block[55] = 1;
            // Runs after the clear, so its target-selection press survives into this frame.
            self.ApplyLanceFocus(input, commands);
            // Step leaves weapon at -1 when it picks none, which keeps the current selection.
            if (frame.weapon >= 0 && frame.weapon < self.Combat.Weapons.Count)
                self.Combat.SelectedWeapon = frame.weapon;
            // On frames where ChainFire equals GroupFire, button 44 is pressed and the frame's
            // fire intent is dropped. Fire is held only on frames where the two differ.
            if (Mw2MechCombat.ChainFire == self.GroupFire)
            {
                input.Block[44] = 1;
                return;
            }
            input.Block[37] = frame.fire ? (byte)1 : (byte)0;
        }

        internal void ApplyLanceFocus(InputSystem input, List<int> commands)
        {
            // Lance orders are tried in priority order: a pending reform, then stand-off, then
            // focus. Each path returns after adding one order, so at most one lance order goes out
            // per frame.
            if(_pendingReform != _reform && Combat.PowerState==2 && !Combat.Destroyed)
            {
                commands.Add(25);
                commands.Add(30);
                _reform = _pendingReform; _lastFocusTarget=null;
                MissionTelemetry.Note("lance_command", "All: Reform (explicit ordinary player order)");
                return;
            }
            if(ApplyLanceStandOff(commands)) return;
            Mw2MechCombat target = Sensors.Unit;
            if(!LanceFocusTarget || Combat.PowerState != 2 || Combat.Destroyed
                || Director.MissionResult != Mw2MissionDirector.Result.Running || target == null || target.Destroyed
                || !Sensors.Attackable || !Sensors.Clear || !Combat.PilotCanSelect(target)) return;
            // Selection through button 55 takes effect on a later frame. The order itself is
            // issued once Combat.Target matches.
            if(Combat.Target != target)
            {
                // Do not issue a lance order merely because the follower's own
                // nearest scan disagrees.  First make the player's target active.
                input.Block[55] = 1;
                return;
            }
            if(_lastFocusTarget == target) return;
            commands.Add(25);
            commands.Add(28);
            _lastFocusTarget = target;
            MissionTelemetry.Note("lance_command", "All: Attack selected " + target.DisplayName
                + " (ordinary input)");
        }

        /// <summary>
        /// Looks at the first two members of lance 0. For the first whose own target is on side 1,
        /// alive, selectable and closer than 120 m, it orders that member to reform. For example,
        /// fellow 0 at 90 m sends 26 then 30, and fellow 1 sends 27 then 30.
        /// </summary>
        internal bool ApplyLanceStandOff(List<int> commands)
        {
            if(!LanceStandOff || Combat.Destroyed || Combat.PowerState != 2
                || Director.MissionResult != Mw2MissionDirector.Result.Running || Director.MissionTime < _nextStandOff)
                return false;
            var lance = Mw2MechAI.LanceOf(0);
            for(int i = 0; i < lance.Count && i < 2; ++i)
            {
                var fellow = lance[i].GetComponent<Mw2MechCombat>();
                var target = fellow != null ? fellow.Target : null;
                if(fellow == null || fellow.Destroyed || target == null
                    || target.Side!=1 || target.Destroyed || !Combat.PilotCanSelect(target)
                    || Vector3.Distance(fellow.transform.position,target.transform.position) >= 120f)
                    continue;
                commands.Add(i == 0 ? 26 : 27);
                commands.Add(30);
                // With mission time at 50, no further stand-off order can be sent before 52.
                _nextStandOff = Director.MissionTime + 2f;
                MissionTelemetry.Note("lance_command", fellow.DisplayName + ": Reform before close contact with "
                    + target.DisplayName + " (ordinary input)");
                return true;
            }
            return false;
        }

        private void ReadPlayerOrders()
        {
            // Polls at most every 0.25 s of pilot time. A file path is only present when the
            // orders switch was given.
            if (string.IsNullOrEmpty(_ordersFile) || _now < _nextOrders) return;
            _nextOrders = _now + 0.25f;
            try
            {
                string text = System.IO.File.ReadAllText(_ordersFile);
                // Unchanged text is skipped. A rejected file never sets _lastOrders, so it is
                // parsed again on each poll.
                if (text == _lastOrders) return;
                var orders = JsonUtility.FromJson<PlayerOrders>(text);
                // An unknown tactic name or an out-of-range aimSection rejects the whole file and
                // keeps every previous setting.
                if (orders == null || !Enum.TryParse(orders.tactic, out PilotTactic tactic)
                    || orders.aimSection < -1 || orders.aimSection > 7) return;
                TravelBearing = orders.travelBearing >= 0 ? Mathf.Repeat(orders.travelBearing,360f) : float.NaN;
                _combat.AimTolerance = orders.aimTolerance > 0f ? Mathf.Clamp(orders.aimTolerance,0.05f,3f) : 3f;
                MinimumCombatDistance = Mathf.Max(0f,orders.minimumCombatDistance);
                Tactic = tactic; GroupFire = orders.groupFire; HeadAim = orders.headAim; FaceTarget = orders.faceTarget;
                LanceFocusTarget = orders.lanceFocus;
                LanceStandOff = orders.standoff;
                Sensors.PreferredGamepiece = orders.preferGp;
                Sensors.AvoidGamepieces = orders.avoidGps ?? Array.Empty<int>();
                Sensors.AimSection = orders.aimSection;
                // Setting _pendingReform alone is enough, because ApplyLanceFocus compares it with
                // _reform and sends the Reform.
                _pendingReform=orders.reform; _lastOrders = text;
                MissionTelemetry.Note("player_orders", text);
            }
            catch (System.IO.IOException) {}
            catch (ArgumentException) {}
        }

        /// <summary>Close-threat avoidance is a stance, not destination AI.  Minimum of
        /// zero means the launcher's historical opponent-seeking behavior is unchanged.</summary>
        internal bool ApplyCombatSpacing(ref PilotControls controls)
        {
            // Only a sensed unit in clear sight counts. Structures never trigger spacing.
            if(MinimumCombatDistance<=0f || Sensors.Unit==null || !Sensors.Clear) return false;
            // Horizontal vector from the mech's origin to the target point. Despite its name, it
            // points toward the threat.
            Vector3 away=Sensors.Point-Combat.Origin; away.y=0;
            // With a minimum of 60 and a unit 40 m away, the mech reverses. At 60 m or more,
            // nothing changes.
            if(away.magnitude>=MinimumCombatDistance) return false;
            controls.reverse=true; controls.throttle=1f; controls.jump=false;
            // Do not turn away without bound while reversing; a bounded yaw at
            // the real threat keeps sensors pointed at the detected unit.
            controls.turn=Mathf.Clamp(Mathf.DeltaAngle(Controller.HeadingDeg, Mathf.Atan2(away.x,away.z)*Mathf.Rad2Deg)/45f,-1f,1f)*.8f;
            // Clears route state so driving does not resume a stale path after reversing.
            Navigation.Reset(); Reason="Reverse away from observed close threat";
            return true;
        }

        /// <summary>
        /// True only when the named NAV actually exists among the director's player NAVs.
        /// </summary>
        private bool HoldingNav { get { return Director != null && !string.IsNullOrEmpty(HoldNav)
            && Director.PlayerNavs.Exists(n => string.Equals(n.File,HoldNav,StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.Name,HoldNav,StringComparison.OrdinalIgnoreCase)); } }
        internal bool ApplyHoldNav(ref PilotControls controls)
        {
            if(!HoldingNav) return false;
            // Hold from inside, not merely at the center. Never throttle backward
            // merely for centimeter-scale arrival error at the NAV point.
            var nav = Director.PlayerNavs.Find(n => string.Equals(n.File, HoldNav, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.Name, HoldNav, StringComparison.OrdinalIgnoreCase));
            // The hold zone is three quarters of the NAV radius, with 100 assumed when the radius
            // is zero or less, and never below 20 m. Radius 100 gives 75 m, and radius 20 gives 20
            // m.
            float holdRadius=Mathf.Max(20f,(nav.Radius>0?nav.Radius:100f)*.75f);
            Vector3 offset=nav.Position-transform.position; offset.y=0f;
            // Outside the zone the mech drives toward the center with a 15 m arrival. Inside, it
            // stands still and only turns toward a clear target.
            if(offset.magnitude>holdRadius)
            { Navigation.Drive(Controller,Combat,nav.Position,15f,_now,ref controls); State=PilotState.Navigation;}
            else
            {
                Navigation.Reset(); controls.throttle=0; controls.jump=false;
                if(Sensors.HasTarget && Sensors.Clear)
                {
                    Vector3 d=Sensors.Point-Combat.Origin;
                    controls.turn=Mathf.Clamp(Mathf.DeltaAngle(Controller.HeadingDeg,Mathf.Atan2(d.x,d.z)*Mathf.Rad2Deg)/45f,-1f,1f)*.8f;
                }
            }
            // Returns true in both branches. Step calls it last, so holding overrides any earlier
            // throttle and turn.
            Reason="Hold public NAV "+nav.Name; return true;
        }

        private PilotControls Step()
        {
            // Weapon -1 tells ApplyInput to keep the current weapon selection.
            var c = new PilotControls { weapon = -1 };
            _now += Time.deltaTime;
            ReadPlayerOrders();
            // True once the player is destroyed or the director reports a result. It suppresses
            // scanning and yields neutral controls.
            bool mission = Combat.Destroyed || Director.MissionResult != Mw2MissionDirector.Result.Running;
            // Sensors and objectives refresh at most ten times per second of pilot time.
            if (!mission && _now >= _nextScan)
            {
                _nextScan = _now + 0.1f;
                Objectives.Update(Director, Combat, _now, Tactic);
                string previousTarget = Sensors.TargetName;
                // Pushes pending transform changes to physics before the scan queries it.
                Physics.SyncTransforms();
                Sensors.PreferFiringAngles = AutopilotPolicy.MobileTactic(Tactic);
                Sensors.PreferVisibleHead = HeadAim;
                Sensors.PreferMandatoryStructures = ObjectivesFirst;
                Sensors.PrioritizeDefense = Tactic == PilotTactic.Guard;
                Sensors.AllowVisualUnits = Tactic == PilotTactic.Guard;
                // The first flag is true for every tactic except CombatFirst, UnitFirst and Guard.
                // The second is true only for UnitFirst.
                Sensors.Scan(Combat, Director, Objectives, _now,
                    Tactic != PilotTactic.CombatFirst && Tactic != PilotTactic.UnitFirst && Tactic != PilotTactic.Guard,
                    Tactic == PilotTactic.UnitFirst);
                if (previousTarget != Sensors.TargetName) MissionTelemetry.Note("target", Sensors.TargetName);
            }

            // Uses the weakest of sections 0, 2, 6 and 7 that have a positive maximum. For
            // example, 10/40 in section 2 with 30/40 elsewhere gives 0.25. With no such section it
            // stays 1.
            float structureHealth = 1f;
            for (int i = 0; i < Combat.Internal.Length; ++i)
                if (i == 0 || i == 2 || i == 6 || i == 7)
                    if (Combat.MaxInternal[i] > 0)
                        structureHealth = Mathf.Min(structureHealth, (float)Combat.Internal[i] / Combat.MaxInternal[i]);
            var prior = State;
            State = AutopilotPolicy.Decide(mission, Sensors.HasTarget, Sensors.Clear,
                Navigation.Recovering, Objectives.HasDestination, Combat.Heat,
                structureHealth, Sensors.Distance, _combat.PreferredRange);
            // A preferred objective destination forces Navigation, or Reposition while recovering,
            // and later disables target-relative movement, facing and spacing. Aiming below still
            // runs.
            bool directedApproach = !mission && Objectives.HasDestination && Objectives.PreferDestination;
            if (directedApproach) State = Navigation.Recovering ? PilotState.Reposition : PilotState.Navigation;
            // Reaching the destination with no target marks the objective complete.
            if (!Sensors.HasTarget && State == PilotState.Navigation
                && Vector3.Distance(transform.position, Objectives.Destination) <= Objectives.ArrivalRadius)
                State = PilotState.CompleteObjective;

            Reason = State == PilotState.Retreat ? "Critical structure; seek cover"
                : State == PilotState.Evade ? "Heat/range; cool while moving"
                : State == PilotState.Reposition ? "Recover path or line of fire"
                : State == PilotState.Engage ? "Sensed target; aim and fire"
                : State == PilotState.MissionFinished ? "Director result or player death"
                : Objectives.Description;

            // When finished or unpowered, an all-zero frame is returned after logging any state
            // change.
            if (mission || Combat.PowerState != 2 || Combat.ShutDown || Combat.PoweredDown)
            {
                if (prior != State) MissionTelemetry.Note("state","".ToString() + State + ": " + Reason);
                return c;
            }
            // An idle Guard sweeps the torso with pan = sin(0.8 t) × limit, a cycle of about 7.9
            // s.
            if (Tactic == PilotTactic.Guard && !Sensors.HasTarget && _twist != null)
                c.pan = Mathf.Sin(_now * .8f) * _twist.Limit;

            // A bearing overrides all combat. The goal is a point 1000 m ahead along the bearing
            // (0 is +Z, 90 is +X), recomputed every step so it is never reached. The mech returns
            // before aiming, so it never fires.
            if(!float.IsNaN(TravelBearing) && !float.IsInfinity(TravelBearing))
            {
                float r=TravelBearing*Mathf.Deg2Rad;
                Vector3 manualTarget=transform.position+new Vector3(Mathf.Sin(r),0,Mathf.Cos(r))*1000f;
                Navigation.Drive(Controller,Combat,manualTarget,10f,_now,ref c);
                State=PilotState.Navigation;
                Reason="Explicit travel bearing; no discretionary combat";
                if(prior != State) MissionTelemetry.Note("state","".ToString() + State + ": " + Reason);
                return c;
            }

            Vector3 destination = Objectives.Destination;
            float arrival = Objectives.ArrivalRadius;
            // Aiming runs first and may set weapon, fire, pitch and pan before movement is chosen.
            if (Sensors.HasTarget)
                _combat.Aim(Combat,_twist,Sensors,Tactic,ref c,GroupFire);

            if (Sensors.HasTarget && !directedApproach)
            {
                Vector3 away = Sensors.Point - transform.position; away.y = 0;
                if (State == PilotState.Evade || State == PilotState.Retreat || State == PilotState.Reposition)
                {
                    // Too far away triggers a closing move. With a preferred range of 200 and a
                    // target 300 m off (more than 230), the destination is 160 m short of the
                    // target on this side.
                    if (State == PilotState.Reposition && Sensors.Distance > _combat.PreferredRange * 1.15f
                        && !Navigation.Recovering)
                    {
                        destination = Sensors.Point - away.normalized * (_combat.PreferredRange * .8f);
                        arrival = 15f;
                    }
                    else if (State == PilotState.Reposition && !Sensors.Clear
                        && AutopilotPolicy.MobileTactic(Tactic))
                    {
                        destination = Navigation.RepositionWaypoint(Combat,Sensors,_now); arrival = 10f;
                    }
                    else
                    {
                        // Otherwise a cover or flank point is recomputed every 3 s. The side flips
                        // every 8 s: at t = 5 it is +1, and at t = 10 it is -1. The third argument
                        // is true except during Reposition.
                        if (_now > _nextEvade)
                        {
                            _nextEvade = _now + 3f;
                            _evadePoint = Navigation.CoverOrFlank(Combat, Sensors,
                                State != PilotState.Reposition, (((int)(_now / 8f)) & 1) == 0 ? 1 : -1);
                        }
                        destination = _evadePoint; arrival = 8f;
                    }
                }
                else
                {
                    // The default engage spot sits at the preferred range, shifted sideways by 130
                    // m for Flank or 95 m otherwise, and switches sides every 12 s.
                    float flank = Tactic == PilotTactic.Flank ? 130 : 95;
                    Vector3 side = Vector3.Cross(Vector3.up, away.normalized) * ((((int)(_now / 12f)) & 1) == 0 ? 1 : -1);
                    destination = Sensors.Point - away.normalized * _combat.PreferredRange + side * flank;
                    arrival = 8f;
                    // Mobile tactics replace this with a point 250 m to one fixed side plus half
                    // the range error, clamped to ±100 m. A target at 300 m with a preferred range
                    // of 200 gives 50 m forward.
                    if(AutopilotPolicy.MobileTactic(Tactic))
                    {
                        side = Vector3.Cross(Vector3.up,away.normalized);
                        float gap=Mathf.Clamp((away.magnitude-_combat.PreferredRange)*.5f,-100f,100f);
                        destination = transform.position + side * 250f + away.normalized*gap;
                        // Guard closes to 0.8 × the preferred range when beyond 1.5 ×. When
                        // defending, a spot 450 m from the defense point is pulled back to 300 m
                        // in the same direction.
                        if(Tactic==PilotTactic.Guard)
                        {
                            if(Sensors.Distance > _combat.PreferredRange*1.5f)
                                destination = Sensors.Point-away.normalized*(_combat.PreferredRange*.8f);
                            else if(Objectives.Defending)
                            {
                                Vector3 pl=destination-Objectives.DefensePoint; pl.y=0;
                                if(pl.magnitude>300f) destination=Objectives.DefensePoint+pl.normalized*300f;
                            }
                        }
                    }
                }
            }

            // A target marked for inspection but not attackable is approached to within 100 m and
            // never fired at.
            if(!directedApproach && Sensors.HasTarget && Sensors.InspectTarget && !Sensors.Attackable)
            {
                c.fire = false; destination = Sensors.InspectionPoint; arrival = 100f;
                State = PilotState.CompleteObjective;
                Reason = "Inspect selected target before firing";
            }

            // While holding a NAV, normal driving is skipped. ApplyHoldNav drives or stops the
            // mech below instead.
            if(!HoldingNav)
            {
                if(Sensors.HasTarget || Objectives.HasDestination)
                    Navigation.Drive(Controller, Combat, destination, arrival, _now, ref c);
            }

            // Mobile tactics go full throttle unless turning hard (|turn| ≥ 0.65). Other tactics
            // cap throttle at 0.55 inside 1.4 × the preferred range.
            if(Sensors.HasTarget && State == PilotState.Engage)
            {
                if(AutopilotPolicy.MobileTactic(Tactic) && Mathf.Abs(c.turn) < .65f) c.throttle=1f;
                else if(!AutopilotPolicy.MobileTactic(Tactic) && Sensors.Distance<_combat.PreferredRange*1.4f)
                    c.throttle=Mathf.Min(c.throttle,.55f);
            }

            // A Guard stops once a structure is between the chosen weapon's minimum range and its
            // shot range.
            if(Tactic==PilotTactic.Guard && Sensors.Structure!=null && Sensors.Clear
                && Sensors.Attackable && c.weapon>=0 && c.weapon<Combat.Weapons.Count)
            {
                var weapon=Combat.Weapons[c.weapon].Def;
                if(Sensors.Distance>=weapon.MinRangeMeters && Sensors.Distance<=AutopilotCombat.ShotRange(weapon,true))
                    c.throttle=0;
            }

            // Within 1.5 × the preferred range, facing stops the mech and replaces the navigation
            // turn with a bounded turn toward the target.
            if(FaceTarget && !directedApproach && State==PilotState.Engage && Sensors.Clear
                && Sensors.Distance<=_combat.PreferredRange*1.5f)
            {
                Vector3 d=Sensors.Point-Combat.Origin;
                c.throttle=0; c.turn=Mathf.Clamp(Mathf.DeltaAngle(Controller.HeadingDeg,Mathf.Atan2(d.x,d.z)*Mathf.Rad2Deg)/45f,-1f,1f)*.8f;
                Reason="Track visible target with chassis and turret";
            }
            // Spacing comes after facing, so reversing from a close unit wins. Hold-NAV then
            // overrides both, and recovery finally withholds fire.
            if(!directedApproach) ApplyCombatSpacing(ref c);
            ApplyHoldNav(ref c);
            if(Navigation.Recovering) c.fire = false;
            // Telemetry records only transitions, not every frame.
            if(prior != State) MissionTelemetry.Note("state", State.ToString() + ": " + Reason);
            return c;
        }
        /// <summary>
        /// The overlay appears only for the player mech with debug toggled on. It shows state and
        /// tactic, target, NAV, decision, heat, speed, weapon, objective, mission result and the
        /// hotkeys.
        /// </summary>
        private void OnGUI()
        {
            if (!ShowDebug || Combat == null || !Combat.IsPlayer) return;
            string text =
                $"Test pilot: {(Active ? State.ToString() : "OFF")} / {Tactic}\n" +
                $"Target: {Sensors.TargetName}\nNAV: {Objectives.LastNav}\n" +
                $"Decision: {Reason}\nHeat: {Combat.Heat:0.0}; speed: {Controller.SpeedKph:0.0} kph\n" +
                $"Weapon: {_combat.WeaponName}\nObjective: {Objectives.Description}\n" +
                $"Mission: {(Director!=null?Director.MissionResult.ToString():"none")}\n" +
                $"Ctrl+Shift+F8 pilot; F9 debug; F10 test series";
            GUI.Box(new Rect(15,150,510,215), "");
            GUI.Label(new Rect(25,160,490,205), text);
        }
    }
}
