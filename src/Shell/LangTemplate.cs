using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MW2.Formats;
using MiniJson = MW2.Formats.MiniJson;

namespace MW2.Shell
{
	// Writing a language pack from the game itself.
	//
	// The game's own text is taken out - everything in the shell tables, the control names, the mission texts
	// and the career's names and dossiers - each with an empty translation.  Whatever is already there under
	// lang/ is kept; a second run adds only what is new.
	//
	// A file that exists but could not be read is left as it is: nothing added to it, a line to say so.
	public static class LangTemplate
	{
		public const string DefaultId = "my-language";

		public sealed class Result
		{
			public string Folder;
			public int Texts;
			public int Added;
			public int Briefings, News, Fonts;
			public readonly List<string> Problems = new List<string>();
		}

		public static Result Write(string folder, ShellData data, ShellDatabase database,
			IEnumerable<string> weaponNames,
			IEnumerable<(string File, IEnumerable<string> Texts)> otherKeys,
			IEnumerable<string> missing)
		{
			var r = new Result { Folder = folder };
			string lang = Path.Combine(folder, "lang");
			Directory.CreateDirectory(Path.Combine(lang, "briefings"));
			Directory.CreateDirectory(Path.Combine(lang, "news"));
			string modPath = Path.Combine(folder, "mod.json");
			// Written only when absent. The id is the folder's own name with trailing separators
			// trimmed: "packs/my-language/" gives "my-language".
			if (!File.Exists(modPath))
				File.WriteAllText(modPath, MiniJson.Write(new Dictionary<string, object>
				{
					["id"] = Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
					["name"] = "My language",
					["version"] = "0.1",
					["author"] = "",
					["description"] = "A translation of the game's text.",
					["api"] = 1,
				}) + "\n", new UTF8Encoding(false));

			// What is already there, file by file - its own keys, and whether it could be read at all.
			var files = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
			var order = new List<string>();
			var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Files are read in name order, ignoring case, and this is also the order they are
			// counted and written.
			foreach (string p in Directory.GetFiles(lang, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
			{
				string name = Path.GetFileNameWithoutExtension(p);
				try
				{
					var obj = MiniJson.Parse(File.ReadAllText(p), true) as Dictionary<string, object>;
					// A file whose top level is not one object is treated like one that could not
					// be read.
					if (obj == null) throw new MiniJson.Error("not one { ... } object");
					files[name] = obj;
					order.Add(name);
				}
				catch (Exception ex) when (ex is MiniJson.Error || ex is IOException || ex is UnauthorizedAccessException)
				{
					locked.Add(name);
					r.Problems.Add("lang/" + name + ".json: " + ex.Message + "; nothing added to it");
				}
			}
			// Keys are matched by exact case: "Armor" and "ARMOR" are two texts.
			var known = new HashSet<string>(StringComparer.Ordinal);
			foreach (Dictionary<string, object> obj in files.Values)
				foreach (string k in obj.Keys) if (k != "comment") known.Add(k);
			var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			void Add(string file, string text)
			{
				// A text already in any file is never added again, not even to another file, so
				// the first Add call for a text decides its file. Interface texts come first, then
				// tables, weapons, controls, missions, dossiers, other keys and the missing list.
				// A file that could not be read gets nothing, so its contents stay as they are.
				if (string.IsNullOrWhiteSpace(text) || text == "comment" || known.Contains(text) || locked.Contains(file)) return;
				if (!Worth(text)) return;
				Dictionary<string, object> obj;
				if (!files.TryGetValue(file, out obj))
				{
					files[file] = obj = new Dictionary<string, object>();
					order.Add(file);
					if (Comments.TryGetValue(file, out string c)) obj["comment"] = c;
				}
				obj[text] = "";
				known.Add(text); changed.Add(file);
				r.Added++;
			}

			// All the game's words and texts - in whichever single file and table they are made of.
			foreach (var (_, text) in LangCatalog.Texts) Add("interface", text);
			foreach (var (f, text) in TableTexts(data.Tables)) Add(f, text);
			if (weaponNames != null) foreach (string n in weaponNames) Add("items", n);
			foreach (string n in ControlTexts(data.GameFolder, r.Problems)) Add("controls", n);
			foreach (string n in MissionTexts(data.Prj, r.Problems)) Add("mission", n);
			foreach (string n in DossierTexts(data.Prj)) Add("dossiers", n);
			if (otherKeys != null) foreach (var (file, texts) in otherKeys)
				foreach (string n in texts) Add(file, n);

			// The pieces of text the game showed while playing without a translation to give them
			// (lang-missing.txt), one JSON string a line.  A line that is not one is passed over.
			if (missing != null) foreach (string raw in missing)
			{
				string text = raw.Trim();
				if (text.Length == 0) continue;
				// A line that parses but is not a string is ignored as well.
				try { if (MiniJson.Parse(text, false) is string s) Add("missing", s); }
				catch (MiniJson.Error) { }
			}

			foreach (string name in order)
			{
				// Counts every text in every readable file, old and new. Unreadable files are not
				// in order, so they are not counted.
				r.Texts += files[name].Keys.Count(k => k != "comment");
				// A file with nothing added is left untouched on disk.
				if (changed.Contains(name))
					File.WriteAllText(Path.Combine(lang, name + ".json"), MiniJson.Write(files[name]) + "\n", new UTF8Encoding(false));
			}

			WholeTexts(data.Prj, lang, r);
			FontSamples(folder, database, data.Prj, r);
			return r;
		}

		// A text without two letters in a row (a number, a single letter) gathers as nothing.
		static bool Worth(string text) { for (int i = 1; i < text.Length; i++) if (char.IsLetter(text[i]) && char.IsLetter(text[i - 1])) return true; return false; }

		// The fields of the shell tables that hold the game's words, and the file each goes to.
		static readonly (string Path, string File)[] TableFields = {
			("Tables.Economy.Weapons.Name", "items"), ("Tables.Economy.Equipment.Name", "items"), ("Tables.Economy.Items.Name", "items"),
			("Tables.Lab.Weapons.Name", "items"), ("Tables.Lab.SectionNames", "items"), ("Tables.Lab.Messages.*", "items"),
			("Tables.Defaults.Menu.Items.Text", "menu"), ("Tables.Defaults.Menu.Text", "menu"), ("Tables.Defaults.Credits", "credits"),
			("Tables.Instant.Planets.Name", "rmg"),
			("Tables.Rmg.Planets.Name", "rmg"), ("Tables.Rmg.Factions.Name", "rmg"), ("Tables.Rmg.MissionTypes", "rmg"),
			("Tables.Rmg.Text.Briefing", "rmg"), ("Tables.Rmg.Text.Contract", "rmg"),
			("Tables.Rmg.Text.DebriefingFailed", "rmg"), ("Tables.Rmg.Text.DebriefingSucceeded", "rmg"),
			("Tables.Rmg.Text.InstantActionLabel", "rmg"),
			("Tables.Rmg.Text.NavAlpha", "rmg"), ("Tables.Rmg.Text.NavBeta", "rmg"), ("Tables.Rmg.Text.NavGamma", "rmg"), ("Tables.Rmg.Text.NavLabel", "rmg"),
			("Tables.Rmg.Text.StrengthLight", "rmg"), ("Tables.Rmg.Text.StrengthMedium", "rmg"), ("Tables.Rmg.Text.StrengthHeavy", "rmg"), ("Tables.Rmg.Text.Error*", "rmg"),
		};

		public static IEnumerable<(string File, string Text)> TableTexts(ShellTables tables)
		{
			var found = new List<(string, string)>();
			var seen = new HashSet<object>(new ReferenceComparer());
			void Walk(object o, string path, int depth)
			{
				if (o == null || depth > 7) return;
				if (o is string s)
				{
					foreach (var (glob, f) in TableFields)
						if (glob.EndsWith("*") ? path.StartsWith(glob.Substring(0, glob.Length - 1), StringComparison.Ordinal) : path == glob)
						{ found.Add((f, s)); return; }
					return;
				}
				Type type = o.GetType();
				// Strings are checked before this, so the same string met in two places is found
				// twice; Add drops the second. Objects are matched by identity, which stops cycles
				// and shared objects from being walked again.
				if (type.IsPrimitive || type.IsEnum || o is byte[] || !seen.Add(o)) return;
				// Lists are walked before the namespace test so that System collections are
				// entered. A dictionary yields KeyValuePair items, which fall outside MW2 and give
				// nothing.
				if (o is IEnumerable list) { foreach (object item in list) Walk(item, path, depth + 1); return; }
				if (type.Namespace == null || !type.Namespace.StartsWith("MW2", StringComparison.Ordinal)) return;
				foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
					Walk(f.GetValue(o), path + "." + f.Name, depth + 1);
				foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
					if (p.GetIndexParameters().Length == 0 && p.CanRead && p.DeclaringType == type)
					{ try { Walk(p.GetValue(o), path + "." + p.Name, depth + 1); } catch (Exception) { } }
			}
			Walk(tables, "Tables", 0);
			return found;
		}

		// The Cockpit Controls texts: the group headings and the names of the game's commands.
		public static IEnumerable<string> ControlTexts(string gameFolder, List<string> problems)
		{
			var texts = new List<string>();
			foreach (ControlBindings.ControlAction a in ControlBindings.Actions) texts.Add(a.Group.ToUpperInvariant());
			try
			{
				// Without gamekey.map only the action group headings are gathered, and a problem
				// is noted.
				foreach (string key in ControlBindings.CommandNames(InputSystem.ReadMap(gameFolder, "gamekey.map")))
				{ texts.Add(ControlBindings.CommandGroup(key).ToUpperInvariant()); texts.Add(ControlBindings.CommandText(key)); }
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { problems?.Add("gamekey.map: " + ex.Message); }
			return texts;
		}

		// Every mission's own texts - objectives to accomplish, the names of units, structures and nav points,
		// inspection texts.
		public static IEnumerable<string> MissionTexts(PrjArchive prj, List<string> problems)
		{
			var texts = new List<string>();
			foreach (PrjArchive.Entry e in prj.Entries("BWD").Where(e => e.Name.EndsWith("SCN1", StringComparison.OrdinalIgnoreCase))
				.OrderBy(e => e.Name, StringComparer.Ordinal))
			{
				// Drops the "SCN1" ending: "XSCN1" gives "X".
				string name = e.Name.Substring(0, e.Name.Length - 4).ToUpperInvariant();
				try
				{
					Mission m = Mission.Load(prj, name);
					foreach (TeamOrders t in m.Teams) foreach (MissionOrder o in t.Orders) texts.Add(o.Text);
					foreach (Spawn s in m.Spawns) { texts.Add(s.DisplayName); texts.Add(s.InspectText); }
					foreach (Destructible d in m.Destructibles) { texts.Add(d.Name); texts.Add(d.Contents); }
					foreach (NavPoint n in m.NavPoints) texts.Add(n.Name);
				}
				catch (Exception ex) { problems?.Add(name + ": " + ex.Message); }
			}
			return texts;
		}

		// The names and dossiers of the pilots and technicians in the career's BWD entries.
		public static IEnumerable<string> DossierTexts(PrjArchive prj)
		{
			var texts = new List<string>();
			foreach (PrjArchive.Entry e in prj.Entries("BWD").OrderBy(e => e.Name, StringComparer.Ordinal))
			{
				byte[] d = prj.Read(e);
				string name = PersonName(d), dossier = Dossier(d);
				// The name is taken only with a dossier. A null name or dossier is dropped later
				// by Add.
				if (dossier != null) { texts.Add(name); texts.Add(dossier); }
			}
			return texts;
		}
		public static string Dossier(byte[] b)
		{
			string kind = PersonKind(b);
			if (kind == "PILT") return Career.ReadPilot(b)?.Str(100, 8192);
			if (kind == "TECH") return Career.ReadTech(b)?.Str(94, 8192);
			return null;
		}
		static string PersonName(byte[] b)
		{
			string kind = PersonKind(b);
			if (kind == "PILT") return Career.ReadPilot(b)?.Name;
			if (kind == "TECH") return Career.ReadTech(b)?.Name;
			return null;
		}
		// Only a BWD that holds its record (a DSSR chunk) is a pilot's or a technician's.
		static string PersonKind(byte[] b)
		{
			if (b.Length < 20) return null;
			int size = BitConverter.ToInt32(b, 4);
			int p = 12; string kind = null; bool record = false;
			while (p < size && p + 8 <= b.Length)
			{
				string name = Encoding.ASCII.GetString(b, p, 4);
				int length = BitConverter.ToInt32(b, p + 4);
				// A PILT or TECH chunk is always stepped over by 92 bytes whatever its length
				// field says. The first one found gives the kind.
				if (name == "PILT" || name == "TECH") { kind = kind ?? name; p += 92; }
				else { if (name == "DSSR") record = true; if (length < 8) break; p += length; }
			}
			// Without a DSSR chunk the entry is no person, even if it has a PILT or TECH chunk.
			return record ? kind : null;
		}

		// For checking what a language can use of the game's own fonts: one sample file per font - the shell's
		// fonts 5, 6, 7, 9, 10 and 11 and the mission font BASE6X76.
		static void FontSamples(string folder, ShellDatabase database, PrjArchive prj, Result r)
		{
			string samples = Path.Combine(folder, "font-samples");
			var unicode = new Dictionary<int, char>();
			// Only U+00A0 to U+00FF are mapped back, so a cp437 code whose character lies outside
			// that range has no letter and is skipped.
			for (char u = '\u00A0'; u <= '\u00FF'; u++) if (LangPack.Cp437(u) >= 0) unicode[LangPack.Cp437(u)] = u;
			if (database != null) foreach (int n in new[] { 5, 6, 7, 9, 10, 11 })
			{
				byte[] raw = database.Raw(n);
				if (raw == null || raw.Length < 16) continue;
				// At most 256 letters. An offset table starts at 16, four bytes a code. Each
				// letter is a 4-byte width, then width × height bytes; width 6 and height 8 make
				// 48 bytes.
				int count = Math.Min(BitConverter.ToInt32(raw, 4), 256), height = BitConverter.ToInt32(raw, 8);
				TeachLetters("shell" + n, height, count, code =>
				{
					int o = BitConverter.ToInt32(raw, 16 + code * 4);
					if (o < 0 || o + 4 > raw.Length) return (0, null);
					int w = BitConverter.ToInt32(raw, o);
					if (w <= 0 || o + 4 + w * height > raw.Length) return (0, null);
					return (w, (x, y) => raw[o + 4 + y * w + x] == 255 ? '.' : raw[o + 4 + y * w + x] == 0 ? '+' : '#');
				}, unicode, samples, r);
			}
			if (prj != null && prj.TryFind("FONT", "BASE6X76", out PrjArchive.Entry e))
			{
				HudFont hud = HudFont.Decode(prj.Read(e));
				TeachLetters("BASE6X76", hud.Height, hud.Widths.Length, code =>
				{
					if (hud.Pixels[code] == null) return (0, null);
					// Only the value 14 counts as ink.
					return (hud.Widths[code], (x, y) => hud.Pixels[code][y * hud.Widths[code] + x] == 14 ? '#' : '.');
				}, unicode, samples, r);
			}
		}

		// Every letter of the font that has a character to go by, row by row (# ink, + shadow, . empty).
		static void TeachLetters(string name, int height, int count, Func<int, (int Width, Func<int, int, char>)> glyph, Dictionary<int, char> unicode, string samples, Result r)
		{
			var glyphs = new Dictionary<string, object>();
			for (int code = 0; code < count; code++)
			{
				char? u = UnicodeOf(code, unicode); if (u == null) continue;
				var (width, at) = glyph(code);
				if (width <= 0) continue;
				var rows = new List<object>(); bool any = false;
				for (int y = 0; y < height; y++)
				{
					var sb = new StringBuilder(width);
					for (int x = 0; x < width; x++) { char c = at(x, y); sb.Append(c); any |= c == '#'; }
					rows.Add(sb.ToString());
				}
				// A letter with no ink at all is left out.
				if (any) glyphs[u.Value.ToString()] = rows;
			}
			Directory.CreateDirectory(samples);
			string path1 = Path.Combine(samples, name + ".json");
			// A sample file is always written over, unlike briefings and news.
			File.WriteAllText(path1, MiniJson.Write(new Dictionary<string, object>
			{
				["comment"] = "The letters the game's font " + name + " has (# ink, + shadow, . empty). "
					+ "Copy a letter into lang/fonts/" + name + ".json under its new name and change it; this file is only a sample.",
				["height"] = height,
				["glyphs"] = glyphs,
			}) + "\n", new UTF8Encoding(false));
			r.Fonts++;
		}

		// The character of a code on the screen: ASCII as it is, the rest by cp437.
		static char? UnicodeOf(int code, Dictionary<int, char> unicode)
		{
			// Codes 33 to 126 are ASCII. Space, DEL and control codes go through the cp437 map,
			// which holds only U+00A0 to U+00FF.
			if (code > 32 && code < 0x7F) return (char)code;
			return unicode.TryGetValue(code, out char c) ? c : (char?)null;
		}

		// Every mission's briefing and news whole, one text file per entry; a file already there is kept.
		static void WholeTexts(PrjArchive prj, string lang, Result r)
		{
			foreach (PrjArchive.Entry e in prj.Entries("BWD"))
			{
				var (orders, news) = WholeText(prj.Read(e));
				string name = e.Name.ToUpperInvariant();
				// Counted even when the file was already there and is kept.
				if (orders != null) { Keep(Path.Combine(lang, "briefings", name + ".txt"), orders); r.Briefings++; }
				if (news != null) { Keep(Path.Combine(lang, "news", name + ".txt"), news); r.News++; }
			}
		}
		// A mission's briefing (an ORDR or CTNT chunk) and news (a NEWS chunk), each up to its zero byte.
		public static (string Orders, string News) WholeText(byte[] d)
		{
			string orders = null, news = null;
			foreach (var (chunk, at, length) in Chunks(d))
			{
				// NEWS and ORDR leave out their last byte; CTNT is taken whole. Only the first
				// chunk of each kind counts.
				if (news == null && chunk == "NEWS") news = Zero(d, at, Math.Max(0, length - 1));
				if (orders == null && (chunk == "ORDR" || chunk == "CTNT")) orders = Zero(d, at, chunk == "ORDR" ? Math.Max(0, length - 1) : length);
			}
			return (orders, news);
		}
		static void Keep(string path, string text)
		{
			if (!File.Exists(path)) File.WriteAllText(path, text, new UTF8Encoding(false));
		}
		static IEnumerable<(string Chunk, int At, int Length)> Chunks(byte[] d)
		{
			if (d.Length < 12) yield break;
			// The size in the header is clipped to the array, so a header that claims too much
			// reads no further than the data.
			int p = 12, end = Math.Min(BitConverter.ToInt32(d, 4), d.Length);
			while (p + 8 <= end)
			{
				string name = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
				int length = BitConverter.ToInt32(d, p + 4);
				// A CPGN chunk is stepped over by a fixed 160 bytes and is never yielded.
				if (name == "CPGN") { p += 160; continue; }
				// The length given is clipped to the bytes left and is never negative.
				yield return (name, p + 8, Math.Max(0, Math.Min(length - 8, d.Length - p - 8)));
				// A chunk with a length under 8 is still yielded, and then the walk ends.
				if (length < 8) yield break;
				p += length;
			}
		}
		static string Zero(byte[] d, int start, int max)
		{
			var sb = new StringBuilder();
			// Each byte becomes the character of the same number (U+0000 to U+00FF), not by cp437.
			for (int i = start; i < start + max && i < d.Length && d[i] != 0; i++) sb.Append((char)d[i]);
			return sb.ToString();
		}
		sealed class ReferenceComparer : IEqualityComparer<object>
		{ public new bool Equals(object a, object b) => ReferenceEquals(a, b);
		  public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }

		static readonly Dictionary<string, string> Comments = new Dictionary<string, string> {
			["interface"] = "Write each translation between the empty quotes; an empty one keeps the game's text. %d is a number, %s a text: keep them in the same order.",
			["items"] = "Names of weapons, equipment and items, MechLab sections and MechLab messages.",
			["menu"] = "The in-mission menu.",
			["credits"] = "The credits.",
			["rmg"] = "Random missions and instant action: planets, factions, mission types and the generated briefing, contract and debriefing texts.",
			["controls"] = "Cockpit Controls: the group headings and the names of the game's commands (gamekey.map).",
			["mission"] = "Texts of the missions: objectives, unit, structure and nav point names, inspection texts.",
			["dossiers"] = "Pilot and AeroTech pilot names and dossiers, whole text as the personnel screen shows it.",
			["missing"] = "Texts the game showed without a translation while playing (lang-missing.txt); numbers are written as %d.",
		};

	}
}
