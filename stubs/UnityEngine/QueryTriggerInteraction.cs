// Stand-in for Unity: QueryTriggerInteraction, whether a physics query reports trigger colliders.
namespace UnityEngine
{
    /// <summary>UseGlobal follows Physics.queriesHitTriggers; Ignore skips triggers; Collide reports them.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }
}
