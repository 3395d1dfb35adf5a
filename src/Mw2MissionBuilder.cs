/*
 * Builds a playable Unity scene from one mission in a PRJ archive and returns its root GameObject.
 * Build loads the mission, may swap in the player spawn's mech, and decodes the start palette. It
 * then caches meshes per POLY id through local helper functions and places each area's and sky's
 * nodes via PlaceNodes, AddCollider and AddSceneLod. On top of those it attaches BWD tasks,
 * destructibles, ground, atmosphere, the player mech with its cockpit, shot models and effects,
 * and the director. SpawnUnits then adds the other teams. Every asset goes through one
 * Mw2AssetSink, which is flushed twice: once before the units are built and again at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MW2.Formats;
using MW2.Autopilot;
using UnityEngine;
using UnityEngine.Rendering;

namespace MW2
{
    /// <summary>
    /// Turns a mission's BWD objects into GameObjects.  Each node carries a POLY,
    /// its bones keep their parent link so nested nodes inherit their parent's
    /// transform, and collision geometry becomes a <see cref="Mw2Surface"/>.
    /// Meshes are decoded once per polygon no matter how many objects share them.
    /// </summary>
    public static class Mw2MissionBuilder
    {
        /// <summary>
        /// Each mission's assets go in a folder under this root named after the mission prefix;
        /// Build clears that folder with BeginFolder before it saves anything.
        /// </summary>
        const string OutRoot = "Assets/MW2Data/Missions";

        /// <summary>
        /// When set, this is called with the freshly loaded mission before the player-spawn check
        /// and the palette lookup, so it can change the mission before anything is built from it.
        /// </summary>
        public static Action<Mission> NetOverride;

        /// <summary>
        /// Returns null without touching the scene or the asset folder when the mission has no
        /// palette ids. lod and mek are the player mech's detail level and loadout name.
        /// playerMekData is career MEK data for that loadout, and careerMek looks up career MEK
        /// data by loadout name, for the player swap and for spawned units.
        /// </summary>
        public static GameObject Build(PrjArchive prj, string gameFolder, string prefix,
                                       string mech, int lod, string mek,
                                       Mw2AssetSink sink = null,
                                       byte[] playerMekData = null,
                                       Func<string, byte[]> careerMek = null)
        {
            // A default sink is used when none is given, so the helpers can save through sink
            // without a null check.
            if (sink == null)
                sink = new Mw2AssetSink();
            Mission mission = Mission.Load(prj, prefix);
            // The delegate is read into a local once, so the null check and the call act on the
            // same value.
            Action<Mission> net = NetOverride;
            if (net != null)
                net(mission);

            // When the mission's player spawn names another mech or loadout,
            // that one is built, with the career's data for it.
            if (!Mw2MechCombat.NetGame && playerMekData != null)
            {
                // FindIndex gives -1 when no spawn is marked Player, and the requested mech and
                // loadout are then kept.
                int playerIndex = mission.Spawns.FindIndex(s => s.Player);
                if (playerIndex >= 0)
                {
                    var sp = mission.Spawns[playerIndex];
                    // The mech names are compared case-insensitively, and the loadout is compared
                    // against mek with any folder and extension removed. For example,
                    // "dir/NAME.MEK" is compared as "NAME", so only a real difference causes a
                    // swap.
                    if (!string.Equals(sp.Model, mech, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(sp.Loadout,
                                          Path.GetFileNameWithoutExtension(mek),
                                          StringComparison.OrdinalIgnoreCase))
                    {
                        mech = sp.Model;
                        mek = sp.Loadout;
                        // Without a careerMek lookup the swapped loadout has no career data, and
                        // the archive's MEK entry is read for it later, at the player setup.
                        playerMekData = careerMek == null ? null : careerMek(mek);
                    }
                }
            }

            // The mission carries the palette set it was authored under; without
            // one the scene payload is meaningless, so say that instead.
            Mw2MechCombat.Difficulty = DifficultyConfig.Load(gameFolder).Difficulty;
            // This check sits before BeginFolder and before old directors are destroyed, so a
            // mission without palettes leaves the previous build in place.
            if (mission.PaletteIds == null || mission.PaletteIds.Length == 0)
            {
                Debug.LogError("MW2: mission " + prefix + ": no palette group found (missing: "
                    + string.Join(", ", mission.Missing) + ")");
                return null;
            }
            var palEntries = prj.Entries("PAL");
            // The start palette entry decodes the palette used for every mesh, texture, sprite and
            // glow colour in the scene.
            var palEntry = palEntries.FirstOrDefault(e => e.Id == mission.StartPaletteId);
            Color32[] palette = Palette.Decode(prj.Read(palEntry));
            // For example, prefix "ABC" gives "Assets/MW2Data/Missions/ABC".
            string dir = OutRoot + "/" + mission.Prefix;

            // Don't leave a previous run behind.
            sink.BeginFolder(dir);
            // This maps POLY ids to archive entries for the mesh cache, the node placement and the
            // shot models. ToDictionary throws if two POLY entries share an id.
            var polyById = prj.Entries("POLY").ToDictionary(e => e.Id);

            var allPalEntries = mission.PaletteIds != null && mission.PaletteIds.Length > 0
                ? prj.Entries("PAL") : (IReadOnlyCollection<PrjArchive.Entry>)Array.Empty<PrjArchive.Entry>();
            // Looks up the entry for the mission's first palette id.
            var palEntry0 = allPalEntries.FirstOrDefault(e => e.Id == mission.PaletteIds[0]);
            // When no PAL entry matches, FirstOrDefault yields a default entry whose Name is null,
            // and the start palette stands in as the second palette.
            Color32[] palette0 = palEntry0.Name != null ? Palette.Decode(prj.Read(palEntry0)) : palette;
            // The flat material is the fallback for every untextured or unresolved sub-mesh. Its
            // "_Palette" texture is passed on to the texture bank.
            Material flatMaterial = sink.PaletteMaterial(palette, dir + "/Flat.mat", palette0);
            var textures = new Mw2TextureBank(prj, mission, palette, dir, sink, flatMaterial.GetTexture("_Palette") as Texture2D);
            // Polygons are shared between objects too, so build each once and
            // hand out the same mesh.
            var meshCache = new Dictionary<int, List<(Mesh mesh, Material[] materials)>>();
            // Level-of-detail chains, keyed by polygon id.
            var lodChains = new Dictionary<int, List<(float range, List<int> polygons)>>();

            // Every polygon group of a POLY entry, saved as assets and cached.
            List<(Mesh mesh, Material[] materials)> MeshesFor(int polyId)
            {
                // The cached list is returned as is, so every node with this polygon shares the
                // same Mesh objects. An unknown id caches an empty list, so it is looked up only
                // once.
                if (meshCache.TryGetValue(polyId, out var cached))
                    return cached;
                var meshes = new List<(Mesh mesh, Material[] materials)>();
                if (polyById.TryGetValue(polyId, out var polyEntry))
                {
                    var polys = PolyModel.Decode(prj.Read(polyEntry));
                    // Only non-null chains are stored. PlaceNodes later reads them by polygon id
                    // to add a Mw2SceneLod.
                    var chain = PolyModel.LodChain(polys);
                    if (chain != null)
                        lodChains[polyId] = chain;
                    // Each decoded group becomes one mesh asset, and the group index in the file
                    // name keeps groups of the same entry apart, as in "NAME_12_0" and
                    // "NAME_12_1".
                    for (int assetIndex = 0; assetIndex < polys.Count; assetIndex++)
                    {
                        var perSub = new List<int>();
                        // The sky flag depends only on the entry name ending in "SKYDM", compared
                        // case-insensitively, and it is passed on to the mesh builder.
                        bool sky = polyEntry.Name.EndsWith("SKYDM", StringComparison.OrdinalIgnoreCase);
                        // The builder fills perSub with one texture key per sub-mesh, and its
                        // texture callback receives only the first item of the bank's (info,
                        // material) pair.
                        var mesh = PolyMeshBuilder.Build(polys[assetIndex], palette, null,
                                                         key => textures.Get(key)?.Item1, perSub, -1, sky, 0);
                        sink.Save(mesh, $"{dir}/{polyEntry.Name}_{polyEntry.Id}_{assetIndex}.asset");
                        // No recorded keys gives a single flat material. Otherwise each key picks
                        // its texture material, and negative keys or missing textures fall back to
                        // flat. For example, keys [-1, 7] give [flat, material 7 or flat].
                        var mats = perSub.Count == 0 ? new[] { flatMaterial }
                                   : perSub.Select(key => key < 0 ? flatMaterial : textures.Get(key)?.Item2 ?? flatMaterial).ToArray();
                        meshes.Add((mesh, mats));
                    }
                }
                meshCache[polyId] = meshes;
                return meshes;
            }

            // A SHP picture as a texture asset, or null when the archive lacks it.
            Texture2D ShapeTexture(string name)
            {
                // A missing SHP entry yields null and saves nothing, so cockpit fields for absent
                // pictures stay null.
                if (!prj.TryFind("SHP", name, out var entry))
                    return null;
                // Pictures are coloured with the mission's start palette. Calling this twice with
                // the same name saves to the same asset path again.
                Texture2D texture = Shape.Decode(prj.Read(entry)).ToTexture(palette, name);
                sink.Save(texture, dir + "/" + name + ".asset");
                return texture;
            }

            // A SHP picture with its hot spot, for the cockpit display.
            Mw2Cockpit.HudSprite Sprite(string name)
            {
                // The texture comes from ShapeTexture, then the SHP is decoded a second time to
                // read its hot spot. A missing texture short-circuits to null.
                Texture2D texture = ShapeTexture(name);
                if (texture == null)
                    return null;
                var shape = Shape.Decode(prj.Read("SHP", name));
                return new Mw2Cockpit.HudSprite { Texture = texture, HotX = shape.HotX, HotY = shape.HotY };
            }

            // Shot parts whose second UV channel carries ids 16..31 get a copy
            // with those ids folded back to 0..15.
            Mesh ShotPartMesh(Mesh mesh)
            {
                // This reads the second UV channel, whose y values hold integer ids.
                var ids = new List<Vector2>();
                mesh.GetUVs(1, ids);
                // value >> 4 == 1 holds exactly for 16..31. If no vertex has such an id, the
                // shared cached mesh is returned unchanged.
                if (!ids.Any(id => (int)id.y >> 4 == 1))
                    return mesh;
                // The mesh is copied so the cached mesh, which nodes may share, keeps its original
                // ids.
                Mesh copy = UnityEngine.Object.Instantiate(mesh);
                copy.name = mesh.name + "_0x400";
                for (int c = 0; c < ids.Count; c++)
                {
                    // For example, 21 becomes 21 & 15 = 5. Values such as 3 or 40 (40 >> 4 = 2)
                    // are left as they are.
                    int value = (int)ids[c].y;
                    if (value >> 4 == 1)
                        ids[c] = new Vector2(ids[c].x, value & 15);
                }
                copy.SetUVs(1, ids);
                // The copy is saved under the mesh name plus a suffix, so it does not overwrite
                // the source asset.
                sink.Save(copy, dir + "/" + copy.name + ".asset");
                return copy;
            }

            // Rebuilding a mission must not leave the old one - or its pilots -
            // running in the scene.
            foreach (var old in UnityEngine.Object.FindObjectsByType<Mw2MissionDirector>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The director's player is destroyed separately because the player mech is built
                // as its own object, not under the mission root.
                if (old.Player != null)
                    sink.Destroy(old.Player.gameObject);
                sink.Destroy(old.gameObject);
            }
            foreach (var old in UnityEngine.Object.FindObjectsByType<Mw2MechController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Controllers that have no combat component lose keyboard control and the follow
                // camera, so they stop taking input or moving the camera.
                if (!old.TryGetComponent(out Mw2MechCombat _))
                {
                    old.KeyboardControl = false;
                    old.FollowCamera = false;
                }
            }

            // The root name combines the mission prefix with the start palette entry's name.
            GameObject root = new GameObject("Mission " + mission.Prefix + " (" + palEntry.Name + ")");
            var audio = root.AddComponent<Mw2Audio>();
            audio.PrjPath = prj.FilePath;
            audio.CdTrack = mission.CdTrack;
            audio.ClimateSoundRange = mission.SoundRange;
            // These counters feed only the summary log at the end.
            int placedNodes = 0, hiddenRubble = 0, destructibleCount = 0;
            foreach (var area in mission.Areas)
            {
                var nodes = area.Nodes;
                // Each area gets its own parent, named after its BWD file.
                var areaParent = new GameObject(area.File);
                areaParent.transform.SetParent(root.transform, false);
                // Nodes that drive another node look it up here once all the
                // transforms exist.
                var transforms = new Dictionary<int, Transform>();
                // PlaceNodes fills transforms with every node of the area, including nodes that
                // have no mesh.
                var (placed, hidden) = PlaceNodes(nodes, areaParent.transform, polyById, MeshesFor,
                    lodChains, transforms);
                placedNodes += placed;
                hiddenRubble += hidden;

                // Material, rotation, orbit and sound tasks from the area's BWD.
                if (prj.TryFind("BWD", area.File, out var bwdEntry))
                {
                    // The area's BWD bytes are read once and passed to each task decoder.
                    byte[] areaData = prj.Read(bwdEntry);
                    AttachMaterialTasks(prj, polyById, nodes, transforms, palette, areaData);
                    // Tasks whose node is not in this area's transforms are skipped.
                    foreach (var (node, angle, ticks) in BwdSkeleton.DecodeRotationTasks(areaData))
                    {
                        // Only plain Z spins are taken.
                        if (angle.x == 0 && angle.y == 0 && transforms.TryGetValue(node, out var bone))
                        {
                            var spin = bone.gameObject.AddComponent<Mw2RotationTask>();
                            // Only the Z angle is kept, since the condition above admits only
                            // spins with zero X and Y.
                            spin.ZDegrees = angle.z;
                            spin.PeriodTicks = ticks;
                        }
                    }
                    // Orbit tasks need only the node's transform; their speeds are copied straight
                    // from the decoded record.
                    foreach (var (node, degrees, units) in BwdSkeleton.DecodeOrbitTasks(areaData))
                        if (transforms.TryGetValue(node, out var bone))
                        {
                            var orbit = bone.gameObject.AddComponent<Mw2OrbitTask>();
                            orbit.DegreesPerSecond = degrees;
                            orbit.UnitsPerSecond = units;
                        }
                    // The fourth decoded value is not used.
                    foreach (var (node, range, sound, _) in BwdSkeleton.DecodeSoundTasks(areaData))
                        if (transforms.TryGetValue(node, out var bone))
                        {
                            var loop = bone.gameObject.AddComponent<Mw2AmbientSound>();
                            loop.Sound = sound; loop.RangeUnits = range;
                        }
                }

                // PATH tasks walk a bone along a script path.
                foreach (var task in mission.PathTasks.Where(t => t.Path != null && string.Equals(t.File, area.File, StringComparison.OrdinalIgnoreCase)))
                    if (transforms.TryGetValue(task.Node, out var bone))
                    {
                        // Path tasks with a null Path were filtered out above, and the file match
                        // is case-insensitive.
                        var follower = bone.gameObject.AddComponent<Mw2PathTask>();
                        follower.PathName = task.PathName; follower.Mode = task.Mode;
                        follower.Rotate = task.Rotate;
                        follower.Points = task.Path.Points; follower.Angles = task.Path.Angles; follower.Ticks = task.Path.Ticks;
                    }

                // Destructible records: the intact structure becomes the target;
                // a separate base node is its rubble, hidden until it falls.
                foreach (var gear in mission.Destructibles.Where(g => string.Equals(g.File, area.File, StringComparison.OrdinalIgnoreCase)))
                {
                    // A record whose node is not in this area is skipped silently and is not
                    // counted.
                    if (!transforms.TryGetValue(gear.Node, out var intact)) continue;
                    var target = intact.gameObject.AddComponent<Mw2Destructible>();
                    target.File = gear.File;
                    // Without a recorded name, the node's object name is used, which is its POLY
                    // entry name or "node_" plus its id.
                    target.DisplayName = string.IsNullOrEmpty(gear.Name) ? intact.name : gear.Name;
                    target.ObjectiveMask = gear.ObjectiveMask;
                    target.Strength = gear.Strength;
                    target.Flags = gear.Flags;
                    target.Contents = gear.Contents;
                    // The index is the record's position in the mission's destructible list, found
                    // with IndexOf, which returns the first equal entry.
                    target.Index = mission.Destructibles.IndexOf(gear);
                    target.Side = mission.SideOfAffiliation(gear.Affiliation);
                    // The structure's mesh sits on the node or on its first
                    // sub-mesh child.
                    var mesh = intact.GetComponent<MeshFilter>();
                    // The child search stops at the first "<node name>_" child with a MeshFilter,
                    // which matches the sub-mesh children that PlaceNodes creates.
                    if (mesh == null)
                        for (int i = 0; i < intact.childCount && mesh == null; i++)
                            if (intact.GetChild(i).name.StartsWith(intact.name + "_"))
                                mesh = intact.GetChild(i).GetComponent<MeshFilter>();
                    if (mesh != null && mesh.sharedMesh != null)
                    {
                        // The radius is measured in the mesh's local units. For example, a cube
                        // spanning -1..1 around its centre gives √3 ≈ 1.73. Radius only grows,
                        // starting from its current value.
                        var b = mesh.sharedMesh.bounds;
                        Vector3 centre = b.center;
                        // The farthest vertex from the bounds centre gives the radius.
                        foreach (var v in mesh.sharedMesh.vertices)
                            target.Radius = Mathf.Max(target.Radius, (v - centre).magnitude);
                        // The centre is in local space, so BoundsFrame records the transform that
                        // holds that mesh.
                        target.BoundsCentre = centre;
                        target.BoundsFrame = mesh.transform;
                    }

                    // The base node, when present, holds the rubble. Its renderers become Debris,
                    // which includes inactive ones and leaves out any inside the intact structure,
                    // and they are disabled until the structure falls.
                    if (gear.BaseNode >= 0 && transforms.TryGetValue(gear.BaseNode, out var rubble))
                    {
                        target.Replacement = rubble;
                        target.Debris = rubble.GetComponentsInChildren<Renderer>(true)
                                              .Where(r => !r.transform.IsChildOf(intact)).ToArray();
                        foreach (var piece in target.Debris) piece.enabled = false;
                    }
                    // The count covers only destructibles whose node was found.
                    destructibleCount++;
                }
            }
            // Sky areas are kept so they can follow the camera once the rest is placed.
            var skies = new List<GameObject>();
            foreach (var area in mission.Sky)
            {
                var nodes = area.Nodes;
                var skyParent = new GameObject(area.File);
                skyParent.transform.SetParent(root.transform, false);
                // Skies get their own transform map, and their placed counts are dropped from the
                // log.
                PlaceNodes(nodes, skyParent.transform, polyById, MeshesFor,
                    lodChains);
                skies.Add(skyParent);
            }

            // SKYGND.PAR holds the mission's fog, sky and ground settings.
            var climatePath = Path.Combine(Path.GetDirectoryName(prj.FilePath), "SKYGND.PAR");
            // A null result means the file has no line for this prefix, and defaults apply below.
            var climate = SkyGround.Load(climatePath, mission.Prefix);
            if (climate == null)
                Debug.LogWarning("MW2: " + climatePath + " has no line for " + mission.Prefix + "; DLL defaults (no fog)");

            // Texture bank key 330 is used for the ground when there is no climate line or the
            // climate says it has ground. Otherwise there is no ground.
            var ground = climate == null || climate.HasGround ? textures.Get(330) : null;
            // A missing texture also means no ground. Repeat units are scaled by 0.01 to metres,
            // so 800 units gives 8 m tiles, and with no climate a fresh SkyGround's value is used.
            if (ground.HasValue)
                CreateGround(root.transform, ground.Value.Item2, dir, sink,
                             (climate ?? new SkyGround()).GroundRepeatUnits * 0.01f);

            // Skies are added to follow the camera only in X and Z, so they keep their height.
            foreach (var sky in skies)
                sky.AddComponent<Mw2FollowCameraXZ>();

            if (mission.Weather != null)
            {
                // The weather component is added only when the mission defines weather.
                var weather = root.AddComponent<Mw2Weather>();
                weather.Type = mission.Weather.Type;
                weather.Rate = mission.Weather.Rate;
                weather.Velocity = mission.Weather.Velocity;
            }

            // MLIT records: point lights.
            foreach (var m in mission.Lights)
            {
                // Each MLIT record becomes its own light object under the root, placed in Unity
                // coordinates.
                var light = new GameObject("MLIT point light");
                light.transform.SetParent(root.transform, false);
                light.transform.position = PolyMeshBuilder.ToUnity(m.Position);
                var point = light.AddComponent<Mw2PointLight>();
                point.Radius = m.Radius;
                point.Color = m.Color;
            }

            // Palette fades.
            Mw2PaletteFade.Add(root, prj, mission);

            // SKYGND.PAR drives the haze and the sky.
            var atmosphere = root.AddComponent<Mw2Atmosphere>();
            // Without a climate line only DensityA is set, to zero. The other atmosphere fields
            // keep the component's defaults.
            if (climate != null)
            {
                atmosphere.FogColor = climate.Fog;
                atmosphere.SkyColor = climate.Sky;
                atmosphere.DensityA = climate.Density.x;
                atmosphere.DensityB = climate.Density.y;
                atmosphere.FogDistance = climate.FogDistanceUnits * 0.01f;  // 50 units = 0.5 m
                atmosphere.CloudSpeed = climate.SkyAnim;
                atmosphere.Ambient = climate.Ambient;
                atmosphere.LightA = climate.LightA;
                atmosphere.LightB = climate.LightB;
                atmosphere.GlobalIntensity = climate.GlobalIntensity;
            }
            else { atmosphere.DensityA = 0f; }
            atmosphere.CloudMaterial = textures.Get(396)?.Item2;   // sky bitmap
            // The lights are set only when the mission has its own and
            // SKYGND.PAR has a line for it.
            atmosphere.LightsSet = mission.HasLight && climate != null;
            // The mission's own ambient and sun values are copied whether or not a climate line
            // exists.
            atmosphere.AmbientLevel = mission.AmbientLevel;
            atmosphere.SunEnabled = mission.SunEnabled;
            atmosphere.SunIsDirection = mission.SunIsDirection;
            atmosphere.Sun = mission.SunVector;

            // Nav markers are plain objects for the scene; the director receives its own nav list
            // further down.
            var nav = new GameObject("Nav points");
            nav.transform.SetParent(root.transform, false);
            foreach (var point in mission.NavPoints)
            {
                var marker = new GameObject(point.File + ": " + point.Name);
                marker.transform.SetParent(nav.transform, false);
                marker.transform.localPosition = PolyMeshBuilder.ToUnity(point.Position);
                // The heading is a yaw in degrees about the Unity Y axis.
                marker.transform.localRotation = Quaternion.Euler(0f, point.Heading, 0f);
            }

            sink.Flush();        // the level's meshes before the units' duplicates
            // In a network game the weapon table is also kept in a static field on Mw2MechCombat.
            var weaponTable = WeaponTable.Get(gameFolder);
            if (Mw2MechCombat.NetGame)
                Mw2MechCombat.NetWeaponTable = weaponTable;

            // Place the player at the mission start (the player team's start
            // in a network game).
            GameObject player = null;
            // In a network game the start comes from the director's player team; otherwise it is
            // the mission's single start. When neither is found, no player is built and player
            // stays null.
            NavPoint start = default;
            if (!Mw2MechCombat.NetGame ? mission.TryGetStart(out start)
                                       : mission.TryGetTeamStart(Mw2MissionDirector.PlayerTeam, out start))
            {
                // An empty mech name also leaves the scene without a player.
                if (!string.IsNullOrEmpty(mech))
                {
                    // The paint is the first player spawn's team colour, with the team masked to
                    // 0..15 (team 17 gives index 1). With no player spawn the paint is -1.
                    player = BuildMech(prj, palette, mech, lod, mek, flatMaterial, textures, sink: sink,
                                           mekData: playerMekData,
                                           paint: mission.Spawns.Where(sp => sp.Player).Select(sp => mission.TeamPaint[sp.Team & 15]).DefaultIfEmpty(-1).First());
                    // The start position goes through ToUnity, and the heading becomes a Y
                    // rotation in degrees.
                    player.transform.position = PolyMeshBuilder.ToUnity(start.Position);
                    player.transform.rotation = Quaternion.Euler(0f, start.Heading, 0f);
                    PlaceCameraBehind(player.transform, sink);

                    // The loadout comes from the MEK data.
                    byte[] mekBytes = playerMekData;
                    // Career data takes precedence; otherwise the archive's MEK entry is read.
                    // Without either, the player gets no combat setup.
                    if (mekBytes == null && prj.TryFind("MEK", mek, out var mekEntry))
                        mekBytes = prj.Read(mekEntry);
                    if (mekBytes != null)
                    {
                        // The side comes from the first player spawn's team, or team 0 when there
                        // is none.
                        Mw2MechCombat.Setup(player, MekLoadout.Decode(mekBytes), weaponTable,
                            mission.SideOf(mission.Spawns.Where(sp => sp.Player).Select(sp => sp.Team).DefaultIfEmpty(0).First()),
                            isPlayer: true, name: mech + " (" + mek + ")");
                        if (player.TryGetComponent(out Mw2MechCombat playerCombat))
                        {
                            playerCombat.MekBytes = mekBytes;
                            playerCombat.MekName = mek;
                            // CareerUnit is true only when career MEK data was passed in.
                            playerCombat.CareerUnit = playerMekData != null;
                        }
                    }
                    // Gravity reaches the controller only if BuildMech added one, which needs an
                    // animated mech.
                    if (player.TryGetComponent(out Mw2MechController playerMover))
                        playerMover.PlanetGravity = mission.Gravity;

                    // The first player spawn line supplies the unit's objective
                    // and radar data.
                    if (player.TryGetComponent(out Mw2MechCombat pc))
                    {
                        // "userstar" stays as the source file only when no spawn is marked Player.
                        // Otherwise the loop copies the first player spawn's data and breaks.
                        pc.SourceFile = "userstar";
                        foreach (var sp in mission.Spawns.Where(s => s.Player))
                        {
                            pc.ObjectiveMask = sp.ObjectiveMask;
                            pc.UnitFlags = sp.Flags;
                            pc.InspectText = sp.InspectText;
                            pc.GamepieceIndex = mission.Spawns.IndexOf(sp);
                            pc.SourceFile = sp.File;
                            pc.Team = sp.Team;
                            break;
                        }
                        pc.PlanetTemperature = mission.Temperature;
                        pc.HostileAtmosphere = mission.HostileAtmosphere;
                        // The type, model name, origin height and radius all come from the mech's
                        // own BWD.
                        pc.GamepieceType = BwdSkeleton.DecodeGamepieceType(prj.Read("BWD", mech));
                        pc.ModelName = mech.ToUpperInvariant();
                        pc.OriginHeight = BwdSkeleton.OriginHeight(prj, mech);
                        pc.ModelRadius = BwdSkeleton.UnitRadius(prj, mech);
                    }

                    // The cockpit display: its sprites, layout, damage
                    // wireframe and font.
                    if (player.TryGetComponent(out Mw2Cockpit cockpit))
                    {
                        // Sprites whose SHP is missing come back null, so the cockpit sees null
                        // for absent pictures.
                        cockpit.Compass = Sprite("COMPASS6");
                        for (int i = 0; i < 4; i++)
                        {
                            // For i = 0 the names are "TGTGP16", "TGTGP1E6" and "TGTGP1N6". The
                            // bracket arrays are filled at indices 0..3.
                            cockpit.BracketFriendly[i] = Sprite($"TGTGP{i + 1}6");
                            cockpit.BracketEnemy[i] = Sprite($"TGTGP{i + 1}E6");
                            cockpit.BracketNeutral[i] = Sprite($"TGTGP{i + 1}N6");
                        }
                        cockpit.OffFriendly = Sprite("TGTOFFF6");
                        cockpit.OffEnemy = Sprite("TGTOFFE6");
                        cockpit.OffNeutral = Sprite("TGTOFFN6");
                        cockpit.Reticle = Sprite("RETICLE6");
                        cockpit.ReticleOnTarget = Sprite("");
                        cockpit.ReticleSrm = Sprite("RCLLOCK6");
                        cockpit.ReticleNoLock = Sprite("RCLNOLK6");
                        cockpit.ReticleLocking = Sprite("");
                        cockpit.ReticleLocked = Sprite("");
                        cockpit.ReticleNotReady = Sprite("RCLINOP6");
                        cockpit.CompassTarget = Sprite("");
                        cockpit.CompassTargetAhead = Sprite("");
                        cockpit.CompassCentre = Sprite("");
                        cockpit.CompassCentreAhead = Sprite("");
                        cockpit.CompassUp = Sprite("CRTUP6");
                        cockpit.CompassDown = Sprite("CRTDOWN6");
                        cockpit.CompassLeft = Sprite("");
                        cockpit.CompassRight = Sprite("");
                        // The damage picture is loaded as a bare texture, with no hot spot.
                        cockpit.Damage = ShapeTexture("WIREDMG6");
                        cockpit.NavMarker = Sprite("TGTNP6");
                        cockpit.PausedSprite = Sprite("PAUSED6");
                        cockpit.MenuBackground = Sprite("WESCSIM6");
                        cockpit.SliderLeft = Sprite("MENDL6");
                        cockpit.SliderBar = Sprite("MBAR6");
                        cockpit.SliderRight = Sprite("MENDR6");
                        cockpit.SliderKnob = Sprite("MSLIDE6");
                        cockpit.ViewRearIcon = Sprite("VP_RER6");
                        cockpit.ViewDownIcon = Sprite("VP_DWN6");
                        cockpit.ViewMissileIcon = Sprite("VP_WPN6");
                        cockpit.RadarUser = ShapeTexture("RUSERGP6");
                        cockpit.RadarFriendly = ShapeTexture("RGPF6");
                        cockpit.RadarEnemy = ShapeTexture("RGPE6");
                        cockpit.RadarNeutral = ShapeTexture("RGPN6");
                        cockpit.RadarTargetFriendly = ShapeTexture("");
                        cockpit.RadarTargetEnemy = ShapeTexture("");
                        cockpit.RadarTargetNeutral = ShapeTexture("");
                        cockpit.RadarOffFriendly = ShapeTexture("RTGTOFF6");
                        cockpit.RadarOffEnemy = ShapeTexture("RTGTOFE6");
                        cockpit.RadarOffNeutral = ShapeTexture("RTGTOFN6");
                        cockpit.RadarTargetHiddenFriendly = ShapeTexture("");
                        cockpit.RadarTargetHiddenEnemy = ShapeTexture("");
                        cockpit.RadarTargetHiddenNeutral = ShapeTexture("");
                        cockpit.RadarNav = ShapeTexture("");
                        cockpit.RadarNavTarget = ShapeTexture("RNP6");
                        cockpit.RadarNavVisited = ShapeTexture("");
                        cockpit.RadarNavTargetVisited = ShapeTexture("RRNP6");
                        cockpit.TargetNavIcon = ShapeTexture("VTGT_NP6");
                        cockpit.TargetNavVisitedIcon = ShapeTexture("VTGT_NR6");
                        cockpit.TargetViewShader = Shader.Find("MW2/TargetView");

                        // The mech's BWD names its cockpit and HUD files.
                        byte[] cockpitData = null;
                        byte[] hudData = null;
                        byte[] mechBwd = prj.Read("BWD", mech);
                        // Only CPTF and HUDF chunks are used. Their name starts 2 bytes into the
                        // chunk, with length minus 2. A later chunk with the same tag replaces an
                        // earlier one, and names missing from the archive leave the data null.
                        foreach (var (chunk, offset, length) in BwdChunks.Enumerate(mechBwd))
                        {
                            if (chunk == "CPTF" && prj.TryFind("CPIT", BwdChunks.ReadString(mechBwd, offset + 2, length - 2), out var cpitEntry))
                                cockpitData = prj.Read(cpitEntry);
                            if (chunk == "HUDF" && prj.TryFind("HUD", BwdChunks.ReadString(mechBwd, offset + 2, length - 2), out var hudEntry))
                                hudData = prj.Read(hudEntry);
                        }
                        string gameDir = Path.GetDirectoryName(prj.FilePath);
                        // The layout table is read from the game folder that holds the PRJ file.
                        cockpit.Layout = HudLayout.Load(HudLayout.GetTable(gameDir), cockpitData, hudData);

                        var shapeById = prj.Entries("SHP").ToDictionary(e => e.Id);
                        // The damage frame is shape DamageShapeId and the wireframe is the next
                        // id. For example, id 40 uses frames 40 and 41. Both must exist, or the
                        // wire fields stay unset.
                        if (cockpit.Layout.DamageShapeId >= 0
                            && shapeById.TryGetValue(cockpit.Layout.DamageShapeId, out var frameEntry)
                            && shapeById.TryGetValue(cockpit.Layout.DamageShapeId + 1, out var wireEntry))
                        {
                            var frame = Shape.Decode(prj.Read(frameEntry));
                            var wire = Shape.Decode(prj.Read(wireEntry));
                            cockpit.WireWidth = wire.Width;
                            cockpit.WireHeight = wire.Height;
                            cockpit.WirePixels = wire.Pixels;
                            // Region mapping uses the wire's pixel size and the header sizes of
                            // both shapes.
                            cockpit.WireRegions = cockpit.Layout.DamageRegionMap(wire.Width, wire.Height,
                                frame.HeaderWidth, frame.HeaderHeight, wire.HeaderWidth, wire.HeaderHeight);
                        }
                        if (prj.TryFind("FONT", "BASE6X76", out var fontEntry))
                        {
                            // The font atlas is saved as an asset, and glyph offsets, widths and
                            // height go to the cockpit.
                            var font = HudFont.Decode(prj.Read(fontEntry));
                            cockpit.FontAtlas = font.ToAtlas("BASE6X76", out var glyphX);
                            sink.Save(cockpit.FontAtlas, dir + "/BASE6X76.asset");
                            cockpit.GlyphX = glyphX;
                            cockpit.GlyphWidth = font.Widths;
                            cockpit.FontHeight = font.Height;
                        }
                        // The cockpit receives the same start palette as the scene.
                        cockpit.Palette = palette;
                        cockpit.MessageBar = ShapeTexture("MSGBAR6");
                    }
                }
            }

            // A flat shadow drawn under every mech and vehicle.
            var shadowMat = new Material(Shader.Find("MW2/Shadow"));
            shadowMat.name = "MW2 shadow";
            var shadow = shadowMat;
            // Saved as an asset so the shadow component's material persists with the scene.
            sink.Save(shadow, dir + "/MW2 shadow.mat");
            root.AddComponent<Mw2UnitShadows>().Material = shadow;

            // Shot models, glows and explosion effects come from MERCSHT1.BWD.
            var shotModels = root.AddComponent<Mw2ShotModels>();
            // Without MERCSHT1 the root still has an empty Mw2ShotModels, but no Mw2Effects
            // component is added at all.
            if (prj.TryFind("BWD", "MERCSHT1", out var socketsEntry))
            {
                byte[] sockets = prj.Read(socketsEntry);
                // All skeleton chunks are flattened, and the first node seen for each id wins.
                var byNode = BwdSkeleton.Decode(sockets).SelectMany(r => r).GroupBy(n => n.Node).ToDictionary(g => g.Key, g => g.First());
                // A slot has a model only when its node exists and that node's polygon is in the
                // archive.
                foreach (var (node, type) in BwdSkeleton.DecodeShotSlots(sockets))
                    shotModels.Slots.Add(new Mw2ShotModels.Slot
                    {
                        Type = type, Node = node,
                        HasNode = byNode.TryGetValue(node, out var n) && polyById.ContainsKey(n.PolyId)
                    });
                // Each shot part uses the cached meshes, with ids 16..31 folded by ShotPartMesh
                // and scale taken from the node.
                foreach (var (type, node) in BwdSkeleton.DecodeShotNodes(sockets))
                    if (byNode.TryGetValue(node, out var n))
                        foreach (var (mesh, materials) in MeshesFor(n.PolyId))
                            shotModels.Parts.Add(new Mw2ShotModels.Part { Type = type, Mesh = ShotPartMesh(mesh), Materials = materials, Scale = NodeScale(n) });
                // A polygon whose first face is flat-coloured gives the
                // socket's glow colour.
                foreach (var (type, node) in BwdSkeleton.DecodeShotNodes(sockets))
                    if (byNode.TryGetValue(node, out var n) && polyById.TryGetValue(n.PolyId, out var entry))
                    {
                        // This decodes the polygon again, just to read its first face's flags and
                        // first colour value.
                        var polys = PolyModel.Decode(prj.Read(entry));
                        if (polys.Count > 0 && polys[0].Polygons.Count > 0 && polys[0].VertexA.Length > 0
                            && (polys[0].Polygons[0].Item1 & 0xF000) == 0x4000)
                        {
                            // The colour is the palette entry at the low byte of the first colour
                            // value. Masking with 0xFC clears the low two bits of each channel:
                            // 255 becomes 252 and 130 becomes 128.
                            Color32 c = palette[polys[0].VertexA[0] & 0xFF];
                            shotModels.Glows.Add(new Mw2ShotModels.Glow
                            {
                                Type = type,
                                Rgb = new Color32((byte)(c.r & 0xFC), (byte)(c.g & 0xFC), (byte)(c.b & 0xFC), 0xFF)
                            });
                        }
                    }
                // Effects share the mission's gravity, flash setting and start palette.
                var effects = root.AddComponent<Mw2Effects>();
                effects.PlanetGravity = mission.Gravity;
                effects.SunFlashes = mission.ExplosionFlashes;
                effects.Palette = palette;
                // The effect table is read from the PRJ file's folder.
                effects.Defs = EffectTable.Get(Path.GetDirectoryName(prj.FilePath));
                var effectRoot = new GameObject("effects").transform;
                effectRoot.SetParent(root.transform, false);
                // A negative or unknown slot leaves the effect without a model, and it then gets
                // radius 0.
                foreach (var (slot, node, effect) in BwdSkeleton.DecodeExplosions(sockets))
                {
                    GameObject model = null;
                    if (slot >= 0 && byNode.TryGetValue(slot, out var n))
                    {
                        var meshes = MeshesFor(n.PolyId);
                        if (meshes.Count > 0)
                        {
                            // The model is named after the effect and its first mesh. Its scale
                            // comes from the node, with 0 meaning 1.
                            model = new GameObject($"effect {effect} {meshes[0].mesh.name}");
                            model.transform.SetParent(effectRoot, false);
                            model.transform.localScale = NodeScale(n);
                            foreach (var (mesh, materials) in meshes)
                            {
                                var part = new GameObject(mesh.name);
                                part.transform.SetParent(model.transform, false);
                                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                                var shown = part.AddComponent<MeshRenderer>();
                                shown.sharedMaterials = materials;
                                // Effect parts never cast shadows.
                                shown.shadowCastingMode = ShadowCastingMode.Off;
                            }
                            // The model is kept inactive.
                            model.SetActive(false);
                        }
                    }
                    // Bounding radius of the effect model.
                    float radius = 0f;
                    // byNode[slot] is safe here because a model exists only when the slot was
                    // found. The radius is the largest vertex distance from the model origin times
                    // the X scale: vertex (3,4,0) at scale 2 gives 10.
                    if (model != null && polyById.TryGetValue(byNode[slot].PolyId, out var polyEntry))
                        foreach (var obj in PolyModel.Decode(prj.Read(polyEntry)))
                            foreach (var v in obj.Vertices)
                                radius = Mathf.Max(radius, v.magnitude * model.transform.localScale.x);
                    // Every decoded explosion gets a slot, with or without a model.
                    effects.Slots.Add(new Mw2Effects.Slot { Effect = effect, Key = node, Model = model, Radius = radius });
                }
            }

            // The LOD switcher is added after all the scene LOD groups exist.
            root.AddComponent<Mw2LodSwitcher>();

            // The director runs objectives, units and nav points.
            var director = root.AddComponent<Mw2MissionDirector>();
            director.Teams = mission.Teams;
            // The director gets no player when none was built.
            director.Player = player == null ? null : player.transform;
            director.GameFolder = gameFolder;
            director.MissionId = mission.Prefix;
            director.PlayerModel = mech;
            director.PlayerMek = mek;
            director.AiTables = AiTables.Load(prj);
            // Formation slots keep only the first item of each slot pair.
            director.Formations = mission.Formations.Select(f => new Mw2MissionDirector.FormationInfo
            {
                Name = f.Name, Slots = f.Slots.Select(s => s.Item1).ToArray(),
            }).ToList();
            // The copy means edits to the director's array do not change the mission's array.
            director.InitialFormationNames = (string[])mission.InitialFormationNames.Clone();
            // Nav positions are converted to Unity coordinates, unlike the markers, which use
            // local positions under their parent.
            foreach (var point in mission.NavPoints)
                director.Navs.Add(new Mw2MissionDirector.NavInfo
                {
                    File = point.File, Name = point.Name,
                    Position = PolyMeshBuilder.ToUnity(point.Position),
                    Radius = point.Radius, Type = point.Type,
                    Flags = point.Flags, Team = point.Team,
                });

            // Units are built after the first flush. Their problems come back in notes, and the
            // player transform, when present, leads its own team's squad.
            int spawned = SpawnUnits(prj, mission, palette, flatMaterial, lod, root.transform, dir, director, weaponTable, textures, sink, out var notes,
                                     careerMek, player == null ? null : player.transform);

            // Animated texture frames.
            root.AddComponent<Mw2TextureAnimator>().Rows = textures.AnimatedRows;

            sink.Flush();        // the craft, scenery added since the first flush
            // The root is reported to the sink before the player's autopilot is added, and the
            // player is reported afterwards.
            sink.Created(root);
            if (player != null)
                player.AddComponent<MechAutopilot>();
            if (player != null) sink.Created(player);
            // The selection goes to the player when there is one, otherwise to the root.
            sink.Select(player != null ? player : root);
            // The mesh count sums the cached lists, so shared polygons count once per group, and
            // textures are reported as found out of requested.
            Debug.Log($"MW2: mission {mission.Prefix}: palette {palEntry.Name}, areas={mission.Areas.Count}, "
                      + $"objects placed={placedNodes} (rubble hidden={hiddenRubble}, "
                      + $"destructible={destructibleCount}), meshes="
                      + $"{meshCache.Values.Sum(l => l.Count)}, textures={textures.FoundCount}/{textures.RequestedCount}, "
                      + $"nav points={mission.NavPoints.Count}, spawns="
                      + string.Join("; ", mission.Spawns.Select(s => s.DisplayName + " [" + s.Model + "/" + s.Loadout + "]"))
                      + $", units spawned={spawned}"
                      + (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "")
                      + (mission.Missing.Count > 0 ? ", missing files: "
                         + string.Join(", ", mission.Missing) : ""));
            return root;
        }

        /// <summary>
        /// Assembles one mech into its own asset folder and, when playable,
        /// gives it a controller sized from the model and moving at the MEK's MP.
        /// </summary>
        public static GameObject BuildMech(PrjArchive prj, Color32[] palette, string mech, int lod, string mek, Material material,
                                           Mw2TextureBank textures = null, bool playable = true, Mw2AssetSink sink = null,
                                           byte[] mekData = null, int paint = -1)
        {
            // A default sink lets this run outside Build.
            if (sink == null)
                sink = new Mw2AssetSink();
            // For example, mech "ABC" at lod 2 saves to "Assets/MW2Data/Mechs/ABC_LOD2", which is
            // cleared first.
            string dir = $"Assets/MW2Data/Mechs/{mech}_LOD{lod}";
            sink.BeginFolder(dir);
            // Meshes are saved through the callback into that folder. Without a texture bank no
            // texture lookup is passed.
            GameObject mechObject = MechAssembler.Build(prj, mech, palette, material, lod,
                (name, mesh) => sink.Save(mesh, dir + "/" + name + ".asset"),
                true, textures == null ? null : new Func<int, (PolyMeshBuilder.TextureInfo, Material)?>(textures.Get), paint);
            // Flushed right after assembly, before the controller is added.
            sink.Flush();

            // -1 marks walking MP as unknown, so the warning below fires when no MEK data is
            // found.
            int walkingMp = -1;
            int jumpMp = 0;
            if (mekData == null && prj.TryFind("MEK", mek, out var mekEntry))
                mekData = prj.Read(mekEntry);
            if (mekData != null)
            {
                // Walking and jump MP are 32-bit integers at byte offsets 4 and 8, read in the
                // machine's byte order.
                walkingMp = BitConverter.ToInt32(mekData, 4);
                jumpMp = BitConverter.ToInt32(mekData, 8);
            }
            // Only animated mechs that are marked playable get a controller; other models are
            // returned bare.
            if (playable && mechObject.GetComponent<Mw2MechAnimator>() != null)
            {
                var controller = mechObject.AddComponent<Mw2MechController>();
                float bwdRadius = BwdSkeleton.UnitRadius(prj, mech);
                Vector3 size = MechBounds(mechObject).size;
                // A positive BWD radius wins. Otherwise the radius is a quarter of width plus
                // depth: a 4 by 6 footprint gives 2.5. With neither, the controller's default
                // stays.
                if (bwdRadius > 0f) controller.CollisionRadius = bwdRadius;
                else if (size.x > 0f) controller.CollisionRadius = 0.25f * (size.x + size.z);
                if (walkingMp >= 0)
                    controller.WalkingMp = walkingMp;
                else
                    Debug.LogWarning($"MW2: MEK '{mek}' not found, using {controller.WalkingMp} MP");
                // Negative jump MP is clamped to 0.
                controller.JumpMp = Mathf.Max(0, jumpMp);
            }
            return mechObject;
        }

        /// <summary>World bounds of a model's enabled renderers.</summary>
        public static Bounds MechBounds(GameObject root)
        {
            // The bounds start as an empty box at the root position, so that point is always
            // inside. With no enabled renderers the result has zero size.
            var bounds = new Bounds(root.transform.position, Vector3.zero);
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                if (r.enabled) bounds.Encapsulate(r.bounds);
            return bounds;
        }

        /// <summary>
        /// Places the non-player units team by team in their formations and
        /// returns how many were spawned.
        /// </summary>
        static int SpawnUnits(PrjArchive prj, Mission mission, Color32[] palette, Material material, int lod, Transform parent, string dir,
                              Mw2MissionDirector director, List<WeaponDef> weaponTable, Mw2TextureBank textures, Mw2AssetSink sink, out List<string> notes,
                              Func<string, byte[]> careerMek = null, Transform playerUnit = null)
        {
            // Notes collect units that were skipped or failed, for Build's log.
            notes = new List<string>();
            var holder = new GameObject("Units");
            holder.transform.SetParent(parent, false);
            string unitDir = dir + "/Units";
            // The mission folder was already begun by Build, so this only makes sure the subfolder
            // exists.
            sink.EnsureFolder(unitDir);
            int spawned = 0;

            // id numbers unit mesh files across all teams, so unit 2's meshes are saved as
            // "2_<name>.asset".
            int id = 0;
            // Player spawns are excluded, and GroupBy keeps teams in their first-appearance order.
            foreach (var team in mission.Spawns.Where(sp => !sp.Player).GroupBy(sp => sp.Team))
            {
                // A team number past the name array, or a name that matches nothing, falls back to
                // the first formation. With no formations at all, formation is null.
                string formationName = team.Key < mission.InitialFormationNames.Length
                    ? mission.InitialFormationNames[team.Key] : null;
                var formation = mission.Formations.FirstOrDefault(f => string.Equals(f.Name, formationName, StringComparison.OrdinalIgnoreCase))
                                ?? mission.Formations.FirstOrDefault();
                // A team without a start point is skipped whole, with one note.
                if (!mission.TryGetTeamStart(team.Key, out var start))
                { notes.Add($"team {team.Key}: no start point"); continue; }

                // Leaders take the lead slot so the others can formate on them;
                // followers take the remaining slots in order.
                var ordered = team.OrderByDescending(sp => sp.Leader).ToList();
                Transform squadLeader = null;
                int firstFollower = 0;
                // When the player spawns on this team, the player leads and AI units start from
                // slot 1.
                if (playerUnit != null && mission.Spawns.Any(sp => sp.Player && sp.Team == team.Key))
                {
                    // The player's mech leads its own team's squad.
                    squadLeader = playerUnit;
                    firstFollower = 1;
                }

                for (int index = 0; index < ordered.Count; index++)
                {
                    var sp = ordered[index];
                    int slot = index + firstFollower;
                    Vector3 offset = Vector3.zero;
                    // Without a formation, only slot 0 faces the start heading and the rest face
                    // 0.
                    float heading = slot == 0 ? start.Heading : 0f;
                    if (formation != null && formation.Slots.Count > 0)
                    {
                        offset = formation.InitialOffset(slot);
                        heading = formation.InitialHeading(slot, start.Heading);
                    }
                    // Formation offsets turn with the start heading.
                    double yaw = start.Heading * Math.PI / 180;
                    // The offset is rotated by the heading. At 90°, fwd is 0 and right is 1, so
                    // offset (2, 0) becomes (0, -2) and (0, 3) becomes (3, 0). The sum is still in
                    // archive units.
                    float fwd = (float)Math.Cos(yaw), right = (float)Math.Sin(yaw);
                    Vector3 position = start.Position + new Vector3(
                        offset.x * fwd + offset.z * right, 0f,
                        -offset.x * right + offset.z * fwd);

                    GameObject unit;
                    try
                    {
                        // Keep the detail level within the levels the model has.
                        int chunks = BwdSkeleton.Decode(prj.Read("BWD", sp.Model)).Count;
                        // The detail level is clamped to 1..chunks-1, with an upper bound of at
                        // least 1. With 3 chunks, lod 5 becomes 2; with 1 chunk it becomes 1.
                        int unitLod = Mathf.Clamp(lod, 1, Mathf.Max(1, chunks - 1));
                        // Meshes are saved per unit.
                        int unitId = id++;
                        // Team paint is indexed with the team masked to 0..15.
                        unit = MechAssembler.Build(prj, sp.Model, palette, material, unitLod,
                            (name, mesh) => sink.Save(mesh, $"{unitDir}/{unitId}_{name}.asset"),
                            true, textures.Get,
                            mission.TeamPaint[sp.Team & 15]);
                    }
                    catch (Exception ex) { notes.Add($"{sp.DisplayName} [{sp.Model}]: {ex.Message}"); continue; }
                    // The name marks slot 0 as leader.
                    unit.name = $"{sp.DisplayName} [{sp.Model}/{sp.Loadout}] team {sp.Team}{(slot == 0 ? " leader" : "")}";
                    unit.transform.SetParent(holder.transform, false);
                    // The position is converted to Unity coordinates only after the offset is
                    // added.
                    unit.transform.position = PolyMeshBuilder.ToUnity(position);
                    unit.transform.rotation = Quaternion.Euler(0f, heading, 0f);

                    // Mechs get a controller; the career's MEK data wins over
                    // the archive's.
                    bool isMech = unit.GetComponent<Mw2MechAnimator>() != null;
                    // The career lookup runs for every unit, and its data replaces the archive's
                    // MEK whenever it is non-null.
                    bool hasMek = prj.TryFind("MEK", sp.Loadout, out var mekEntry);
                    byte[] careerData = careerMek != null ? careerMek(sp.Loadout) : null;
                    byte[] mekData = careerData ?? (hasMek ? prj.Read(mekEntry) : null);
                    if (isMech)
                    {
                        var ctl = unit.AddComponent<Mw2MechController>();
                        ctl.KeyboardControl = false;
                        ctl.FollowCamera = false;
                        ctl.PlanetGravity = mission.Gravity;
                        if (mekData != null)
                        {
                            // Same MEK layout as in BuildMech: walking MP at offset 4, jump MP at
                            // offset 8, with jump clamped to 0.
                            ctl.WalkingMp = BitConverter.ToInt32(mekData, 4);
                            ctl.JumpMp = Math.Max(0, BitConverter.ToInt32(mekData, 8));
                        }
                        // Standing radius: the model's own, else half the mesh footprint.
                        var bounds = new Bounds(unit.transform.position, Vector3.zero);
                        foreach (var r in unit.GetComponentsInChildren<Renderer>())
                            if (r.enabled) bounds.Encapsulate(r.bounds);
                        float bwdRadius = BwdSkeleton.UnitRadius(prj, sp.Model);
                        if (bwdRadius > 0) ctl.CollisionRadius = bwdRadius;
                        else if (bounds.size.x > 0) ctl.CollisionRadius = 0.25f * (bounds.size.x + bounds.size.z);
                    }
                    // Units with no MEK data at all get no combat component.
                    if (mekData != null)
                    {
                        int side = mission.SideOf(sp.Team);
                        Mw2MechCombat.Setup(unit, MekLoadout.Decode(mekData), weaponTable, side, isPlayer: false, name: sp.DisplayName);
                        var combat = unit.GetComponent<Mw2MechCombat>();
                        combat.MekBytes = mekData; combat.MekName = sp.Loadout;
                        combat.CareerUnit = careerData != null;
                        combat.SourceFile = sp.File;
                        combat.ObjectiveMask = sp.ObjectiveMask; combat.UnitFlags = sp.Flags;
                        combat.InspectText = sp.InspectText;
                        combat.GamepieceIndex = mission.Spawns.IndexOf(sp);
                        combat.Team = sp.Team;
                        combat.GamepieceType = BwdSkeleton.DecodeGamepieceType(prj.Read("BWD", sp.Model));
                        combat.ModelName = sp.Model?.ToUpperInvariant();
                        combat.OriginHeight = BwdSkeleton.OriginHeight(prj, sp.Model);
                        combat.ModelRadius = BwdSkeleton.UnitRadius(prj, sp.Model);
                        combat.PlanetTemperature = mission.Temperature;
                        combat.HostileAtmosphere = mission.HostileAtmosphere;
                    }
                    // In a network game mechs get no AI.
                    if (isMech && !Mw2MechCombat.NetGame)
                    {
                        // Outside a network game the mech is flown by the AI.
                        var ai = unit.AddComponent<Mw2MechAI>();
                        ai.Director = director;
                        ai.Team = sp.Team;
                        // The first unit built takes a null leader, since squadLeader is set only
                        // after it.
                        ai.Leader = squadLeader;
                        ai.FormationOffset = offset;
                        // The style is clamped to valid indices of the AI style table.
                        ai.PilotStyleId = Mathf.Clamp(sp.AiStyle, 0, AiTables.Styles.Length - 1);
                        // Skill 0 counts as 1, and the result is kept in 1..6.
                        ai.PilotSkill = Mathf.Clamp(sp.PilotSkill == 0 ? 1 : sp.PilotSkill, 1, 6);
                        // Temper 2 always flees, 0 and 1 at a third, others never.
                        ai.FleePercent = sp.PilotTemper == 2 ? 100
                            : (sp.PilotTemper == 0 || sp.PilotTemper == 1) ? 33 : 0;
                        // A fire chance of 0 counts as 1, and then 1 is added: 0 gives 2 and 3
                        // gives 4.
                        ai.FireChance = (sp.AiFireChance == 0 ? 1 : sp.AiFireChance) + 1;
                        ai.PilotVoiceId = sp.PilotVoice;
                        // Zero ranges default to 250.
                        ai.NearRange = sp.AiNearRange == 0 ? 250 : sp.AiNearRange;
                        ai.FarRange = sp.AiFarRange == 0 ? 250 : sp.AiFarRange;
                        ai.DetectRange = sp.AiDetectRange == 0 ? 250 : sp.AiDetectRange;
                    }
                    // Without a player on the team, the first unit built becomes the leader the
                    // others follow.
                    if (squadLeader == null) squadLeader = unit.transform;
                    spawned++;
                }
            }
            return spawned;
        }

        /// <summary>
        /// Collision for a node by its collision type; the volumes span the
        /// node's own meshes and its sub-mesh children.
        /// </summary>
        static void AddCollider(Transform node, int type)
        {
            // Meshes are the node's own filters plus children whose names start with "<node
            // name>_", which are the sub-meshes PlaceNodes adds.
            var renderedMeshes = node.GetComponents<MeshFilter>()
                .Concat(Enumerable.Range(0, node.childCount).Select(node.GetChild).Where(c => c.name.StartsWith(node.name + "_"))
                               .SelectMany(c => c.GetComponents<MeshFilter>())).ToList();
            // A node with no mesh gets no collider of any type.
            if (renderedMeshes.Count == 0) return;

            switch (type)
            {
                case 0:
                case 1:
                case 6: // a sphere rather than a box
                    // The world-space renderer bounds are merged into one box; the first one is
                    // included twice, which changes nothing.
                    var bounds = renderedMeshes[0].GetComponent<Renderer>().bounds;
                    foreach (var mesh in renderedMeshes) bounds.Encapsulate(mesh.GetComponent<Renderer>().bounds);
                    var shell = new GameObject("collider");
                    // The shell is placed at the world centre with world identity rotation, so the
                    // box stays aligned to the world axes, not the node's.
                    shell.transform.SetParent(node, false);
                    shell.transform.position = bounds.center;
                    shell.transform.rotation = Quaternion.identity;
                    // The sphere's radius is the length of the extents, which reaches the box
                    // corners: extents (3, 4, 0) give 5.
                    if (type == 6)
                        shell.AddComponent<SphereCollider>().radius = bounds.extents.magnitude;
                    else
                        shell.AddComponent<BoxCollider>().size = bounds.size;
                    var surface = shell.AddComponent<Mw2Surface>();
                    surface.CollisionType = type;
                    // Types 0 and 1 also hand the surface the box and the source renderers.
                    if (type == 0 || type == 1)
                    {
                        // One shared box on the whole object.
                        surface.AxisBox = shell.GetComponent<BoxCollider>();
                        surface.BoxSources = renderedMeshes.Select(f => f.GetComponent<Renderer>()).ToArray();
                    }
                    break;

                case 2:
                case 5:
                case 7:
                    // One MeshCollider per piece, each at its own matrix.
                    foreach (var mesh in renderedMeshes)
                        if (PolyMeshBuilder.HasCollisionTriangles(mesh.sharedMesh))
                        {
                            // Each collider sits on its own piece's object, so it follows that
                            // piece's transform.
                            mesh.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh.sharedMesh;
                            mesh.gameObject.AddComponent<Mw2Surface>().CollisionType = type;
                        }
                    break;

                // These types never stop a shot.
                case 3:
                case 4:
                    break;
            }
        }

        /// <summary>Scale from a node's authored vector; 0 means 1.</summary>
        static Vector3 NodeScale(BwdNode n)
            => new Vector3(n.Scale.x == 0 ? 1 : n.Scale.x,
                           n.Scale.y == 0 ? 1 : n.Scale.y,
                           n.Scale.z == 0 ? 1 : n.Scale.z);

        /// <summary>
        /// BWD MATL records: per-polygon material colours cycled by the tick
        /// counter.
        /// </summary>
        static void AttachMaterialTasks(PrjArchive prj, Dictionary<int, PrjArchive.Entry> polyById, List<BwdNode> nodes, Dictionary<int, Transform> transforms, Color32[] palette, byte[] data)
        {
            // Each decoded task needs its node in this area's list, a known POLY entry and a
            // placed transform, or it is skipped.
            foreach (var (node, periodTicks, materials) in BwdSkeleton.DecodeMaterialTasks(data))
            {
                var match = nodes.Find(n => n.Node == node);
                if (match == null
                    || !polyById.TryGetValue(match.PolyId, out var poly)
                    || !transforms.TryGetValue(node, out var bone))
                    continue;
                // The polygon is decoded again to read face flags and sizes that the cached mesh
                // does not keep.
                var polys = PolyModel.Decode(prj.Read(poly));
                for (int part = 0; part < polys.Count; part++)
                {
                    // Sub-mesh 0 sits on the bone itself, the rest on children
                    // named after the polygon.
                    var filter = part == 0 ? bone.GetComponent<MeshFilter>()
                        : bone.Find($"{poly.Name}_{part}")?.GetComponent<MeshFilter>();
                    if (filter == null) continue;
                    var obj = polys[part];
                    // The task applies only when every polygon is a valid,
                    // flat-coloured one and the recorded polygon sizes
                    // reproduce the mesh's vertex count.
                    var starts = new int[obj.Polygons.Count]; var lengths = new int[obj.Polygons.Count];
                    int vi = 0; bool alignedTasks = true;
                    for (int pi = 0; pi < obj.Polygons.Count; vi += lengths[pi], pi++)
                    {
                        var (flags, idx) = obj.Polygons[pi];
                        starts[pi] = vi; lengths[pi] = idx.Length;
                        // Two-vertex faces fail; single points and faces of three or more vertices
                        // pass.
                        bool okSize = idx.Length == 1 || idx.Length >= 3;
                        bool okVerts = idx.All(i => i < obj.Vertices.Length);
                        // Flags with top nibble 3, or with any texture key, disqualify the part.
                        bool okMat = (flags >> 12) != 3
                            && PolyMeshBuilder.TextureKey(flags) < 0;
                        alignedTasks &= okSize && okVerts && okMat;
                    }
                    // A part that fails any check gets no task, while other parts of the same node
                    // can still get one.
                    if (!alignedTasks || filter.sharedMesh.vertexCount != vi) continue;
                    var task = filter.gameObject.AddComponent<Mw2MaterialTask>();
                    task.PeriodTicks = periodTicks;
                    task.Materials = materials;
                    // Each material value takes its palette entry's colour.
                    task.MaterialColors = materials.Select(m => palette[PolyMeshBuilder.FlatColorIndex(m)]).ToArray();
                    // Vertex colour indices are flattened in face order, matching FaceStarts and
                    // FaceLengths.
                    task.VertexIndices = obj.Polygons.SelectMany(pg => pg.Item2)
                                                     .Select(i => PolyMeshBuilder.VertexColorIndex(obj, i)).ToArray();
                    task.Palette = palette;
                    task.FaceStarts = starts;
                    task.FaceLengths = lengths;
                }
            }
        }

        /// <summary>
        /// One GameObject per BWD node.  Returns (placed, hidden) counts:
        /// SCH* geometry is kept hidden for after a destruction event.
        /// </summary>
        static (int placed, int hidden) PlaceNodes(List<BwdNode> nodes, Transform parent,
                                                   Dictionary<int, PrjArchive.Entry> polyById,
                                                   Func<int, List<(Mesh mesh, Material[] materials)>> meshesFor,
                                                   Dictionary<int, List<(float range, List<int> polygons)>> lodChains,
                                                   Dictionary<int, Transform> transforms = null)
        {
            // Sky callers pass no map, so a private one is used.
            transforms = transforms ?? new Dictionary<int, Transform>();
            int placed = 0;
            int rubble = 0;
            foreach (var n in nodes)
            {
                bool known = polyById.TryGetValue(n.PolyId, out var poly);
                // Nodes whose polygon is unknown get an empty object named after their id, so
                // children and tasks can still attach to them.
                string name = known ? polyById[n.PolyId].Name : $"node_{n.Node}";
                var go = new GameObject(name);
                // A repeated node id replaces the earlier object in the map.
                transforms[n.Node] = go.transform;
                if (known)
                {
                    // SCH* geometry is the post-destruction variant: hidden
                    // now, but it has to exist so it can be shown.
                    bool hidden = name.StartsWith("SCH", StringComparison.Ordinal);
                    if (hidden) rubble++;

                    // Meshes come from the shared cache, so many nodes reuse the same Mesh
                    // objects.
                    var meshes = meshesFor(n.PolyId);
                    var submeshRenderers = new Renderer[meshes.Count];
                    for (int i = 0; i < meshes.Count; i++)
                    {
                        var (mesh, materials) = meshes[i];
                        GameObject part = go;
                        // Sub-mesh 0 sits on the node object and later ones on "name_i" children.
                        // AddCollider, destructibles and material tasks rely on that naming.
                        if (i > 0)
                        {
                            // Later sub-meshes become children named after the node.
                            part = new GameObject($"{name}_{i}");
                            part.transform.SetParent(go.transform, false);
                        }
                        part.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var r = part.AddComponent<MeshRenderer>();
                        r.sharedMaterials = materials;
                        // Rubble stays invisible until it is revealed.
                        r.enabled = !hidden;
                        var imageNode = part.AddComponent<Mw2ImageNode>();
                        // Only the low 16 bits of the node flags are passed on.
                        imageNode.Flags = (int)n.Flags & 0xFFFF;
                        imageNode.Apply();
                        submeshRenderers[i] = r;
                    }

                    // The polygon's recorded LOD chain: Mw2SceneLod picks the
                    // renderer set by the object's distance from the camera.
                    if (lodChains.TryGetValue(n.PolyId, out var chain))
                        AddSceneLod(go, submeshRenderers, meshes, chain);
                    // Unknown nodes are counted as neither placed nor hidden.
                    if (!hidden) placed++;
                }
            }

            // Attach each node to its parent's transform and lay it out
            // relative to it.  Nodes whose parents never get visuals still
            // inherit their transform.
            foreach (var n in nodes)
            {
                var go = transforms[n.Node];
                // A node falls back to the area parent when its parent id is negative, is itself,
                // or was not placed. Positions are set as local after parenting.
                go.SetParent(n.Parent >= 0 && n.Parent != n.Node && transforms.TryGetValue(n.Parent, out var parentGo) ? parentGo : parent, false);
                go.localPosition = PolyMeshBuilder.ToUnity(n.Position);
                // Unity's Euler applies Z, then X, then Y.
                go.localRotation = Quaternion.Euler(n.RotationDegrees.x, n.RotationDegrees.y, n.RotationDegrees.z);
            }

            // Collision is laid on every bone once all the transforms exist,
            // so the volumes span the finished visuals.
            foreach (var n in nodes)
                AddCollider(transforms[n.Node], n.CollisionType);
            return (placed, rubble);
        }

        /// <summary>
        /// The level-of-detail chain joined onto its node: each renderer gets
        /// the chain step it belongs to, and the steps switch at the chain's
        /// ranges.
        /// </summary>
        static void AddSceneLod(GameObject node, Renderer[] renderers, List<(Mesh mesh, Material[] materials)> meshes,
                                List<(float range, List<int> polygons)> chain)
        {
            // Renderers not named by any step stay at step 0. A polygon listed in several steps
            // keeps the last one: chain [(r0, [0, 1]), (r1, [2])] gives steps [0, 0, 1].
            var steps = new int[renderers.Length];
            for (int step = 0; step < chain.Count; step++)
                foreach (int polygon in chain[step].polygons)
                    steps[polygon] = step;

            // The centre of the first step's non-empty meshes.
            Bounds? bounds = null;
            // Empty meshes are skipped, and with no non-empty mesh in step 0 the centre is the
            // local origin.
            foreach (int polygon in chain[0].polygons)
            {
                var b = meshes[polygon].mesh.bounds;
                if (meshes[polygon].mesh.vertexCount == 0) continue;
                if (bounds == null) bounds = b;
                else { var merged = bounds.Value; merged.Encapsulate(b); bounds = merged; }
            }

            var group = node.AddComponent<Mw2SceneLod>();
            group.Renderers = renderers;
            group.RendererSteps = steps;
            // There is one threshold per chain step, in chain order.
            group.Thresholds = chain.Select(c => c.range).ToArray();
            group.LocalCentre = bounds?.center ?? Vector3.zero;
            // The group starts on step 0.
            group.Show(0);
        }

        static void CreateGround(Transform parent, Material material, string dir, Mw2AssetSink sink,
                                 float repeatMeters)
        {
            // A large flat plane under the scene; white under a repeating
            // texture, dark grey otherwise.
            Color32 sand = repeatMeters > 0 ? new Color32(255, 255, 255, 255) : new Color32(70, 70, 64, 255);
            // The plane spans 40000 units square and sits 0.02 below zero, just under geometry at
            // height 0.
            var corners = new[] { new Vector3(-20000, -0.02f, -20000), new Vector3(-20000, -0.02f, 20000),
                                  new Vector3( 20000, -0.02f,  20000), new Vector3( 20000, -0.02f, -20000) };
            var mesh = new Mesh { name = "Ground" };
            mesh.SetVertices(corners);
            mesh.SetColors(new List<Color32> { sand, sand, sand, sand });
            if (repeatMeters > 0)
                mesh.SetUVs(0, corners.Select(c => new Vector2(c.x / repeatMeters, c.z / repeatMeters)).ToList());
            // The corners run clockwise seen from above, so both triangles face up.
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            sink.Save(mesh, dir + "/Ground.asset");

            var go = new GameObject("Ground");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        static void PlaceCameraBehind(Transform mech, Mw2AssetSink sink)
        {
            var cam = Camera.main;
            // Without a main camera nothing is changed.
            if (cam == null) return;
            // The camera's transform and component are registered with the sink before they are
            // modified.
            sink.Record(cam.transform);
            sink.Record(cam);
            // Chase view: directly behind the mech, raised above the head and
            // looking down at it.
            cam.transform.position = mech.TransformPoint(new Vector3(0f, 14f, -32f));
            // The camera aims at a point 7 units above the mech's origin, in world units.
            cam.transform.LookAt(mech.position + Vector3.up * 7f);
            cam.farClipPlane = 30000f;
            cam.nearClipPlane = 0.5f;
        }

    }
}
