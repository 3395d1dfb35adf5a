using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Torso twist and weapon pitch driven by the mech's control block: both
    /// approach their targets on a 181 Hz clock. The visual twist is confined
    /// to the torso pivot.
    /// </summary>
    public class Mw2TorsoTwist : MonoBehaviour
    {
        /// <summary>Animated mesh object of the pivot thing.</summary>
        public Transform Pivot;

        /// <summary>Requested twist in degrees (control block +4).</summary>
        [Tooltip("Requested twist in degrees (control block +4).")]
        public float Target;

        /// <summary>Twist limit in degrees (MGEO[5]); 360 or more means a full turret.</summary>
        [Tooltip("Twist limit in degrees (MGEO[5]); 360 or more means a full turret.")]
        public float Limit = 90f;

        /// <summary>Node raised with the aim (second THNG, the arm mount).</summary>
        [Header("Weapon pitch")]
        [Tooltip("Node raised with the aim (second THNG, the arm mount).")]
        public Transform PitchNode;

        /// <summary>Aim pivot above the second THNG; keeps the node's own
        /// ANIM rotation intact.</summary>
        [Tooltip("Aim pivot above the second THNG; keeps the node's own ANIM rotation intact.")]
        public Transform PitchPivot;

        /// <summary>Requested pitch in degrees, up positive (control block +0).</summary>
        [Tooltip("Requested pitch in degrees, up positive (control block +0).")]
        public float PitchTarget;

        [Header("Read-only")]
        public float Current;
        public float Pitch;

        /// <summary>
        /// One approach block per axis, both fed the same tick count.
        /// </summary>
        private readonly ApproachBlock _block = new();
        private readonly ApproachBlock _pitchBlock = new();
        /// <summary>
        /// Accumulates fractional ticks so no time is lost between frames.
        /// </summary>
        private double _clock;
        private bool _started;

        /// <summary>World yaw of the torso: body frame plus twist.</summary>
        public Quaternion TorsoYaw
        {
            get
            {
                // Current is measured from Body, so the twist stays relative to the body frame.
                return Body * Quaternion.Euler(0, Current, 0);
            }
        }

        /// <summary>Body frame the twist is measured from.</summary>
        /// <remarks><see cref="Mw2MechController.AimFrame"/> while a controller
        /// drives the twist; the object's own world rotation otherwise.</remarks>
        private Mw2MechController _controller;
        private bool _controllerChecked;
        private Quaternion Body
        {
            get
            {
                if (!_controllerChecked)
                {
                    // The controller is looked up only once; one added later is not picked up.
                    _controllerChecked = true;
                    TryGetComponent(out _controller);
                }

                return _controller != null ? _controller.AimFrame : transform.rotation;
            }
        }

        /// <summary>World forward of the torso (turret) basis.</summary>
        public Vector3 Forward => TorsoYaw * Vector3.forward;

        /// <summary>World aim of the torso (turret) basis: pitch over twist.</summary>
        public Vector3 Aim =>
            Quaternion.AngleAxis(-Pitch, TorsoYaw * Vector3.right) * Forward;

        /// <summary>
        /// Sets the twist without the approach animation.
        /// </summary>
        public void SetTwistImmediate(float value)
        {
            Target = value;
            // Target, block and Current all take the value, so the next Update starts there with
            // no approach.
            _block.Target = value;
            _block.Current = value;
            Current = value;
        }

        /// <summary>Repositions a new weapon node's mesh under an aim pivot.</summary>
        public void SetPitchNode(Transform node)
        {
            PitchNode = node;
            // No node, an existing pivot or a root node: the node is only recorded.
            if (node == null || PitchPivot != null || node.parent == null)
            {
                return;
            }

            // The pivot sits at the node's position with identity rotation, so turning it swings
            // the node about its own origin and keeps the node's local rotation.
            var pivot = new GameObject("weapon pitch").transform;
            pivot.SetParent(node.parent, false);
            pivot.localPosition = node.localPosition;
            pivot.localRotation = Quaternion.identity;
            // Keeps the node's world pose unchanged through the reparenting.
            node.SetParent(pivot, true);
            PitchPivot = pivot;
        }

        private void Update()
        {
            // 181 ticks per second: at 60 frames per second about 3 ticks per frame.
            _clock += Time.deltaTime * 181d;
            var tick = (int)_clock;
            if (!_started)
            {
                // The blocks are initialized on the first Update, at that frame's tick.
                _block.Init(0f, 0f, 0.2, tick);
                _pitchBlock.Init(0f, 0f, 0.2, tick);
                _started = true;
            }

            if (Limit < 360f)
            {
                // Below 360 the request is clamped both ways and written back: with a limit of 90,
                // a target of 120 becomes 90. At 360 or more it is unbounded.
                Target = Mathf.Clamp(Target, -Limit, Limit);
            }

            _block.Target = Target;
            Current = _block.Update(tick);
            _pitchBlock.Target = PitchTarget;
            Pitch = _pitchBlock.Update(tick);

            if (Pivot != null)
            {
                // The connector between body and torso bends with half the
                // weapon pitch.
                Pivot.localRotation = Quaternion.Euler(-Pitch * 0.5f, 0, 0)
                    * Quaternion.Euler(0, Current, 0);
            }

            // A PitchNode assigned directly gets its pivot on the next frame.
            if (PitchNode != null && PitchPivot == null)
            {
                SetPitchNode(PitchNode);
            }

            if (PitchPivot != null)
            {
                // A pivot inside the torso frame bends its half of the angle
                // over the pivot thing; other pivots take the full angle.
                var inTorso = Pivot != null && PitchPivot.IsChildOf(Pivot);
                // Example: pitch 20 inside the torso gives -10 here on top of -10 at the torso
                // pivot, 20 in total.
                PitchPivot.localRotation = Quaternion.Euler(-Pitch * (inTorso ? 0.5f : 1f), 0, 0);
            }
        }
    }
}
