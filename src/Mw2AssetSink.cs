using System.IO;
using UnityEngine;
using MW2.Formats;

namespace MW2
{
    /// <summary>
    /// The seam between the runtime scene builders and the editor's persistent
    /// import. A builder composes a Unity asset in memory and pushes it through
    /// the sink, which either keeps it in memory (runtime status screens) or
    /// saves it into the project and records it for the .m2prefab. Save leaves
    /// the asset reachable in memory under the project path, so references
    /// composed afterwards resolve in both modes.
    /// </summary>
    public class Mw2AssetSink
    {
        /// <summary>Enter the reconstructed CD-layout folder the following assets belong to.</summary>
        public virtual void BeginFolder(string dir) { }

        /// <summary>Create the folder if it does not exist yet (map theatre folders).</summary>
        public virtual void EnsureFolder(string dir) { }
        /// <summary>
        /// The base sink keeps assets in memory only, so saving does nothing here.
        /// </summary>
        public virtual void Save(Object asset, string path) { }
        public virtual void Flush() { }

        /// <summary>Note scene state changed outside the runtime scene graph (edit-mode overrides) as undoable work.</summary>
        public virtual void Record(Object target) { }
        public virtual void Created(GameObject go) { }
        public virtual void Select(GameObject go) { }

        public virtual void Destroy(GameObject go)
        {
            // Object.Destroy is deferred to the end of the frame and is only allowed in play mode;
            // edit mode needs DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(go);
            else Object.DestroyImmediate(go);
        }

        /// <summary>Palette material with the shared baked tables; the editor registers the asset under the project path.</summary>
        public virtual Material PaletteMaterial(Color32[] palette, string path, Color32[] lightTable = null)
        {
            Shader shader = Shader.Find("MW2/VertexColorLit");
            // The name drops folder and extension, e.g. a path ending BASE.mat gives BASE and a
            // texture named BASE_Palette.
            Material material = new Material(shader) { name = Path.GetFileNameWithoutExtension(path) };
            material.SetFloat("_UsePalette", 1f);
            material.SetTexture("_Palette", Palette.ToTexture(palette, material.name + "_Palette"));
            // Without a light table the palette serves as one, so _HasLightTable is always 1.
            material.SetTexture("_LightTable", Palette.ToTexture(lightTable ?? palette, material.name + "_LightTable"));
            material.SetFloat("_HasLightTable", 1f);
            return material;
        }
    }
}
