/*
 * Decodes a campaign script by walking its chunks from offset 12 and filling the matching Campaign
 * fields and lists as each tag is met. Fixed 16-byte name fields are read through the S helper,
 * integer tables through Ints and free text through Text. Every tag seen is appended to
 * ChunkOrder. The result is null unless a CPGN chunk was found, which Has checks up front with a
 * lighter scan.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Formats
{
	/// <summary>
	/// Campaign state script (<name>.BWD): CPGN header, SLST/FLST step
	/// strings, PTLT/THLT name lists, MHLT/SMHL mech lists,
	/// WNLT/AMMO/EQUP/SWNL item tables, NEWS and CTNT text.
	/// </summary>
	public sealed class Campaign
	{
		/// <summary>True when the resource holds a CPGN chunk.</summary>
		public static bool Has(byte[] bwd)
		{
			foreach (var (tag, _, _) in BwdChunks.Enumerate(bwd))
				if (tag == "CPGN") return true;
			return false;
		}

		public string Name;
		public int Type, Year, Month;
		public string Mission, NewsFlic, NewsBmp, Starmap;
		public string Field4C;
		public int SuccessPay, FailPay, Score, ExpenseMultiplier;
		public string AbortCampaign;
		public int TargetPay, BonusPay, BountyPay;
		public string Employer, News;

		public readonly List<string> SuccessList = new();
		public readonly List<string> FailList = new();
		public readonly List<MechEntry> Mechs = new();
		public readonly List<MechEntry> UnitMechs = new();
		public readonly List<int[]> Weapons = new();
		public readonly List<int[]> Ammo = new();
		public readonly List<int[]> Equipment = new();
		public readonly List<int[]> UnitItems = new();
		public readonly List<string> Pilots = new();
		public readonly List<string> Techs = new();
		public readonly List<string> ChunkOrder = new();
		public string Contract;

		public sealed class MechEntry
		{
			public string Mek;
			public int Value;
			public int TechYear;
			public int SalvageChance;
		}

		public static Campaign Decode(string name, byte[] d)
		{
			// Both helpers take absolute offsets into d; S always reads a 16-byte name field.
			int I(int o) => BitConverter.ToInt32(d, o);
			string S(int o) => BwdChunks.ReadString(d, o, 16);
			var c = new Campaign { Name = name };
			// The loop bound is the smaller of this declared total and the array length, so bytes
			// past the declared total are never read.
			int total = BitConverter.ToInt32(d, 4);
			int p = 12;
			bool ok = false;
			while (p + 8 <= Math.Min(total, d.Length))
			{
				string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int size = BitConverter.ToInt32(d, p + 4);
				int o = p + 8;
				// Unrecognised tags are recorded too, so ChunkOrder keeps the full file order.
				c.ChunkOrder.Add(tag);
				switch (tag)
				{
					case "CPGN": ok = true; c.Type = I(o); c.Year = I(o + 4); c.Month = I(o + 8);
						c.Mission = S(o + 12); c.NewsFlic = S(o + 28); c.NewsBmp = S(o + 44); c.Starmap = S(o + 60);
						c.Field4C = S(o + 76); c.SuccessPay = I(o + 92); c.FailPay = I(o + 96); c.Score = I(o + 100);
						c.ExpenseMultiplier = I(o + 104); c.AbortCampaign = S(o + 108);
						c.TargetPay = I(o + 124); c.BonusPay = I(o + 128); c.BountyPay = I(o + 132); c.Employer = S(o + 136);
						// CPGN moves on by a fixed 160 bytes (8-byte header plus a 152-byte body),
						// not by its size field; continue skips the p += size below.
						p += 160;
						continue;
					// Each record count is the body size over the record width; a SLST size of 56
					// gives (56 − 8) / 16 = 3 names, and leftover bytes are ignored.
					case "SLST": for (int i = 0; i < (size - 8) / 16; i++) c.SuccessList.Add(S(o + i * 16)); break;
					case "FLST": for (int i = 0; i < (size - 8) / 16; i++) c.FailList.Add(S(o + i * 16)); break;
					case "PTLT": for (int i = 0; i < (size - 8) / 16; i++) c.Pilots.Add(S(o + i * 16)); break;
					case "THLT": for (int i = 0; i < (size - 8) / 16; i++) c.Techs.Add(S(o + i * 16)); break;
					// MHLT rows are 24 bytes (name, value, tech year); SMHL rows are 28 bytes with
					// the salvage chance inserted after the name.
					case "MHLT": for (int i = 0; i < (size - 8) / 24; i++)
						c.Mechs.Add(new MechEntry { Mek = S(o + i * 24), Value = I(o + i * 24 + 16), TechYear = I(o + i * 24 + 20) }); break;
					case "SMHL": for (int i = 0; i < (size - 8) / 28; i++)
						c.UnitMechs.Add(new MechEntry { Mek = S(o + i * 28), SalvageChance = I(o + i * 28 + 16), Value = I(o + i * 28 + 20), TechYear = I(o + i * 28 + 24) }); break;
					case "WNLT": Ints(c.Weapons, d, o, (size - 8) / 12, 3); break;
					case "AMMO": Ints(c.Ammo, d, o, (size - 8) / 16, 4); break;
					case "EQUP": Ints(c.Equipment, d, o, (size - 8) / 20, 5); break;
					case "SWNL": Ints(c.UnitItems, d, o, (size - 8) / 16, 4); break;
					case "NEWS": c.News = Text(d, o, size); break;
					case "CTNT": c.Contract = Text(d, o, size); break;
				}
				p += size;
			}
			// Chunks read before or after are discarded when no CPGN was seen.
			return ok ? c : null;
		}

		static void Ints(List<int[]> list, byte[] d, int b, int count, int fields)
		{
			// Clamps rows to the bytes left in d; with 4 fields (16 bytes a row) and 40 bytes
			// remaining, at most 2 rows are read.
			count = Math.Min(count, Math.Max(0, (d.Length - b) / (fields * 4)));
			for (int i = 0; i < count; i++)
			{
				var v = new int[fields];
				for (int k = 0; k < fields; k++) v[k] = BitConverter.ToInt32(d, b + (i * fields + k) * 4);
				list.Add(v);
			}
		}

		static string Text(byte[] d, int b, int length)
			=> BwdChunks.ReadString(d, b, Math.Max(0, length - 1));

		/// <summary>Item class of a campaign item code:
		/// 0–6999 = 0, 7000–9999 = 2, 10000+ = 1;
		/// -1 and 0 both mean empty and return 3.</summary>
		public static int ItemKind(int code)
		{
			if (code is -1 or 0) return 3;
			// For example, 7500 is not below 7000 but is below 10000, so it gives 2, while 12000
			// gives 1.
			return code < 7000 ? 0 : code < 10000 ? 2 : 1;
		}
	}
}
