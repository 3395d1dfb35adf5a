using System;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// The player's body under control: gait, jump jets, facing turn, and the
    /// keyboard movement model.
    ///
    /// One game tick is 1/181 s. Walking MP comes from the MEK resource
    /// (MEK[1]), jump MP from MEK[2]. Keyboard input is read through
    /// Mw2Input: throttle, turn, reverse, jump keys, feet-to-torso, MASC
    /// and autopilot. One jump jet is lost per jet hit.
    /// </summary>
    [RequireComponent(typeof(Mw2MechAnimator))]
    public class Mw2MechController : MonoBehaviour
    {
        /// <summary>Walking MP; 10.74 km/h per point. MEK[1].</summary>
        [Tooltip("Walking MP from the MEK resource (MEK[1]); max speed = MP * 10.74 km/h.")]
        public int WalkingMp = 3;

        /// <summary>Reads the player's keyboard controls.</summary>
        public bool KeyboardControl = true;

        /// <summary>Primary generator operating; false while reactor damage shuts the power systems down.</summary>
        [NonSerialized]
        public bool PowerEnabled = true;

        /// <summary>Jump MP from MEK[2]; zero means no jump jets.</summary>
        [Tooltip("Jump MP from MEK[2]; zero means no jump jets.")]
        public int JumpMp;

        /// <summary>Move the main camera so the mech stays at its starting offset.</summary>
        [Tooltip("Keep the main camera at its starting offset from the mech.")]
        public bool FollowCamera = true;

        /// <summary>
        /// Collision sphere radius in metres (mech +0xe1c). For models with an
        /// MGEO resource this is MGEO[6]; the mesh bounds radius only stands
        /// in for models without one.
        /// </summary>
        [Header("Collision (mercsw.dll 0x10034470)")]
        [Tooltip("Collision sphere radius in metres: MGEO[6], mech +0xe1c; bounds fallback only for models without MGEO.")]
        public float CollisionRadius = 5f;

        /// <summary>Height of the movement ray above the feet, metres.</summary>
        [Tooltip("Height of the movement ray above the feet, metres.")]
        public float ProbeHeight = 3f;

        /// <summary>Walls stop horizontal motion and ground comes from a downward probe.</summary>
        public bool Collisions = true;

        /// <summary>Mission gravity from PLNT, units/tick squared.</summary>
        [Tooltip("Mission gravity from PLNT, units/tick squared.")]
        public float PlanetGravity = 0.0296f;

        // --- controls ---
        [Range(0f, 1f)]
        public float Throttle;          // MEK[8]
        [Range(-1f, 1f)]
        public float Turn;              // MEK[16]
        public bool Reverse;            // key 0x30
        public bool Jump;               // MEK[29]
        public bool JumpForward;        // MEK[32]
        public bool JumpBackward;       // MEK[33]
        public bool JumpLeft;           // MEK[30]
        public bool JumpRight;          // MEK[31]

        /// <summary>MASC equipment (MEK section slot 7000..7049).</summary>
        [Tooltip("MASC equipment (MEK section slot 7000..7049).")]
        public bool HasMasc;
        /// <summary>
        /// Key 0x6E toggles it; once per 181-tick second with the feet on the
        /// ground and no jump held, a 1-in-60 check overheats: 50% of current
        /// heat added, MASC off.
        /// </summary>
        public bool MascActive;
        private int _lastMascCheck;

        /// <summary>Jump fuel for the HUD, or -2 when the jets are out of use.</summary>
        public int HudJetFuel => !JumpDisabled && JumpMp > 0 ? JumpFuel : -2;

        // Defeat state (mech +0x55): sticky collapse plus the forward lean.
        private readonly MechFall _fall = new MechFall();

        [Header("Read-only")]
        public float SpeedKph;
        public float HeadingDeg;
        public int AnimState;
        public int AnimGait;
        public int JumpFuel;
        public bool Airborne;
        [NonSerialized]
        public bool JumpDisabled;
        /// <summary>Current vertical velocity in physics units per tick.</summary>
        public float VerticalSpeedUnits;
        public int HudSpeedKph;
        public float AltitudeUnits;

        /// <summary>Velocity before this tick's collision handling.</summary>
        public Vector3 ImpactVelocity => _preCollisionVelocity;

        public void NetSetPose(int x, int y, int z, float heading)
        {
            if (_motion == null)
            {
                // Net positions are in hundredths of a metre. For example, 1234 places the mech at
                // 12.34 m.
                transform.position = new Vector3(x, y, z) * 0.01f;
                transform.rotation = Quaternion.Euler(0f, heading, 0f);
                return;
            }
            _motion.X = x; _motion.Y = y; _motion.Z = z; _motion.Heading = heading;
            transform.position = new Vector3(x, y, z) * 0.01f;
            transform.rotation = Quaternion.Euler(0f, heading, 0f);
        }

        public Vector3 PhysicsVelocityUnits => _motion == null
            ? Vector3.zero
            : new Vector3(_motion.VelX, _motion.VelY, _motion.VelZ);

        /// <summary>Current throttle of the motion model, truncated.</summary>
        public int PowerHumPitch => _motion == null ? 0 : (int)_motion.Throttle.Current;

        /// <summary>Jump jet consumed by a hit, never below zero.</summary>
        public void JumpJetHit()
        {
            // Jump MP never goes below zero. The motion model's copy follows it.
            if (JumpMp > 0) JumpMp--;
            if (_motion != null) _motion.JumpMp = JumpMp;
        }

        internal void NetResetMovement(int jumpMp)
        {
            JumpMp = jumpMp;
            JumpDisabled = false;
            MascActive = false;
            Throttle = Turn = 0f;
            Reverse = Jump = JumpForward = JumpBackward = JumpLeft = JumpRight = false;
            _fall.Falling = _fall.Down = false;
            _fall.Angle = _fall.Rate = _fall.Pitch = 0f;
            _flightPitch = 0f;

            Vector3 position = transform.position;
            float heading = transform.eulerAngles.y;
            // The motion model is rebuilt at the current tick count with the reset jump MP.
            // Position is taken from the transform in hundredths of a metre, and heading is kept.
            _motion = new MechMotion(WalkingMp, (int)_clock, JumpMp)
            {
                Gravity = PlanetGravity,
                X = position.x / 0.01f,
                Y = position.y / 0.01f,
                Z = position.z / 0.01f,
                Heading = heading,
            };
            JumpFuel = _motion.JumpFuel;
            transform.rotation = Quaternion.Euler(0f, heading, 0f);
        }

        private Mw2MechAnimator _animator;
        private MechMotion _motion;
        private float _groundUnits;   // platform under the feet, for landing damage
        private double _clock;        // ticks; one game tick is 1/181 s
        private int _now;
        private Transform _camera;
        private Vector3 _cameraOffset;
        private AudioSource _jetSound;
        private Vector3 _wallNormal;
        private Mw2MechCombat _wallUnit;
        private Mw2Destructible _wallStructure;
        private bool _wallHit;
        private bool _wallHitUnit;
        private bool _bumped;
        private Mw2MechCombat _contactUnit;
        private int _contactFrame = -1;
        private Vector3 _preCollisionVelocity;
        private string _cheatKeys = "";
        private bool _cheatJets;
        private bool _cheatInfiniteFuel;
        private int _jumpMpBeforeCheat;
        private float _flightPitch;

        public float GroundUnits => _groundUnits;

        private void Start()
        {
            if (FollowCamera && Camera.main != null)
            {
                _camera = Camera.main.transform;
                _cameraOffset = _camera.position - transform.position;
            }
            _animator = GetComponent<Mw2MechAnimator>();
            // The animator is ticked from here, on this controller's clock.
            _animator.ExternalClock = true;
            _motion = new MechMotion(WalkingMp, 0, JumpMp);
            _motion.Gravity = PlanetGravity;
            Vector3 start = transform.position;
            _motion.X = start.x / 0.01f;
            _motion.Y = start.y / 0.01f;
            _motion.Z = start.z / 0.01f;
            _motion.Heading = transform.eulerAngles.y;
        }

        private void Update()
        {
            // Cheats are read only for the player's mech.
            if (KeyboardControl && TryGetComponent<Mw2MechCombat>(out var cheatCombat) && cheatCombat.IsPlayer) ReadCheats();
            if (KeyboardControl && PowerEnabled) ReadKeyboard();
            else if (!PowerEnabled && KeyboardControl && Mw2Input.Loaded)
            {
                // With power off, the throttle input is zeroed every frame while power stays off.
                Mw2Input.SetFloat(8, 0);
                Mw2Input.Set(36);
                Mw2Input.Clear(48);
            }
            if (!PowerEnabled) { Throttle = 0; Turn = 0; Jump = JumpForward = JumpBackward = JumpLeft = JumpRight = false; }

            // Fractional ticks build up in _clock, and dt counts only the whole ticks crossed
            // since the last step. At 60 fps one frame adds about 3.017 ticks, so dt is usually 3
            // and is 4 about once a second. A frame that crosses no tick boundary returns here,
            // before any input reaches the motion model.
            _clock += Time.deltaTime * 181.0; // 181 ticks per second
            int now = (int)_clock;
            int dt = now - _now;
            if (dt <= 0) return;
            _now = now;

            // Inputs land before the animator ticks so the jump starts the
            // frame the key goes down.
            _motion.FeetToTorso = _feetToTorso;
            _motion.ManualControl = KeyboardControl;
            if (!_feetToTorso) _motion.TurnTargetOverride = null;
            _motion.ThrottleInput = Throttle;
            _motion.TurnInput = Turn;
            _motion.Reverse = Reverse;
            _motion.JumpInput = Jump;
            _motion.JumpForward = JumpForward;
            _motion.JumpBackward = JumpBackward;
            _motion.JumpLeft = JumpLeft;
            _motion.JumpRight = JumpRight;
            // MASC reaches the motion model only when equipped and powered.
            _motion.MascActive = MascActive && HasMasc && PowerEnabled;
            if (TryGetComponent<Mw2MechCombat>(out var speedLimiter)) _motion.ThrottleScale = speedLimiter.SpeedFactor;
            // Applied after JumpInput is set, so disabled jets override the key.
            if (JumpDisabled) _motion.JumpInput = false;

            float oldX = _motion.X, oldY = _motion.Y, oldZ = _motion.Z;
            bool wasAirborne = _motion.Airborne;
            int oldJumpFuel = _motion.JumpFuel;
            _motion.Step(now, dt, _animator.CurrentState, _animator.FootContact);
            // Peers read this velocity in FindUnitContact and ApplyImpact. It must be captured
            // after Step and before Collide rewrites the velocity. _contactFrame marks it as
            // belonging to this frame.
            _preCollisionVelocity = new Vector3(_motion.VelX, _motion.VelY, _motion.VelZ);
            _contactUnit = null;
            _contactFrame = Time.frameCount;

            float incomingSpeed = (float)MechSphereContact.Length(_preCollisionVelocity.x, _preCollisionVelocity.y, _preCollisionVelocity.z);

            // A fallen mech does not move.
            if (_fall.Frozen) { _motion.X = oldX; _motion.Y = oldY; _motion.Z = oldZ; }

            float velYBeforeCollision = _motion.VelY;
            // The check uses the fuel from before the step, so the tick that burns the last fuel
            // still counts as jetting.
            bool jetting = JumpMp > 0 && _motion.JumpInput && oldJumpFuel > 0;
            Mw2Audio audio = Mw2Audio.Instance;
            if (jetting && audio != null)
            {
                if (_jetSound == null) _jetSound = audio.StartLoop(243, transform);
                _jetSound.volume = Mw2Cockpit.PlayerInCockpit ? 0.5f : 1f;
                // Fuel dropping below 452 plays the warning once.
                if (KeyboardControl && oldJumpFuel > 452 && _motion.JumpFuel < 452) audio.Play(242, transform.position, true, 100, false);
            }
            else if (_jetSound != null)
            {
                _jetSound.Stop();
                Destroy(_jetSound);
                _jetSound = null;
            }

            // MASC reliability check, player mech only, once per 181 ticks
            // while the feet are on the ground and no jump is held.
            if (KeyboardControl && _motion.MascActive && _animator.FootContact && PowerEnabled)
            {
                // Checks happen only when more than 181 ticks have passed since the last one.
                // Random.Range(0, 60) on ints returns 0..59, so matching 12 is a 1-in-60 chance.
                if ((JumpMp <= 0 || !_motion.JumpInput) && now - _lastMascCheck > 181)
                {
                    _lastMascCheck = now;
                    if (UnityEngine.Random.Range(0, 60) == 12
                        && TryGetComponent<Mw2MechCombat>(out var mascCombat)
                        && !mascCombat.Destroyed)
                    {
                        // Half the current heat is added and MASC shuts off.
                        mascCombat.AddHeat(mascCombat.Heat * 0.5f);
                        MascActive = false;
                        if (Mw2Audio.Instance != null) Mw2Audio.Instance.Play(218, transform.position, true, 100, false);
                        if (TryGetComponent<Mw2Cockpit>(out var cockpit)) cockpit.ShowMessage("MASC malfunction.", 362);
                        else Debug.LogWarning("MASC malfunction.", this);
                    }
                }
            }

            // A frozen fall takes no landing damage. With collisions off, the mech lands on the
            // plane at height zero.
            float landingDamage = _fall.Frozen ? 0f : Collisions ? Collide(oldX, oldY, oldZ) : _motion.LandAt(0);
            GamepieceAltitude(oldY);
            // A destroyed mech that lands hard or runs into something is
            // blown apart instead of playing the landing sound.
            bool destroyedUnit = TryGetComponent<Mw2MechCombat>(out var impactCombat) && impactCombat.Destroyed;
            // A hard landing needs the mech airborne before this tick, grounded after it, and
            // falling faster than 5.384613 units per tick. Falls up to 16.15384 units per tick
            // pick one sound, and faster falls pick the other.
            bool hardFlatLanding = wasAirborne && !_motion.Airborne && velYBeforeCollision < -5.384613f;
            bool deadLanding = hardFlatLanding && destroyedUnit;
            bool deadImpactContact = Collisions && !_fall.Frozen && _wallHit && destroyedUnit;
            if (hardFlatLanding && !deadLanding && audio != null) audio.Play(velYBeforeCollision >= -16.15384f ? 251 : 250, transform.position, false, 100, Mw2Cockpit.PlayerInCockpit);
            // Wall bumps sound only for the player's mech.
            if (KeyboardControl) WallBump(audio, incomingSpeed);
            if (_wallHit && TryGetComponent<Mw2MechCombat>(out var wallDamage)) ApplyImpact(wallDamage);
            if (TryGetComponent<Mw2MechCombat>(out var thrust))
            {
                thrust.AddJumpHeat(_motion.GeneratedJumpHeat);
                if (landingDamage > 0) thrust.ApplyLandingDamage(landingDamage);
            }

            // Once a destroyed mech's death control is finished, the animator
            // keeps its last targets and the gait sounds stop.
            bool animate = !destroyedUnit || !impactCombat.DeathControlFinished;
            if (animate)
            {
                _animator.TargetState = _motion.AnimTarget;
                _animator.Gait = _motion.AnimGait;
            }
            // The animator ticks every step, even while its targets are held.
            _animator.Tick(now);
            if (animate) GaitSounds(audio);
            // The transform follows the resolved motion position, after collision and altitude
            // handling.
            transform.position = new Vector3(_motion.X, _motion.Y, _motion.Z) * 0.01f;
            if (deadLanding || deadImpactContact)
                impactCombat.BlowApartOnImpact();
            // Defeat lean across the frame.
            if (_fall.Falling)
            {
                bool onFeet = MechFall.Grounded(!_motion.Airborne, _motion.Y - _groundUnits);
                _fall.Step(dt, onFeet, onFeet && ThingTouchesGround());
            }
            // Pitch is the fall lean plus the flight pitch. Yaw comes from the motion heading
            // only.
            transform.rotation = Quaternion.Euler(_fall.Pitch + _flightPitch, _motion.Heading, 0f);
            if (TryGetComponent<Mw2MechCombat>(out var convergence)) convergence.UpdatePlayerConvergence(now);

            SpeedKph = _motion.SpeedKph;
            HeadingDeg = _motion.Heading;
            AnimState = _animator.CurrentState;
            AnimGait = _motion.AnimGait;
            JumpFuel = _motion.JumpFuel;
            Airborne = _motion.Airborne;
            VerticalSpeedUnits = _motion.VelY;
            HudSpeedKph = _motion.HudSpeedKph;
            AltitudeUnits = _motion.Y;
        }

        private void ReadCheats()
        {
            // All three modifiers must be held, with no window or menu open. Releasing any of them
            // clears the typed letters.
            if ((!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
                || (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
                || (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
                || Mw2Input.WindowOpen || Mw2Input.MenuMode || _motion == null)
            {
                _cheatKeys = "";
                return;
            }

            // Unity's KeyCode values 97..122 are the letters A..Z. Subtracting 32 gives the
            // uppercase character.
            for (int key = 97; key <= 122; key++)
            {
                if (!Input.GetKeyDown((KeyCode)key)) continue;
                _cheatKeys += (char)(key - 32);
                // Only the last two letters are kept. For example, typing X, I, N leaves "IN".
                if (_cheatKeys.Length > 2) _cheatKeys = _cheatKeys.Substring(_cheatKeys.Length - 2);
                if (_cheatKeys == "IN")
                {
                    _cheatJets = !_cheatJets;
                    // The jump MP is saved when jets are switched on, and restored when they are
                    // switched off. Switched on, it is at least 6.
                    if (_cheatJets) _jumpMpBeforeCheat = JumpMp;
                    JumpMp = _cheatJets ? Mathf.Max(6, JumpMp) : _jumpMpBeforeCheat;
                    _motion.SetJumpMp(JumpMp);
                    ShowCheatMessage(_cheatJets ? "Jump jets enabled" : "Jump jets restored");
                    _cheatKeys = "";
                }
                else if (_cheatKeys == "CR")
                {
                    _cheatInfiniteFuel = !_cheatInfiniteFuel;
                    _motion.SetInfiniteJumpFuel(_cheatInfiniteFuel);
                    ShowCheatMessage(_cheatInfiniteFuel ? "Infinite jump fuel enabled" : "Infinite jump fuel disabled");
                    _cheatKeys = "";
                }
            }
        }

        private void ShowCheatMessage(string message)
        {
            if (TryGetComponent<Mw2Cockpit>(out var cockpit)) cockpit.ShowMessage(message, 362);
        }

        /// <summary>
        /// Vertical handling by gamepiece type:
        /// - type 2 is held on the ground (Y = 0);
        /// - type 8 follows the throttle in altitude, limited to 300 units
        ///   per tick, while the flight pitch leans one degree per tick
        ///   toward +-10 degrees in the direction of the climb.
        /// Types 2 and 8 may turn 180 degrees, all others 90.
        /// </summary>
        private void GamepieceAltitude(float oldFeet)
        {
            if (!TryGetComponent<Mw2MechCombat>(out var self)) return;
            // OriginHeight is in metres and is converted to units. Altitude is measured at the
            // origin, not at the feet.
            float originFeet = self.OriginHeight / 0.01f;
            // The turn limit is set before the frozen check, so it applies even while fallen.
            _motion.TurnLimit = self.GamepieceType == 2 || self.GamepieceType == 8 ? 180f : 90f;
            if (_fall.Frozen) return;
            if (self.GamepieceType == 2) { _motion.Y = 0; return; }
            if (self.GamepieceType != 8) return;

            float oldAlt = oldFeet + originFeet;
            float newAlt = _motion.Y + originFeet;
            // Throttle was set to the input times 64, so Throttle / 64 gives the same scale as
            // Mw2Input.Float(8).
            float throttle64 = KeyboardControl && Mw2Input.Loaded ? Mw2Input.Float(8) : Throttle / 64f;
            // newAlt / 2 / 0.015625 equals newAlt * 32, so limited = newAlt * (1 - 32 *
            // throttle64). For example, with throttle64 = 0.015625 and newAlt = 1000, limited is
            // 500.
            float limited = newAlt - throttle64 * (newAlt / 2f / 0.015625f);
            float alt = oldAlt - limited;
            // The change is capped at 300 units from the old altitude. For example, with oldAlt
            // 1000 and limited 1500, alt is -500 and limited becomes 1300.
            if (Mathf.Abs(alt) > 300f) limited = oldAlt - (Mathf.Abs(alt) < 1E-07f ? 0f : Mathf.Sign(alt)) * 300f;
            _motion.Y = limited - originFeet;
            // The pitch moves one degree on each call, which is each Update that advances at least
            // one tick. It heads toward +10 when alt > 0, -10 when alt < 0, and 0 when level.
            float direction = alt == 0f ? 0f : (alt > 0f ? 10f : -10f);
            float adjust = _flightPitch - direction;
            if (adjust != 0f) _flightPitch -= Mathf.Abs(adjust) < 1E-07f ? 0f : Mathf.Sign(adjust);
        }

        /// <summary>
        /// Called when this mech is knocked over: mech +0x55 := normal, then
        /// the per-tick servo rolls it over.
        /// </summary>
        public void StartFall(int normal) => _fall.Start(normal);

        /// <summary>Defeat servo holds the frame; creep and collision are frozen.</summary>
        public bool FallenOver => _fall.Frozen;

        /// <summary>Defeat sticky state (mech +0x55), held or still rolling.</summary>
        public bool FallingOver => _fall.Falling;

        /// <summary>Forward lean of the body, degrees past vertical.</summary>
        public float BodyPitch => _fall.Pitch + _flightPitch;

        /// <summary>
        /// Aim frame: the body rotation while falling, else the heading alone.
        /// </summary>
        public Quaternion AimFrame => _fall.Falling ? transform.rotation
            : Quaternion.Euler(0f, _motion != null ? _motion.Heading : transform.eulerAngles.y, 0f);

        /// <summary>
        /// A node touches the ground when its centre, lowered by half its
        /// model radius, is no higher than the ground below it; the torso
        /// pivot's first child and the pitch node are checked.
        /// </summary>
        private bool ThingTouchesGround()
        {
            if (!TryGetComponent(out Mw2TorsoTwist twist)) return false;
            TryGetComponent(out Mw2LodGroup lods);
            Transform first = twist.Pivot != null && twist.Pivot.childCount > 0 ? twist.Pivot.GetChild(0) : null;
            return Touches(first, lods) || Touches(twist.PitchNode, lods);
        }

        private static bool Touches(Transform node, Mw2LodGroup lods)
        {
            if (node == null) return false;
            float radius = ModelRadius(node, lods);
            Vector3 centre = node.position;
            // A node counts as touching when its centre, lowered by half its mesh radius, is at or
            // below the ground there.
            centre.y -= radius / 2f;
            return centre.y <= Mw2Ground.Height(centre);
        }

        private static float ModelRadius(Transform node, Mw2LodGroup lods)
        {
            MeshFilter filter = Mw2LodGroup.NodeMesh(node, lods);
            return filter != null ? Mw2LodGroup.Radius(filter.sharedMesh) : 0f;
        }

        private void OnDisable()
        {
            if (_jetSound == null) return;
            _jetSound.Stop();
            Destroy(_jetSound);
            _jetSound = null;
        }

        private int _lastGaitSound = -2;

        private void GaitSounds(Mw2Audio audio)
        {
            bool cockpit = Mw2Cockpit.PlayerInCockpit;
            // The animator picks the footstep sound for the player's mech.
            int step = KeyboardControl ? _animator.StepSound : 282;
            if (_animator.TakeFootstep() && step > 0 && audio != null)
                audio.Play(step, transform.position, false, 100, cockpit);

            // Gait transition sounds from the gait sound table.
            if (!KeyboardControl || audio == null) return;
            int gait = _animator.CurrentState;
            int target = _animator.RequestedState;
            // A transition sound plays once when the gait starts moving toward a new target. A
            // closing sound plays when it arrives. -2 means no transition is pending.
            if (gait != target && gait != _lastGaitSound || gait == target && _lastGaitSound != -2)
            {
                int[] table = audio.Tables?.GaitSounds;
                // For example, gait 1 with target 2 gives index 1 + 8 + 2 = 11. Returning to gait
                // 0 from 2 uses index 1.
                int index = gait == 0 && _lastGaitSound == 2 ? 1 : 1 + (gait + 1) * 4 + target;
                if (table != null && index >= 0 && index < table.Length && table[index] != -1)
                    audio.Play(table[index], transform.position, false, 100, cockpit);
                _lastGaitSound = gait == target ? -2 : gait;
            }

            // Torso servo sweeping in the cockpit.
            if (cockpit && TryGetComponent<Mw2TorsoTwist>(out var twist) && Mathf.Abs(twist.Target - twist.Current) > 2f)
                audio.Play(341, transform.position, false, 100, true);
        }

        private void ApplyImpact(Mw2MechCombat self)
        {
            // In a network game, contact with a unit whose normal is within 30 degrees of vertical
            // makes no impact here.
            if (Mw2MechCombat.NetGame && _wallUnit != null && _wallNormal.y > 0.866f) return;
            // The other mech's velocity before its own collision handling is
            // passed along with ours.
            var pre = Vector3.zero;
            if (_wallUnit != null && _wallUnit.TryGetComponent<Mw2MechController>(out var peer))
                pre = peer._preCollisionVelocity;
            self.CollisionImpact(_wallNormal, _wallUnit, _wallStructure, _preCollisionVelocity, pre);
        }

        /// <summary>
        /// Player-only bump sound on the first tick touching a wall; speed
        /// above 2 plays it at volume 200*min(speed,150)/150.
        /// </summary>
        private void WallBump(Mw2Audio audio, float speed)
        {
            if (!_wallHit)
            {
                _bumped = false;
                return;
            }
            // The bump plays once per continuous contact. _bumped resets on the first tick without
            // a wall hit.
            if (_bumped || !Mw2Cockpit.PlayerInCockpit) return;
            _bumped = true;
            if (speed > 2f && _wallUnit != null && Mw2MechCombat.NetGame && Mw2NetGame.Instance != null)
                Mw2NetGame.Instance.SendCollision(_wallUnit, _wallNormal, _preCollisionVelocity);
            if (speed <= 2f || audio == null) return;
            // For example, speed 75 gives volume 100, and any speed of 150 or more gives 200.
            audio.Play(_wallHitUnit ? 261 : 250, transform.position, true,
                (int)(200f * Mathf.Min(speed, 150f) / 150f), false);
        }

        /// <summary>
        /// Wall collisions and platform elevation after the motion tick: the
        /// horizontal move is retried along the wall with whatever remains
        /// across the surface normal, then the spot height considers
        /// platforms between the old and new feet height. Returns the landing
        /// velocity actually zeroed, for damage.
        /// </summary>
        private float Collide(float oldX, float oldY, float oldZ)
        {
            _wallHit = false;
            _wallHitUnit = false;
            _wallUnit = null;
            _wallStructure = null;
            bool unitContact = CollideUnits();
            // The ray starts at the old horizontal position, at the new feet height plus
            // ProbeHeight.
            Vector3 origin = new Vector3(oldX * 0.01f, _motion.Y * 0.01f + ProbeHeight, oldZ * 0.01f);
            Vector3 move = new Vector3((_motion.X - oldX) * 0.01f, 0, (_motion.Z - oldZ) * 0.01f);
            float dist = move.magnitude;
            // Unit contact skips the wall ray for this tick. The ray reaches a full radius past
            // the move, so a wall inside the radius ahead still stops the mech.
            if (!unitContact && dist > 1e-5f && Physics.Raycast(origin, move / dist, out RaycastHit wall, dist + CollisionRadius, 1073741823, QueryTriggerInteraction.Ignore))
            {
                Vector3 n = new Vector3(wall.normal.x, 0, wall.normal.z); // horizontal component of the normal
                // A hit whose normal has almost no horizontal part, such as floor or ceiling, is
                // not treated as a wall.
                if (n.sqrMagnitude > 1e-6f)
                {
                    _wallHit = true;
                    var hitUnit = wall.collider.GetComponentInParent<Mw2MechCombat>();
                    _wallHitUnit = hitUnit != null;
                    _wallUnit = hitUnit;
                    _wallStructure = wall.collider.GetComponentInParent<Mw2Destructible>();
                    _wallNormal = wall.normal;
                    // Running into a destroyed mech blows it apart.
                    if (hitUnit != null && hitUnit.Destroyed) hitUnit.BlowApartOnImpact();
                    n.Normalize();
                    // Project the blocked remainder along the wall.
                    float advance = Mathf.Max(0f, wall.distance - CollisionRadius);
                    Vector3 fwd = move / dist;
                    Vector3 rest = move - Vector3.Dot(move, n) * n;
                    Vector3 point = origin + fwd * advance + rest * (1f - advance / dist);
                    // If the slide is blocked too, the mech stops at the advanced point.
                    if (Physics.Raycast(origin + fwd * advance, rest.normalized, out var followUp, rest.magnitude + CollisionRadius, 1073741823, QueryTriggerInteraction.Ignore))
                        point = origin + fwd * advance;
                    _motion.X = point.x / 0.01f;
                    _motion.Z = point.z / 0.01f;
                    // Kill the into-wall velocity so motion cannot build into it across ticks.
                    Vector3 v = new Vector3(_motion.VelX, 0, _motion.VelZ);
                    v -= Vector3.Dot(v, n) * n;
                    _motion.VelX = v.x;
                    _motion.VelZ = v.z;
                }
            }
            float feetY = _motion.Y * 0.01f;
            float groundY = Mw2Ground.Height(new Vector3(_motion.X * 0.01f, feetY, _motion.Z * 0.01f));
            float oldFeet = oldY * 0.01f;
            // Walkable platforms between the old and the new feet height
            // raise the ground.
            if (oldFeet >= feetY - 0.01f)
            {
                // The ray starts half a metre above the old feet and is at least 1 m long. This
                // covers the whole drop plus margin, and still covers a level step.
                var from = new Vector3(_motion.X * 0.01f, oldFeet + 0.5f, _motion.Z * 0.01f);
                float length = Mathf.Max(1f, oldFeet - feetY + 1f);
                foreach (var hit in Physics.RaycastAll(from, Vector3.down, length, 1073741823, QueryTriggerInteraction.Ignore))
                {
                    var surface = hit.collider.GetComponentInParent<Mw2Surface>();
                    // Only surfaces with collision type 1 and a normal at least 0.5 upward, which
                    // is no steeper than 60 degrees, raise the ground.
                    if (surface == null || surface.CollisionType != 1 || hit.normal.y < 0.5f) continue;
                    // Hits above the old feet or below the new feet, each with 1 cm of tolerance,
                    // are ignored.
                    if (hit.point.y > oldFeet + 0.01f || hit.point.y < feetY - 0.01f) continue;
                    if (hit.point.y > groundY) groundY = hit.point.y;
                }
            }
            _groundUnits = groundY / 0.01f;
            // The ground is stored in units for the fall check. LandAt returns the landing
            // velocity it zeroed, and that value is the damage input.
            return _motion.LandAt(groundY / 0.01f);
        }

        /// <summary>
        /// Mech against mech: this mech's body sphere is resolved against the
        /// other mechs' spheres. Only the player and mechs in power states 2
        /// and 4 collide.
        /// </summary>
        private bool CollideUnits()
        {
            if (!TryGetComponent<Mw2MechCombat>(out var self) || (!self.IsPlayer && self.PowerState != 2 && self.PowerState != 4)) return false;

            // Body sphere around the combat origin, carried along with the
            // motion position.
            Vector3 sphere = self.Origin - transform.position;
            var body = new MechSphereContact.Body
            {
                X = _motion.X + sphere.x / 0.01f,
                Y = _motion.Y + sphere.y / 0.01f,
                Z = _motion.Z + sphere.z / 0.01f,
                Radius = CollisionRadius / 0.01f,
                Vx = _preCollisionVelocity.x, Vy = _preCollisionVelocity.y, Vz = _preCollisionVelocity.z,
            };

            var found = FindUnitContact(self, ref body, out var hitUnit);
            // A dead impact returns false, so the wall ray in Collide still runs this tick.
            if (found == MechSphereContact.Result.DeadImpact)
            {
                hitUnit.BlowApartOnImpact();
                return false;
            }
            if (found != MechSphereContact.Result.Contact) return false;
            _contactUnit = hitUnit;

            // Second pass from the pre-collision velocity; another contact
            // doubles the resolved velocity.
            var mine = body;
            mine.Vx = _preCollisionVelocity.x;
            mine.Vy = _preCollisionVelocity.y;
            mine.Vz = _preCollisionVelocity.z;
            var again = FindUnitContact(self, ref mine, out var secondHit);
            if (again == MechSphereContact.Result.DeadImpact) secondHit.BlowApartOnImpact();
            else if (again == MechSphereContact.Result.Contact) { body.Vx *= 2; body.Vy *= 2; body.Vz *= 2; _contactUnit = secondHit; }

            _wallHit = _wallHitUnit = true;
            _wallUnit = _contactUnit;
            // The normal points from the other mech toward this one.
            _wallNormal = (transform.position - _contactUnit.transform.position).normalized;
            // The resolved sphere centre is shifted back by the origin offset to give the motion
            // position, in hundredths of a metre.
            _motion.X = body.X - sphere.x / 0.01f;
            _motion.Y = body.Y - sphere.y / 0.01f;
            _motion.Z = body.Z - sphere.z / 0.01f;
            _motion.VelX = body.Vx;
            _motion.VelY = body.Vy;
            _motion.VelZ = body.Vz;
            return true;
        }

        /// <summary>
        /// Walks the mechs in gamepiece index order, each pass picking the
        /// lowest index above the previous one, and returns the first
        /// contact with an eligible mech other than this one.
        /// </summary>
        private MechSphereContact.Result FindUnitContact(
            Mw2MechCombat self, ref MechSphereContact.Body body, out Mw2MechCombat hit)
        {
            hit = null;
            int after = -1;
            // Each pass finds the lowest index above the last one visited, so mechs are walked in
            // index order whatever the list order is. There are at most All.Count passes.
            for (int pass = 0; pass < Mw2MechCombat.All.Count; pass++)
            {
                Mw2MechCombat candidate = null;
                foreach (var c in Mw2MechCombat.All)
                    if (c != null && c.GamepieceIndex > after
                        && (candidate == null || c.GamepieceIndex < candidate.GamepieceIndex))
                        candidate = c;
                if (candidate == null) break;
                after = candidate.GamepieceIndex;
                if (candidate == self) continue;
                ushort flags = candidate.BlownApart ? (ushort)256 : (ushort)0;
                if (!MechSphereContact.Eligible(flags, candidate.GamepieceFlags)) continue;

                candidate.TryGetComponent<Mw2MechController>(out var other);
                var c0 = candidate.Origin / 0.01f;
                var peerVelocity = other != null ? other._preCollisionVelocity : Vector3.zero;
                var peer = new MechSphereContact.Body
                {
                    X = c0.x, Y = c0.y, Z = c0.z,
                    Radius = candidate.SphereRadius / 0.01f,
                    Vx = peerVelocity.x, Vy = peerVelocity.y, Vz = peerVelocity.z,
                };
                // This mech yields when the other mech has already resolved against it this frame
                // and has the lower gamepiece index. That stops one contact from being pushed
                // apart twice.
                bool thisWins = other != null && other._contactFrame == Time.frameCount
                    && other._contactUnit == self && candidate.GamepieceIndex < self.GamepieceIndex;
                var found = MechSphereContact.Resolve(ref body, peer, thisWins, candidate.PowerState == 4);
                if (found != MechSphereContact.Result.Miss)
                {
                    hit = candidate;
                    return found;
                }
            }
            return MechSphereContact.Result.Miss;
        }

        private void LateUpdate()
        {
            if (_camera != null) FollowWithCamera();
        }

        /// <summary>
        /// Keeps the player's view fixed outside the cockpit too — the torso
        /// twists independently of the body, so without this the view swung
        /// off the back of the mech.
        /// </summary>
        private void FollowWithCamera()
        {
            var cam = _camera.GetComponent<Camera>();
            if (TryGetComponent<Mw2Cockpit>(out var cockpit))
            {
                if (cockpit.PlaceCamera(cam)) return; // cockpit owns the camera
                if (cockpit.IsPlayer && cockpit.PlaceExternalCamera(cam)) return; // external view at the gamepiece
                // Not player-controlled: keep the follow below, but still hold
                // the neutral FOV, or the zoom from a previous player stint
                // would linger.
                if (cam != null) cam.fieldOfView = Camera.HorizontalToVerticalFieldOfView(90f, cam.aspect);
            }
            // Follow the torso's facing when there is one.
            Vector3 heading;
            if (TryGetComponent<Mw2TorsoTwist>(out var twist))
            {
                heading = twist.Forward;
            }
            else heading = transform.forward;
            heading.y = 0f;
            heading.Normalize();
            // The starting horizontal distance and height are kept. The camera looks at a point 7
            // m above the mech's feet.
            float back = new Vector2(_cameraOffset.x, _cameraOffset.z).magnitude;
            _camera.position = transform.position - heading * back + Vector3.up * _cameraOffset.y;
            _camera.rotation = Quaternion.LookRotation(transform.position + Vector3.up * 7f - _camera.position);
        }

        // Feet-to-torso: the body turns toward the torso while the torso
        // twist is unwound by the same amount, until the twist is inside
        // +-4 degrees; then the toggle pops out.
        private bool _feetToTorso;
        private float _controlHeading;
        /// <summary>
        /// Walks toward the next unvisited nav point, steering around obstacles.
        /// </summary>
        [NonSerialized]
        public bool Autopilot;

        /// <summary>Clears autopilot and feet-to-torso.</summary>
        public void PrepareTestPilot()
        {
            Autopilot = false;
            _feetToTorso = false;
        }

        private void FeetToTorso(Mw2TorsoTwist twist)
        {
            // Heading deltas wrap so the seam at 180 deg works in both
            // directions.
            float Wrap(float f) => f > 180f ? f - 360f : f < -180f ? f + 360f : f;
            float heading = Wrap(_motion.Heading);
            float facing = Wrap(_controlHeading); // pre-move heading
            float previous = heading;
            // This handles the heading crossing the 180 seam between frames. For example, with
            // facing -179 and heading 179, previous becomes -181 and movement is -2.
            if (heading > 90f && facing < -90f) previous -= 360f;
            else if (facing > 90f && heading < -90f) previous += 360f;
            float movement = previous - facing;
            float current = twist.Current;
            if (current > -4f && current < 4f)
            {
                // The torso rests once it is inside +-4 degrees.
                _motion.TurnTargetOverride = null;
                _motion.Turn.Target = 0f;
                _motion.Turn.Current = 0f;
                twist.SetTwistImmediate(0f);
                Mw2Input.Set(28);
                Mw2Input.SetFloat(4, 0f);
                _feetToTorso = false;
                return;
            }
            // The body turns toward the side the torso is twisted to. While feet-to-torso runs,
            // the ±55 target overrides the turn input.
            _motion.TurnTargetOverride = current <= 0f ? -55f : 55f;
            // The twist is unwound by the body's turn, so the torso's world facing stays put.
            if (movement != 0f) twist.SetTwistImmediate(current - movement);
        }

        private void ReadKeyboard()
        {
            if (!Mw2Input.Loaded) return;
            float throttleIn = Mw2Input.Float(8);
            float turnIn = Mw2Input.Float(16);
            // The tick this frame's Update is about to reach, so autopilot retest timing lines up
            // with it.
            int now = (int)(_clock + Time.deltaTime * 181.0);
            UpdateAutopilot(now, ref turnIn, ref throttleIn);
            // For example, a turn input of 819.2 gives Turn 0.8.
            Throttle = throttleIn * 64f;
            Turn = turnIn / 1024f;
            Reverse = Mw2Input.Held(48);
            Jump = Mw2Input.Held(29);
            JumpLeft = Mw2Input.Held(30);
            JumpRight = Mw2Input.Held(31);
            JumpForward = Mw2Input.Held(32);
            JumpBackward = Mw2Input.Held(33);
            // Command fires once per key press, so the flag holds the mode until FeetToTorso
            // clears it.
            if (Mw2Input.Command(40)) _feetToTorso = true; // edge events are not held
            var twist = TryGetComponent<Mw2TorsoTwist>(out var physicalTwist) ? physicalTwist : null;
            if (twist != null && _feetToTorso) FeetToTorso(twist);
            // The heading is saved before this frame's step, so the next frame's FeetToTorso
            // measures the turn made between them.
            _controlHeading = _motion.Heading;
            if (twist != null && !_feetToTorso)
            {
                float torso = Mw2Input.Float(4);
                // A limit of 360 or more means the twist is unlimited.
                if (twist.Limit < 360f && Mathf.Abs(torso) > twist.Limit) // torso twist limit
                {
                    torso = Mathf.Sign(torso) * twist.Limit;
                    Mw2Input.SetFloat(4, torso);
                    Mw2Input.Set(27);
                }
                twist.Target = torso;
                twist.PitchTarget = Mw2Input.Float(0);
            }
            // Key 0x6e: MASC (mech +0x728).
            if (Mw2Input.Command(110))
            {
                if (HasMasc)
                {
                    MascActive = !MascActive;
                    if (Mw2Audio.Instance != null)
                    {
                        Mw2Audio.Instance.Play(MascActive ? 220 : 219, transform.position, true, 100, false);
                        if (MascActive) Mw2Audio.Instance.Computer(31, 1);
                    }
                }
                else if (TryGetComponent<Mw2Cockpit>(out var cockpit)) cockpit.ShowMessage("Not equipped with MASC.", 362);
                else Debug.Log("Not equipped with MASC.", this);
            }
        }

        private int _avoidSide;
        private Collider _avoidObstacle;
        private float _lookAhead;
        private int _avoidNextTest;
        private float _savedThrottle;
        private bool _avoided;
        private static readonly Vector2[] AvoidDirections = {
            new Vector2(0,1), new Vector2(2,1), new Vector2(1,1), new Vector2(1,2),
            new Vector2(1,0), new Vector2(1,-2), new Vector2(1,-1), new Vector2(2,-1),
            new Vector2(0,-1), new Vector2(-2,-1), new Vector2(-1,-1), new Vector2(-1,-2),
            new Vector2(-1,0), new Vector2(-1,2), new Vector2(-1,1), new Vector2(-2,1) };
        public int AvoidSide => _avoidSide;
        public Collider AvoidObstacle => _avoidObstacle;
        public bool WallHit => _wallHit;
        public bool WallHitUnit => _wallHitUnit;

        /// <summary>Max speed, units per tick.</summary>
        public float MaxSpeedUnits => _motion == null ? 0f : _motion.MaxSpeed;

        private static float Wrap180(float a) => a > 180f ? a - 360f : a < -180f ? a + 360f : a;

        private static Vector3 ToWorld(float x, float y, float z) => new Vector3(x, y, z) * 0.01f;

        /// <summary>
        /// One look-ahead segment in one of 16 directions relative to the
        /// heading, mirrored for the left side; the shoulder segment starts
        /// one unit inside the collision radius.
        /// </summary>
        private void AvoidSegment(
            int side,
            int index,
            float length,
            bool shoulder,
            out Vector3 from,
            out Vector3 to)
        {
            // The left side mirrors the index as (16 - index) & 15. Index 0 stays 0, and 1 becomes
            // 15.
            var d = AvoidDirections[side < 0 ? 16 - index & 15 : index];
            // Each offset is length divided by the direction component. For example, (2,1) with
            // length L gives L/2 to the right and L forward.
            float inRight = d.x != 0 ? length / d.x : 0f;
            float inFront = d.y != 0 ? length / d.y : 0f;
            double radians = _motion.Heading * Math.PI / 180d;
            float ch = (float)Math.Cos(radians), sh = (float)Math.Sin(radians);
            // At heading 0 the mech faces +Z, and +X is to its right.
            float tipX = _motion.X + inRight * ch + inFront * sh;
            float tipZ = _motion.Z - inRight * sh + inFront * ch;
            float startX = _motion.X, startZ = _motion.Z;
            if (shoulder)
            {
                float radius = CollisionRadius / 0.01f;
                // The shoulder ray starts one unit inside the collision radius, on the given side.
                float right = side < 0 ? -radius + 1f : radius - 1f;
                startX = _motion.X + right * ch;
                startZ = _motion.Z - right * sh;
            }
            from = ToWorld(startX, _motion.Y, startZ);
            to = ToWorld(tipX, _motion.Y, tipZ);
        }

        /// <summary>First hit along the segment, if any.</summary>
        private bool AvoidHit(Vector3 from, Vector3 to, out Mw2ShotHit hit)
        {
            hit = default;
            var delta = to - from;
            float distance = delta.magnitude;
            return distance > 1E-4f
                   && TryGetComponent<Mw2MechCombat>(out var combat)
                   && combat.FirstHit(from, delta / distance, distance, out hit);
        }

        private static bool Ignorable(Mw2ShotHit hit)
        {
            var surface = hit.collider.GetComponentInParent<Mw2Surface>();
            return surface != null && surface.Walkable
                                   && hit.normal.y >= 0.766f;
        }

        /// <summary>Obstacle avoidance for pilots not on the keyboard.</summary>
        public bool AiAvoid(float bearing, ref float turnControl, ref float throttleControl)
            => AvoidObstacles((int)_clock, false, bearing, ref turnControl, ref throttleControl);

        /// <summary>
        /// Bearing from the current heading to the nav point, degrees in -180..180.
        /// </summary>
        private float AutopilotBearing(Vector3 navPosition)
        {
            float dx = navPosition.x / 0.01f - _motion.X;
            float dz = navPosition.z / 0.01f - _motion.Z;
            return Wrap180(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg - _motion.Heading);
        }

        private bool AvoidObstacles(int now, bool player, float bearing, ref float turnControl, ref float throttleControl)
        {
            bool manualReverse = player ? Mw2Input.Held(48) : Reverse;
            // There is no avoidance when the mech cannot move, when it is not avoiding and has
            // zero throttle, or when reverse is held.
            if (_motion.MaxSpeed == 0f || (_avoidSide == 0 && throttleControl == 0f) || manualReverse) return false;
            // Between tests, the controls are left unchanged and the result only reports whether
            // an obstacle is remembered.
            if (now < _avoidNextTest) return _avoidObstacle != null;

            if (_avoidSide == 0)
            {
                // The look-ahead scales with horizontal speed, is halved unless the gamepiece type
                // is 1, and never drops below 0.3. For example, 3.85 units per tick gives 0.5, and
                // a segment of 2500 units, which is 25 m.
                _lookAhead = Mathf.Sqrt(_motion.VelX * _motion.VelX + _motion.VelZ * _motion.VelZ) / 7.7f;
                if (!TryGetComponent<Mw2MechCombat>(out var avoider) || avoider.GamepieceType != 1) _lookAhead /= 2f;
                if (_lookAhead < 0.3f) _lookAhead = 0.3f;
            }
            // Up to four look-ahead rays, each blocked one deflecting the
            // turn by a quarter of 819.2 toward the avoid side.
            float deflect = 0f;
            int pressed;
            for (pressed = 0; pressed < 4; pressed++)
            {
                AvoidSegment(_avoidSide, pressed, _lookAhead * 5000f, false, out var hull0, out var hull1);
                if (AvoidHit(hull0, hull1, out var hit))
                {
                    // An ignorable hit ends the scan without adding deflection.
                    if (Ignorable(hit)) break;
                    if (_avoidSide == 0)
                    {
                        var center = hit.collider.bounds.center;
                        float side = Wrap180(Mathf.Atan2(center.x / 0.01f - _motion.X,
                                          center.z / 0.01f - _motion.Z) * Mathf.Rad2Deg - _motion.Heading);
                        // An obstacle centre to the left, meaning a negative bearing, sets avoid
                        // side +1. An obstacle to the right sets -1.
                        _avoidSide = side < 0 ? 1 : -1;
                        _avoidObstacle = hit.collider;
                    }
                    // Each blocked ray adds 204, because 204.8 is truncated. All four rays give
                    // 816.
                    deflect += (int)(_avoidSide * 819.2f / 4f);
                    continue;
                }
                // The first ray is clear and the nav point is within 1 degree, so the avoid state
                // is cleared.
                if (pressed == 0 && Mathf.Abs(bearing) <= 1f)
                {
                    // Heading back on course clears the avoid state.
                    _avoidObstacle = null;
                    _avoidSide = 0;
                }
                if (pressed != 0 || _avoidSide == 0) break;

                // Shoulder ray on the other side, one unit inside the radius.
                AvoidSegment(-_avoidSide, 1, _lookAhead * 5000f, true, out var shoulder0, out var shoulder1);
                if (AvoidHit(shoulder0, shoulder1, out var shoulderHit) && !Ignorable(shoulderHit))
                    deflect += _avoidSide;
                break;
            }
            if (deflect != 0f)
            {
                float requested = Mathf.Clamp(deflect, -819.2f, 819.2f);
                turnControl = -requested;
                float cruise = player ? _savedThrottle : 0.015625f;
                // When the first ray is clear and only the shoulder is blocked, the mech keeps
                // cruise throttle. Otherwise it creeps at 1/256.
                throttleControl = pressed == 0 ? cruise : 0.00390625f;
                if (TryGetComponent<Mw2MechCombat>(out var wheels) && wheels.GamepieceType == 6)
                {
                    throttleControl = 0f;
                    turnControl = 0f;
                }
            }
            // Retest in 10 ticks for the player, 90 while an obstacle is remembered, and 181
            // otherwise.
            _avoidNextTest = now + (player ? 10 : _avoidObstacle != null ? 90 : 181);
            return deflect != 0f;
        }

        private bool UpdateAutopilot(int now, ref float turnControl, ref float throttleControl)
        {
            if (!TryGetComponent<Mw2MechCombat>(out var pilot)) return false;
            // Manual turning or feet-to-torso presses the autopilot key, and the toggle below then
            // switches autopilot off.
            if (Mw2Input.Float(16) != 0f || _feetToTorso)
            {
                if (Autopilot) Mw2Input.Set(67);
            }
            if (Mw2Input.Held(67))
            {
                Autopilot = !Autopilot;
                if (Mw2Audio.Instance != null) Mw2Audio.Instance.Computer(29, Autopilot ? 1 : 2);
                Mw2Input.Clear(67);
            }
            if (!Autopilot)
            {
                _savedThrottle = 0;
                return false;
            }

            var director = pilot.NavDirector;
            if (director == null) return false;
            if (pilot.NavTarget < 0)
            {
                pilot.CycleTarget(0, 1);
                int first = pilot.NavTarget;
                // Skips visited nav points. Coming back to the first one means all are visited, so
                // autopilot drops its target.
                while (first >= 0 && director.NavVisited(pilot.NavTarget))
                {
                    pilot.CycleTarget(1, 1);
                    if (pilot.NavTarget == first)
                    {
                        pilot.NavTarget = -1;
                        return true;
                    }
                }
                if (pilot.NavTarget < 0) return true; // no nav point
            }
            var nav = director.Navs[pilot.NavTarget];
            var pos = transform.position;
            if (new Vector2(pos.x - nav.Position.x, pos.z - nav.Position.z).magnitude < nav.Radius)
            {
                int visited = pilot.NavTarget;
                if (director.MarkNavVisited(visited, pilot.Team) && Mw2Audio.Instance != null)
                    Mw2Audio.Instance.Play(252, transform.position, true, 100, false);
                pilot.CycleTarget(1, 1);
                // A lower index after cycling means the nav list wrapped around.
                if (pilot.NavTarget < visited)
                {
                    // Wrapped through every nav point: stop.
                    Autopilot = false;
                    pilot.NavTarget = -1;
                    Mw2Input.SetFloat(8, 0f);
                    Mw2Input.Set(36);
                    throttleControl = 0f;
                    return true;
                }
                nav = director.Navs[pilot.NavTarget];
            }
            float bearing = AutopilotBearing(nav.Position);
            if (!AvoidObstacles(now, true, bearing, ref turnControl, ref throttleControl))
            {
                // The turn is proportional within ±45 degrees and saturated beyond. For example, a
                // bearing of 22.5 gives 409.6.
                turnControl = bearing > 45f ? 819.2f
                              : bearing < -45f ? -819.2f
                              : 819.2f * (bearing / 45f);
                // The throttle saved before avoidance is restored on the first tick after it ends.
                if (_avoided)
                {
                    throttleControl = _savedThrottle;
                    _avoided = false;
                }
                _savedThrottle = throttleControl;
            }
            else _avoided = true;
            return true;
        }

    }
}
