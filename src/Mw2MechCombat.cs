/*
 * Keeps the combat state of one unit (armour, internal structure, items, heat, weapons, power
 * stage, death and pilot targeting) and advances it once per frame on a tick clock that runs at
 * 181 ticks per second. Setup builds that state from a MekLoadout and a weapon table, and OnEnable
 * adds the unit to the static All list that targeting, AMS and warnings scan. Update reads player
 * input, updates heat, power stage and missile lock, then steps each weapon through ready, firing
 * and recycling. Shots use FirstHit for aiming; damage from ApplyDamage, AreaHit, CollisionImpact
 * or landings goes through Damage, which can call Critical, DestroySection and finally Die.
 * NetRemember takes a snapshot that NetRegenerate later restores for a respawn.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using MW2.Formats;
using MW2.Simulation;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// A robot's weapons and sections—the MW2 side of combat.
    ///
    /// Damage subtracts from a section's armour first, then from its internal structure.  Each weapon belongs to a
    /// section, so losing a section silences the weapons in it; losing some sections destroys the robot.
    /// </summary>
    public partial class Mw2MechCombat : MonoBehaviour
    {
        /// <summary>
        /// Side 0 gets the friendly armour factor in Setup and every other side gets the enemy one;
        /// NearestEnemy skips units on its own side and on side 2, and the targeting filters
        /// 0x20000 and 0x40000 require side 0 and side 1.
        /// </summary>
        public int Side;
        /// <summary>
        /// Turns on keyboard input, cockpit voices, the player heat option and the fixed armour
        /// factor of 4; PlayerUnit returns the first unit in All that has it set.
        /// </summary>
        public bool IsPlayer;
        public string DisplayName;
        /// <summary>
        /// TargetRing sorts units by this index, so it sets the order in which the target cycle
        /// visits them.
        /// </summary>
        [Tooltip("Index of the unit's GP (GPS load order, World_LoadChunks 0x10070e92): order of the target cycle.")]
        public int GamepieceIndex;
        /// <summary>
        /// Origin lifts the transform position by this height along the unit's own up axis; AMS
        /// range, target distance and death explosions all measure from that point.
        /// </summary>
        [Tooltip("Mech +0xe00 = MGEO[0] in metres: the engine object's origin above the feet (death explosions start there).")]
        public float OriginHeight;
        /// <summary>
        /// Stays -1 unless set elsewhere; 1 marks a walking robot (leg falls, kill statistics), and
        /// 3 or 7 skip the power-up sound in BeginPowerUp.
        /// </summary>
        public int GamepieceType = -1;
        /// <summary>
        /// SphereRadius returns this only when there is no Mw2MechController; inspection adds that
        /// radius to its 200-metre reach.
        /// </summary>
        public float ModelRadius;
        [Tooltip("Team 0..15 of the unit (GPS +4, gamepiece +8); its bit marks the targets it has identified.")]
        public int Team;
        [Tooltip("GP +0x14 flags from GPS +0x1A: 0x400 targetable / on radar, 0x800 hidden from the player.")]
        public int UnitFlags = 0x0400;
        [Tooltip("GP +0x126 (GPS +0x44): the text Hud_DrawTargetText 0x10065990 shows when the unit is inspected.")]
        public string InspectText;
        [Tooltip("Mission file the unit was spawned from (ENS*/USR*), used by objectives that name that file.")]
        public string SourceFile;
        public int ObjectiveMask;
        /// <summary>
        /// Holds one bit per team that has inspected this unit close enough; once any bit is set,
        /// GamepieceFlags reports 0x20.
        /// </summary>
        [NonSerialized] public int IdentifiedTeams;
        [Tooltip("PLNT temperature in degrees, loaded with the mission.")]
        public int PlanetTemperature;

        /// <summary>
        /// Dissipation grows in direct proportion to this count; a heat-sink critical takes one
        /// away, never below 0, and NetRegenerate puts back the count saved by NetRemember.
        /// </summary>
        public int HeatSinks = 10;

        /// <summary>
        /// The raw loadout bytes: WriteMek rewrites them, AddWreck hands them to salvage, and
        /// NetRegenerate decodes them again to refill ammunition.
        /// </summary>
        public byte[] MekBytes;
        public string MekName;
        public string ModelName;
        /// <summary>Only a career unit is written back by WriteMek.</summary>
        public bool CareerUnit;
        /// <summary>
        /// Item ids mounted in each of the eight sections. Critical picks slots from these lists
        /// and removes them; id/100 below 66 is a weapon, 100 or more is ammunition, and the rest
        /// is equipment keyed by id/10*10.
        /// </summary>
        [NonSerialized] public List<int>[] SectionItems;
        /// <summary>
        /// Set when the first leg is blown off; losing the second leg then destroys section index
        /// 2, which kills the unit.
        /// </summary>
        [NonSerialized] public bool LegLost;

        /// <summary>
        /// Setup orders this list by HUD slot, so every index (SelectedWeapon, fire requests, the
        /// 14-bit net fire mask) refers to that order and not to the loadout order.
        /// </summary>
        public List<MountedWeapon> Weapons = new List<MountedWeapon>();
        /// <summary>Front and rear armour per section, already scaled by the armour difficulty.</summary>
        public int[] Front = new int[8];
        /// <summary>
        /// Damage reads and writes rear armour only for sections 1 to 3, and NetApply fills only
        /// those three entries.
        /// </summary>
        public int[] Rear = new int[8];
        /// <summary>
        /// Internal structure per section; Update skips any weapon whose section is at 0 or below,
        /// and Damage passes a hit inward when the section it reaches is already at 0.
        /// </summary>
        public int[] Internal = new int[8];
        public int[] MaxInternal = new int[8];
        public AmmoStore Ammunition = new AmmoStore();
        /// <summary>
        /// The low byte holds the wireframe damage scale (front nibble, rear nibble), 0x800 marks
        /// that byte as filled in, and 0x100 stops damage and ammunition overflow from passing
        /// further inward; AddWreck adds 0x2000 for sections that are gone.
        /// </summary>
        public int[] SectionFlags = new int[8];
        [Tooltip("Armour multiplier applied at load (Mech_LoadMek): the HUD divides the armour by it.")]
        public int ArmorFactor = 1;
        /// <summary>
        /// Guards DestroySection against running twice for a section; some branches clear it again
        /// so that the section can be hit once more.
        /// </summary>
        [NonSerialized] public bool[] SectionGone = new bool[8];
        /// <summary>
        /// One entry per HUD gauge; HudSensorDamage.Apply changes it on sensor criticals, and
        /// NetRegenerate zeroes it.
        /// </summary>
        [NonSerialized] public int[] GaugeDamage = new int[34];

        /// <summary>
        /// 1 is full speed and 0 is a lost leg; a surviving leg hit sets 0.2, each actuator
        /// critical subtracts 0.1, and any non-zero value below 0.4 is raised to 0.4 at the end of
        /// Critical.
        /// </summary>
        [NonSerialized] public float SpeedFactor = 1f;
        [Tooltip("Per-section damage scale for the cockpit wireframe (HudLayout.DamageScale, Mech_LoadMek 0x1002f9e0).")]
        public int[] DamageScale = new int[8];
        /// <summary>
        /// One flag per section, so the player sees the breach message only once; NetRegenerate
        /// clears these flags.
        /// </summary>
        readonly bool[] _armorBreachAnnounced = new bool[8];

        /// <summary>
        /// Unbounded above; UpdateHeat warns above 65, starts the shutdown countdown above 80, and
        /// above 100 either kills the unit or risks an ammunition blast.
        /// </summary>
        public float Heat;
        /// <summary>
        /// Heat added this update minus normal dissipation, without the doubling for shutdown; it
        /// is set to zero when player heat is turned off.
        /// </summary>
        [NonSerialized] public float HeatRate;
        /// <summary>
        /// Collects heat from shots, AMS and AddHeat between two UpdateHeat calls; UpdateHeat reads
        /// it once and then resets it.
        /// </summary>
        float _heatThisFrame;
        public bool ShutDown;
        public bool Destroyed;

        [Header("Control")]
        public bool Trigger;
        [Tooltip("Shots hit when the target is within this angle of the torso's facing.")]
        public float FireCone = 12f;
        public Mw2MechCombat Target;
        /// <summary>
        /// A narced target is locked at once by UpdateLock; the mark clears after the unit has been
        /// shut down for more than 1810 ticks, 10 seconds.
        /// </summary>
        [NonSerialized] public bool Narced;
        /// <summary>
        /// Tick of the last shutdown, used to time the end of the narc mark.
        /// </summary>
        int _narcStamp;
        [Tooltip("Weapon the pilot has selected (mech +0xde0); the AI fires it alone, or all weapons in range for group fire.")]
        public int SelectedWeapon;
        [Tooltip("Powered down on orders (AI state 'shutdown', mech +0xdd4): no movement, no fire.")]
        public bool PoweredDown;

        /// <summary>Mission fire requests are consumed by one weapon polling pass.</summary>
        readonly List<int> _fireRequests = new List<int>();
        /// <summary>
        /// Keeps the distance at which weapons converge; RefreshAimConvergence updates it and
        /// FireShot bends each shot from the muzzle toward that distance on the aim ray.
        /// </summary>
        readonly AimConvergence _aimConvergence = new AimConvergence();

        public int Tons;
        /// <summary>
        /// Worked out from the loadout and the weapon table in Setup.
        /// </summary>
        public int PilotCombatValue;

        /// <summary>The enemy the player last fired at.</summary>
        [NonSerialized] public Mw2MechCombat Attacking;

        /// <summary>
        /// Static, so one setting serves every unit; when it is off (and the cycle key is not
        /// held), the player's fire key fires the whole group.
        /// </summary>
        public static bool ChainFire;

        /// <summary>
        /// Key states for one frame, filled by PlayerInput; _keyAlpha and _keyToggle stay set until
        /// PlayerFireControl takes them, so a press is not lost.
        /// </summary>
        bool _keyFire, _keyGroupFire, _keyGroups0, _keyGroups1, _keyGroups2, _keyCycleGroup, _keyAlpha, _keyToggle;
        /// <summary>
        /// Makes each press of a fire key start only one burst or volley; it clears only on a frame
        /// with no fire key held, and that release also moves the selection to the next weapon in
        /// the group.
        /// </summary>
        bool _fireLatch;
        /// <summary>
        /// While any group-fire key is held, auto weapons outside the selected slot may also repeat
        /// after recycling.
        /// </summary>
        bool _groupFireHeld;
        /// <summary>
        /// Fraction of a damage point per section, kept until it adds up to a whole point. Example:
        /// 0.4 then 0.7 gives one point and leaves 0.1.
        /// </summary>
        readonly float[] _carry = new float[8];

        /// <summary>
        /// Every enabled unit, added in OnEnable and removed in OnDisable; targeting, AMS, tracking
        /// warnings and PlayerUnit all scan it.
        /// </summary>
        public static readonly List<Mw2MechCombat> All = new List<Mw2MechCombat>();
        /// <summary>
        /// Static level: 0 makes enemy armour weakest and gives the player stronger heat sinks, 1
        /// uses the standard heat table, and 2 or more uses the top armour factor for all units.
        /// </summary>
        public static int Difficulty = 1;
        public static bool AutomaticEjection = true;

        /// <summary>
        /// Game time in ticks (181 per second) as a double, so that fractions carry from frame to
        /// frame; the integer part drives every timer here.
        /// </summary>
        double _clock;
        /// <summary>
        /// The tick of the previous update; each update takes dt from the difference.
        /// </summary>
        int _now;
        /// <summary>
        /// Shared by several timers: the overheat and shutdown stamp, the random power-up deadline
        /// and the self-destruct deadline.
        /// </summary>
        int _heatStamp;
        /// <summary>
        /// True from crossing 80 heat until the unit restarts, or until an override ends once heat
        /// is at or below 65.
        /// </summary>
        bool _overheated;
        bool _override;
        bool _overheatAnnounced;
        /// <summary>
        /// Static, so the 65-heat warning plays once for the player until heat falls below 40 and
        /// 724 ticks (4 seconds) have passed.
        /// </summary>
        static bool _heatWarned;
        static int _heatWarnedAt;

        [NonSerialized] public Mw2Destructible TargetStructure;
        [NonSerialized] public bool TargetInCone;
        [NonSerialized] public bool LockAcquiring;
        [NonSerialized] public bool Locked;
        /// <summary>
        /// Ticks left before the lock; it counts down while the target is in the cone and back up
        /// while it is out of it.
        /// </summary>
        int _lockTimer;
        Renderer[] _renderers;
        Vector3 _centre;
        int _centreFrame = -1;
        /// <summary>
        /// -1 until HasHitParts first looks for Mw2HitPart children; after that it stays cached as
        /// 0 or 1.
        /// </summary>
        int _hasHitParts = -1;

        /// <summary>
        /// Set by ejecting, by hand or automatically; CountDestroyed then records the loss under
        /// the ejected statistics.
        /// </summary>
        bool _stateFive;
        Mw2MechCombat _killer;
        /// <summary>
        /// 0 until the first death explosion; after that, the tick when the death sequence ends.
        /// </summary>
        int _deathEnd;
        bool _blownApart;
        /// <summary>
        /// True only inside BlowApartOnImpact, so that BlowOffSection does not report a
        /// section-lost view for every section.
        /// </summary>
        bool _blowingApart;

        public static bool ShowDebug;

        public static bool NetGame;
        [NonSerialized] public bool NetRemote;
        [NonSerialized] public int NetFireOrders;
        [NonSerialized] public int NetLastAttacker = -1;
        public static IList<WeaponDef> NetWeaponTable;
        /// <summary>
        /// Lets Die go ahead for a network-remote unit only while NetApply is reporting its death.
        /// </summary>
        bool _netDeath;
        /// <summary>
        /// With the fields below, the state taken by NetRemember and put back by NetRegenerate.
        /// </summary>
        int[] _netFront;
        int[] _netRear;
        int[] _netInternal;
        Collider[] _netColliders;
        bool[] _netColliderEnabled;
        List<int>[] _netItems;
        int _netHeatSinks;
        int _netJumpMp;
        readonly List<NetNode> _netNodes = new List<NetNode>();
        readonly HashSet<Transform> _netNodeSet = new HashSet<Transform>();

        public bool HostileAtmosphere;
        /// <summary>
        /// The power stage that PowerState reports: 0 start, 1 powering up, 2 running, 3 shut down,
        /// 4 destroyed, 5 ejected and 7 self-destruct counting down; -1 means not started yet.
        /// </summary>
        int _toneState = -1;
        int _lastToneState = -1;
        bool _acquireToned;
        bool _lockToned;
        /// <summary>
        /// Static, so all units share the next tick at which the player's tracking warning is
        /// checked.
        /// </summary>
        static int _trackWarnAt;

        /// <summary>
        /// 175000 units at 0.01 metre per unit is 1750 metres, the range that CheckUnit and
        /// CheckStructure apply in metres.
        /// </summary>
        public const float TargetRangeUnits = 175000f;
        public const float InspectRangeUnits = 20000f;

        /// <summary>
        /// Static; while it is set, ValidateTarget accepts powered-down targets and targets without
        /// 0x400/0x1000. CycleTarget and TargetNearestEnemy clear it, and TargetAtReticle sets it
        /// after its pick.
        /// </summary>
        static bool _reticlePick;
        bool _keyNextTarget, _keyPrevTarget, _keyNearestEnemy, _keyFriendly, _keyReticle, _keyInspect, _keyNextNav, _keyPrevNav;
        /// <summary>
        /// The nav point targeted right now, or -1; it is only set when no unit or structure is
        /// targeted.
        /// </summary>
        [NonSerialized] public int TargetNav = -1;
        /// <summary>
        /// The last nav point chosen; unlike TargetNav it stays after the target moves to a unit or
        /// structure.
        /// </summary>
        [NonSerialized] public int NavTarget = -1;
        Mw2MissionDirector _targetDirector;

        /// <summary>
        /// True only for an index in range whose weapon is not broken.
        /// </summary>
        public bool PilotWeaponWorks(int index)
        {
            return index >= 0 && index < Weapons.Count && Works(index);
        }

        /// <summary>
        /// Returns "unknown" when the unit died with no known source.
        /// </summary>
        public string DeathSourceName { get { return _killer != null ? _killer.DisplayName : "unknown"; } }

        /// <summary>
        /// Prefers the controller's collision radius and falls back to ModelRadius.
        /// </summary>
        public float SphereRadius
        {
            get
            {
                Mw2MechController controller;
                return TryGetComponent(out controller) ? controller.CollisionRadius : ModelRadius;
            }
        }

        /// <summary>
        /// Returns null unless this is a career unit with loadout bytes. Each unbroken weapon adds
        /// its Id mapped to its group, so two weapons with the same Id leave the group of the last
        /// one. GravityFactor divides the planet gravity by 0.0296, and a unit without a controller
        /// gets 0 jump points and factor 1.
        /// </summary>
        public byte[] WriteMek()
        {
            if (!CareerUnit || MekBytes == null) return null;
            var working = new Dictionary<int, int>();
            foreach (MountedWeapon w in Weapons)
                if (!w.Broken) working[w.Id] = w.Group;
            Mw2MechController controller;
            TryGetComponent(out controller);
            return MekWriter.Write(new MekWriter.Unit
            {
                Mek = MekLoadout.Decode(MekBytes),
                MekBytes = MekBytes,
                ArmorFactor = ArmorFactor,
                Front = Front,
                Rear = Rear,
                Internal = Internal,
                Items = SectionItems,
                WorkingWeapons = working,
                Ammo = Ammunition,
                SectionFlags = SectionFlags,
                JumpMp = controller != null ? controller.JumpMp : 0,
                GravityFactor = controller != null ? controller.PlanetGravity / 0.0296f : 1f
            });
        }

        public bool ShutdownSequence { get { return _overheated; } }
        public bool ShutdownOverridden { get { return _override; } }

        /// <summary>
        /// Takes heat off at the normal rate, or at twice that rate while shut down, then runs the
        /// heat stages. 80 starts a countdown that shuts the unit down after 1086 ticks (6 seconds)
        /// unless overridden; above 100 the unit dies 3620 ticks (20 seconds) after the stamp, or
        /// with an override may set off its ammunition. Below 65 a shut-down unit restarts 724
        /// ticks (4 seconds) after it shut down.
        /// </summary>
        void UpdateHeat(int now, int dt)
        {
            // With player heat turned off, heat and both rates are zeroed every update, so no heat
            // stage is ever reached.
            if (IsPlayer && !Mw2Options.GameOptions.PlayerHeat)
            {
                Heat = 0f;
                _heatThisFrame = 0f;
                HeatRate = 0f;
                return;
            }
            // Heat per tick taken off. Example: 10 sinks with multiplier 1 remove about 0.0076 per
            // tick, roughly 1.4 heat per second; shut down, they remove twice as much.
            float dissipation = HeatSinks * 0.00076293945f * HeatSinkMultiplier(PlanetTemperature, Difficulty, IsPlayer);
            HeatRate = _heatThisFrame - dt * dissipation;
            // The net change used by the 65-heat warning: heat added this update minus
            // dissipation.
            float net = _heatThisFrame - (ShutDown ? 2 : 1) * dissipation * dt;
            _heatThisFrame = 0f;
            Heat = Mathf.Max(0f, Heat - (ShutDown ? 2 : 1) * dissipation * dt);
            Mw2Audio audio = Mw2Audio.Instance;
            // _heatStamp is the tick when 80 was crossed; more than 1086 ticks later, without an
            // override, the unit shuts down and the stamp moves to that moment.
            if (_overheated && !_override && !ShutDown && now - _heatStamp > 1086)
            {
                ShutDown = true;
                _heatStamp = now;
                _narcStamp = now;
                SetMobile(false);
                if (IsPlayer && audio != null) audio.Computer(13, -1);
            }
            if (Heat > 100f)
            {
                // Without an override, the 3620-tick limit is counted from the latest stamp, the
                // shutdown or the crossing of 80.
                if (!_override)
                {
                    if (now - _heatStamp > 3620) Die(this);
                }
                else if (dt > 0 && UnityEngine.Random.Range(0, Mathf.Max(1, 4000 / dt)) < 3)
                {
                    HeatExplosion();
                }
            }
            else if (Heat > 80f)
            {
                // Runs only on the update that first crosses 80; the announcement flag keeps the
                // voice from repeating until heat falls below 65.
                if (!_overheated)
                {
                    _heatStamp = now;
                    _overheated = true;
                    if (!_overheatAnnounced && IsPlayer)
                    {
                        _overheatAnnounced = true;
                        if (audio != null)
                        {
                            audio.Computer(3, -1);
                            audio.Play(254, transform.position, true, 100, false);
                        }
                    }
                }
            }
            else if (Heat > 65f)
            {
                // Warns only while heat is still rising, and only once until the warning resets
                // below 40.
                if (IsPlayer && !_heatWarned && net > 0f)
                {
                    _heatWarnedAt = now;
                    _heatWarned = true;
                    if (audio != null) audio.Computer(0, -1);
                }
            }
            else
            {
                // A unit that is not overheated only clears its warnings here and leaves.
                if (!_overheated)
                {
                    if (_heatWarned && now - _heatWarnedAt > 724 && IsPlayer && Heat < 40f) _heatWarned = false;
                    _overheatAnnounced = false;
                    return;
                }
                // Restarts only after 724 ticks of shutdown, and only when heat is at or below 65;
                // StartUp then runs the power-up stages again.
                if (ShutDown && now - _heatStamp > 724)
                {
                    _overheated = false;
                    ShutDown = false;
                    SetMobile(true);
                    StartUp();
                }
                // An override ends once heat is back at or below 65, so the next overheat needs a
                // new override.
                if (_override) _override = _overheated = false;
            }
        }

        /// <summary>
        /// Sets off the first live ammunition found, through Critical in that section, which passes
        /// any overflow inward; with no live ammunition the heat destroys the unit outright.
        /// </summary>
        void HeatExplosion()
        {
            IList<int>[] items = SectionItems;
            var live = MechHeatExplosion.FirstLiveAmmo(items, SectionGone, new Func<int, bool>(Ammunition.Live));
            // Item1 is the 1-based location and Item2 the slot; location 0 means no live
            // ammunition was found.
            if (live.Item1 != 0)
            {
                Critical(live.Item1, live.Item2, false, null);
                return;
            }
            if (IsPlayer && Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(0, -1);
            Die(this);
        }

        /// <summary>
        /// Only works during the countdown between crossing 80 and the automatic shutdown, and only
        /// once per overheat.
        /// </summary>
        public void OverrideShutdown()
        {
            if (ShutDown || !_overheated || _override) return;
            _override = true;
            if (Mw2Audio.Instance != null)
            {
                Mw2Audio.Instance.Play(222, transform.position, true, 100, false);
                Mw2Audio.Instance.Computer(2, -1);
            }
        }

        /// <summary>
        /// Shutting down always works; powering up is refused while overheated without an override.
        /// A restart goes through StartUp, so the unit runs the full power-up stages again.
        /// </summary>
        public void ToggleManualShutdown()
        {
            Mw2Audio audio = Mw2Audio.Instance;
            if (!ShutDown)
            {
                if (audio != null)
                {
                    audio.Computer(13, -1);
                    audio.Play(263, transform.position, false, 100, Mw2Cockpit.PlayerInCockpit);
                }
                ShutDown = true;
                _narcStamp = _now;
                SetMobile(false);
                return;
            }
            // An overheated unit stays down until UpdateHeat restarts it, unless the pilot
            // overrode the overheat.
            if (_overheated && !_override) return;
            Mw2Cockpit cockpit;
            if (TryGetComponent(out cockpit)) cockpit.ShowMessage("Powering up...", 362);
            ShutDown = false;
            SetMobile(true);
            StartUp();
        }

        /// <summary>
        /// Table of dissipation multipliers. Non-player units and difficulty 1 use 5, 2, 1 or 0.9
        /// from coldest to hottest; a player on difficulty 0 gets 1.4 times 5, 2 or 1; a player on
        /// a higher level gets 0.9 times 5, 1.5, 1 or 0.8. Example: a player on difficulty 2 at 60
        /// degrees gets 0.9 × 0.8 = 0.72.
        /// </summary>
        public static float HeatSinkMultiplier(int temperature, int difficulty, bool player)
        {
            if (!player || difficulty == 1)
            {
                if (temperature < -99) return 5f;
                if (temperature < -30) return 2f;
                return temperature <= 50 ? 1f : 0.9f;
            }
            if (difficulty <= 0) return 1.4f * (temperature < -99 ? 5f : temperature < -30 ? 2f : 1f);
            return 0.9f * (temperature < -99 ? 5f : temperature < -30 ? 1.5f : temperature > 50 ? 0.8f : 1f);
        }

        /// <summary>
        /// Does nothing without a controller; otherwise it switches drive power and sets the
        /// animator's target state to -1.
        /// </summary>
        void SetMobile(bool on)
        {
            Mw2MechController controller;
            if (!TryGetComponent(out controller)) return;
            controller.PowerEnabled = on;
            Mw2MechAnimator animator;
            if (TryGetComponent(out animator)) animator.TargetState = -1;
        }

        public void AddJumpHeat(float amount) { AddHeat(amount); }

        /// <summary>
        /// Ignored once the unit is destroyed; the heat counts toward both the total and this
        /// update's rate.
        /// </summary>
        public void AddHeat(float amount)
        {
            if (Destroyed) return;
            Heat += amount;
            _heatThisFrame += amount;
        }

        /// <summary>
        /// Lands the same damage on locations 8 and 7, the two lowest sections in SectionAt's
        /// split; the second hit is skipped if the first one destroyed the unit.
        /// </summary>
        public void ApplyLandingDamage(float damage)
        {
            if (Destroyed || damage <= 0f) return;
            Damage(8, damage, false, null);
            if (!Destroyed) Damage(7, damage, false, null);
        }

        /// <summary>
        /// Builds or rebuilds a unit's combat state from a loadout: armour scaled by the difficulty
        /// factor, copied item lists, flags and internal structure, ammunition pools, weapons
        /// sorted by HUD slot, and a box collider fitted to the visible model. Static Difficulty
        /// must be set before the call, because the armour factor is fixed here.
        /// </summary>
        public static void Setup(GameObject go, MekLoadout mek, IList<WeaponDef> table, int side, bool isPlayer, string name)
        {
            Mw2MechCombat c;
            if (!go.TryGetComponent(out c)) c = go.AddComponent<Mw2MechCombat>();
            c.Side = side;
            c.IsPlayer = isPlayer;
            c.DisplayName = name;
            c.HeatSinks = mek.HeatSinks;
            Mw2MechController controller;
            if (go.TryGetComponent(out controller))
            {
                controller.HasMasc = mek.HasMasc;
                controller.MascActive = false;
            }
            c.Tons = mek.Tons;
            c.PilotCombatValue = mek.PilotCombatValue(table);
            // Player 4; side 0 gets 3, or 4 from difficulty 2; other sides get 1, 3 or 4 for
            // difficulty 0, 1 and 2 or more.
            int friendlyFactor = Difficulty >= 2 ? 4 : 3;
            int enemyFactor;
            switch (Difficulty)
            {
                case 0: enemyFactor = 1; break;
                case 1: enemyFactor = 3; break;
                default: enemyFactor = 4; break;
            }
            c.ArmorFactor = isPlayer ? 4 : side == 0 ? friendlyFactor : enemyFactor;
            // Armour is scaled but internal structure is not, so heavier factors only thicken the
            // armour.
            c.Front = mek.FrontArmor.Select(a => a * c.ArmorFactor).ToArray();
            c.Rear = mek.RearArmor.Select(a => a * c.ArmorFactor).ToArray();
            // The item lists are copied so that criticals never change the loadout's own lists; a
            // missing list becomes an empty one.
            c.SectionItems = mek.SectionItems.Select(l => l != null ? new List<int>(l) : new List<int>()).ToArray();
            c.SectionFlags = (int[])mek.SectionFlags.Clone();
            c.Ammunition = AmmoStore.Load(mek, table);
            c.SectionGone = new bool[8];
            c.SpeedFactor = 1f;
            c.Internal = (int[])mek.Internal.Clone();
            c.MaxInternal = (int[])mek.Internal.Clone();
            c.DamageScale = new int[8];
            for (int s = 0; s < 8; s++)
            {
                // A section that already has 0x800 keeps its stored scale; otherwise HudLayout
                // works out the scale from the unscaled values, places it in the low byte, keeps
                // bits 0x100–0xff00 and drops anything above them.
                if ((c.SectionFlags[s] & 0x800) == 0)
                    c.SectionFlags[s] = c.SectionFlags[s] & 0xff00 | 0x800 | HudLayout.DamageScale(mek.FrontArmor[s], mek.RearArmor[s], mek.Internal[s]);
                c.DamageScale[s] = c.SectionFlags[s] & 0xff;
            }
            c.Weapons.Clear();
            for (int i = 0; i < mek.WeaponIds.Count; i++)
            {
                // The weapon type is the id divided by 100; ids whose type is outside the table
                // are skipped, so Weapons can be shorter than WeaponIds.
                int type = mek.WeaponIds[i] / 100;
                if (type < 0 || type >= table.Count) continue;
                WeaponDef def = table[type];
                var weapon = new MountedWeapon
                {
                    Def = def,
                    Section = mek.WeaponSections[i],
                    Group = mek.WeaponGroups[i],
                    Id = mek.WeaponIds[i],
                    Pool = c.Ammunition.PoolOf(mek.WeaponIds[i])
                };
                // An ammunition weapon with no matching pool starts out empty (State -1) and can
                // never fire.
                if (weapon.Pool == 9999 && def.UsesAmmo) weapon.State = -1;
                c.Weapons.Add(weapon);
            }
            c.SyncAmmo();
            int[] slots;
            // The gauges are assigned while the list is still in loadout order, so each weapon
            // keeps its own gauge through the stable sort by slot on the next lines.
            int[] gauges = HudLayout.AssignWeaponRows(c.Weapons.Select(w => w.Section).ToList(), out slots);
            for (int i = 0; i < c.Weapons.Count; i++) c.Weapons[i].HudGauge = gauges[i];
            c.Weapons = c.Weapons.Select((w, i) => (w, slots[i])).OrderBy(x => x.Item2).Select(x => x.Item1).ToList();

            // The collider is the union of the enabled renderers' world bounds, kept axis-aligned
            // in local space; with no enabled renderer it becomes a one-metre cube at the unit's
            // position.
            var bounds = default(Bounds);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (any) bounds.Encapsulate(r.bounds);
                else { bounds = r.bounds; any = true; }
            }
            if (!any) bounds = new Bounds(go.transform.position, Vector3.one);
            BoxCollider box;
            if (!go.TryGetComponent(out box)) box = go.AddComponent<BoxCollider>();
            box.center = go.transform.InverseTransformPoint(bounds.center);
            box.size = bounds.size;
            go.layer = 31;
        }

        void OnEnable() { All.Add(this); }

        /// <summary>
        /// Copies each pool's total onto its weapons; a weapon with no pool gets 0 if it needs
        /// ammunition and -1 if it does not, and -1 passes every "Ammo != 0" check.
        /// </summary>
        public void SyncAmmo()
        {
            foreach (MountedWeapon w in Weapons)
            {
                AmmoStore.Pool pool = Ammunition?.Get(w.Pool);
                w.Ammo = pool != null ? pool.Total : w.Def != null && w.Def.UsesAmmo ? 0 : -1;
            }
        }

        /// <summary>
        /// Marks as empty every weapon whose type matches the pool's type, not only the weapons
        /// drawing on that pool.
        /// </summary>
        void PoolEmpty(int pool)
        {
            AmmoStore.Pool p = Ammunition?.Get(pool);
            if (p == null) return;
            foreach (MountedWeapon w in Weapons)
                if (w.Id / 100 == p.Type) w.State = -1;
        }

        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Counts broken weapons too; 0 when there are no weapons.
        /// </summary>
        public float MaxRange { get { return Weapons.Count != 0 ? Weapons.Max(w => w.Def.RangeMeters) : 0f; } }

        /// <summary>
        /// Follows the torso twist when there is one, so hit side and bearing are measured from the
        /// torso and not from the legs.
        /// </summary>
        public Vector3 Forward
        {
            get
            {
                Mw2TorsoTwist twist;
                return TryGetComponent(out twist) ? twist.Forward : transform.forward;
            }
        }

        /// <summary>
        /// The centre of the box collider fitted by Setup, or 5 metres above the feet when there is
        /// none; line-of-fire checks start from here.
        /// </summary>
        public Vector3 Chest
        {
            get
            {
                BoxCollider box;
                return TryGetComponent(out box) ? transform.TransformPoint(box.center) : transform.position + Vector3.up * 5f;
            }
        }

        /// <summary>
        /// False for an index out of range, so callers can pass unchecked indices.
        /// </summary>
        public bool Works(int i) { return i >= 0 && i < Weapons.Count && !Weapons[i].Broken; }

        /// <summary>
        /// Fires only the selected weapon, and only while running (stage 2), not shut down or
        /// powered down, and with that weapon ready and unbroken.
        /// </summary>
        internal bool FireSelected()
        {
            if (PowerState != 2 || ShutDown || PoweredDown || PoweringUp || Weapons.Count == 0) return false;
            int i = Mathf.Clamp(SelectedWeapon, 0, Weapons.Count - 1);
            if (Weapons[i].State != 1 || !Works(i)) return false;
            StartBurst(i);
            return true;
        }

        /// <summary>
        /// Ammo of -1 counts as ready, because only 0 is refused.
        /// </summary>
        public bool IsReady(int i) { return Works(i) && Weapons[i].State == 1 && Weapons[i].Ammo != 0; }

        /// <summary>
        /// Queues a request without duplicates; only a non-player unit acts on it, in the next
        /// update in which the weapon is ready, and every update clears the queue.
        /// </summary>
        public void FireWeapon(int i)
        {
            if (!_fireRequests.Contains(i)) _fireRequests.Add(i);
        }

        /// <summary>
        /// Centre of the structure's enabled renderers, or its transform position when none is
        /// enabled.
        /// </summary>
        public static Vector3 StructureCentre(Mw2Destructible s)
        {
            var bounds = default(Bounds);
            bool any = false;
            foreach (Renderer r in s.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (any) bounds.Encapsulate(r.bounds);
                else { bounds = r.bounds; any = true; }
            }
            return any ? bounds.center : s.transform.position;
        }

        /// <summary>
        /// The ray runs one metre past the centre, and only the first hit counts: it must belong to
        /// the target structure itself.
        /// </summary>
        public bool HasLineOfFire(Mw2Destructible target)
        {
            Vector3 toTarget = StructureCentre(target) - Chest;
            Mw2ShotHit hit;
            return FirstHit(Chest, toTarget.normalized, toTarget.magnitude + 1f, out hit)
                && hit.collider.GetComponentInParent<Mw2Destructible>() == target;
        }

        /// <summary>
        /// True when any unbroken weapon has ammunition or needs none.
        /// </summary>
        public bool HasWeapons
        {
            get
            {
                for (int i = 0; i < Weapons.Count; i++)
                    if (Works(i) && Weapons[i].Ammo != 0) return true;
                return false;
            }
        }

        /// <summary>
        /// Needs flag 4 of the weapon definition besides working and ammunition; weapons without
        /// that flag can only be fired by alpha strike, by direct index or by AI triggers.
        /// </summary>
        bool Selectable(int i) { return Works(i) && Weapons[i].Ammo != 0 && (Weapons[i].Def.Flags & 4) != 0; }

        /// <summary>
        /// First looks for the next selectable weapon in the current group, in list order and
        /// wrapping round; then, if allowed, for the first selectable weapon in the following
        /// groups among 0..13, in ring order. Example: from group 2 the groups are tried as 3..13,
        /// then 0, then 1.
        /// </summary>
        public void SelectNextWeapon(bool otherGroups = true)
        {
            if (Weapons.Count == 0) return;
            int current = Mathf.Clamp(SelectedWeapon, 0, Weapons.Count - 1);
            int group = Weapons[current].Group;
            for (int step = 1; step < Weapons.Count; step++)
            {
                int i = (current + step) % Weapons.Count;
                if (Selectable(i) && Weapons[i].Group == group) { SelectedWeapon = i; return; }
            }
            if (!otherGroups) return;
            for (int g = (group + 1) % 14; g != group; g = (g + 1) % 14)
                for (int i = 0; i < Weapons.Count; i++)
                    if (Selectable(i) && Weapons[i].Group == g) { SelectedWeapon = i; return; }
        }

        /// <summary>
        /// Only groups 0..2 can be chosen; it succeeds at once when the selected weapon is already
        /// in that group, even if that weapon cannot be selected.
        /// </summary>
        internal bool SelectGroup(int g)
        {
            if (g < 0 || g > 2 || Weapons.Count == 0) return false;
            if (Weapons[Mathf.Clamp(SelectedWeapon, 0, Weapons.Count - 1)].Group == g) return true;
            for (int i = 0; i < Weapons.Count; i++)
                if (Selectable(i) && Weapons[i].Group == g) { SelectedWeapon = i; return true; }
            return false;
        }

        /// <summary>
        /// The net fire mark is set before the ammunition check, so a shot with no ammunition is
        /// still reported. The lock target is taken only when the weapon locks on and the lock
        /// holds at the start of the burst; a lock gained later does not steer that burst.
        /// </summary>
        void StartBurst(int i)
        {
            if (IsPlayer && NetGame && Mw2NetGame.Instance != null) Mw2NetGame.Instance.MarkFired(i);
            MountedWeapon w = Weapons[i];
            if (w.Ammo == 0) return;
            w.State = 2;
            w.ShotsLeft = Math.Max(1, w.Def.Burst);
            w.Timer = 0;
            w.Repeat = false;
            w.LockTarget = w.Def.LockOn && Locked ? Target : null;
            if (IsPlayer && Target != null && Target.Side != Side) Attacking = Target;
        }

        /// <summary>
        /// Bearing is the signed flat angle from the torso facing to the target, positive to the
        /// right about world up; pitch is the target's elevation minus the aim elevation. Returns
        /// false, with all three set to 0, when there is no live target.
        /// </summary>
        public bool TargetAngles(out float bearing, out float pitch, out float distance)
        {
            bearing = pitch = distance = 0f;
            if (Target == null || Target.Destroyed) return false;
            Vector3 toTarget = Target.ModelCentre - ModelCentre;
            distance = toTarget.magnitude;
            bearing = Vector3.SignedAngle(Vector3.ProjectOnPlane(Forward, Vector3.up), Vector3.ProjectOnPlane(toTarget, Vector3.up), Vector3.up);
            Mw2TorsoTwist twist;
            Vector3 aim = TryGetComponent(out twist) ? twist.Aim : Forward;
            pitch = Elevation(toTarget) - Elevation(aim);
            return true;

            float Elevation(Vector3 v) { return Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg; }
        }

        /// <summary>
        /// Works out the lock for the selected weapon each update. A narced target locks at once;
        /// otherwise the target must be between the minimum and maximum range and within 16 degrees
        /// in both bearing and pitch, and the lock comes after 362 ticks (2 seconds) in that cone.
        /// Outside the cone, acquisition drops once the timer climbs back above 361.
        /// </summary>
        void UpdateLock(int dt)
        {
            Mw2MechAI ai;
            // An AI unit whose pilot style has a non-zero taunt percent keeps any lock it already
            // has, without the range and cone checks.
            if (!IsPlayer && Locked && TryGetComponent(out ai)
                && AiTables.Styles[Mathf.Clamp(ai.PilotStyleId, 0, AiTables.Styles.Length - 1)].TauntPercent != 0)
                return;
            Locked = false;
            int i = SelectedWeapon;
            if (i < 0 || i >= Weapons.Count || Target == null || Target.Destroyed || !Weapons[i].Def.LockOn)
            {
                TargetInCone = false;
                LockAcquiring = false;
                return;
            }
            if (Target.Narced)
            {
                _lockTimer = 0;
                TargetInCone = LockAcquiring = Locked = true;
                return;
            }
            WeaponDef def = Weapons[i].Def;
            float bearing, pitch, distance;
            TargetAngles(out bearing, out pitch, out distance);
            if (!(distance > def.MinRangeMeters && distance < def.RangeMeters) || Mathf.Abs(bearing) >= 16f || Mathf.Abs(pitch) >= 16f)
            {
                TargetInCone = false;
                // The timer counts back up while the target is out of the cone. Example: after
                // counting down to 200, more than 161 ticks outside drops the acquisition.
                if (LockAcquiring && (_lockTimer += dt) > 361) LockAcquiring = false;
                return;
            }
            TargetInCone = true;
            if (!LockAcquiring)
            {
                LockAcquiring = true;
                _lockTimer = 362;
                return;
            }
            if (_lockTimer < 1)
            {
                _lockTimer = 0;
                Locked = true;
                return;
            }
            _lockTimer -= dt;
        }

        /// <summary>
        /// The AI's lock comes only from the style's roll and needs no cone or timer; UpdateLock
        /// can clear it again on the next update.
        /// </summary>
        internal bool TryAiLock(int styleId, int roll)
        {
            if (!AiTables.EnemyFireWarns(styleId, roll)) return false;
            Locked = true;
            return true;
        }

        /// <summary>
        /// Chooses the group through the next selectable weapon in the selected weapon's group,
        /// starts a burst on every ready, selectable weapon of that group, starting there and
        /// wrapping round, and then puts the selection back.
        /// </summary>
        void FireGroup()
        {
            if (Weapons.Count == 0) return;
            int selected = SelectedWeapon;
            SelectNextWeapon(false);
            int first = SelectedWeapon;
            int group = Weapons[first].Group;
            for (int i = 0; i < Weapons.Count; i++)
            {
                int k = (first + i) % Weapons.Count;
                if (Weapons[k].Group == group && Selectable(k) && Weapons[k].State == 1) StartBurst(k);
            }
            SelectedWeapon = selected;
        }

        /// <summary>
        /// Ignores groups and the selectable flag; StartBurst still skips weapons with no
        /// ammunition.
        /// </summary>
        void AlphaStrike()
        {
            for (int i = 0; i < Weapons.Count; i++)
                if (Weapons[i].State == 1 && Works(i)) StartBurst(i);
        }

        /// <summary>
        /// Turns this frame's fire keys into at most one action per press: group fire, alpha
        /// strike, a numbered group or the selected weapon, in that order of priority. The latch
        /// releases only on a frame with no fire key held, and that release steps the selection
        /// within the group, which gives chain fire.
        /// </summary>
        void PlayerFireControl()
        {
            // With weapon controls off, pending toggle and alpha presses are thrown away so they
            // do not fire when power returns.
            if (!MechPowerTiming.WeaponControlsEnabled(PowerState) || ShutDown || PoweredDown)
            {
                _keyToggle = _keyAlpha = false;
                return;
            }
            if (_keyToggle)
            {
                ChainFire = !ChainFire;
                if (Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(ChainFire ? 6 : 7, 1);
            }
            _keyToggle = false;
            bool fire = _keyFire;
            bool groupFire = _keyGroupFire;
            bool alpha = _keyAlpha;
            _keyAlpha = false;
            // Outside chain fire, the plain fire key is turned into group fire unless the
            // group-cycle key is held.
            if (!ChainFire && !_keyCycleGroup)
            {
                groupFire = fire;
                fire = false;
            }
            if (_keyCycleGroup && groupFire) SelectNextGroup();
            // Recorded before the power checks below, so auto-repeat sees the keys even on frames
            // that fire nothing.
            _groupFireHeld = groupFire || _keyGroups0 || _keyGroups1 || _keyGroups2;
            if (ShutDown || PoweredDown || PoweringUp || Weapons.Count == 0) return;
            SelectedWeapon = Mathf.Clamp(SelectedWeapon, 0, Weapons.Count - 1);
            if (groupFire)
            {
                if (!_fireLatch) { _fireLatch = true; FireGroup(); }
                return;
            }
            if (alpha)
            {
                if (!_fireLatch) { _fireLatch = true; AlphaStrike(); }
                return;
            }
            int group = _keyGroups0 ? 0 : _keyGroups1 ? 1 : _keyGroups2 ? 2 : -1;
            if (group >= 0)
            {
                if (!_fireLatch)
                {
                    _fireLatch = true;
                    if (SelectGroup(group)) FireGroup();
                }
                return;
            }
            if (fire)
            {
                if (!_fireLatch)
                {
                    _fireLatch = true;
                    // A weapon that is not ready gives the refusal sound instead of firing.
                    if (Weapons[SelectedWeapon].State == 1 && Works(SelectedWeapon)) StartBurst(SelectedWeapon);
                    else if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(349, transform.position, true, 100, false);
                }
                return;
            }
            if (_fireLatch)
            {
                _fireLatch = false;
                SelectNextWeapon(false);
            }
        }

        /// <summary>
        /// Runs a destroyed unit's death explosions and nothing else. Otherwise reads player input,
        /// then advances the tick clock and runs heat, narc expiry, lock, power stages and the
        /// weapon state machines. Input and targeting run every frame, but the tick work is skipped
        /// on frames where no whole tick has passed.
        /// </summary>
        void Update()
        {
            if (Destroyed)
            {
                DeathExplosions();
                return;
            }
            if (IsPlayer)
            {
                PlayerInput();
                PlayerFireControl();
            }
            if (IsPlayer && PowerState == 2 && !ShutDown && !PoweredDown)
            {
                // Holding command 68 starts self-destruct instead of handling targeting that
                // frame.
                if (Mw2Input.Held(68)) StartSelfDestruct();
                else UpdatePlayerTargeting();
            }
            // 181 ticks per second; at 60 frames per second that is about 3 ticks per frame, and
            // faster frames can yield 0 and return below.
            _clock += Time.deltaTime * 181.0;
            int now = (int)_clock;
            int dt = now - _now;
            _now = now;
            if (dt <= 0) return;
            // A network-remote unit takes its heat from its owner and is not simulated here.
            if (!NetRemote) UpdateHeat(now, dt);
            if (Narced && ShutDown && now - _narcStamp > 1810) Narced = false;
            if (PowerState == 2 && !ShutDown && !PoweredDown) UpdateLock(dt);
            UpdateSoundCues(now);
            // A unit that is not running, or is shut down or powered down, clears its trigger and
            // requests every update, so nothing queued fires on restart.
            if (PowerState != 2 || ShutDown || PoweredDown)
            {
                Trigger = false;
                _fireRequests.Clear();
                return;
            }
            for (int i = 0; i < Weapons.Count; i++)
            {
                MountedWeapon w = Weapons[i];
                // A negative section is read as section 0.
                if (Internal[Mathf.Max(0, w.Section)] <= 0) continue;
                // AMS needs no trigger: a ready AMS starts a burst by itself when an enemy missile
                // approaches.
                if (w.Def.IsAms) AmsReady(w);
                switch (w.State)
                {
                    case 1:
                        if (!IsPlayer && (Trigger || _fireRequests.Contains(i)) && w.Ammo != 0) StartBurst(i);
                        break;
                    case 2:
                        w.Timer += dt;
                        // Fires as many shots as the ticks passed allow, so a slow frame catches
                        // up within one update; an interval of 0 still takes away at least one
                        // tick per shot.
                        while (w.ShotsLeft > 0 && w.Timer >= w.Def.IntervalTicks)
                        {
                            w.Timer -= Math.Max(1, w.Def.IntervalTicks);
                            if (w.Def.IsAms)
                            {
                                int fired = AmsFire(w);
                                // AMS spends as many rounds as it fired in one step; a step that
                                // fires nothing ends the burst.
                                if (fired <= 0) { w.ShotsLeft = 0; break; }
                                w.ShotsLeft -= fired;
                                AmsShotEffects(w);
                            }
                            else
                            {
                                w.ShotsLeft--;
                                // FireShot returning false means the pool has just run dry, which
                                // ends the burst early.
                                if (!FireShot(w)) { w.ShotsLeft = 0; break; }
                            }
                        }
                        if (w.ShotsLeft == 0)
                        {
                            // Only an automatic weapon whose fire key or trigger is still held
                            // when the burst ends will repeat after recycling.
                            w.Repeat = w.Def.Auto && FireHeld;
                            w.State = 3;
                            w.Stamp = now;
                        }
                        break;
                    case 3:
                        if (now - w.Stamp < w.Def.RecycleTicks) break;
                        // A repeat also needs this weapon to be the selected one, group fire held,
                        // or an AI trigger; otherwise the weapon just returns to ready.
                        if (w.Repeat && (i == SelectedWeapon || _groupFireHeld || !IsPlayer && Trigger) && w.Ammo != 0)
                        {
                            StartBurst(i);
                            break;
                        }
                        w.State = 1;
                        w.Repeat = false;
                        break;
                }
            }
            _fireRequests.Clear();
        }

        /// <summary>
        /// Fires one shot: spends ammunition (not for a remote unit), adds heat, spawns a
        /// projectile along the converged aim when a shot model is free, and plays sound and muzzle
        /// effects. Returns false only when the pool has run out.
        /// </summary>
        bool FireShot(MountedWeapon w)
        {
            bool unlimited = Mw2Options.GameOptions.UnlimitedAmmo;
            // When the pool cannot fire, nothing is spent or shown, and the return value does not
            // cut the burst short.
            if (!NetRemote && !Ammunition.CanFire(w.Pool, unlimited)) return true;
            // Consume treats ammunition as unlimited only for the player.
            bool more = NetRemote || Ammunition.Consume(w.Pool, unlimited && IsPlayer);
            if (!more) PoolEmpty(w.Pool);
            SyncAmmo();
            Heat += w.Def.Heat;
            Autopilot.MissionTelemetry.Shot(this, w);
            _heatThisFrame += w.Def.Heat;
            Mw2WeaponMounts mounts;
            Vector3 muzzle = TryGetComponent(out mounts) ? mounts.Muzzle(w.Section, Chest) : Chest;
            Mw2ShotModels models = Mw2ShotModels.Instance;
            // With no free projectile model, no projectile is spawned, but the sound and muzzle
            // effects still play along the unit's facing.
            int model = models != null ? models.Take(w.Def.ProjectileType) : -1;
            Vector3? direction = null;
            if (model >= 0)
            {
                Mw2TorsoTwist twist;
                TryGetComponent(out twist);
                Vector3 eye, aim;
                WeaponAimRay(twist, out eye, out aim);
                // AI units update convergence on each shot; the player's is updated through
                // UpdatePlayerConvergence.
                if (!IsPlayer)
                {
                    Mw2ShotHit aimHit;
                    RefreshAimConvergence(_now, eye, aim, out aimHit);
                }
                // Positions go from metres to units (100 per metre) for the convergence maths; the
                // result is a direction and needs no scaling back.
                Vector3 eyeUnits = eye / 0.01f;
                Vector3 muzzleUnits = muzzle / 0.01f;
                AiLeadPoint.Vector converged = AiFireGeometry.ConvergedDirection(
                    new AiLeadPoint.Vector(eyeUnits.x, eyeUnits.y, eyeUnits.z),
                    new AiLeadPoint.Vector(aim.x, aim.y, aim.z),
                    new AiLeadPoint.Vector(muzzleUnits.x, muzzleUnits.y, muzzleUnits.z),
                    _aimConvergence.Distance);
                var shotDirection = new Vector3(converged.X, converged.Y, converged.Z);
                direction = shotDirection;
                Mw2MechCombat homing = w.LockTarget != null && !w.LockTarget.Destroyed ? w.LockTarget : null;
                // The projectile's lifetime is shortened by the ticks left over in the burst
                // timer, so catch-up shots fired late in one update do not fly too far.
                Mw2Projectile.Spawn(this, w.Def, muzzle, shotDirection, w.Def.LifetimeTicks - w.Timer, homing, models, model);
            }
            if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(w.Def.Sound, muzzle, false, 100, Mw2Cockpit.PlayerInCockpit);
            Mw2Effects effects = Mw2Effects.Instance;
            bool show = Mw2WeaponView.Fired(w.Def, this, muzzle, direction ?? transform.forward);
            if (effects != null)
            {
                Transform node = mounts != null ? mounts.MuzzleNode(w.Section) : null;
                effects.Spawn(w.Def.FireEffect1, muzzle, null, node, null, show);
                effects.Spawn(w.Def.FireEffect2, muzzle, null, node, null, show);
            }
            return more;
        }

        /// <summary>
        /// The feet position raised by OriginHeight along the unit's up axis, so it tilts with the
        /// unit.
        /// </summary>
        public Vector3 Origin { get { return transform.position + transform.rotation * Vector3.up * OriginHeight; } }

        internal void UpdatePlayerConvergence(int now)
        {
            if (!IsPlayer) return;
            Mw2TorsoTwist twist;
            TryGetComponent(out twist);
            Vector3 eye, aim;
            WeaponAimRay(twist, out eye, out aim);
            Mw2ShotHit aimHit;
            RefreshAimConvergence(now, eye, aim, out aimHit);
        }

        /// <summary>
        /// Casts 1500 metres along the aim; the weapons are "on target" only when the hit belongs
        /// to a unit or a structure. The hit distance goes to the convergence in units, or 0 on a
        /// miss.
        /// </summary>
        bool RefreshAimConvergence(int now, Vector3 eye, Vector3 aim, out Mw2ShotHit aimHit)
        {
            bool hit = FirstHit(eye, aim, 1500f, out aimHit);
            bool onTarget = hit && (aimHit.collider.GetComponentInParent<Mw2MechCombat>() != null
                                    || aimHit.collider.GetComponentInParent<Mw2Destructible>() != null);
            _aimConvergence.Update(now, onTarget, hit ? aimHit.distance / 0.01f : 0f);
            return hit;
        }

        /// <summary>
        /// The ray starts at the cockpit eye, or at Origin for a unit without one, and the eye's
        /// forward gives yaw and pitch. The player cockpit's vertical eye offset is added whenever
        /// a player cockpit exists. The twist pitch is negated, and a falling unit gets the falling
        /// variant of the direction.
        /// </summary>
        internal void WeaponAimRay(Mw2TorsoTwist twist, out Vector3 origin, out Vector3 direction)
        {
            Transform eye = null;
            Mw2Cockpit cockpit;
            if (TryGetComponent(out cockpit)) eye = cockpit.Eye;
            origin = eye != null ? eye.position : Origin;
            Mw2Cockpit player = Mw2Cockpit.Player;
            if (player != null) origin.y += player.EyeVerticalOffset;
            Vector3 look = eye != null ? eye.forward : transform.forward;
            float yaw, pitch;
            AiFireGeometry.EyeAngles(new AiLeadPoint.Vector(look.x, look.y, look.z), out yaw, out pitch);
            Mw2MechController controller;
            bool falling = TryGetComponent(out controller) && controller.FallingOver;
            AiLeadPoint.Vector d = AiFireGeometry.Direction(yaw, pitch, twist != null ? -twist.Pitch : 0f, falling);
            direction = new Vector3(d.X, d.Y, d.Z);
        }

        /// <summary>
        /// Arms a ready AMS for a full burst as soon as any enemy missile within range is closing
        /// in.
        /// </summary>
        void AmsReady(MountedWeapon w)
        {
            if (w.State != 1) return;
            Vector3 origin = Origin;
            foreach (Mw2Projectile shot in Mw2Projectile.Active)
            {
                float distance;
                bool approaching;
                if (IncomingMissile(shot, origin, out distance, out approaching) && approaching)
                {
                    w.State = 2;
                    w.ShotsLeft = Math.Max(1, w.Def.Burst);
                    w.Timer = 0;
                    w.Repeat = false;
                    w.LockTarget = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Accepts only missile-type shots fired by another side's unit within 50000 units (500
        /// metres); approaching means the velocity points toward this unit's origin.
        /// </summary>
        bool IncomingMissile(Mw2Projectile shot, Vector3 origin, out float distance, out bool approaching)
        {
            distance = 0f;
            approaching = false;
            if (shot == null || shot.Def == null || !shot.Def.IsMissileType || shot.Owner == null || shot.Owner.Side == Side) return false;
            Vector3 toUs = (origin - shot.transform.position) / 0.01f;
            distance = toUs.magnitude;
            if (distance > 50000f) return false;
            approaching = Vector3.Dot(shot.Velocity, toUs) > 0f;
            return true;
        }

        /// <summary>
        /// Fires up to the rounds left in the burst. Returns 0, which ends the burst, when the pool
        /// is gone or nothing fired while rounds remain; an emptied pool marks the AMS empty but
        /// still counts the rounds fired and still kills missiles.
        /// </summary>
        int AmsFire(MountedWeapon w)
        {
            bool empty;
            int fired = Ammunition.AmsFire(w.Pool, w.ShotsLeft, IsPlayer && Mw2Options.GameOptions.UnlimitedAmmo,
                n => UnityEngine.Random.Range(0, n), out empty);
            if (Ammunition.Get(w.Pool) == null || fired == 0 && !empty)
            {
                SyncAmmo();
                return 0;
            }
            if (empty) w.State = -1;
            SyncAmmo();
            AmsKill();
            return fired;
        }

        /// <summary>
        /// Gives each incoming missile, once, a random distance at which this AMS destroys it, and
        /// detonates every missile already inside its distance; it loops over a snapshot of the
        /// active projectiles.
        /// </summary>
        void AmsKill()
        {
            Vector3 origin = Origin;
            foreach (Mw2Projectile shot in Mw2Projectile.Active.ToArray())
            {
                float distance;
                bool approaching;
                if (!IncomingMissile(shot, origin, out distance, out approaching)) continue;
                // A negative kill distance means not yet rolled. Within 2500 units (25 metres) it
                // becomes 0, and a 0 distance never triggers a kill. A receding missile farther
                // out stays unrolled until it approaches.
                if (shot.KillDistance < 0f)
                {
                    float beyond = distance - 2500f;
                    if (beyond <= 0f) shot.KillDistance = 0f;
                    else if (approaching)
                        shot.KillDistance = UnityEngine.Random.Range(0, 100) <= 75
                            ? (beyond < 100f ? 2500f : UnityEngine.Random.Range(0, (int)(beyond / 100f)) * 100f + 2500f)
                            : 0f;
                }
                if (shot.KillDistance > 0f && distance <= shot.KillDistance) shot.Detonate();
            }
        }

        /// <summary>
        /// Each AMS step adds the weapon's heat and plays its sound and both muzzle effects; the
        /// effects are always shown, unlike FireShot.
        /// </summary>
        void AmsShotEffects(MountedWeapon w)
        {
            Heat += w.Def.Heat;
            _heatThisFrame += w.Def.Heat;
            Mw2WeaponMounts mounts;
            TryGetComponent(out mounts);
            Vector3 muzzle = mounts != null ? mounts.Muzzle(w.Section, Chest) : Chest;
            if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(w.Def.Sound, muzzle, false, 100, Mw2Cockpit.PlayerInCockpit);
            Mw2Effects effects = Mw2Effects.Instance;
            if (effects == null) return;
            Transform node = mounts != null ? mounts.MuzzleNode(w.Section) : null;
            effects.Spawn(w.Def.FireEffect1, muzzle, null, node, null, true);
            effects.Spawn(w.Def.FireEffect2, muzzle, null, node, null, true);
        }

        /// <summary>
        /// Finds the nearest shootable thing along a ray from four sources: a forward raycast, a
        /// reverse raycast from the far end (which finds colliders whose far side alone the ray
        /// crosses, such as one it starts inside), box tests against native-box surfaces and sphere
        /// tests against hit parts. SceneCollisionOrder.Precedes decides between candidates by
        /// distance and collision order. Transforms are synced first so that colliders moved this
        /// frame are tested where they are now.
        /// </summary>
        public bool FirstHit(Vector3 from, Vector3 direction, float range, out Mw2ShotHit first)
        {
            Physics.SyncTransforms();
            first = default(Mw2ShotHit);
            float best = float.MaxValue;
            long bestOrder = 0L;
            Vector3 end = from + direction * range;
            foreach (RaycastHit h in Physics.RaycastAll(from, direction, range, -1, QueryTriggerInteraction.Ignore))
            {
                if (!Shootable(h.collider)) continue;
                long order = CollisionOrder(h.collider);
                if (SceneCollisionOrder.Precedes(h.distance, order, best, bestOrder))
                {
                    best = h.distance;
                    bestOrder = order;
                    first = new Mw2ShotHit(h);
                }
            }
            foreach (RaycastHit h in Physics.RaycastAll(end, -direction, range, -1, QueryTriggerInteraction.Ignore))
            {
                // A reverse hit is turned back into a distance from the start: range minus the
                // distance from the far end.
                float distance = range - h.distance;
                if (!Shootable(h.collider)) continue;
                long order = CollisionOrder(h.collider);
                if (SceneCollisionOrder.Precedes(distance, order, best, bestOrder))
                {
                    best = distance;
                    bestOrder = order;
                    first = new Mw2ShotHit(h);
                    first.distance = distance;
                }
            }
            const float unit = 0.01f;
            Vector3 fromUnits = from / unit;
            foreach (Mw2Surface surface in Mw2Surface.All)
            {
                // Native-box surfaces are tested only here (Shootable rejects their colliders in
                // the raycasts), and anything belonging to this unit is skipped.
                if (surface == null || !surface.UsesNativeBox || !surface.AxisBox.enabled
                    || !surface.gameObject.activeInHierarchy || surface.transform.IsChildOf(transform))
                    continue;
                Bounds box = surface.AxisBox.bounds;
                Vector3 min = box.min / unit;
                Vector3 max = box.max / unit;
                float t;
                AiLeadPoint.Vector point, normal;
                if (!ModelBoxCast.Hit(new AiLeadPoint.Vector(min.x, min.y, min.z), new AiLeadPoint.Vector(max.x, max.y, max.z),
                        new AiLeadPoint.Vector(fromUnits.x, fromUnits.y, fromUnits.z), new AiLeadPoint.Vector(direction.x, direction.y, direction.z),
                        range / unit, out t, out point, out normal))
                    continue;
                float distance = t * unit;
                if (SceneCollisionOrder.Precedes(distance, surface.CollisionOrder, best, bestOrder))
                {
                    best = distance;
                    bestOrder = surface.CollisionOrder;
                    first = new Mw2ShotHit
                    {
                        collider = surface.AxisBox,
                        point = new Vector3(point.X, point.Y, point.Z) * unit,
                        distance = distance,
                        normal = new Vector3(normal.X, normal.Y, normal.Z)
                    };
                }
            }
            foreach (Mw2HitPart part in Mw2HitPart.All)
            {
                if (part == null || !part.SphereReady || !part.CurrentModel || part.HitCollider == null || !part.HitCollider.enabled
                    || !part.gameObject.activeInHierarchy || part.transform.IsChildOf(transform))
                    continue;
                Vector3 centre = part.transform.TransformPoint(part.LocalCentre) / unit;
                Vector3 scale = part.transform.lossyScale;
                // The model radius is scaled by the largest absolute axis of the part's world
                // scale, so a stretched part gets the sphere that bounds it.
                float radius = part.ModelRadius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) / unit;
                float entry, along;
                AiLeadPoint.Vector hitPoint;
                if (!ModelSphereCast.Hit(new AiLeadPoint.Vector(centre.x, centre.y, centre.z), radius,
                        new AiLeadPoint.Vector(fromUnits.x, fromUnits.y, fromUnits.z), new AiLeadPoint.Vector(direction.x, direction.y, direction.z),
                        range / unit, out entry, out along, out hitPoint))
                    continue;
                float distance = along * unit;
                if (SceneCollisionOrder.Precedes(distance, part.CollisionOrder, best, bestOrder))
                {
                    best = distance;
                    bestOrder = part.CollisionOrder;
                    Vector3 point = new Vector3(hitPoint.X, hitPoint.Y, hitPoint.Z) * unit;
                    Vector3 outward = (entry == 10f ? from : point) - centre * unit;
                    first = new Mw2ShotHit { collider = part.HitCollider, point = point, distance = distance, normal = outward.normalized };
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Order of a collider's own hit part, or else of the nearest Mw2Surface above it; 0 when
        /// it has neither.
        /// </summary>
        static long CollisionOrder(Collider collider)
        {
            Mw2HitPart part;
            if (collider.TryGetComponent(out part)) return part.CollisionOrder;
            Mw2Surface surface = collider.GetComponentInParent<Mw2Surface>();
            return surface != null ? surface.CollisionOrder : 0L;
        }

        /// <summary>
        /// Rejects this unit's own colliders, native-box surface colliders, hit parts whose sphere
        /// is ready (the sphere test handles those), and the box collider of a unit that has hit
        /// parts, so that nothing is counted twice.
        /// </summary>
        bool Shootable(Collider c)
        {
            if (c.transform.IsChildOf(transform)) return false;
            Mw2Surface surface = c.GetComponentInParent<Mw2Surface>();
            if (surface != null && surface.UsesNativeBox && surface.AxisBox == c) return false;
            Mw2HitPart part;
            if (c.TryGetComponent(out part)) return !part.SphereReady;
            Mw2MechCombat unit;
            if (c is BoxCollider && c.TryGetComponent(out unit) && unit.HasHitParts) return false;
            return true;
        }

        /// <summary>
        /// Counted once, including inactive children; parts added later are not noticed.
        /// </summary>
        public bool HasHitParts
        {
            get
            {
                if (_hasHitParts < 0) _hasHitParts = GetComponentInChildren<Mw2HitPart>(true) != null ? 1 : 0;
                return _hasHitParts == 1;
            }
        }

        /// <summary>
        /// Caches the centre for the current frame; the renderer list is kept until something sets
        /// it back to null after parts are hidden or shown.
        /// </summary>
        public Vector3 ModelCentre
        {
            get
            {
                if (_centreFrame == Time.frameCount) return _centre;
                if (_renderers == null) _renderers = GetComponentsInChildren<Renderer>(true);
                var bounds = default(Bounds);
                bool any = false;
                foreach (Renderer r in _renderers)
                {
                    if (r == null || !r.enabled) continue;
                    if (any) bounds.Encapsulate(r.bounds);
                    else { bounds = r.bounds; any = true; }
                }
                _centre = any ? bounds.center : transform.position;
                _centreFrame = Time.frameCount;
                return _centre;
            }
        }

        /// <summary>
        /// From chest to chest, one metre past the target; only a first hit on the target itself
        /// counts.
        /// </summary>
        public bool HasLineOfFire(Mw2MechCombat target)
        {
            Vector3 toTarget = target.Chest - Chest;
            Mw2ShotHit hit;
            return FirstHit(Chest, toTarget.normalized, toTarget.magnitude + 1f, out hit)
                && hit.collider.GetComponentInParent<Mw2MechCombat>() == target;
        }

        /// <summary>
        /// Splits the unit's box into sections. Height runs 0 at the bottom to 1 at the top and
        /// side runs -1 to 1 across. Above 0.88 is 0; below 0.42 is 6 on the positive side and 7
        /// otherwise; then side beyond ±0.6 is 4 or 5, beyond ±0.2 is 1 or 3, and the middle is 2.
        /// Example: height 0.6 with side 0.3 gives 1. Without a box it is always 2.
        /// </summary>
        int SectionAt(Vector3 point)
        {
            BoxCollider box;
            if (!TryGetComponent(out box)) return 2;
            Vector3 local = transform.InverseTransformPoint(point) - box.center;
            float height = local.y / Mathf.Max(0.01f, box.size.y) + 0.5f;
            float side = local.x / Mathf.Max(0.01f, box.size.x * 0.5f);
            if (height > 0.88f) return 0;
            if (height < 0.42f) return side >= 0f ? 6 : 7;
            if (side > 0.6f) return 4;
            if (side < -0.6f) return 5;
            if (side > 0.2f) return 1;
            if (side < -0.2f) return 3;
            return 2;
        }

        /// <summary>
        /// The section damage passes to from an outer one: 4 and 6 to 1, 5 and 7 to 3, 1 and 3 to
        /// 2; sections 0 and 2 stop the chain with -1.
        /// </summary>
        static int Inner(int section)
        {
            switch (section)
            {
                case 4:
                case 6:
                    return 1;
                case 5:
                case 7:
                    return 3;
                case 1:
                case 3:
                    return 2;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Takes the section from the hit map when a collider is given and mapped, otherwise from
        /// where the point falls in the box. The hit counts as rear when the attacker's position
        /// lies behind the torso facing.
        /// </summary>
        public void ApplyDamage(float damage, Vector3 point, Vector3 attacker, Mw2MechCombat source, Collider part = null)
        {
            if (Destroyed) return;
            Mw2HitMap map;
            int section = part != null && TryGetComponent(out map) ? map.SectionOf(part.transform) : -1;
            if (section < 0) section = SectionAt(point);
            bool back = Vector3.Dot(Forward, attacker - transform.position) < 0f;
            Damage(section + 1, damage, back, source);
        }

        /// <summary>
        /// Raises the wireframe damage level of a section's nodes as it weakens. Armour is divided
        /// back to the unscaled value with the player or difficulty factor, added to internal
        /// structure, multiplied by 3 and divided by the scale nibble, then taken from 15. Example:
        /// armour 40, factor 4, internal 5, scale 3 gives 15 - 15 = 0; armour 0 and internal 2 give
        /// 13. A scale of 0 skips the update.
        /// </summary>
        void RaiseNodeDamage(int s, bool back, int armor)
        {
            Mw2HitMap map;
            if (DamageScale == null || !TryGetComponent(out map)) return;
            int scale = back ? DamageScale[s] >> 4 & 15 : DamageScale[s] & 15;
            if (scale == 0) return;
            float factor;
            if (IsPlayer) factor = 4f;
            else
            {
                switch (Difficulty)
                {
                    case 0: factor = 1f; break;
                    case 1: factor = 3f; break;
                    default: factor = 4f; break;
                }
            }
            map.RaiseDamage(15 - (int)((armor / factor + Internal[s]) * 3f / scale), s);
        }

        /// <summary>
        /// Takes damage at a 1-based location: armour first (rear armour for a rear hit on the
        /// three torso sections, the only ones that have it, as the HUD and net state show), then
        /// internal structure. Fractions of a point are kept per location until they make a whole
        /// one. Damage reaching the structure sets off one random critical there, as an ammunition
        /// blast's overflow does; a section brought to 0 is destroyed and the rest passes inward
        /// (Inner) unless its flag 0x100 keeps it. A section already at 0 passes the whole hit on.
        /// </summary>
        void Damage(int location, float amount, bool rear, Mw2MechCombat source)
        {
            // Locations outside 1..8 and non-positive amounts are ignored.
            if (Destroyed || location < 1 || location > 8 || amount <= 0f) return;
            Autopilot.MissionTelemetry.Damage(this, location, amount, rear, source);
            int s = location - 1;
            _carry[s] += amount;
            int points = (int)_carry[s];
            _carry[s] -= points;
            // After each section the loop moves inward through Inner, unless the section's 0x100
            // flag ends the chain.
            for (; points > 0 && s >= 0 && !Destroyed; s = (SectionFlags[s] & 0x100) != 0 ? -1 : Inner(s))
            {
                if (Internal[s] <= 0) continue;
                bool back = rear && s >= 1 && s <= 3;
                int[] armour = back ? Rear : Front;
                // Armour absorbs all it can first; only the rest reaches the structure.
                int taken = Mathf.Clamp(armour[s], 0, points);
                armour[s] -= taken;
                points -= taken;
                // The player is told once per section when its armour is gone.
                Mw2Cockpit cockpit;
                if (armour[s] <= 0 && IsPlayer && !_armorBreachAnnounced[s] && TryGetComponent(out cockpit))
                {
                    _armorBreachAnnounced[s] = true;
                    cockpit.ShowMessage(MekLoadout.SectionNames[s] + " armor breached", 362);
                }
                // A negative value here is overflow that passes on. Example: armour 3, internal 5
                // and 10 points leave 7 after armour, internal goes to 0, and 2 points pass inward
                // after a critical roll and the section's destruction.
                int left = Internal[s] - points;
                Internal[s] = Mathf.Max(0, left);
                RaiseNodeDamage(s, back, armour[s]);
                if (points == 0) return;
                points = Mathf.Max(0, -left);
                // Only damage that gets past the structure rolls a critical, one random slot among
                // the section's items.
                if (SectionItems != null && SectionItems[s].Count > 0)
                    Critical(s + 1, UnityEngine.Random.Range(0, SectionItems[s].Count), false, source);
                if (Internal[s] <= 0) DestroySection(s + 1, source);
            }
        }

        /// <summary>
        /// Hits every location: the head-top location 1 takes half, the other seven take full
        /// damage, and a shut-down or powered-down unit takes double. Heat is added only if the
        /// unit survives.
        /// </summary>
        public void AreaHit(float damage, float heat, Mw2MechCombat source)
        {
            if (Destroyed) return;
            if (ShutDown || PoweredDown) damage *= 2f;
            Damage(1, damage / 2f, false, source);
            for (int location = 2; location <= 8 && !Destroyed; location++) Damage(location, damage, false, source);
            if (heat != 0f) AddHeat(heat);
        }

        /// <summary>
        /// Destroys a section once: its items all go as silent criticals, then the location decides
        /// what follows. 2 and 4 take arm locations 5 and 6 with them; 3 destroys everything and
        /// kills the unit; 5 and 6 are blown off. A robot's leg survives 95 times in 100 with 1
        /// structure and 0.2 speed, and a second lost leg destroys location 3. Any other location
        /// survives 80 times in 100 and otherwise dies.
        /// </summary>
        void DestroySection(int location, Mw2MechCombat source)
        {
            int s = location - 1;
            if (Destroyed || SectionGone[s]) return;
            Internal[s] = 0;
            SectionGone[s] = true;
            if (SectionItems != null)
                for (int n = SectionItems[s].Count; n > 0 && SectionItems[s].Count > 0; n--)
                    Critical(location, 0, true, source);
            switch (location)
            {
                case 2:
                    DestroySection(5, source);
                    // The side torso is marked not gone again, so a later hit there can run
                    // DestroySection once more.
                    SectionGone[s] = false;
                    return;
                case 4:
                    DestroySection(6, source);
                    SectionGone[s] = false;
                    return;
                case 3:
                    DestroySection(5, source);
                    DestroySection(2, source);
                    DestroySection(4, source);
                    DestroySection(6, source);
                    DestroySection(1, source);
                    BlowOffSection(location);
                    Die(source);
                    return;
                case 5:
                case 6:
                    BlowOffSection(location);
                    return;
                case 7:
                case 8:
                    if (LegLost)
                    {
                        DestroySection(3, source);
                        return;
                    }
                    // Only robot types get the 95 in 100 chance; the leg keeps 1 structure point,
                    // so the next hit destroys it again.
                    if (UnityEngine.Random.Range(0, 100) < 95 && GamepieceType == 1)
                    {
                        Internal[s] = 1;
                        SectionGone[s] = false;
                        SpeedFactor = 0.2f;
                        return;
                    }
                    BlowOffSection(location);
                    SpeedFactor = 0f;
                    LegLost = true;
                    Mw2MechController controller;
                    if (GamepieceType == 1 && TryGetComponent(out controller))
                        controller.StartFall(Mathf.RoundToInt(Mw2Effects.Gauss()));
                    return;
                default:
                    // A value above 19 is 80 of 100 rolls; the section then stays with 1 structure
                    // point.
                    if (UnityEngine.Random.Range(0, 100) > 19)
                    {
                        Internal[s] = 1;
                        SectionGone[s] = false;
                        return;
                    }
                    Die(source);
                    BlowOffSection(location);
                    return;
            }
        }

        /// <summary>
        /// Finds the hit map's nodes for this section that have no ancestor in the same section,
        /// reports the loss at their average position, then for each node and its descendants turns
        /// off mesh colliders and either throws the mesh as debris or hides its renderers.
        /// Afterwards the renderer cache is reset, so ModelCentre uses only what is left.
        /// </summary>
        void BlowOffSection(int location)
        {
            Mw2HitMap map;
            if (!TryGetComponent(out map)) return;
            Mw2LodGroup lod;
            TryGetComponent(out lod);
            int s = location - 1;
            var roots = new List<Transform>();
            for (int i = 0; i < map.Nodes.Count; i++)
            {
                Transform node = map.Nodes[i];
                if (map.Sections[i] != s || node == null || !node.IsChildOf(transform)) continue;
                bool top = true;
                for (Transform p = node.parent; p != null && p != transform && top; p = p.parent)
                {
                    int k = map.Nodes.IndexOf(p);
                    if (k >= 0 && map.Sections[k] == s) top = false;
                }
                if (top) roots.Add(node);
            }
            Mw2Effects effects = Mw2Effects.Instance;
            // Not reported while the whole unit is blowing apart, which has its own view event.
            if (roots.Count > 0 && !_blowingApart)
            {
                Vector3 sum = Vector3.zero;
                foreach (Transform root in roots) sum += root.position;
                Mw2UnitView.SectionLost(this, location, sum / roots.Count);
            }
            var nodes = new List<Transform>();
            foreach (Transform root in roots) CollectNodes(root, nodes);
            foreach (Transform node in nodes)
            {
                var renderers = new List<Renderer>();
                Renderer own;
                if (node.TryGetComponent(out own)) renderers.Add(own);
                foreach (Transform child in node)
                {
                    Renderer lodRenderer;
                    if (Mw2LodGroup.IsLodChild(child) && child.TryGetComponent(out lodRenderer)) renderers.Add(lodRenderer);
                }
                foreach (Renderer renderer in renderers)
                {
                    MeshCollider meshCollider;
                    if (renderer.TryGetComponent(out meshCollider)) meshCollider.enabled = false;
                }
                MeshFilter mesh = Mw2LodGroup.NodeMesh(node, lod);
                // A part thrown as debris keeps its renderers; only parts that could not be thrown
                // are hidden.
                if (mesh != null && map.Nodes.Contains(node) && effects != null
                    && effects.ThrowPart(node, lod, Mw2LodGroup.Radius(mesh.sharedMesh), mesh.sharedMesh.bounds.center))
                    continue;
                foreach (Renderer renderer in renderers)
                {
                    if (lod != null) lod.Hide(renderer);
                    else renderer.enabled = false;
                }
            }
            _renderers = null;
        }

        /// <summary>
        /// Depth-first over the node and its children, but not into LOD children, which are handled
        /// with their parent node.
        /// </summary>
        static void CollectNodes(Transform node, List<Transform> list)
        {
            list.Add(node);
            foreach (Transform child in node)
                if (!Mw2LodGroup.IsLodChild(child)) CollectNodes(child, list);
        }

        /// <summary>
        /// Applies the item in one slot. A weapon breaks every mounted weapon with that id and
        /// takes the id out of all sections; ammunition explodes through its pool and can pass
        /// overflow into the next section; equipment changes sensors, speed, jumping, heat sinks or
        /// kills. An empty or out-of-range slot does nothing.
        /// </summary>
        void Critical(int location, int slot, bool silent, Mw2MechCombat source)
        {
            int s = location - 1;
            List<int> items = SectionItems[s];
            if (slot < 0 || slot >= items.Count) return;
            int id = items[slot];
            Autopilot.MissionTelemetry.Critical(this, location, id, silent, source);
            int type = id / 100;
            if (!silent && IsPlayer && Mw2Audio.Instance != null) Mw2Audio.Instance.Play(225, transform.position, true, 100, false);
            if (!silent && IsPlayer) CriticalVoices(id);
            if (type < 66)
            {
                foreach (MountedWeapon w in Weapons)
                    if (w.Id == id) w.Broken = true;
                foreach (List<int> list in SectionItems) list.RemoveAll(x => x == id);
                return;
            }
            if (type >= 100)
            {
                bool emptied;
                int pool;
                // Item1 is the number of rounds that blew up and Item2 the damage per round;
                // emptied reports that the pool ran out, and pool names it.
                var blast = Ammunition.Explode(id, out emptied, out pool);
                int rounds = blast.Item1;
                float perRound = blast.Item2;
                if (emptied)
                    foreach (MountedWeapon w in Weapons)
                        if (w.Pool == pool) w.State = -1;
                SyncAmmo();
                if (!silent && rounds != 0)
                {
                    if (IsPlayer && Mw2PaletteFade.Instance != null) Mw2PaletteFade.Instance.RequestHitFlash();
                    if (IsPlayer && Mw2Audio.Instance != null)
                    {
                        Mw2Audio.Instance.Play(205, transform.position, false, 100, false);
                        Mw2Audio.Instance.CriticalVoice(1);
                    }
                    Mw2Effects effects = Mw2Effects.Instance;
                    if (effects != null) effects.Spawn(7, ModelCentre, null, null, null, true);
                    // The blast hits structure directly, past the armour. Example: internal 4 with
                    // 3 rounds at 5 gives -11, so 11 points flow onward.
                    Internal[s] -= Mathf.RoundToInt(rounds * perRound);
                    if (Internal[s] < 0)
                    {
                        int overflow = -Internal[s];
                        Front[s] = Rear[s] = Internal[s] = 0;
                        DestroySection(location, source);
                        int next;
                        // Overflow goes from side torsos (2, 4) to 3, from locations 5 and 7 to 2,
                        // and from 6 and 8 to 4; the 0x100 flag or any other location stops it.
                        if ((SectionFlags[s] & 0x100) != 0) next = 0;
                        else
                        {
                            switch (location)
                            {
                                case 2:
                                case 4:
                                    next = 3; break;
                                case 5:
                                case 7:
                                    next = 2; break;
                                case 6:
                                case 8:
                                    next = 4; break;
                                default:
                                    next = 0; break;
                            }
                        }
                        if (next != 0 && !Destroyed)
                        {
                            Internal[next - 1] -= overflow;
                            if (SectionItems[next - 1].Count > 0)
                                Critical(next, UnityEngine.Random.Range(0, SectionItems[next - 1].Count), false, source);
                            if (Internal[next - 1] <= 0) DestroySection(next, source);
                        }
                    }
                    // Automatic ejection follows any blast that did damage, when the unit is still
                    // alive.
                    if (AutomaticEjection && !Destroyed) AutoEject(source);
                }
                // The item is removed only if it is still in that slot, since the criticals inside
                // may already have changed the list.
                if (slot < items.Count && items[slot] == id) items.RemoveAt(slot);
                return;
            }
            int kind = id / 10 * 10;
            switch (kind)
            {
                case 7300:
                case 7350:
                case 7400:
                case 7450:
                    if (IsPlayer) HudSensorDamage.Apply(GaugeDamage, false, n => UnityEngine.Random.Range(0, n));
                    break;
                case 7700:
                    if (IsPlayer) HudSensorDamage.Apply(GaugeDamage, true, n => UnityEngine.Random.Range(0, n));
                    break;
                case 7500:
                case 7550:
                case 7600:
                case 7650:
                case 7850:
                    SpeedFactor = Mathf.Max(0f, SpeedFactor - 0.1f);
                    break;
                case 7800:
                    SpeedFactor = Mathf.Max(0f, SpeedFactor - 0.1f);
                    Mw2MechController legs;
                    if (TryGetComponent(out legs)) legs.JumpDisabled = true;
                    break;
                case 7750:
                    Die(source);
                    break;
                case 8000:
                    HeatSinks = Math.Max(0, HeatSinks - 1);
                    break;
                case 8500:
                    Mw2MechController jets;
                    if (TryGetComponent(out jets)) jets.JumpJetHit();
                    break;
                case 9000:
                case 9500:
                    // A non-silent hit here goes on to a silent critical on a random slot in the
                    // same section, which may be this same slot, and leaves without removing the
                    // item.
                    if (!silent)
                    {
                        Critical(location, UnityEngine.Random.Range(0, items.Count), true, source);
                        return;
                    }
                    break;
            }
            // A slowed unit never drops below 0.4 speed through this path, while 0 (a lost leg)
            // stays 0. Example: 0.2 after a leg hit becomes 0.4.
            if (SpeedFactor != 0f && SpeedFactor < 0.4f) SpeedFactor = 0.4f;
            // A heat sink leaves every slot it fills; any other item leaves only this slot.
            if (kind == 8000) items.RemoveAll(x => x / 10 * 10 == 8000 && x == id);
            else if (slot < items.Count) items.RemoveAt(slot);
        }

        /// <summary>
        /// Marks the unit destroyed once and records the death. A network-remote unit dies only
        /// through NetApply, and an invulnerable player dies only in self-destruct (stage 7).
        /// Statistics are counted before Destroyed is set, while the unit still looks alive. AI is
        /// then turned off, drive power cut, unsectioned parts hidden and the death voices played.
        /// </summary>
        void Die(Mw2MechCombat source)
        {
            if (Destroyed) return;
            if (NetRemote && !_netDeath) return;
            if (IsPlayer && Mw2Options.GameOptions.Invulnerable && PowerState != 7) return;
            Autopilot.MissionTelemetry.Death(this, source);
            CountDestroyed(source);
            Destroyed = true;
            if (IsPlayer && NetGame && Mw2NetGame.Instance != null) Mw2NetGame.Instance.LocalDied(source);
            Trigger = false;
            foreach (Behaviour behaviour in GetComponents<Behaviour>())
                if (behaviour is Mw2MechAI) behaviour.enabled = false;
            Mw2MechController controller;
            if (TryGetComponent(out controller)) controller.PowerEnabled = false;
            _killer = source;
            _deathEnd = 0;
            HideUnsectionedParts();
            DestroyedVoice();
            Debug.Log("MW2: " + DisplayName + " destroyed" + (source != null ? " by " + source.DisplayName : ""));
        }

        /// <summary>
        /// Records the loss in the career statistics: a unit on the player's team also adds a wreck
        /// to salvage, the player's own death sets the ejection result, kills by the player count
        /// per side and may add the enemy robot's wreck, and units flagged 0x400 or 0x1000 count in
        /// a further per-side counter. Robots and other units use separate counters.
        /// </summary>
        void CountDestroyed(Mw2MechCombat source)
        {
            CombatCareer stats = Mw2MissionDirector.Stats;
            Mw2MechCombat player = PlayerUnit;
            if (player != null && Team == player.Team)
            {
                stats.Add(_stateFive ? 54 : 52);
                AddWreck();
            }
            if (IsPlayer) stats.Data[29] = (byte)(_stateFive && !HostileAtmosphere ? 2 : 4);
            bool robot = GamepieceType == 1;
            if (source != null && source.IsPlayer)
            {
                if (robot && Side == 1) AddWreck();
                if (robot) stats.AddBySide(Side, 11, 7, 9);
                else stats.AddBySide(Side, 72, 68, 70);
            }
            if ((UnitFlags & 0x1400) != 0)
            {
                if (robot) stats.AddBySide(Side, 34, 30, 32);
                else stats.AddBySide(Side, 78, 74, 76);
            }
        }

        /// <summary>
        /// Needs loadout bytes; sections that are gone are passed with 0x2000 added to their flags.
        /// </summary>
        void AddWreck()
        {
            if (MekBytes == null) return;
            int[] flags = new int[8];
            for (int s = 0; s < 8; s++)
                flags[s] = SectionFlags[s] | (SectionGone != null && SectionGone[s] ? 0x2000 : 0);
            IList<int>[] items = SectionItems;
            Mw2MissionDirector.Salvage.Add(MekName, MekBytes, Front, Rear, Internal, items, flags, Difficulty);
        }

        public bool BlownApart { get { return _blownApart; } }

        /// <summary>
        /// True once the death sequence has started and its end tick has passed.
        /// </summary>
        public bool DeathControlFinished { get { return Destroyed && _deathEnd != 0 && _now >= _deathEnd; } }

        /// <summary>
        /// Runs only once for a destroyed unit, blowing off all eight sections under one view
        /// event.
        /// </summary>
        public void BlowApartOnImpact()
        {
            if (!Destroyed || _blownApart) return;
            _blownApart = true;
            Mw2UnitView.BlownApart(this, Origin);
            _blowingApart = true;
            try
            {
                for (int location = 1; location <= 8; location++) BlowOffSection(location);
            }
            finally
            {
                _blowingApart = false;
            }
            if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(169, transform.position, false, 100, false);
        }

        public void Kill(Mw2MechCombat source) { Die(source); }

        /// <summary>
        /// Keeps the tick clock running after death. The first update spawns the main explosion and
        /// ends the sequence 1810 ticks (10 seconds) later; after that, each update has a 21 in 100
        /// chance of an extra blast spread randomly about the origin, 60 in 100 of them of the
        /// first kind.
        /// </summary>
        void DeathExplosions()
        {
            _clock += Time.deltaTime * 181.0;
            int now = (int)_clock;
            int dt = now - _now;
            _now = now;
            if (dt <= 0 || _deathEnd != 0 && now >= _deathEnd) return;
            // A player who ejected gets no explosions.
            if (IsPlayer && PowerState == 5) return;
            Mw2Effects effects = Mw2Effects.Instance;
            Vector3 at = Origin;
            if (_deathEnd == 0)
            {
                if (effects != null) effects.Spawn(13, at, null, null, _killer, Mw2UnitView.Died(this, at));
                _deathEnd = now + 1810;
            }
            if (UnityEngine.Random.Range(0, 100) >= 21) return;
            at.x += (int)Mw2Effects.Gauss() / 2 * 0.01f;
            at.z += (int)Mw2Effects.Gauss() / 2 * 0.01f;
            if (effects == null) return;
            int kind = UnityEngine.Random.Range(0, 100) < 60 ? 3 : 267;
            effects.Spawn(kind, at, null, null, _killer, kind != 3 || Mw2UnitView.Burst(this, at));
        }

        /// <summary>
        /// Hides every renderer the hit map places in no section, since no section loss will ever
        /// remove it.
        /// </summary>
        void HideUnsectionedParts()
        {
            Mw2HitMap map;
            if (!TryGetComponent(out map)) return;
            Mw2LodGroup lod;
            TryGetComponent(out lod);
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (map.HasOwnSection(r.transform)) continue;
                if (lod != null) lod.Hide(r);
                else r.enabled = false;
            }
            _renderers = null;
        }

        /// <summary>
        /// Ignores its own side and side 2 and compares positions at the feet; returns null when
        /// nothing is closer than the limit.
        /// </summary>
        public Mw2MechCombat NearestEnemy(float maxDistance)
        {
            Mw2MechCombat nearest = null;
            float best = maxDistance;
            foreach (Mw2MechCombat other in All)
            {
                if (other == this || other.Destroyed || other.Side == Side || other.Side == 2) continue;
                float d = Vector3.Distance(other.transform.position, transform.position);
                if (d < best)
                {
                    nearest = other;
                    best = d;
                }
            }
            return nearest;
        }

        /// <summary>
        /// For the player, any fire or numbered-group key; for an AI unit, its trigger.
        /// </summary>
        bool FireHeld { get { return IsPlayer ? _keyFire || _keyGroups0 || _keyGroups1 || _keyGroups2 : Trigger; } }

        /// <summary>
        /// Reads this frame's commands once the key map is loaded. Held keys are copied into the
        /// key fields for PlayerFireControl; one-shot commands change group assignment, selection,
        /// ejection, shutdown or ammunition right away.
        /// </summary>
        void PlayerInput()
        {
            if (!Mw2Input.Loaded) return;
            _keyFire = Mw2Input.Held(37);
            _keyGroupFire = Mw2Input.Held(39);
            _keyGroups0 = Mw2Input.Held(40);
            _keyGroups1 = Mw2Input.Held(41);
            _keyGroups2 = Mw2Input.Held(42);
            _keyCycleGroup = Mw2Input.Held(43);
            if (Mw2Input.Held(45)) _keyAlpha = true;
            if (Mw2Input.Held(44)) _keyToggle = true;
            // Each of these five commands moves the selected weapon into group 0..4 by its
            // position in the list.
            int[] groupCommands = { 176, 177, 178, 194, 196 };
            for (int g = 0; g < groupCommands.Length; g++)
                if (Mw2Input.Command(groupCommands[g]) && SelectedWeapon >= 0 && SelectedWeapon < Weapons.Count)
                    Weapons[SelectedWeapon].Group = g;
            if (Mw2Input.Held(38))
            {
                if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(274, transform.position, true, 50, false);
                // Steps the selection by plain index, skipping no weapon, and plays the click
                // sound.
                if (Weapons.Count > 0) SelectedWeapon = (Mathf.Clamp(SelectedWeapon, 0, Weapons.Count - 1) + 1) % Weapons.Count;
            }
            if (_keyCycleGroup && !_keyGroupFire) SelectNextGroup();
            if (Mw2Input.Command(83))
            {
                AutomaticEjection = !AutomaticEjection;
                Mw2Cockpit cockpit = Mw2Cockpit.Player;
                if (cockpit != null) cockpit.ShowMessage(AutomaticEjection ? "Automatic ejection ON" : "Automatic ejection OFF", 362);
            }
            if (Mw2Input.Command(87)) OverrideShutdown();
            if ((Mw2Input.Command(84) || Mw2Input.Command(85)) && PowerState != 7) ToggleManualShutdown();
            if (Mw2Input.Command(43)) JettisonAmmo();
            // Ejecting ends the frame's input, so no targeting keys are read after the unit has
            // died.
            if (Mw2Input.Command(82))
            {
                Eject();
                return;
            }
            ReadTargetKeys();
        }

        /// <summary>
        /// The first selectable weapon of the next group, in ring order over 0..13; the selection
        /// stays when no other group has one.
        /// </summary>
        void SelectNextGroup()
        {
            if (Weapons.Count == 0) return;
            int group = Weapons[Mathf.Clamp(SelectedWeapon, 0, Weapons.Count - 1)].Group;
            for (int g = (group + 1) % 14; g != group; g = (g + 1) % 14)
                for (int i = 0; i < Weapons.Count; i++)
                    if (Selectable(i) && Weapons[i].Group == g) { SelectedWeapon = i; return; }
        }

        /// <summary>
        /// Ctrl+F12 toggles an overlay for the player unit only, with heat, section armour and
        /// structure, weapon states, target values and torso twist.
        /// </summary>
        void OnGUI()
        {
            if (!IsPlayer) return;
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.F12 && Event.current.control)
            {
                ShowDebug = !ShowDebug;
                Event.current.Use();
            }
            if (!ShowDebug) return;
            var lines = new List<string>
            {
                string.Format("{0}   heat {1:0.0}{2}{3}{4}", DisplayName, Heat, Heat > 65f ? " WARNING" : "",
                    ShutDown ? "  SHUTDOWN" : "", Destroyed ? "   DESTROYED" : "")
            };
            for (int s = 0; s < 8; s++)
                lines.Add(string.Format("{0,-13} {1,3} / {2,3}  int {3,3}", MekLoadout.SectionNames[s], Front[s], Rear[s], Internal[s]));
            lines.Add("");
            foreach (MountedWeapon w in Weapons)
            {
                string state = Internal[Mathf.Max(0, w.Section)] <= 0 ? "destroyed"
                    : w.State == 1 ? "ready" : w.State == 2 ? "firing" : "recycling";
                lines.Add(string.Format("{0,-8} {1,-9} {2}", w.Def.Name, state, w.Ammo >= 0 ? string.Format("ammo {0}", w.Ammo) : ""));
            }
            if (Target != null)
            {
                lines.Add("");
                lines.Add(string.Format("Target: {0}  {1:0} m{2}", Target.DisplayName,
                    Vector3.Distance(Target.transform.position, transform.position), Target.Destroyed ? "  destroyed" : ""));
                lines.Add(string.Format("  CT {0}/{1}  head {2}/{3}", Target.Front[2], Target.Internal[2], Target.Front[0], Target.Internal[0]));
            }
            lines.Add("");
            Mw2TorsoTwist twist;
            if (TryGetComponent(out twist))
                lines.Add(string.Format("Torso twist {0:0}° (limit {1:0}°)  pitch {2:0}°", twist.Current, twist.Limit, twist.Pitch));
            lines.Add("Keys: game folder inputw.map / gamekey.map");
            var content = new GUIContent(string.Join("\n", lines));
            float height = GUI.skin.label.CalcHeight(content, 300f);
            GUI.Box(new Rect(10f, 10f, 316f, height + 12f), GUIContent.none);
            GUI.Label(new Rect(18f, 16f, 300f, height), content);
        }

        /// <summary>
        /// Works out damage from the relative speed of the two bodies; a structure involved takes
        /// it regardless of options, while the unit itself is damaged only with the landing-damage
        /// option on. CollisionDamage.Locate chooses one or two locations from the contact normal's
        /// bearing and height, heading, torso twist and both tonnages.
        /// </summary>
        public void CollisionImpact(Vector3 normal, Mw2MechCombat other, Mw2Destructible structure, Vector3 velocity, Vector3 otherVelocity)
        {
            Vector3 relative = velocity - otherVelocity;
            float damage = CollisionDamage.Amount((float)MechSphereContact.Length(relative.x, relative.y, relative.z));
            if (damage <= 0f || Destroyed) return;
            if (structure != null) structure.ApplyDamage(damage, this);
            if (!Mw2Options.GameOptions.LandingDamage) return;
            Mw2TorsoTwist twist;
            TryGetComponent(out twist);
            float bearing = Mathf.Atan2(-normal.x, -normal.z) * Mathf.Rad2Deg;
            CollisionDamage.Hit hit = CollisionDamage.Locate(damage, normal.y, bearing, transform.eulerAngles.y,
                twist != null ? twist.Current : 0f, Tons, other != null ? other.Tons : -1);
            Damage(hit.Location, hit.Damage, false, other);
            if (hit.Location2 != 0 && !Destroyed) Damage(hit.Location2, hit.Damage, false, other);
        }

        /// <summary>
        /// Takes the respawn snapshot: armour, structure, items, heat sinks, jump points, every
        /// child transform's parent and local pose, and each collider's enabled state. It has to
        /// run while the unit is intact, since NetRegenerate returns to exactly this.
        /// </summary>
        public void NetRemember()
        {
            _netFront = (int[])Front.Clone();
            _netRear = (int[])Rear.Clone();
            _netInternal = (int[])Internal.Clone();
            _netItems = SectionItems == null ? null
                : Array.ConvertAll(SectionItems, items => items == null ? new List<int>() : new List<int>(items));
            _netHeatSinks = HeatSinks;
            Mw2MechController controller;
            _netJumpMp = TryGetComponent(out controller) ? controller.JumpMp : 0;
            _netNodes.Clear();
            _netNodeSet.Clear();
            foreach (Transform node in GetComponentsInChildren<Transform>(true))
            {
                if (node == transform) continue;
                _netNodes.Add(new NetNode
                {
                    Node = node,
                    Parent = node.parent,
                    Position = node.localPosition,
                    Rotation = node.localRotation,
                    Scale = node.localScale
                });
                _netNodeSet.Add(node);
            }
            _netColliders = GetComponentsInChildren<Collider>(true);
            _netColliderEnabled = new bool[_netColliders.Length];
            for (int i = 0; i < _netColliders.Length; i++) _netColliderEnabled[i] = _netColliders[i].enabled;
        }

        /// <summary>
        /// Copies armour and structure from the packet (rear only for sections 1..3) and destroys
        /// any section that has reached 0. The low four bits of the flags carry the power stage: 2
        /// runs, 3 shuts down, 4 or 5 kill the unit, with 5 marking an ejection. _netDeath is set
        /// only around Die so that the remote death goes through.
        /// </summary>
        public void NetApply(NetPackets.UnitState s, Mw2MechCombat attacker)
        {
            for (int i = 0; i < 8; i++)
            {
                Front[i] = (int)s.Front[i];
                Internal[i] = (int)s.Internal[i];
                if (i >= 1 && i <= 3) Rear[i] = (int)s.Rear[i - 1];
                if (Internal[i] <= 0 && !SectionGone[i]) DestroySection(i + 1, attacker);
            }
            int power = s.Flags & 15;
            if (power == 2)
            {
                ShutDown = false;
                PoweredDown = false;
                Mw2MechController controller;
                if (TryGetComponent(out controller)) controller.PowerEnabled = true;
            }
            else if (power == 3)
            {
                ShutDown = true;
            }
            if ((power == 4 || power == 5) && !Destroyed)
            {
                Ejected = power == 5;
                _netDeath = true;
                Die(attacker);
                _netDeath = false;
            }
        }

        /// <summary>
        /// Each set bit queues that weapon, for the first 14 weapons only.
        /// </summary>
        public void NetFire(ushort mask)
        {
            NetFireOrders++;
            for (int i = 0; i < 14 && i < Weapons.Count; i++)
                if ((mask & (1 << i)) != 0) FireWeapon(i);
        }

        /// <summary>
        /// Starts every ready, working weapon and returns how many were started.
        /// </summary>
        public int NetFireAll()
        {
            int fired = 0;
            for (int i = 0; i < Weapons.Count; i++)
            {
                if (Weapons[i].State == 1 && Works(i))
                {
                    StartBurst(i);
                    fired++;
                }
            }
            return fired;
        }

        /// <summary>
        /// Respawns the unit from the NetRemember snapshot: restores armour, items, heat sinks and
        /// every flag and timer, reloads ammunition from the loadout bytes, takes back thrown
        /// debris and returns nodes to their parents and poses. It shows all renderers again and
        /// finishes with StartUp, so the unit powers up as if new. Without a snapshot it does
        /// nothing.
        /// </summary>
        public void NetRegenerate()
        {
            if (_netFront == null) return;
            Array.Copy(_netFront, Front, 8);
            Array.Copy(_netRear, Rear, 8);
            Array.Copy(_netInternal, Internal, 8);
            if (_netItems != null) SectionItems = Array.ConvertAll(_netItems, items => new List<int>(items));
            HeatSinks = _netHeatSinks;
            SpeedFactor = 1f;
            LegLost = false;
            Array.Clear(GaugeDamage, 0, GaugeDamage.Length);
            Array.Clear(_armorBreachAnnounced, 0, _armorBreachAnnounced.Length);
            for (int s = 0; s < 8; s++) SectionGone[s] = false;
            Destroyed = false;
            Ejected = false;
            Heat = 0f;
            _deathEnd = 0;
            _killer = null;
            ShutDown = PoweredDown = Narced = _stateFive = _overheated = _override = false;
            HeatRate = _heatThisFrame = 0f;
            foreach (MountedWeapon w in Weapons)
            {
                w.Broken = false;
                // A weapon with no pool that needs ammunition is set empty, as in Setup.
                w.State = w.Pool == 9999 && w.Def != null && w.Def.UsesAmmo ? -1 : 1;
                w.ShotsLeft = w.Timer = w.Stamp = 0;
                w.Repeat = false;
                w.LockTarget = null;
            }
            _fireRequests.Clear();
            _fireLatch = _groupFireHeld = false;
            Mw2MissionDirector director = FindAnyObjectByType<Mw2MissionDirector>();
            if (director != null) director.NetResetTeam(Team);
            if (MekBytes != null && NetWeaponTable != null)
                Ammunition = AmmoStore.Load(MekLoadout.Decode(MekBytes), NetWeaponTable);
            SyncAmmo();
            if (Mw2Effects.Instance != null) Mw2Effects.Instance.ReclaimUnitParts(_netNodeSet);
            foreach (NetNode n in _netNodes)
            {
                if (n.Node == null) continue;
                n.Node.SetParent(n.Parent, false);
                n.Node.localPosition = n.Position;
                n.Node.localRotation = n.Rotation;
                n.Node.localScale = n.Scale;
            }
            if (_netColliders != null)
                for (int i = 0; i < _netColliders.Length; i++)
                    if (_netColliders[i] != null) _netColliders[i].enabled = _netColliderEnabled[i];
            Mw2HitMap map;
            if (TryGetComponent(out map)) map.ResetDamage();
            _renderers = null;
            _centreFrame = -1;
            Mw2LodGroup lod;
            if (TryGetComponent(out lod)) lod.ShowAgain();
            else
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            Mw2MechController controller;
            if (TryGetComponent(out controller)) controller.NetResetMovement(_netJumpMp);
            StartUp();
        }

        public bool Ejected { get; private set; }
        public bool PoweringUp { get; private set; }

        /// <summary>
        /// Allowed only while running (stage 2); it stops movement, and UpdateSoundCues destroys
        /// the unit once 362 ticks (2 seconds) have passed.
        /// </summary>
        public void StartSelfDestruct()
        {
            if (Destroyed || _toneState != 2 || ShutDown || PoweredDown) return;
            _heatStamp = _now + 362;
            _toneState = 7;
            SetMobile(false);
            if (IsPlayer && Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(4, -1);
        }

        /// <summary>
        /// Destroyed units report 5 when ejected and 4 otherwise; before StartUp runs, the -1 stage
        /// reports as 0.
        /// </summary>
        public int PowerState
        {
            get
            {
                if (Destroyed) return Ejected ? 5 : 4;
                return _toneState >= 0 ? _toneState : 0;
            }
        }

        /// <summary>
        /// Player only. In a hostile atmosphere there is no ejection: a voice line plays and the
        /// unit is destroyed with the pilot aboard.
        /// </summary>
        public void Eject()
        {
            if (Destroyed || !IsPlayer) return;
            Mw2Audio audio = Mw2Audio.Instance;
            if (HostileAtmosphere)
            {
                if (audio != null) audio.Computer(32, -1);
            }
            else
            {
                Ejected = true;
                _stateFive = true;
                _toneState = 5;
                if (audio != null)
                {
                    audio.Play(214, transform.position, true, 100, false);
                    audio.Computer(12, -1);
                }
            }
            Die(this);
        }

        public void Destruct()
        {
            if (Destroyed) return;
            if (IsPlayer && Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(4, -1);
            Die(this);
        }

        /// <summary>
        /// Ejects unless the atmosphere is hostile, then destroys the unit either way; the stage
        /// becomes 5 for an ejection and 4 otherwise.
        /// </summary>
        void AutoEject(Mw2MechCombat source)
        {
            if (Destroyed) return;
            Ejected = !HostileAtmosphere;
            _stateFive = true;
            _toneState = Ejected ? 5 : 4;
            if (IsPlayer && Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(Ejected ? 12 : 32, -1);
            Die(source);
        }

        void Start() { StartUp(); }

        /// <summary>
        /// Resets to stage 0 and stops movement; the next UpdateSoundCues begins the timed
        /// power-up.
        /// </summary>
        void StartUp()
        {
            _toneState = 0;
            PoweringUp = true;
            SetMobile(false);
        }

        /// <summary>
        /// Sets a deadline with up to 362 ticks (2 seconds) of random delay added, so units do not
        /// all come up together. No sound plays for types 3 and 7; an enemy plays its sound only
        /// while the player is running.
        /// </summary>
        void BeginPowerUp(int now)
        {
            _heatStamp = MechPowerTiming.Deadline(now, UnityEngine.Random.Range(0, 362));
            _toneState = 1;
            Mw2Audio audio = Mw2Audio.Instance;
            if (audio == null || GamepieceType == 3 || GamepieceType == 7) return;
            Mw2MechCombat player = PlayerUnit;
            if (player != null && Side == 1)
            {
                if (player._toneState == 2) audio.Play(283, transform.position, false, 100, Mw2Cockpit.PlayerInCockpit);
                return;
            }
            audio.Play(268, transform.position, false, 100, !Mw2Cockpit.PlayerInCockpit);
            if (IsPlayer) audio.Computer(38, -1);
        }

        /// <summary>
        /// A linear scan of All, returning the first player unit.
        /// </summary>
        public static Mw2MechCombat PlayerUnit
        {
            get
            {
                foreach (Mw2MechCombat unit in All)
                    if (unit != null && unit.IsPlayer) return unit;
                return null;
            }
        }

        /// <summary>
        /// Drives the power stages despite its name. A self-destruct counts down to death; a
        /// shut-down unit goes to stage 3; stage 0 starts the power-up; stage 1 moves to 2, and
        /// enables movement, once the deadline passes. A later stage 3 without shutdown also
        /// returns to 2. Only the player then updates cockpit tones and tracking warnings.
        /// </summary>
        void UpdateSoundCues(int now)
        {
            if (_toneState == 7)
            {
                if (_heatStamp < now)
                {
                    if (IsPlayer && Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(4, -1);
                    Die(this);
                }
                return;
            }
            if (ShutDown || PoweredDown)
            {
                _toneState = 3;
                PoweringUp = false;
            }
            else if (_toneState == 0)
            {
                BeginPowerUp(now);
            }
            else if (_toneState == 1 && MechPowerTiming.Ready(now, _heatStamp))
            {
                _toneState = 2;
                PoweringUp = false;
                if (!ShutDown && !PoweredDown) SetMobile(true);
            }
            if (Destroyed) _toneState = 4;
            else if (!ShutDown && !PoweredDown && _toneState == 3) _toneState = 2;
            if (!IsPlayer) return;
            CockpitTones();
            TrackingWarning(now);
        }

        /// <summary>
        /// Plays the acquire and lock tones once per acquisition or lock, and a tone whenever the
        /// stage changes to 2, 0 or 4; it plays only with the player in the cockpit, but the last
        /// stage is recorded either way.
        /// </summary>
        void CockpitTones()
        {
            Mw2Audio audio = Mw2Audio.Instance;
            if (audio != null && Mw2Cockpit.PlayerInCockpit)
            {
                if (!Locked)
                {
                    _lockToned = false;
                    if (!LockAcquiring) _acquireToned = false;
                    else if (!_acquireToned && _toneState == 2)
                    {
                        _acquireToned = true;
                        audio.Play(224, transform.position, true, 31, false);
                    }
                }
                else if (!_lockToned && SelectedWeapon >= 0 && SelectedWeapon < Weapons.Count
                         && Weapons[SelectedWeapon].State == 1 && _toneState == 2)
                {
                    _lockToned = true;
                    audio.Play(275, transform.position, true, 95, false);
                }
                if (_lastToneState != _toneState)
                {
                    if (_toneState == 2) audio.Play(223, transform.position, true, 47, false);
                    else if (_toneState == 0 || _toneState == 4) audio.Play(267, transform.position, true, 100, false);
                }
            }
            _lastToneState = _toneState;
        }

        /// <summary>
        /// Checks at most once per 905 ticks (5 seconds), and plays the warning once when an AI
        /// unit within 1500 metres targets this unit in its Target or Attack state.
        /// </summary>
        void TrackingWarning(int now)
        {
            if (now < _trackWarnAt || Destroyed) return;
            _trackWarnAt = now + 905;
            foreach (Mw2MechCombat other in All)
            {
                Mw2MechAI ai;
                if (other == null || other == this || other.Destroyed || other.Target != this || !other.TryGetComponent(out ai)) continue;
                if (ai.PilotState != AiState.Target && ai.PilotState != AiState.Attack) continue;
                if (Vector3.Distance(other.transform.position, transform.position) > 1500f) continue;
                if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(278, transform.position, true, 100, false);
                return;
            }
        }

        void CriticalVoices(int id)
        {
            Mw2Audio audio = Mw2Audio.Instance;
            if (audio == null) return;
            int type = id / 100;
            if (type < 66)
            {
                int voice;
                if (type <= 3) voice = 22;
                else if (type <= 6) voice = 23;
                else if (type <= 9) voice = 24;
                else if (type == 10) voice = 25;
                else if (type == 11) voice = 26;
                else if (type <= 15) voice = 27;
                else if (type <= 19) voice = 28;
                else
                {
                    switch (type)
                    {
                        case 20: voice = 0; break;
                        case 21: voice = 29; break;
                        case 22: voice = 30; break;
                        case 23: voice = 31; break;
                        case 24: voice = 32; break;
                        case 25: voice = 33; break;
                        case 26: voice = 34; break;
                        case 27: voice = 35; break;
                        case 29: voice = 3; break;
                        default: voice = -1; break;
                    }
                }
                if (voice >= 0) audio.CriticalVoice(voice);
                audio.CriticalVoice(0);
                return;
            }
            if (type >= 100) return;
            int line;
            switch (id / 10 * 10)
            {
                case 7300:
                case 7350:
                case 7700:
                    line = 9; break;
                case 7400:
                case 7450:
                    line = 12; break;
                case 7500:
                case 7550:
                case 7650:
                    line = 11; break;
                case 7600: line = 10; break;
                case 7800: line = 8; break;
                case 7850: line = 7; break;
                case 7900: line = 6; break;
                case 8000: line = HeatSinks > 0 ? 5 : -1; break;
                case 8500: line = 4; break;
                default: line = -1; break;
            }
            if (line >= 0) audio.CriticalVoice(line);
        }

        /// <summary>
        /// The player's own death sound plays only when not ejected and in the cockpit. A lost
        /// wingman at lance position 1 or 2 of team 0 gives a lance reply, and an enemy's death
        /// plays the computer line for its type when the table has one.
        /// </summary>
        void DestroyedVoice()
        {
            if (IsPlayer && !Ejected && Mw2Cockpit.PlayerInCockpit && Mw2Audio.Instance != null)
                Mw2Audio.Instance.Play(267, transform.position, true, 100, false);
            Mw2MechCombat player = PlayerUnit;
            if (player == null || player == this || Mw2Audio.Instance == null) return;
            Mw2MechAI ai;
            if (Side == 0 && TryGetComponent(out ai) && ai.Team == 0)
            {
                foreach (Mw2MechAI mate in Mw2MechAI.LanceOf(0))
                {
                    if (mate != ai) continue;
                    int position = mate.LancePosition;
                    if (position == 1 || position == 2)
                    {
                        Mw2Audio.Instance.LanceReply(6, mate.LancePosition);
                        break;
                    }
                }
            }
            if (Side != 1) return;
            int line = SoundTables.DestroyedComputerLine(GamepieceType);
            if (line >= 0) Mw2Audio.Instance.Computer(line, -1);
        }

        /// <summary>
        /// Empties the selected weapon's pool when it has rounds and the weapon fires bursts of at
        /// least one, marking matching weapons empty first.
        /// </summary>
        public void JettisonAmmo()
        {
            int i = SelectedWeapon;
            if (i < 0 || i >= Weapons.Count) return;
            MountedWeapon w = Weapons[i];
            AmmoStore.Pool pool = Ammunition.Get(w.Pool);
            if (pool == null || w.Def.Burst < 1 || pool.Total < 1) return;
            Mw2Audio audio = Mw2Audio.Instance;
            if (audio != null)
            {
                audio.Play(167, transform.position, true, 100, false);
                audio.Play(167, transform.position, true, 100, false);
                audio.Computer(34, -1);
            }
            PoolEmpty(w.Pool);
            Ammunition.Jettison(w.Pool);
            SyncAmmo();
        }

        /// <summary>
        /// Adds 6 while destroyed, 0x10 while shut down or powered down, and 0x20 once any team has
        /// identified the unit; CheckUnit rejects 6 always and 0x10 outside reticle picks.
        /// </summary>
        public int GamepieceFlags
        {
            get
            {
                return UnitFlags | (Destroyed ? 6 : 0) | (ShutDown || PoweredDown ? 0x10 : 0) | (IdentifiedTeams != 0 ? 0x20 : 0);
            }
        }

        /// <summary>
        /// 0 nothing this frame, 1 identified now, 2 too far to identify, 3 already identified by
        /// this team.
        /// </summary>
        public int InspectStatus { get; private set; }

        public bool AutopilotNavMode
        {
            get
            {
                Mw2MechController controller;
                return TryGetComponent(out controller) && controller.Autopilot;
            }
        }

        public Mw2MissionDirector NavDirector { get { return TargetDirector; } }

        /// <summary>
        /// Looks up the director on first use and caches it.
        /// </summary>
        Mw2MissionDirector TargetDirector
        {
            get
            {
                if (_targetDirector == null) _targetDirector = FindAnyObjectByType<Mw2MissionDirector>();
                return _targetDirector;
            }
        }

        public bool HasTarget { get { return Target != null || TargetStructure != null || TargetNav >= 0; } }

        public int ConsumeInspectStatus()
        {
            int status = InspectStatus;
            InspectStatus = 0;
            return status;
        }

        public void ClearTarget()
        {
            Target = null;
            TargetStructure = null;
            TargetNav = -1;
        }

        void SetTarget(Mw2MechCombat unit, Mw2Destructible structure, int nav = -1)
        {
            Target = unit;
            TargetStructure = unit != null ? null : structure;
            TargetNav = unit != null || structure != null ? -1 : nav;
            if (TargetNav >= 0) NavTarget = TargetNav;
        }

        /// <summary>
        /// Filter bits 2, 4 or 8 rule out nav points, as does 0x100; 0x10000 needs nav flag 0x40. A
        /// nav point with type 0, with flag 1, or of another team never passes.
        /// </summary>
        bool CheckNav(int index, int filter)
        {
            Mw2MissionDirector d = TargetDirector;
            if ((filter & 14) != 0 || d == null || index < 0 || index >= d.Navs.Count) return false;
            Mw2MissionDirector.NavInfo nav = d.Navs[index];
            if (nav.Type == 0) return false;
            if ((filter & 0x10000) != 0 && (nav.Flags & 0x40) == 0) return false;
            if ((nav.Flags & 1) != 0) return false;
            if ((filter & 0x100) != 0) return false;
            return nav.Team == Team;
        }

        static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Distance from Origin in metres, found through the spherical conversion in units.
        /// </summary>
        float TargetDistance(Vector3 point)
        {
            Vector3 v = (point - Origin) / 0.01f;
            float distance;
            AiLeadPoint.Spherical(new AiLeadPoint.Vector(v.x, v.y, v.z), out _, out distance, out _, out _);
            return distance * 0.01f;
        }

        // Pilot targeting: a unit is refused when its gamepiece flags or the filter bits rule it out,
        // or when it is more than 1750 away.
        public bool PilotCanSelect(Mw2MechCombat unit)       { return CheckUnit(unit, 0); }
        public bool PilotCanSelect(Mw2Destructible structure) { return CheckStructure(structure, 0); }
        public bool PilotSelect(Mw2MechCombat unit, Mw2Destructible structure)
        {
            if (unit != null && PilotCanSelect(unit)) { SetTarget(unit, null); return true; }
            if (structure != null && PilotCanSelect(structure)) { SetTarget(null, structure); return true; }
            return false;
        }
        /// <summary>
        /// Filter bits 1, 4 or 0x10 rule out units, so filter 1 selects only nav points, 4 only
        /// structures, 2 only units, and 8 units and structures. Filter 0x20000 needs side 0 and
        /// 0x40000 side 1.
        /// </summary>
        bool CheckUnit(Mw2MechCombat c, int filter)
        {
            if ((filter & 0x15) != 0 || c == null || c == this) return false;
            int f = c.GamepieceFlags;
            // A powered-down unit (flag 0x10) is only picked at the reticle.
            if (!_reticlePick && (f & 0x10) != 0) return false;
            // A destroyed unit is never selectable, even at the reticle.
            if ((f & 6) != 0) return false;
            if ((filter & 0x10000) != 0 && (f & 0x40) == 0) return false;
            if ((filter & 0x20000) != 0 && c.Side != 0) return false;
            if ((filter & 0x40000) != 0 && c.Side != 1) return false;
            if (!_reticlePick && (f & 0x1400) == 0) return false;
            if ((f & 0x800) != 0) return false;
            // Units flagged 0x1000 can be selected at any range.
            return (f & 0x1000) != 0 || TargetDistance(c.Origin) <= 1750f;
        }
        bool CheckStructure(Mw2Destructible g, int filter)
        {
            // Filter bits 1, 2 or 0x20 rule out structures; GtFlags 4 rules a structure out
            // altogether.
            if ((filter & 0x23) != 0 || g == null) return false;
            int f = g.GtFlags;
            if ((f & 4) != 0) return false;
            if ((filter & 0x20000) != 0 && g.Side != 0) return false;
            if ((filter & 0x40000) != 0 && g.Side != 1) return false;
            if (!_reticlePick && (f & 0x1400) == 0) return false;
            if ((f & 0x800) != 0) return false;
            return (f & 0x1000) != 0 || TargetDistance(g.transform.position) <= 1750f;
        }

        // Ring order: units by gamepiece index, then structures by index, then nav points.
        List<RingEntry> TargetRing()
        {
            var list = new List<RingEntry>();
            foreach (var c in All.OrderBy(c => c.GamepieceIndex)) list.Add(new RingEntry { Unit = c, Nav = -1 });
            foreach (var g in Mw2Destructible.All.OrderBy(g => g.Index)) list.Add(new RingEntry { Structure = g, Nav = -1 });
            Mw2MissionDirector d = TargetDirector;
            if (d != null)
                for (int i = 0; i < d.Navs.Count; i++) list.Add(new RingEntry { Nav = i });
            return list;
        }
        bool CheckRingEntry(RingEntry e, int filter)
        {
            if (e.Unit != null) return CheckUnit(e.Unit, filter);
            return e.Structure != null ? CheckStructure(e.Structure, filter) : CheckNav(e.Nav, filter);
        }
        RingEntry CurrentEntry { get { return new RingEntry { Unit = Target, Structure = Target != null ? null : TargetStructure,
            Nav = Target != null || TargetStructure != null ? -1 : TargetNav }; } }

        /// <summary>
        /// Steps from the current target in the given direction and picks the first entry that
        /// passes the filter, wrapping round the ring. Direction 0, or a current target missing
        /// from the ring, searches forward from the start. When nothing passes, the target is
        /// cleared.
        /// </summary>
        public void CycleTarget(int direction, int filter)
        {
            _reticlePick = false;
            var ring = TargetRing();
            int n = ring.Count;
            RingEntry cur = CurrentEntry;
            int index = HasTarget ? ring.FindIndex(e => e.Same(cur)) : -1;
            int start, tries;
            if (direction == 0 || index < 0) { direction = 1; start = 0; tries = n; }
            else { start = index + direction; tries = n; }
            for (int i = 0; i < tries && n > 0; i++)
            {
                // The double modulo keeps the index in range for backward steps. Example: n 10,
                // start -1 gives 9.
                RingEntry e = ring[((start + i * direction) % n + n) % n];
                if (!CheckRingEntry(e, filter)) continue;
                SetTarget(e.Unit, e.Structure, e.Nav);
                // In autopilot nav mode with no nav point chosen yet, picking a target also sets
                // input 67.
                if (IsPlayer && NavTarget < 0 && AutopilotNavMode) Mw2Input.Set(67);
                return;
            }
            ClearTarget();
        }
        /// <summary>
        /// Only enemy units and structures within 1750 metres are considered; with none, or with a
        /// pick that fails validation, the previous target stays.
        /// </summary>
        public void TargetNearestEnemy()
        {
            RingEntry saved = CurrentEntry;
            _reticlePick = false;
            RingEntry? best = null;
            float bestD = float.MaxValue;
            foreach (var e in TargetRing())
            {
                const int filter = 0x00008 | 0x40000; // no nav points, enemy side only
                if (!CheckRingEntry(e, filter)) continue;
                float d = TargetDistance(e.Position(TargetDirector));
                if (d < bestD) { best = e; bestD = d; }
            }
            if (best == null || bestD > 1750f) { Restore(saved); return; }
            SetTarget(best.Value.Unit, best.Value.Structure);
            if (!ValidateTarget()) Restore(saved);
        }
        /// <summary>
        /// Casts the weapon aim ray; a hit on a hit part or a unit box picks that unit, any other
        /// hit a structure. A new pick that passes the checks replaces the target, and validation
        /// can undo it. _reticlePick is set afterwards, so the relaxed checks apply to the
        /// following validations.
        /// </summary>
        public void TargetAtReticle()
        {
            Mw2MechCombat c = null;
            Mw2Destructible g = null;
            Mw2TorsoTwist twist;
            TryGetComponent(out twist);
            Vector3 eye, aim;
            WeaponAimRay(twist, out eye, out aim);
            // The tick this frame is about to reach, so convergence keeps its clock without the
            // tick clock being advanced here.
            int now = (int)(_clock + Time.deltaTime * 181.0);
            if (RefreshAimConvergence(now, eye, aim, out Mw2ShotHit aimHit))
            {
                if (aimHit.collider.TryGetComponent(out Mw2HitPart _) || aimHit.collider is BoxCollider)
                    c = aimHit.collider.GetComponentInParent<Mw2MechCombat>();
                if (c == null) g = aimHit.collider.GetComponentInParent<Mw2Destructible>();
            }
            if ((c != null ? CheckUnit(c, 0) : g != null && CheckStructure(g, 0))
                && (c != (Target) || g != (TargetStructure) || TargetNav >= 0))
            {
                RingEntry saved = CurrentEntry;
                SetTarget(c, g);
                if (!ValidateTarget()) Restore(saved);
            }
            _reticlePick = true;
        }
        /// <summary>An invalid re-pick is silent: the previous target stays.</summary>
        void Restore(RingEntry saved) { Target = saved.Unit; TargetStructure = saved.Structure; TargetNav = saved.Nav; }

        /// <summary>
        /// Clears a target that no longer passes the checks. A nav point reached (flat distance
        /// inside its radius, outside autopilot nav mode) is marked visited and the target moves on
        /// to the next nav point. A pending inspect within 200 metres plus the target's radius
        /// identifies it for this team. Returns false only when the target was cleared.
        /// </summary>
        public bool ValidateTarget()
        {
            // A target that no longer passes the selection checks is cleared.
            bool valid = Target != null ? CheckUnit(Target, 0) : TargetStructure != null ? CheckStructure(TargetStructure, 0) :
                         TargetNav >= 0 && CheckNav(TargetNav, 0);
            if (!valid) { ClearTarget(); return false; }
            if (TargetNav >= 0)
            {
                Mw2MissionDirector d = TargetDirector;
                var nav = d.Navs[TargetNav];
                if (FlatDistance(transform.position, nav.Position) < nav.Radius && !AutopilotNavMode)
                {
                    if (d.MarkNavVisited(TargetNav, Team) && Mw2Audio.Instance != null)
                        Mw2Audio.Instance.Play(252, transform.position, true, 100, false); // nav reached
                    CycleTarget(+1, 0x01);
                }
            }
            InspectStatus = 0;
            if (_keyInspect)
            {
                _keyInspect = false;
                Mw2Input.Clear(59);
                if (Target != null || TargetStructure != null)
                {
                    // This team's bit, so each team identifies a target separately.
                    int mask = 1 << (Team & 31);
                    float dist = TargetDistance(Target != null ? Target.Origin : TargetStructure.transform.position);
                    if (Target != null)
                    {
                        if ((Target.IdentifiedTeams & mask) != 0) InspectStatus = 3;
                        else
                        {
                            float radius = Target.SphereRadius;
                            if (200f + radius <= dist) InspectStatus = 2;
                            else { InspectStatus = 1; Target.IdentifiedTeams |= mask; }
                        }
                    }
                    else
                    {
                        if ((TargetStructure.IdentifiedTeams & mask) != 0) InspectStatus = 3;
                        else if (200f + TargetStructure.Radius <= dist) InspectStatus = 2;
                        else { InspectStatus = 1; TargetStructure.IdentifiedTeams |= mask; }
                    }
                }
            }
            return true;
        }

        /// <summary>Reads this frame's targeting commands.</summary>
        void ReadTargetKeys()
        {
            if (Mw2Input.Command(62)) ClearTarget();
            _keyNextNav = Mw2Input.Held(49);
            _keyPrevNav = Mw2Input.Held(50);
            _keyNextTarget = Mw2Input.Held(52);
            _keyPrevTarget = Mw2Input.Held(53);
            _keyReticle = Mw2Input.Held(55);
            _keyFriendly = Mw2Input.Held(56);
            _keyNearestEnemy = Mw2Input.Held(57);
            _keyInspect = Mw2Input.Held(59);
        }
        /// <summary>
        /// Handles each targeting key with its filter: 0x01 nav points, 0x08 units and structures,
        /// 0x02 units only, 0x04 structures only, 0x20000 friendly and 0x10000 flagged units;
        /// direction 0 picks the first match in the ring. Each used command is cleared, and the
        /// current target is validated at the end.
        /// </summary>
        void UpdatePlayerTargeting()
        {
            if (_keyNextNav) { _keyNextNav = false; CycleTarget(+1, 0x01); Mw2Input.Clear(49); }
            if (_keyPrevNav) { _keyPrevNav = false; CycleTarget(-1, 0x01); Mw2Input.Clear(50); }
            if (Mw2Input.Held(51)) { CycleTarget(0, 0x01); Mw2Input.Clear(51); }
            if (_keyNextTarget) { _keyNextTarget = false; CycleTarget(+1, 0x08); Mw2Input.Clear(52); }
            if (_keyPrevTarget) { _keyPrevTarget = false; CycleTarget(-1, 0x08); Mw2Input.Clear(53); }
            if (Mw2Input.Held(54)) { CycleTarget(0, 0x08); Mw2Input.Clear(53); }
            if (_keyNearestEnemy) { _keyNearestEnemy = false; TargetNearestEnemy(); Mw2Input.Clear(57); }
            if (_keyFriendly) { _keyFriendly = false; CycleTarget(+1, 0x00008 | 0x20000); Mw2Input.Clear(56); }
            if (Mw2Input.Held(58)) Mw2Input.Clear(58);
            if (Mw2Input.Held(60)) { CycleTarget(+1, 0x10000 | 0x08); Mw2Input.Clear(60); }
            if (Mw2Input.Held(61)) { CycleTarget(+1, 0x04); Mw2Input.Clear(61); }
            if (Mw2Input.Held(62)) { CycleTarget(-1, 0x04); Mw2Input.Clear(62); }
            if (Mw2Input.Held(63)) { CycleTarget(0, 0x04); Mw2Input.Clear(62); }
            if (Mw2Input.Held(64)) { CycleTarget(+1, 0x02); Mw2Input.Clear(64); }
            if (Mw2Input.Held(65)) { CycleTarget(-1, 0x02); Mw2Input.Clear(65); }
            if (Mw2Input.Held(66)) { CycleTarget(0, 0x02); Mw2Input.Clear(65); }
            if (_keyReticle) { _keyReticle = false; TargetAtReticle(); Mw2Input.Clear(55); }
            if (HasTarget) ValidateTarget();
        }

        /// <summary>0-based sections, in the order of MekLoadout.SectionNames.</summary>
        public enum Section { CenterTorso = 2, LeftArm = 5 }

        /// <summary>HUD gauge numbers: 22 is the speed window's (Mw2Cockpit WindowWithMode(9, 22)).</summary>
        public enum Gauge { Speedo = 22 }

        /// <summary>PowerState values: 0 is the first stage of powering up, set by StartUp.</summary>
        public enum Power { Gyros = 0 }

        /// <summary>
        /// One mounted weapon with its burst state. State is 1 ready, 2 firing, 3 recycling, or -1
        /// empty for good until a respawn; Timer counts ticks into the burst, Stamp is when
        /// recycling began, Pool 9999 means no pool, and Ammo -1 means none needed.
        /// </summary>
        [Serializable]
        public class MountedWeapon
        {
            public WeaponDef Def;
            public int Section;
            public int Ammo;
            public int Group;
            [NonSerialized] public int Stamp;
            [NonSerialized] public int Timer;
            [NonSerialized] public int ShotsLeft;
            public int Id;
            public bool Broken;
            [NonSerialized] public bool Repeat;
            [NonSerialized] public Mw2MechCombat LockTarget;
            public int Pool = 9999;
            public int HudGauge = -1;
            [NonSerialized] public int State = 1;
        }

        /// <summary>
        /// One entry in the target ring; exactly one of a unit, a structure or a nav index (Nav -1
        /// when unused) is set, and Same compares all three.
        /// </summary>
        struct RingEntry
        {
            public Mw2MechCombat Unit;
            public Mw2Destructible Structure;
            public int Nav;

            public bool Same(RingEntry o)
            {
                return Unit == o.Unit && Structure == o.Structure && Nav == o.Nav;
            }

            public Vector3 Position(Mw2MissionDirector d)
            {
                if (Unit != null) return Unit.Origin;
                return Structure != null ? Structure.transform.position : d.Navs[Nav].Position;
            }
        }

        /// <summary>
        /// The saved parent and local pose of one child transform, used to put blown-off parts back
        /// on respawn.
        /// </summary>
        struct NetNode
        {
            public Transform Node;
            public Transform Parent;
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;
        }
    }
}
