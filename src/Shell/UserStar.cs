using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Shell
{
public static class UserStar
{
/// <summary>
/// Each value here replaces a negative value at the same index of the int16 block.
/// </summary>
private static readonly short[] Defaults = { 1, 500, 300, 400, 1, 0, 0, 0 };

/// <summary>The file bytes: one GPS chunk per launch slot, in slot
/// order.</summary>
public static byte[] Build(List<Career.LaunchEntry> roster, Career career, ShellTables tables, MW2.Formats.PrjArchive prj)
{
var chunks = new List<byte[]>();
var sorted = new List<Career.LaunchEntry>(roster);
sorted.Sort((x, y) => x.Slot.CompareTo(y.Slot));
foreach (var e in sorted)
if (!e.Technician && e.Slot <= 2)
{
int page = tables.FindMech(e.MekName, 71);
// Entries whose mech is not in the tables are skipped, so there can be fewer chunks than slots.
if (page < 0) continue;
// Each entry looks for its own pilot; one with none keeps no earlier entry's match.
int wolfPilot = -1;
foreach (var p in career.UnitPilots)
{
if (p.MechId == -1) continue;
var m = career.UnitMechs.Find(x => x.MechId == p.MechId);
if (m == null) continue;
// Both names are upper-cased in place, and only their first 8 characters are compared ordinally.
m.MekName = m.MekName.ToUpperInvariant(); e.MekName = e.MekName.ToUpperInvariant();
if (string.Compare(m.MekName, 0, e.MekName, 0, 8, StringComparison.Ordinal) == 0)
{
wolfPilot = p.Id;
break;
}
}
chunks.Add(Gps(e, e.Slot, wolfPilot, career, tables.MechModel(page), prj));
}
// The header is 52 bytes, and max starts at 28, the DTBL block length. Two 100-byte chunks give
// size 252 and max 100.
int size = 52, max = 28;
foreach (var c in chunks) { size += c.Length; max = Math.Max(max, c.Length); }
var data = new byte[size];
Encoding.ASCII.GetBytes("BWD\0", 0, 4, data, 0);
Put32(data, 4, size);
Put32(data, 8, max);
Encoding.ASCII.GetBytes("REV\0", 0, 4, data, 12);
Put32(data, 16, 12);
Encoding.ASCII.GetBytes("1.22", 0, 4, data, 20);
Encoding.ASCII.GetBytes("DTBL", 0, 4, data, 24);
Put32(data, 28, 28);
int at = 52;
foreach (var c in chunks) { Buffer.BlockCopy(c, 0, data, at, c.Length); at += c.Length; }
return data;
}

/// <summary>One 100-byte GPS chunk for a launch slot: MEK id @8, BWD id
/// @10, team @12, first-slot flag @13, @14, eight int16 values @16 (the
/// pilot's record values when one is found, negatives replaced by the
/// defaults), fixed words @32/@34, model @36, mek name @45 and pilot
/// name @54.</summary>
private static byte[] Gps(Career.LaunchEntry slot, int index, int pilotId, Career career, string model, MW2.Formats.PrjArchive prj)
{
var d = new byte[100];
Encoding.ASCII.GetBytes("GPS\0", 0, 4, d, 0);
Put32(d, 4, 100);
string cid = slot.MekName.Length > 8 ? slot.MekName.Substring(0, 8) : slot.MekName;
// The MEK id is looked up only for names of 8 or more characters with "std" at index 5, ignoring
// case; otherwise the code is 65534.
int code = slot.MekName.Length >= 8 && string.Compare(slot.MekName, 5, "std", 0, 3, StringComparison.OrdinalIgnoreCase) == 0
&& prj != null && prj.TryFind("MEK", cid, out MW2.Formats.PrjArchive.Entry mek) ? mek.Id : 65534;
int mod = prj != null && prj.TryFind("BWD", model, out MW2.Formats.PrjArchive.Entry bwd) ? bwd.Id : -1;
Put16(d, 8, code);
Put16(d, 10, mod);
d[12] = 0;
d[13] = (byte)(index == 0 ? 1 : 0);
d[14] = (byte)(index == 0 ? 0 : 2);
// Without a pilot, zeros stay, because defaults replace only negatives, and the last value holds
// the slot index. A pilot overwrites all eight.
short[] phases = { 0, 0, 0, 0, 0, 0, 0, (short)index };
PilotRecord pilot = pilotId >= 0 ? career.UnitPilots.Find(p => p.Id == pilotId) : null;
if (pilot != null)
for (int i = 0; i < 8; i++) phases[i] = pilot.I16(40 + i * 2);
for (int i = 0; i < 8; i++)
{
if (phases[i] < 0) phases[i] = Defaults[i];
Put16(d, 16 + i * 2, phases[i]);
}
Put16(d, 32, 6);
Put16(d, 34, 1024);
Ascii(d, 36, model, 8);
Ascii(d, 45, cid, 8);
Ascii(d, 54, slot.PilotName, 21);
return d;
}

private static void Ascii(byte[] d, int o, string s, int max)
{
byte[] v = Encoding.ASCII.GetBytes(s ?? "");
// The string is cut at max bytes and the rest stays zero. Encoding.ASCII writes '?' for non-ASCII
// characters.
Buffer.BlockCopy(v, 0, d, o, Math.Min(v.Length, max));
}

/// <summary>The GPS chunk for one mission-roster member. row picks the
/// skill row (clamped to 1..8, 0 for team 0) whose first five values fill
/// the int16 block; the third-person name goes @76. Returns null when the
/// mech is not found.</summary>
public static byte[] RosterGps(string mek, string pilot, string third, int slot, int team, int row, ShellTables t, MW2.Formats.PrjArchive prj)
{
// The mech is found by its first three characters only.
int page = t.FindMech(mek.Length >= 3 ? mek.Substring(0, 3) : mek, 71);
if (page < 0) return null;
row = Math.Max(1, Math.Min(8, row));
// Team 0 always uses row 0, overriding the clamp.
if (team == 0) row = 0;
var d = new byte[100];
Encoding.ASCII.GetBytes("GPS\0", 0, 4, d, 0);
Put32(d, 4, 100);
string cid = mek.Length > 8 ? mek.Substring(0, 8) : mek, bwd = t.MechModel(page);
bool std = mek.Length >= 8 && string.Compare(mek, 5, "std", 0, 3, StringComparison.OrdinalIgnoreCase) == 0;
Put16(d, 8, std && prj != null && prj.TryFind("MEK", cid, out MW2.Formats.PrjArchive.Entry mekEntry) ? mekEntry.Id : 65534);
Put16(d, 10, prj != null && prj.TryFind("BWD", bwd, out MW2.Formats.PrjArchive.Entry bwdEntry) ? bwdEntry.Id : -1);
d[12] = (byte)team;
d[13] = (byte)(slot == 0 ? 1 : 0);
d[14] = (byte)(slot == 0 && team == 0 ? 0 : 2);
short[] phases = new short[8];
// Values 5 and 6 stay 0, and value 7 becomes the slot.
for (int i = 0; i < 5; i++) phases[i] = (short)t.Instant.Skills[row].Values[i];
phases[7] = (short)slot;
for (int i = 0; i < 8; i++) Put16(d, 16 + i * 2, phases[i] < 0 ? Defaults[i] : phases[i]);
Put16(d, 32, 6);
Put16(d, 34, 1024);
Ascii(d, 36, bwd, 8);
Ascii(d, 45, cid, 8);
Ascii(d, 54, pilot, 21);
Ascii(d, 76, third, 21);
return d;
}

/// <summary>The written file for a chunk list: size at 0x04, largest
/// chunk at 0x08, the REV block at 0x0c with version 1.22 and "DTBL",
/// then the chunks from 52 on.</summary>
public static byte[] File(List<byte[]> chunks)
{
int size = 52, max = 28;
foreach (var c in chunks) { size += c.Length; max = Math.Max(max, c.Length); }
var d = new byte[size];
Encoding.ASCII.GetBytes("BWD\0", 0, 4, d, 0);
Put32(d, 4, size);
Put32(d, 8, max);
Encoding.ASCII.GetBytes("REV\0", 0, 4, d, 12);
Put32(d, 16, 12);
Encoding.ASCII.GetBytes("1.22", 0, 4, d, 20);
Encoding.ASCII.GetBytes("DTBL", 0, 4, d, 24);
Put32(d, 28, 28);
int at = 52;
foreach (var c in chunks) { Buffer.BlockCopy(c, 0, d, at, c.Length); at += c.Length; }
return d;
}

private static void Put32(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); d[o + 2] = (byte)(v >> 16); d[o + 3] = (byte)(v >> 24); }
private static void Put16(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
}
}
