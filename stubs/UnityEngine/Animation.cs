// Stand-in for Unity: Animation and Animator, the animation components (only named as types by callers).
namespace UnityEngine
{
    /// <summary>The legacy animation component; it plays nothing.</summary>
    public sealed class Animation : Behaviour
    {
    }

    /// <summary>The state-machine animation component; it plays nothing.</summary>
    public class Animator : Behaviour
    {
    }
}
