namespace MW2.Formats
{
    /// <summary>
    /// A GT record of a world geometry file: a structure that can be destroyed, and the node that
    /// stands in for it once it falls.
    /// </summary>
    public sealed class Destructible
    {
        /// <summary>The scene file the record came from; orders name their targets by it.</summary>
        public string File;
        /// <summary>The intact structure's node.</summary>
        public int Node;
        /// <summary>The rubble node, hidden until the structure falls; negative for none.</summary>
        public int BaseNode;
        public int Strength;
        /// <summary>Objective bits, already spread to their groups.</summary>
        public int ObjectiveMask;
        public int Flags;
        public string Name;
        /// <summary>The text shown after inspecting the structure.</summary>
        public string Contents;
        /// <summary>The AFFL value in force when the record was read; -1 before any.</summary>
        public int Affiliation;
    }
}
