namespace MW2
{
    /// <summary>
    /// The game's coordinates are in centimetres and Unity's in metres.
    /// </summary>
    public static class Mw2Coords
    {
        /// <summary>Metres per game unit: game units times Scale give metres.</summary>
        public const float Scale = 0.01f;
    }
}
