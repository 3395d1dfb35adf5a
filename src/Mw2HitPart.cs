/*
 * Marks one bullet-hit part of a unit and keeps every enabled part in the static All list. The
 * part most recently enabled or re-activated sits at the front, stamped with a CollisionOrder from
 * SceneCollisionOrder.Activate. CurrentModel tells whether the part belongs to its LOD group's
 * current model.
 */
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    // One bullet-hit part of a unit.
    public class Mw2HitPart : MonoBehaviour
    {
        public bool SphereReady;
        public Vector3 LocalCentre;
        public float ModelRadius;
        public Collider HitCollider;
        public Mw2LodGroup LodGroup;      // the model-transition arrangement
        public int Representation;        // model this part belongs to
        public const int Layer = 30;
        public const int UnitRootLayer = 31;
        /// <summary>
        /// Bits 0 to 29 are set: every layer except Layer (30) and UnitRootLayer (31).
        /// </summary>
        public const int MovementMask = 1073741823;
        public bool CurrentModel =>
            LodGroup == null ||
            !transform.IsChildOf(LodGroup.transform) ||
            Representation == LodGroup.Current;

        internal static readonly List<Mw2HitPart> All = new();
        internal long CollisionOrder { get; private set; }
        void OnEnable()
        {
            CollisionOrder = SceneCollisionOrder.Activate();
            All.Insert(0, this);
        }
        void OnDisable() => All.Remove(this);

        internal void ModelActivated()
        {
            // Inactive parts are not in All and stay out. An active part moves to the front with a
            // new stamp.
            if (!isActiveAndEnabled) return;
            All.Remove(this);
            All.Insert(0, this);
            CollisionOrder = SceneCollisionOrder.Activate();
        }
    }

    // A shot hit, with the field names of RaycastHit.
    public struct Mw2ShotHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;

        public Mw2ShotHit(RaycastHit hit)
        {
            collider = hit.collider;
            point = hit.point;
            normal = hit.normal;
            distance = hit.distance;
        }
    }
}
