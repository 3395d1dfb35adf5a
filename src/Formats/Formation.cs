using System.Collections.Generic;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// An FTBL formation: a name and up to eight slots, each an offset from the leader in metres
    /// (x right, z forward) and a heading in degrees. Slot 0 is the leader's own place.
    /// </summary>
    public sealed class Formation
    {
        public string Name;
        public readonly List<(Vector3 Offset, float Heading)> Slots = new List<(Vector3, float)>();

        /// <summary>
        /// Where lance position <paramref name="slot"/> starts, relative to the leader. The leader
        /// (slot 0) and positions past the slot list get no offset, so they start on the team's
        /// start point.
        /// </summary>
        public Vector3 InitialOffset(int slot)
        {
            return slot > 0 && slot < Slots.Count ? Slots[slot].Offset : Vector3.zero;
        }

        /// <summary>
        /// The heading lance position <paramref name="slot"/> starts with: the team's start
        /// heading turned by the slot's own heading. The leader and positions past the slot list
        /// face the start heading.
        /// </summary>
        public float InitialHeading(int slot, float startHeading)
        {
            return slot > 0 && slot < Slots.Count ? startHeading + Slots[slot].Heading : startHeading;
        }
    }
}
