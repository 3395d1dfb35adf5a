using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MW2.Formats
{
	/// <summary>
	/// Reads a mech resource (.BWD): a chain of 4cc + int32-size chunks from
	/// offset 12. REPR chunks separate poses; inside a pose, OBJ records carry
	/// node transforms (fixed-point rotation, position in cm).
	/// </summary>
	public static class BwdSkeleton
	{
		/// <summary>MGEO value at offset 24 of the mech's geometry, cm converted to
		/// metres; 0 when the geometry is missing or too short.</summary>
		public static float UnitRadius(PrjArchive prj, string mechName)
		{
			// The whole mech resource is read only to find its MGDF geometry name.
			var geoName = DecodeGeometryName(prj.Read("BWD", mechName));
			if (geoName == null || !prj.TryFind("MGEO", geoName, out var ge)) return 0;
			var geo = prj.Read(ge);
			// The value at offset 24 needs four bytes, so the geometry must be at least 28 bytes
			// long. For example, 250 cm gives 2.5 m.
			if (geo.Length < 28) return 0;
			return BitConverter.ToInt32(geo, 24) * 0.01f;
		}

		/// <summary>Origin height: MGEO value at offset 0, cm converted to metres;
		/// 0 when the geometry is missing or too short.</summary>
		public static float OriginHeight(PrjArchive prj, string mechName)
		{
			var geoName = DecodeGeometryName(prj.Read("BWD", mechName));
			if (geoName == null || !prj.TryFind("MGEO", geoName, out var ge)) return 0;
			var geo = prj.Read(ge);
			if (geo.Length < 4) return 0;
			return BitConverter.ToInt32(geo, 0) * 0.01f;
		}

		/// <summary>Nodes flagged as cockpit shell together with all nodes below
		/// them in the hierarchy; empty when no node is flagged.</summary>
		public static HashSet<int> ShellNodes(List<BwdNode> rep)
		{
			var parent = new Dictionary<int, int>();
			var roots = new HashSet<int>();
			foreach (var n in rep)
			{
				// If a node appears twice, its last parent wins.
				parent[n.Node] = n.Parent;
				if (n.IsCockpitShell) roots.Add(n.Node);
			}

			var shell = new HashSet<int>();
			if (roots.Count == 0) return shell;
			foreach (var n in rep)
			{
				int cur = n.Node;
				// The walk climbs parents until it reaches a flagged node. A negative parent ends
				// it at the root, and the 256-step guard stops a parent cycle from looping
				// forever.
				for (int guard = 0; cur >= 0 && guard < 256; guard++)
				{
					// The walk starts at the node itself, so a flagged node is always in its own
					// shell.
					if (roots.Contains(cur)) { shell.Add(n.Node); break; }
					// A parent that is not a node in this pose ends the walk, so that subtree is
					// not counted.
					if (!parent.TryGetValue(cur, out cur)) break;
				}
			}
			return shell;
		}

		/// <summary>TSK type 0 tasks in source order: (node, axis, amount), where
		/// amount is the fourth field × 181 (181 when that comes out as 0).</summary>
		public static List<(int node, Vector3 axis, int amount)> DecodeRotationTasks(byte[] d)
		{
			var result = new List<(int, Vector3, int)>();
			foreach (var (tag, o, n) in BwdChunks.Enumerate(d))
			{
				// The first u16 of the body is the task type. The text starts after a 6-byte
				// header, so a body of 6 bytes or fewer holds no text.
				if (tag != "TSK" || n <= 6) continue;
				if (BitConverter.ToUInt16(d, o) != 0) continue;
				var s = BwdChunks.ReadString(d, o + 6, n - 6);
				int semi = s.IndexOf(';');
				if (semi < 0 || !int.TryParse(s[..semi], out int node)) continue;
				var f = s[(semi + 1)..].Split(',');
				if (f.Length != 4) continue;
				// The invariant culture makes '.' the decimal point whatever the system locale is.
				if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
					|| !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ay)
					|| !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float az)
					|| !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float amt)) continue;
				// The result is truncated toward zero. For example, 0.5 gives 90, and any value
				// smaller than 1/181 in magnitude gives 0, which then becomes 181.
				int amount = (int)(amt * 181d);
				if (amount == 0) amount = 181;
				result.Add((node, new Vector3(ax, ay, az), amount));
			}
			return result;
		}

		/// <summary>TSK type 2 tasks in source order: (node, 360 / period,
		/// radius × 2π / period). Tasks with a zero period or a zero third
		/// field are skipped.</summary>
		public static List<(int node, int rateEach, int tripMs)> DecodeOrbitTasks(byte[] d)
		{
			var result = new List<(int, int, int)>();
			foreach (var (tag, o, n) in BwdChunks.Enumerate(d))
			{
				if (tag != "TSK" || n <= 6) continue;
				if (BitConverter.ToUInt16(d, o) != 2) continue;
				var s = BwdChunks.ReadString(d, o + 6, n - 6);
				int semi = s.IndexOf(';');
				if (semi < 0 || !int.TryParse(s[..semi], out int node)) continue;
				var f = s[(semi + 1)..].Split(',');
				if (f.Length < 3) continue;
				if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
					|| !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float per)
					|| !int.TryParse(f[2], out int trip)) continue;
				// A zero period would divide by zero below.
				if (per == 0 || trip == 0) continue;
				// For example, r = 2 and period = 4 give 90 and 3, because 3.14 truncates to 3.
				result.Add((node, (int)(360f / per), (int)(r * (2f * Mathf.PI) / per)));
			}
			return result;
		}

		/// <summary>TSK type 1 tasks in source order: (node, state index with 0
		/// read as 1, up to 16 material values each shifted left by 4).</summary>
		public static List<(int node, int idx2, ushort[] mats)> DecodeMaterialTasks(byte[] d)
		{
			var result = new List<(int, int, ushort[])>();
			foreach (var (tag, o, n) in BwdChunks.Enumerate(d))
			{
				if (tag != "TSK" || n <= 6 || BitConverter.ToUInt16(d, o) != 1) continue;
				var s = BwdChunks.ReadString(d, o + 6, n - 6);
				int semi = s.IndexOf(';');
				if (semi < 0 || !int.TryParse(s[..semi], out int node)) continue;
				var fields = s[(semi + 1)..].Split(',');
				var mats = new List<ushort>();
				foreach (var f in fields)
				{
					if (mats.Count == 16) break;
					// Parsing stops at the first non-numeric field and keeps the values before it.
					if (!uint.TryParse(f.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint raw)) break;
					// The cast keeps only 16 bits, so raw values above 4095 lose their high bits.
					// For example, 4096 gives 0.
					mats.Add((ushort)(raw << 4));
				}
				if (mats.Count == 0) continue;
				// The state index is the u16 at offset 2 of the chunk body.
				int idx2 = BitConverter.ToUInt16(d, o + 2);
				result.Add((node, idx2 == 0 ? 1 : idx2, mats.ToArray()));
			}
			return result;
		}

		/// <summary>Game piece kind from the GP chunk; -1 when there is none.</summary>
		public static int DecodeGamepieceType(byte[] d)
		{
			foreach (var (tag, o, n) in BwdChunks.Enumerate(d))
				if (tag == "GP" && n >= 4) return BitConverter.ToInt16(d, o + 2);
			return -1;
		}

		/// <summary>Poses split at each REPR chunk, with the OBJ nodes of each.
		/// Unknown chunk types are skipped.</summary>
		public static List<List<BwdNode>> Decode(byte[] d)
		{
			// The 12-byte header is required before the first chunk.
			if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 3) != "BWD")
				throw new ArgumentException("not a BWD resource");

			var poses = new List<List<BwdNode>>();
			var cur = new List<BwdNode>();
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				// A chunk smaller than its own 8-byte header, or one that runs past the end, stops
				// decoding. Nodes read so far are kept.
				if (size < 8 || p + size > d.Length) break;
				int o = p + 8;
				// Nodes before the first REPR form pose 0. The result therefore has one more list
				// than there are REPR chunks, and the first list may be empty.
				if (tag == "REPR") { poses.Add(cur); cur = new List<BwdNode>(); }
				else if (tag == "OBJ" && size >= 8 + 52)
				{
					// Rotation is 16.16 fixed point, so 5898240 gives 90 degrees. Position is in
					// cm, so 150 gives 1.5 m. Bytes 42–43 of the body are not read.
					cur.Add(new BwdNode
					{
						Node = BitConverter.ToUInt16(d, o),
						Parent = BitConverter.ToInt16(d, o + 2),
						CollisionType = CollisionTypeOf(BitConverter.ToInt16(d, o + 4)),
						Scale = new Vector3Int(BitConverter.ToInt32(d, o + 6), BitConverter.ToInt32(d, o + 10), BitConverter.ToInt32(d, o + 14)),
						RotationDegrees = new Vector3(BitConverter.ToInt32(d, o + 18), BitConverter.ToInt32(d, o + 22), BitConverter.ToInt32(d, o + 26)) / 65536f,
						Position = new Vector3(BitConverter.ToInt32(d, o + 30), BitConverter.ToInt32(d, o + 34), BitConverter.ToInt32(d, o + 38)) * 0.01f,
						Flags = BitConverter.ToUInt32(d, o + 44),
						PolyId = (int)BitConverter.ToUInt32(d, o + 48),
					});
				}
				p += size;
			}
			// The last pose is always added, even when it is empty.
			poses.Add(cur);
			return poses;
		}

		/// <summary>
		/// Collision types outside 0..7 fall back to 4.
		/// </summary>
		static int CollisionTypeOf(int raw) => raw >= 0 && raw <= 7 ? raw : 4;

		/// <summary>ANIM display name (upper case) plus the file names listed by
		/// TSK type 3 chunks.</summary>
		public static (string display, List<string> frameFiles) DecodeAnimation(byte[] d)
		{
			string display = null;
			var files = new List<string>();
			// Unlike Decode, this does not check the "BWD" magic.
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				int o = p + 8;
				// If several ANIM chunks are present, the last one wins.
				if (tag == "ANIM" && size > 8 + 2) display = ReadString(d, o + 2, p + size).ToUpperInvariant();
				else if (tag == "TSK" && size > 8 + 6 && BitConverter.ToUInt16(d, o) == 3)
					files.Add(ReadString(d, o + 6, p + size));
				p += size;
			}
			return (display, files);
		}

		/// <summary>TSK type 4 sound cues in source order: (slot, trigger percent
		/// × 100, sound name in upper case, radius or 0).</summary>
		public static List<(int slot, int trigger, string type, int radius)> DecodeSoundTasks(byte[] d)
		{
			var result = new List<(int, int, string, int)>();
			foreach (var (tag, o, n) in BwdChunks.Enumerate(d))
			{
				if (tag != "TSK" || n <= 6 || BitConverter.ToUInt16(d, o) != 4) continue;
				var s = BwdChunks.ReadString(d, o + 6, n - 6);
				int semi = s.IndexOf(';');
				if (semi < 0 || !int.TryParse(s[..semi], out int slot)) continue;
				var f = s[(semi + 1)..].Split(',');
				if (f.Length < 2 || !int.TryParse(f[0], out int pct)) continue;
				int rad = f.Length > 2 && int.TryParse(f[2], out var r) ? r : 0;
				// For example, a percent of 50 is stored as 5000.
				result.Add((slot, pct * 100, f[1].Trim().ToUpperInvariant(), rad));
			}
			return result;
		}

		/// <summary>ASND record: step sound code and sound name; (-1, null) when
		/// there is none.</summary>
		public static (int code, string name) DecodeStepSound(byte[] d)
		{
			foreach (var (tag, o, n) in BwdChunks.Enumerate(d))
				if (tag == "ASND" && n >= 2)
					return (BitConverter.ToInt16(d, o), BwdChunks.ReadString(d, o + 2, Math.Max(0, n - 2)));
			return (-1, null);
		}

		/// <summary>THNG entries in source order: one thing index per listed weapon.</summary>
		public static List<int> DecodeThings(byte[] d)
		{
			var result = new List<int>();
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				if (tag == "THNG" && size >= 8 + 2) result.Add(BitConverter.ToInt16(d, p + 8));
				p += size;
			}
			return result;
		}

		/// <summary>POFO entries in source order, one per weapon slot:
		/// (node, damageCode).</summary>
		public static List<(int node, int damageCode)> DecodeMuzzles(byte[] d)
		{
			var result = new List<(int, int)>();
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				// POFO (8) + node (2) + damage code (2).
				if (tag == "POFO" && size >= 8 + 4)
					result.Add((BitConverter.ToInt16(d, p + 8), BitConverter.ToInt16(d, p + 10)));
				p += size;
			}
			return result;
		}

		/// <summary>Node → shape type of the first BTHG entry naming that node.</summary>
		public static Dictionary<int, int> DecodeShotNodes(byte[] d)
		{
			var nodes = new Dictionary<int, int>();
			foreach (var e in DecodeShotSlots(d))
			{
				// Only the first entry for each node is kept.
				if (nodes.ContainsKey(e.node)) continue;
				nodes[e.node] = e.shape;
			}
			return nodes;
		}

		/// <summary>BTHG entries in source order, at most 255: (shape, node).</summary>
		public static List<(int shape, int node)> DecodeShotSlots(byte[] d)
		{
			var slots = new List<(int, int)>();
			int p = 12;
			// Reading stops once 255 entries are collected, even if more BTHG chunks follow.
			while (p + 8 <= d.Length && slots.Count < 255)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				if (tag == "BTHG" && size >= 8 + 4)
				{
					int shape = BitConverter.ToInt16(d, p + 8);
					int node = BitConverter.ToInt16(d, p + 10);
					slots.Add((shape, node));
				}
				p += size;
			}
			return slots;
		}

		/// <summary>XPLO entries in source order: (node, count, sfx); an sfx
		/// outside 0..35 becomes 3.</summary>
		public static List<(int node, int count, int sfx)> DecodeExplosions(byte[] d)
		{
			var result = new List<(int, int, int)>();
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				if (tag == "XPLO" && size >= 8 + 6)
				{
					// Body: node (2), count (2), sfx (2).
					int sfx = BitConverter.ToInt16(d, p + 12);
					if (sfx < 0 || sfx > 35) sfx = 3;
					result.Add((BitConverter.ToInt16(d, p + 8), BitConverter.ToInt16(d, p + 10), sfx));
				}
				p += size;
			}
			return result;
		}

		/// <summary>OBJL entries in source order: (node, 0-based section).</summary>
		public static List<(int node, int section)> DecodeHitSections(byte[] d)
		{
			var result = new List<(int, int)>();
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				// OBJL (8) + node (2) + section (2, 1-based).
				if (tag == "OBJL" && size >= 8 + 4)
					result.Add((BitConverter.ToInt16(d, p + 8), BitConverter.ToInt16(d, p + 10) - 1));
				p += size;
			}
			return result;
		}

		/// <summary>EYEO view node, -1 when there is none.</summary>
		public static int DecodeEye(byte[] d)
		{
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				// The first EYEO chunk wins.
				if (tag == "EYEO" && size >= 8 + 2) return BitConverter.ToInt16(d, p + 8);
				p += size;
			}
			return -1;
		}

		/// <summary>MGDF geometry name, null when there is none.</summary>
		public static string DecodeGeometryName(byte[] d)
		{
			int p = 12;
			while (p + 8 <= d.Length)
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				if (size < 8 || p + size > d.Length) break;
				// The name follows a 2-byte field and is bounded by the chunk end.
				if (tag == "MGDF" && size > 8 + 2) return ReadString(d, p + 10, p + size);
				p += size;
			}
			return null;
		}

		/// <summary>
		/// Reads up to the first zero byte or up to end, whichever comes first. end is exclusive.
		/// </summary>
		static string ReadString(byte[] d, int start, int end)
		{
			int k = start;
			while (k < end && d[k] != 0) k++;
			return Encoding.ASCII.GetString(d, start, k - start);
		}
	}
}
