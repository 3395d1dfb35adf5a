// Stand-in for Unity: Rigidbody. There is no physics simulation: the settings are only kept.
namespace UnityEngine
{
    /// <summary>A body's physics settings, kept as plain values; nothing moves it.</summary>
    public class Rigidbody : Component
    {
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private bool m_UseGravity = true;

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set { m_IsKinematic = value; }
        }

        public bool useGravity
        {
            get { return m_UseGravity; }
            set { m_UseGravity = value; }
        }
    }
}
