// Stand-in for Unity: MeshFilter, which hands a mesh to the GameObject's renderer.
namespace UnityEngine
{
    /// <summary>
    /// Holds the mesh that a MeshRenderer draws. sharedMesh is the assigned mesh itself; mesh makes
    /// (once) and then returns this filter's own copy, named "NAME Instance", as Unity does.
    /// </summary>
    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool _ownsInstance;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                _ownsInstance = false;
            }
        }

        /// <summary>
        /// This filter's own mesh: the first read copies the shared mesh (or makes an empty one when
        /// there is none) and assigns the copy; later reads return that copy.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (_ownsInstance && m_Mesh != null)
                {
                    return m_Mesh;
                }
                Mesh instance;
                if (m_Mesh != null)
                {
                    instance = (Mesh)m_Mesh.CloneObject();
                    instance.name = m_Mesh.name + " Instance";
                }
                else
                {
                    instance = new Mesh();
                }
                m_Mesh = instance;
                _ownsInstance = true;
                return instance;
            }
            set
            {
                m_Mesh = value;
                _ownsInstance = false;
            }
        }
    }
}
