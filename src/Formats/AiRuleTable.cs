using System;
using System.Collections.Generic;

namespace MW2.Formats;

/// <summary>One behavior rule: the event it reacts to, its two
/// parameters, a check flag, the state it switches to and its
/// target.</summary>
[Serializable]
public sealed class AiRule
{
public const int Nearer = 1, Farther = 2, Arrived = 3, Always = 4, Never = 5, Destroyed = 6, Detect = 7;
public const int Accept = 0, ClearStack = 1, Push = 2, Pop = 3, TellLeader = 4;

public int Event;
public int A, B;
public int Check;
public int NewState;
public int Target;
}

/// <summary>A behavior state and its rules.</summary>
[Serializable]
public sealed class AiStateRules
{
public int State;
public List<AiRule> Rules = new();
}

/// <summary>A behavior table resource: uint16 state count, then per state
/// an int16 state and a uint16 rule count, then every state's rules in
/// order as 12-byte records: uint16 event, uint16 A, int16 B, uint8
/// check, int16 new state, uint16 target.</summary>
[Serializable]
public sealed class AiTable
{
public string Name;
public List<AiStateRules> States = new();

public static AiTable Decode(string name, byte[] d)
{
if (d == null || d.Length < 2) throw new System.IO.InvalidDataException($"AIT {name}: missing header");
var t = new AiTable { Name = name };
// The directory is 4 bytes per state after the 2-byte count, so 3 states put the rules at 14. A
// count of 0 gives an empty table.
int n = BitConverter.ToUInt16(d, 0), at = 2 + 4 * n;
if (at > d.Length)
throw new System.IO.InvalidDataException($"AIT {name}: state directory exceeds resource");
for (int s = 0; s < n; s++)
{
var ss = new AiStateRules { State = BitConverter.ToInt16(d, 2 + 4 * s) };
int r = BitConverter.ToUInt16(d, 4 + 4 * s);
// Dividing the remaining bytes avoids overflow and rejects a partial last record before anything
// is read.
if (r > (d.Length - at) / 12)
throw new System.IO.InvalidDataException(
$"AIT {name}: rules for state {ss.State} exceed resource");
// The fields use bytes 0 through 10 of each record; byte 11 is not read.
for (int i = 0; i < r; i++, at += 12)
ss.Rules.Add(new AiRule
{
Event = BitConverter.ToUInt16(d, at), A = BitConverter.ToUInt16(d, at + 2),
B = BitConverter.ToInt16(d, at + 4), Check = d[at + 6],
NewState = BitConverter.ToInt16(d, at + 7), Target = BitConverter.ToUInt16(d, at + 9)
});
t.States.Add(ss);
}
return t;
}

/// <summary>
/// This is true if any entry has the number. Decode keeps duplicate state entries separate.
/// </summary>
public bool Lists(int state) => States.Exists(s => s.State == state);
}
