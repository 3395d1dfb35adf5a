using System.Collections.Generic;
using System.Linq;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
	public sealed class Mw2TextureBank
	{
		readonly Mw2AssetSink _sink;
		readonly PrjArchive _prj;
		readonly Mission _mission;
		readonly Color32[] _palette;
		/* Palette lookup texture for CELs without colors of their own; when null, no material is paletted. */
		readonly Texture2D _paletteTexture;
		readonly string _dir;
		readonly Dictionary<int, (PolyMeshBuilder.TextureInfo Info, Material Mat)?> _byKey = new Dictionary<int, (PolyMeshBuilder.TextureInfo Info, Material Mat)?>();
		readonly Dictionary<int, PrjArchive.Entry> _celById;
		readonly Dictionary<int, (PolyMeshBuilder.TextureInfo Info, Material Mat)> _byCel = new Dictionary<int, (PolyMeshBuilder.TextureInfo Info, Material Mat)>();

		/* Keys whose texture set holds several CELs: each row cycles the set's frames on its
		 * materials. Rows are filled in as Get() materializes the materials. */
		public readonly List<Mw2TextureAnimator.Row> AnimatedRows = new List<Mw2TextureAnimator.Row>();

		public int RequestedCount => _byKey.Count;
		public int FoundCount => _byKey.Values.Count(value => value.HasValue);

		public Mw2TextureBank(PrjArchive prj, Mission mission, Color32[] palette, string dir, Mw2AssetSink sink = null, Texture2D paletteTexture = null)
		{
			_paletteTexture = paletteTexture;
			_sink = sink ?? new Mw2AssetSink();
			_prj = prj;
			_mission = mission;
			_palette = palette;
			_dir = dir;
			// ToDictionary throws if two CEL entries share an id.
			_celById = prj.Entries("CEL").ToDictionary(e => e.Id);
		}

		/* A key with bit 16 set asks for the sprite variant of the texture under its low 16 bits. */
		public (PolyMeshBuilder.TextureInfo Info, Material Mat)? Get(int key)
		{
			// Null results are cached as well, so a key whose texture is missing or rejected is
			// never looked up again and still counts toward RequestedCount.
			if (_byKey.TryGetValue(key, out var cached)) return cached;
			// The sprite is built from the plain key's result and cached under the full key, so
			// key 0x10005 reuses whatever Get(0x0005) produced.
			if ((key & 0x10000) != 0) return _byKey[key] = Sprite(key & 0xffff);
			/* Flicker: a texture set with more than one CEL cycles them as frames, per the set's
			 * period and mode. */
			(PolyMeshBuilder.TextureInfo, Material)? loaded = null;
			// LookupSize already decodes and saves the first CEL, so Load below returns the cached
			// pair; a rejected size still leaves that CEL's assets saved.
			if (_mission.TextureKeys.TryGetValue(key, out var set) && set.Count > 0 && _celById.TryGetValue(set[0], out var entry) && LookupSize(entry))
			{
				var first = Load(entry);
				loaded = first;
				if (set.Count > 1)
				{
					// A copy keeps the shared per-CEL material static, since other keys may use
					// the same CEL without flickering.
					var animated = new Material(first.Mat) { name = first.Mat.name + $"_K{key:x}" };
					_sink.Save(animated, $"{_dir}/{entry.Name}_{entry.Id}_K{key:x}.mat");
					_mission.TexturePeriods.TryGetValue(key, out var period);
					_mission.TextureModes.TryGetValue(key, out var mode);
					// A nonzero mode with no period falls back to 45.
					if (mode != 0 && period == 0) period = 45; /* engine's missing-record default */
					// Frame ids with no CEL become null frames, and the frames after the first
					// skip the size check.
					AnimatedRows.Add(new Mw2TextureAnimator.Row {
						Key = key,
						Materials = new[] { animated },
						Frames = set.Select(id => _celById.TryGetValue(id, out var frame) ? (Texture2D)Load(frame).Mat.mainTexture : null).ToArray(),
						Period = period,
						Mode = mode,
					});
					loaded = (first.Info, animated);
				}
			}
			return _byKey[key] = loaded;
		}

		/* Only power-of-two sizes up to 128 texels are used. */
		bool LookupSize(PrjArchive.Entry entry)
		{
			// For example, 64 passes (64 & 63 = 0), 96 fails (96 & 95 = 64), and 256 fails the 128
			// limit.
			bool Pow2(int v) => v > 0 && (v & (v - 1)) == 0 && v <= 128;
			var info = Load(entry).Info;
			return Pow2(info.Width) && Pow2(info.Height);
		}

		/* Sprite variant: same texture under the sprite shader. An animated row on the same key
		 * also gets this material, so the sprite flickers along. */
		(PolyMeshBuilder.TextureInfo, Material)? Sprite(int key)
		{
			var mesh = Get(key);
			if (!mesh.HasValue) return null;
			var sprite = new Material(Shader.Find("MW2/Sprite")) { name = mesh.Value.Mat.name + $"_S{key:x}" };
			sprite.mainTexture = mesh.Value.Mat.mainTexture;
			sprite.SetFloat("_Paletted", mesh.Value.Mat.GetFloat("_Paletted"));
			sprite.SetTexture("_Palette", mesh.Value.Mat.GetTexture("_Palette"));
			_sink.Save(sprite, $"{_dir}/{mesh.Value.Mat.name}_S{key:x}.mat");
			// Get(key) ran first, so if the plain key flickers its row already exists here.
			var animRow = AnimatedRows.Find(r => r.Key == key);
			if (animRow != null)
				animRow.Materials = animRow.Materials.Append(sprite).ToArray();
			return (mesh.Value.Info, sprite);
		}

		(PolyMeshBuilder.TextureInfo Info, Material Mat) Load(PrjArchive.Entry entry)
		{
			if (_byCel.TryGetValue(entry.Id, out var cached)) return cached;
			var cel = Cel.Decode(_prj.Read(in entry));
			/* Paletted when the CEL carries no colors of its own and the bank has a palette
			 * texture: the shader looks the colors up in it. */
			var paletted = !cel.HasOwnColors && _paletteTexture != null;
			var tex = paletted ? cel.ToIndexTexture(entry.Name) : cel.ToTexture(_palette, entry.Name);
			tex.wrapMode = TextureWrapMode.Repeat;
			var assetName = $"{entry.Name}_{entry.Id}";
			_sink.Save(tex, $"{_dir}/{assetName}.asset");
			var shader = Shader.Find(cel.Kind > 0 ? "MW2/TexturedAlphaLit" : "MW2/TexturedLit");
			var mat = new Material(shader) { name = entry.Name, mainTexture = tex };
			if (paletted)
			{
				mat.SetFloat("_Paletted", 1f);
				mat.SetTexture("_Palette", _paletteTexture);
			}
			_sink.Save(mat, $"{_dir}/{assetName}.mat");
			cached = (new PolyMeshBuilder.TextureInfo(cel.Width, cel.Height, cel.HasOwnColors ? cel.Kind : 0), mat);
			_byCel[entry.Id] = cached;
			return cached;
		}
	}
}
