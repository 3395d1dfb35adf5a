namespace MW2
{
    using UnityEngine;

    /// <summary>
    /// Something a machine can shoot at: ground the mission works
    /// out, a walker, or something on the ground it can be destroyed
    /// (buildings, crashed craft). Position and being destroyed look
    /// the same whatever it is.
    /// </summary>
    public sealed class AiTarget
    {
        /// <summary>
        /// Position and Destroyed both switch on this, and only the field that matches it is read.
        /// Each factory below sets exactly one.
        /// </summary>
        public enum TargetKind
        {
            Nav,
            Unit,
            Structure,
        }

        public TargetKind Kind;
        public Mw2MissionDirector.NavInfo Nav;
        public Mw2MechCombat Unit;
        public Mw2Destructible Structure;

        public Vector3 Position
        {
            get
            {
                switch (Kind)
                {
                    case TargetKind.Nav:
                        return Nav.Position;
                    // A Unit whose machine is gone falls through to the default, which gives
                    // Vector3.zero unless a Structure is also set.
                    case TargetKind.Unit when Unit != null:
                        return Unit.transform.position;
                    default:
                        return Structure != null ? Structure.transform.position : Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Used up, so an aim at it is given up. Ground never is.
        /// </summary>
        public bool Destroyed
        {
            get
            {
                if (Kind == TargetKind.Unit)
                {
                    return Unit == null || Unit.Destroyed;
                }
                // Past here only a Structure can be destroyed, so a Nav target never is. A missing
                // structure counts as destroyed.
                return Kind == TargetKind.Structure && (Structure == null || Structure.Destroyed);
            }
        }

        public static AiTarget ForNav(Mw2MissionDirector.NavInfo nav)
        {
            return new AiTarget { Kind = TargetKind.Nav, Nav = nav };
        }

        public static AiTarget ForUnit(Mw2MechCombat unit)
        {
            return new AiTarget { Kind = TargetKind.Unit, Unit = unit };
        }

        public static AiTarget ForStructure(Mw2Destructible structure)
        {
            return new AiTarget { Kind = TargetKind.Structure, Structure = structure };
        }
    }
}
