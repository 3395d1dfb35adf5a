/*
 * Represents a destroyable ground object. Each enabled instance is kept in the static All list,
 * sorted by Index. ApplyDamage reduces Strength by the damage truncated to an integer. When
 * Strength reaches zero, it credits the career stats and then destroys the object. Destruction
 * hides its renderers and colliders, moves the replacement into place, shows debris and recurses
 * into direct child destructibles.
 */
using System;
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    public class Mw2Destructible : MonoBehaviour
    {
        public string File;
        public string DisplayName;
        [Tooltip("GT +0x2A (chunk +0x2E): the text Hud_DrawTargetText 0x10065990 shows after inspecting it with I.")]
        public string Contents;
        public int ObjectiveMask;
        [Tooltip("GT +0 flags from the chunk (0x400 targetable / on radar, 0x800 never a player target, 0x1000 any range).")]
        public int Flags;
        [Tooltip("Load order of the GT (its index in DAT_1025f3e0).")]
        public int Index;
        [Tooltip("GT +0x10: radius of the intact model (+0x40, AfterWorldLoader 0x100739f9), metres.")]
        public float Radius;
        [Tooltip("Model +0x28: the intact model's bounding-box centre in the space of BoundsFrame (Model_ComputeBounds 0x10003efa).")]
        public Vector3 BoundsCentre;
        [Tooltip("The transform of the intact model's mesh; null when the node shows no model (FUN_1005fc1d gives 0).")]
        public Transform BoundsFrame;
        public bool Destroyed;
        [Tooltip("GT +2: the replacement object, hidden until destruction (FUN_1005f27b 0x1005f27b).")]
        public Transform Replacement;
        [Tooltip("Gt_Side 0x1002a7dc: side of the AFFL affiliation (0 player's side, 1 enemy, 2 neutral / none).")]
        public int Side = 2;
        public float Strength = 25f;
        public Renderer[] Debris = new Renderer[0];

        public static readonly List<Mw2Destructible> All = new List<Mw2Destructible>();

        /// <summary>
        /// Adds 4 when destroyed and 32 when any team has identified it; for example, Flags 0x400,
        /// destroyed and identified, gives 0x424.
        /// </summary>
        public int GtFlags => Flags | (Destroyed ? 4 : 0) | (IdentifiedTeams != 0 ? 32 : 0);

        [NonSerialized] public int IdentifiedTeams;

        private void OnEnable()
        {
            // The Contains check stops re-enabling from adding a duplicate; the sort restores load
            // order after each add.
            if (!All.Contains(this)) All.Add(this);
            All.Sort(delegate(Mw2Destructible a, Mw2Destructible b) { return a.Index.CompareTo(b.Index); });
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        public void ApplyDamage(float damage, Mw2MechCombat source)
        {
            // A Strength of 0 makes the object immune, even if it is not yet destroyed.
            if (Destroyed || Strength == 0f) return;
            // The damage is cast to int, so 9.7 removes 9 (25 becomes 16) and any hit below 1
            // changes nothing.
            Strength -= (int)damage;
            if (Strength > 0f) return;
            Strength = 0f;
            // Stats are counted before destruction, and only on this damage path; children
            // destroyed through the parent are not counted.
            CountDestroyed(source);
            DestroyGt(source != null ? " by " + source.DisplayName : "");
        }

        private void DestroyGt(string cause)
        {
            Destroyed = true;
            // GetComponentsInChildren reaches the whole subtree, so nested objects are hidden too.
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = false;
            if (Replacement != null) Replacement.SetPositionAndRotation(transform.position, transform.rotation);
            // Runs after the blanket disable, so debris placed under this object becomes visible
            // again.
            foreach (Renderer d in Debris) if (d != null) d.enabled = true;
            Debug.Log("MW2: " + DisplayName + " (" + File + ") destroyed" + cause);
            // Only direct children carrying Mw2Destructible are visited; deeper ones are reached
            // through their own recursion.
            for (int c = 0; c < transform.childCount; c++)
            {
                Mw2Destructible child;
                if (transform.GetChild(c).TryGetComponent<Mw2Destructible>(out child) && !child.Destroyed)
                    child.DestroyGt(" with its parent " + DisplayName);
            }
        }

        private void CountDestroyed(Mw2MechCombat source)
        {
            if (source == null) return;
            CombatCareer stats = Mw2MissionDirector.Stats;
            // When the source is the player, stats are credited by Side; a source on the player
            // unit's team is credited again below, so a player source on its own team counts in
            // both.
            if (source.IsPlayer) stats.AddBySide(Side, 17, 13, 15);
            Mw2MechCombat player = Mw2MechCombat.PlayerUnit;
            if (player != null && source.Team == player.Team)
                stats.AddBySide(Side, 40, 36, 38);
        }
    }
}
