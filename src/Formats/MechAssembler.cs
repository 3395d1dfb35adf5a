/*
 * Builds a Unity object tree for a mech from a PRJ archive. It decodes the BWD skeleton and merges
 * representation 0 with the chosen level of detail into a single node list. Every node gets a
 * transform before any parenting happens, and POLY meshes are cached per polyhedron and object.
 * Shell renderers are then marked through a property block, and with allLods the other
 * representations are hung disabled under a Mw2LodGroup. Finally the BWD description adds sounds,
 * gait, torso twist, cockpit eye, colliders, hit sections and weapon mounts, all looked up through
 * the node-to-transform map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MW2.Formats
{
    public static class MechAssembler
    {
        static readonly int ShadeFullId = Shader.PropertyToID("_ShadeFull");

        // textureFor maps a texture key to the texture and the material it is shown with;
        // where it gives none, 'material' is used.
        public static GameObject Build(PrjArchive prj, string mechName, Color32[] palette, Material material, int lod = 1, Action<string, Mesh> meshSink = null, bool allLods = false, Func<int, (PolyMeshBuilder.TextureInfo info, Material material)?> textureFor = null, int paint = -1)
        {
            List<List<BwdNode>> representations = BwdSkeleton.Decode(prj.Read("BWD", mechName));
            // Representation 0 is always merged in, so lod must be at least 1. With four
            // representations, valid values are 1 to 3, and the message reports 3.
            if (lod < 1 || lod >= representations.Count) throw new ArgumentOutOfRangeException("lod", string.Format("{0} has {1} representations", mechName, representations.Count - 1));

            Dictionary<int, PrjArchive.Entry> polyEntries = new Dictionary<int, PrjArchive.Entry>();
            // Entries sharing an id keep the one listed last.
            foreach (PrjArchive.Entry entry in prj.Entries("POLY")) polyEntries[entry.Id] = entry;

            List<BwdNode> nodes = new List<BwdNode>(representations[0]);
            nodes.AddRange(representations[lod]);

            // The same polyhedron can be used by several nodes, so each of its objects is
            // built only once.  The number of the object within the polyhedron is part of the key.
            var builtMeshes = new Dictionary<(int poly, int item), (Mesh mesh, Material[] materials)>();
            // Returns the cached mesh and materials on later calls, so the same object is built
            // only once even when it is shared across nodes and detail levels.
            Mesh BuildMesh(PolyObject obj, PrjArchive.Entry entry, int item, out Material[] materials)
            {
                if (builtMeshes.TryGetValue((entry.Id, item), out var built))
                {
                    materials = built.materials;
                    return built.mesh;
                }
                List<int> dominant = new List<int>();
                Mesh mesh = PolyMeshBuilder.Build(
                    obj, palette, null,
                    textureFor == null ? (Func<int, PolyMeshBuilder.TextureInfo?>)null : key => textureFor(key)?.info,
                    dominant, paint, false, 256);
                // Each key in dominant gets one material. A negative key, or a key for which
                // textureFor gives no material, falls back to 'material'. An empty list yields the
                // single default material.
                materials = dominant.Count == 0 ? new[] { material }
                    : dominant.Select(key => key >= 0 ? textureFor?.Invoke(key)?.material ?? material : material).ToArray();
                // The sink sees each built mesh once, named entry name, id and object index, for
                // example "Name_12_0".
                meshSink?.Invoke(string.Format("{0}_{1}_{2}", entry.Name, entry.Id, item), mesh);
                builtMeshes[(entry.Id, item)] = (mesh, materials);
                return mesh;
            }

            GameObject root = new GameObject(string.Format("{0} (LOD{1})", mechName, lod));

            var renderers = new Dictionary<Renderer, PolyObject>();
            // Every node gets its transform first, so parents can be found in any order.
            var transforms = new Dictionary<int, Transform>();
            foreach (BwdNode node in nodes)
            {
                string name = node.HasGeometry && polyEntries.TryGetValue(node.PolyId, out PrjArchive.Entry objectEntry)
                    ? objectEntry.Name : string.Format("mount_{0}", node.Node);
                GameObject part = new GameObject(name);
                transforms[node.Node] = part.transform;
            }
            foreach (BwdNode node in nodes)
            {
                Transform part = transforms[node.Node];
                // A negative parent, a node naming itself, or a parent not among the nodes all
                // attach to the root. Passing false keeps the local values set next as they are.
                part.SetParent(node.Parent >= 0 && node.Parent != node.Node && transforms.TryGetValue(node.Parent, out Transform parentTransform) ? parentTransform : root.transform, false);
                part.localPosition = PolyMeshBuilder.ToUnity(node.Position);
                part.localRotation = Quaternion.Euler(node.RotationDegrees.x, node.RotationDegrees.y, node.RotationDegrees.z);

                if (node.HasGeometry && polyEntries.TryGetValue(node.PolyId, out PrjArchive.Entry entry))
                {
                    List<PolyObject> objects = PolyModel.Decode(prj.Read(entry));
                    for (int item = 0; item < objects.Count; item++)
                    {
                        Mesh mesh = BuildMesh(objects[item], entry, item, out Material[] materials);
                        GameObject target = part.gameObject;
                        // The first object sits on the node's own object; each further object gets
                        // a child named after it.
                        if (item > 0)
                        {
                            target = new GameObject(objects[item].Name);
                            target.transform.SetParent(part, false);
                        }
                        target.AddComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer visual = target.AddComponent<MeshRenderer>();
                        visual.sharedMaterials = materials; // the expensive mesh can be shared between renderers
                        // Remembers which polyhedron object each renderer came from, so hit
                        // spheres can be computed from it later.
                        renderers[visual] = objects[item];
                    }
                }
            }

            // Taken before any other representations are added, so this level holds only the
            // renderers of representation 0 and the chosen level.
            var levels = new List<Mw2LodGroup.Level>
            { new Mw2LodGroup.Level { Lod = lod, Renderers = root.GetComponentsInChildren<Renderer>() } };

            // Shell: the renderers on the skeleton's shell nodes.
            var shellRenderers = new List<Renderer>();
            // The further objects of a polyhedron hang under its node and belong to the same shell.
            var decodedTransforms = new HashSet<Transform>(transforms.Values);
            // Children that are themselves node transforms are skipped; only the extra objects of
            // the node's polyhedron count as its shell.
            foreach (int node in BwdSkeleton.ShellNodes(nodes))
            {
                if (!transforms.TryGetValue(node, out Transform t)) continue;
                if (t.TryGetComponent(out Renderer r)) shellRenderers.Add(r);
                foreach (Transform child in t)
                {
                    if (!decodedTransforms.Contains(child) && child.TryGetComponent(out Renderer cr)) shellRenderers.Add(cr);
                }
            }
            // Applied now so the shell is shaded even when allLods is false. It is applied again
            // after the other levels have added their shell renderers.
            ShadeFull(shellRenderers);

            if (allLods)
            {
                // Every other representation, hung under the same nodes with its renderers
                // disabled, so the level can change without rebuilding the mech.
                for (int level = 1; level < representations.Count; level++)
                {
                    // The chosen level is already built above.
                    if (level == lod) continue;
                    var renderers2 = new List<Renderer>();
                    HashSet<int> shellOfLevel = BwdSkeleton.ShellNodes(representations[level]);
                    foreach (BwdNode node in representations[level])
                    {
                        // A node of another representation is shown only where the built node list
                        // has a transform with the same number; other nodes are skipped.
                        if (!node.HasGeometry || !transforms.TryGetValue(node.Node, out Transform host)) continue;
                        if (!polyEntries.TryGetValue(node.PolyId, out PrjArchive.Entry entry)) continue;
                        List<PolyObject> objects = PolyModel.Decode(prj.Read(entry));
                        for (int item = 0; item < objects.Count; item++)
                        {
                            Mesh mesh = BuildMesh(objects[item], entry, item, out Material[] materials);
                            GameObject target = new GameObject(string.Format("LOD{0} {1}", level, entry.Name));
                            target.transform.SetParent(host, false);
                            target.AddComponent<MeshFilter>().sharedMesh = mesh;
                            MeshRenderer visual = target.AddComponent<MeshRenderer>();
                            visual.sharedMaterials = materials;
                            // Hidden until the group switches to this level; meshes and materials
                            // come from the same cache as the built level.
                            visual.enabled = false;
                            renderers[visual] = objects[item];
                            renderers2.Add(visual);
                            if (shellOfLevel.Contains(node.Node)) shellRenderers.Add(visual);
                        }
                    }
                    levels.Add(new Mw2LodGroup.Level { Lod = level, Renderers = renderers2.ToArray() });
                }
                // Keeps the levels in ascending order whatever the chosen lod was.
                levels.Sort((level, other) => level.Lod.CompareTo(other.Lod));
                Mw2LodGroup group = root.AddComponent<Mw2LodGroup>();
                group.Levels = levels;
                group.Current = lod;
                ShadeFull(shellRenderers);
                group.Shell = shellRenderers;
            }

            byte[] forceDescription = prj.Read("BWD", mechName);
            int pickupType = BwdSkeleton.DecodeGamepieceType(forceDescription);
            // Gamepiece types 2 and 8 are lifted by their origin height.
            if (pickupType == 2 || pickupType == 8)
            {
                // Only the direct children of the root are moved, and everything below follows
                // them.
                float lift = BwdSkeleton.OriginHeight(prj, mechName);
                foreach (Transform part in transforms.Values)
                    if (part.parent == root.transform) part.localPosition += Vector3.up * lift;
            }
            // Sounds a piece of the body plays, on the node that plays them.
            foreach ((int node, int reach, string name, int priority) in BwdSkeleton.DecodeSoundTasks(forceDescription))
            {
                // Tasks naming a node outside the built list are dropped. Several tasks on one
                // node each add their own component.
                if (!transforms.TryGetValue(node, out Transform host)) continue;
                Mw2AmbientSound sound = host.gameObject.AddComponent<Mw2AmbientSound>();
                sound.Sound = name;
                sound.RangeUnits = reach;
            }
            var (animationSet, gaitSequence) = BwdSkeleton.DecodeAnimation(forceDescription);
            // The gait needs a set name, at least one sequence entry and a matching ANIM entry;
            // otherwise no animator is added.
            if (animationSet != null && gaitSequence.Count > 0 && prj.TryFind("ANIM", animationSet, out PrjArchive.Entry chosen))
            {
                Mw2MechAnimator gait = root.AddComponent<Mw2MechAnimator>();
                gait.Setup(animationSet, prj.Read(chosen), gaitSequence, transforms);
                var (stepSoundId, stepSoundName) = BwdSkeleton.DecodeStepSound(forceDescription);
                // An id of -1 means the step sound is given by name, and it is resolved through
                // the SNDS entries.
                if (stepSoundId == -1 && !string.IsNullOrEmpty(stepSoundName)
                    && prj.TryFind("SNDS", stepSoundName, out PrjArchive.Entry stepSound))
                    stepSoundId = stepSound.Id;
                gait.StepSound = stepSoundId;
            }
            // The nodes it turns and tilts by, and the cone it stays within
            List<int> thingNodes = BwdSkeleton.DecodeThings(forceDescription);
            if (thingNodes.Count > 0 && transforms.TryGetValue(thingNodes[0], out Transform twistNode))
            {
                // A new pivot takes the twist node's place, including any lift applied above. The
                // node is then reparented under it keeping its world pose, so turning the pivot
                // turns the node around its own origin.
                Transform pivot = new GameObject("torso twist").transform;
                pivot.SetParent(twistNode.parent, false);
                pivot.localPosition = twistNode.localPosition;
                pivot.localRotation = Quaternion.identity;
                twistNode.SetParent(pivot, true);
                Mw2TorsoTwist twist = root.AddComponent<Mw2TorsoTwist>();
                twist.Pivot = pivot;
                if (thingNodes.Count > 1 && transforms.TryGetValue(thingNodes[1], out Transform pitchNode))
                    twist.SetPitchNode(pitchNode);
                string controls = BwdSkeleton.DecodeGeometryName(forceDescription);
                if (controls != null && prj.TryFind("MGEO", controls, out PrjArchive.Entry geoEntry))
                {
                    byte[] geo = prj.Read(geoEntry);
                    // The int at byte 20 is read as 16.16 fixed point, so 1966080 becomes 30.
                    if (geo.Length >= 24) twist.Limit = BitConverter.ToInt32(geo, 20) / 65536f;
                }
            }
            // The eye that pilot views come from
            int eyeNode = BwdSkeleton.DecodeEye(forceDescription);
            if (eyeNode >= 0 && transforms.TryGetValue(eyeNode, out Transform eyeTransform))
            {
                Mw2Cockpit view = root.AddComponent<Mw2Cockpit>();
                view.Eye = eyeTransform;
                string controls = BwdSkeleton.DecodeGeometryName(forceDescription);
                if (controls != null && prj.TryFind("MGEO", controls, out PrjArchive.Entry geoEntry))
                {
                    byte[] geo = prj.Read(geoEntry);
                    // The int at byte 4 is scaled by 0.01, so 250 becomes 2.5.
                    if (geo.Length >= 8) view.EyeVerticalOffset = BitConverter.ToInt32(geo, 4) * 0.01f;
                }
            }

            // Null unless allLods added the group, in which case each hit part looks up its level
            // inside it.
            root.TryGetComponent(out Mw2LodGroup group2);
            // Iterates over a copy of the keys, so the map is not changed while it is being
            // enumerated.
            foreach (Renderer renderer in renderers.Keys.ToArray())
            {
                if (renderer == null || !renderer.TryGetComponent(out MeshFilter meshFilter)) continue;
                // Only meshes that report collision triangles get a collider, a hit part and the
                // layer change.
                if (!PolyMeshBuilder.HasCollisionTriangles(meshFilter.sharedMesh)) continue;
                MeshCollider collider = renderer.gameObject.AddComponent<MeshCollider>();
                collider.sharedMesh = meshFilter.sharedMesh;
                collider.isTrigger = false;
                collider.convex = false;
                Mw2HitPart part = renderer.gameObject.AddComponent<Mw2HitPart>();
                // The bounding sphere of the polyhedron object this renderer was built from
                if (renderers.TryGetValue(renderer, out PolyObject sourceObject))
                {
                    (Vector3 centre, float radius) = PolyModel.SphereBounds(sourceObject);
                    part.LocalCentre = centre;
                    part.ModelRadius = radius;
                    part.HitCollider = collider;
                    part.SphereReady = true;
                    part.LodGroup = group2;
                    part.Representation = group2 != null
                        ? Enumerable.First(group2.Levels, l => Array.IndexOf(l.Renderers, renderer) >= 0).Lod
                        : lod;   // a non-LOD representation is the current one, always
                }
                renderer.gameObject.layer = 30;
            }
            // The colliders move with the root under a kinematic rigidbody.
            if (!root.TryGetComponent(out Rigidbody rigidbody))
                rigidbody = root.AddComponent<Rigidbody>();
            // Unity allows non-convex mesh colliders under a rigidbody only when the rigidbody is
            // kinematic, and gravity is turned off so the root stays where it is placed.
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;

            // Nodes the description assigns a hit section, from 0 to 7.
            List<(int node, int section)> hitSections = BwdSkeleton.DecodeHitSections(forceDescription);
            if (hitSections.Count > 0)
            {
                Mw2HitMap mapping = root.AddComponent<Mw2HitMap>();
                foreach ((int node, int section) in hitSections)
                {
                    // Sections outside 0 to 7 and unknown nodes are dropped, which keeps Nodes and
                    // Sections aligned by index.
                    if (section < 0 || section >= 8 || !transforms.TryGetValue(node, out Transform t)) continue;
                    mapping.Nodes.Add(t);
                    mapping.Sections.Add(section);
                }
            }
            // Muzzles: the node each section's weapons fire from.
            List<(int node, int section)> mounts = BwdSkeleton.DecodeMuzzles(forceDescription);
            if (mounts.Count > 0)
            {
                Mw2WeaponMounts launcher = root.AddComponent<Mw2WeaponMounts>();
                foreach ((int node, int section) in mounts)
                {
                    // Indexes beyond the component's Sections array are skipped, and a later
                    // muzzle for the same section replaces the earlier one.
                    if (section < 0 || section >= launcher.Sections.Length || !transforms.TryGetValue(node, out Transform t)) continue;
                    launcher.Sections[section] = t;
                }
            }
            return root;
        }

        /// <summary>
        /// Every renderer shares one block with _ShadeFull set to 1. Setting it replaces any block
        /// the renderer had before, so calling this twice on the same renderer is harmless.
        /// </summary>
        static void ShadeFull(List<Renderer> shell)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetFloat(ShadeFullId, 1f);
            foreach (Renderer renderer in shell)
            {
                if (renderer != null) renderer.SetPropertyBlock(block);
            }
        }
    }
}
