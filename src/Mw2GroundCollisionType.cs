namespace MW2
{
    /// <summary>
    /// The values of <see cref="Mw2Surface.CollisionType"/>: 0 is walkable ground, 1 is a wall or
    /// building.
    /// </summary>
    public enum Mw2GroundCollisionType
    {
        Ground = 0,
        Wall = 1
    }
}
