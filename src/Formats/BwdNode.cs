using System;
using UnityEngine;

namespace MW2.Formats {
/// <summary>One tree node of a BWD vehicle model.</summary>
public sealed class BwdNode {
    public int Node, Parent, CollisionType, Block = -1, PolyId;
    public Vector3Int Scale;
    public Vector3 RotationDegrees, Position;
    public uint Flags;

    /// <summary>
    /// Zero flags, or a low byte of 0xA0..0xAF (the cockpit shell), e.g. 0xA3 yes, 0xB0 no.
    /// </summary>
    public bool HasGeometry => Flags == 0 || IsCockpitShell;
    public bool IsCockpitShell => (Flags & 0xF0) == 0xA0;
}
}
