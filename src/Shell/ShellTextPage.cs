using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Shell
{
/// <summary>
/// One screen of shell text: a word-wrapping paginator plus the page's line
/// objects. \N ends a line, \C centers it, \L sets it in the large font,
/// \T advances to the next tab stop, \S ends the page, \A marks a link and
/// \B/\G carry a three-digit target.
/// </summary>
public sealed class ShellTextPage
{
public sealed class Line
{
public string Text;
public int X, Y;
public bool Large;
public ShellText Object;
}

public struct Link
{
public int X0, Y0, X1, Y1, Id;
}

// Tab stops, system-font pixels from the text area's left edge. Past the
// last stop a tab lands on the final one.
public static readonly int[] TabStops = {
0, 36, 72, 108, 144, 180, 216, 252, 288, 324, 360, 396, 432, 468, 504, 540, 576, 612, 640
};

public readonly int X, Width, Bottom, LineHeight;
public readonly List<Line> Lines = new List<Line>();
public readonly List<Link> Links = new List<Link>();
public ShellSound TypeSound;

private int _y;
private readonly ShellFont _font, _large;

public ShellTextPage(ShellFont font, ShellFont large, int x, int y, int width, int height)
{
_font = font;
_large = large;
X = x;
Width = width;
// A negative height gives Bottom 0, and Bottom 0 turns off every box-full check below, since they
// only run when Bottom > 0.
Bottom = height >= 0 ? height + y : 0;
LineHeight = font.Height + 2;
// Flush adds LineHeight before placing a line.
_y = y - LineHeight;
}

/// <summary>Wraps text into lines, stopping when the box is full. Returns
/// the next unprocessed position, or -1 when the whole text fit.</summary>
public int Layout(string text, int start = 0)
{
text = ShellFont.Tr(text);
int len = text.Length, pos = start, width = 0;
var line = new StringBuilder();
var word = new StringBuilder();
bool center = false, large = false, go = false;
int tabs = 0, link = -1, back = -1;
// Token starts at 4 so the first pass skips the end-of-text branch. The loop ends only through a
// return.
for (int token = 4; ; )
{
if (token == 0)
{
// End of text: the last word joins the line and the line is placed.
int last = _font.RawWidth(word.ToString());
if (word.Length != 0)
{
line.Append(word);
width += last;
}
Flush(line, null, large);
if (link != -1) AddLink(false, last, width, link);
return -1;
}
int wordStart = pos;
token = Token(text, word, ref pos, len, ref link, ref back);
// Token returns an empty word with pos unmoved when it stops on a space, so the space is stepped
// over here; without this the loop would not advance.
if (token == 4 && word.Length == 0 && pos == wordStart && pos < len && text[pos] == ' ')
pos++;
switch (token)
{
case 1: // \N
{
int w = _font.RawWidth(word.ToString());
if (center)
{
center = false;
int pad = large
? (Width - _large.RawWidth(line.ToString())) / 2 / _large.RawWidth(" ")
: (Width - width) / 2 / _font.RawWidth(" ");
line.Insert(0, new string(' ', pad < 0 ? 0 : pad));
}
// This test runs before the flush, so the finished line is not placed and the next call resumes
// after the \N.
if (Bottom > 0 && Bottom < _y + LineHeight) return pos;
width = Flush(line, null, large);
large = false;
if (link != -1)
{
AddLink(false, w, width, link);
link = -1;
}
break;
}
case 2: center = true; break; // \C
case 3: return pos; // \S
case 4: // word
{
int w = _font.RawWidth(word.ToString());
// Pending tabs and a link mark travel with the word as control text.
var marked = new StringBuilder();
// The marks are literal backslash text. They count in the wrap test below, but only the bare word
// width w is added to width.
for (int n = 0; n < tabs; n++) marked.Append("\\t");
tabs = 0;
if (link != -1) marked.Append("\\a");
marked.Append(word);
word.Clear().Append(marked);
if (back != -1)
{
// \G sets the pen to the target; its mark draws nothing, so the mark's width w, added below,
// is taken off.
width = go ? back - w : width - back;
go = false;
back = -1;
}
bool wrapped = false;
if (Width < width + _font.RawWidth(word.ToString()))
{
width = Flush(line, word.ToString(), large);
large = false;
wrapped = true;
}
else
{
line.Append(word);
width += w;
}
if (link != -1)
{
AddLink(wrapped, _font.RawWidth(word.ToString()), width, link);
link = -1;
}
// Returning wordStart makes the next call start again at this word.
if (Bottom > 0 && Bottom < _y + LineHeight) return wordStart;
break;
}
case 5: // \T
tabs++;
for (int stop = 0; stop < TabStops.Length; stop++)
{
// A tab goes to the first stop strictly beyond the current width. Width 40 or 36 goes to 72, and
// anything past 612 goes to 640.
if (stop == TabStops.Length - 1 || width < TabStops[stop])
{
width = TabStops[stop];
break;
}
}
break;
case 6: // \A
case 7: // \B
break;
case 8: // \G
go = true;
break;
case 9: large = true; break; // \L
case 0: break; // end of text: the branch above places the last word
default:
word.Clear();
tabs = 0;
break;
}
}
}

private void AddLink(bool wrapped, int w, int lineWidth, int id)
{
// A wrapped link covers the start of the new line. Otherwise it spans the last w pixels ending at
// lineWidth, one font height below _y.
Links.Add(wrapped
? new Link { X0 = X, Y0 = _y, X1 = X + w, Y1 = _y + LineHeight, Id = id }
: new Link { X0 = X + lineWidth - w, Y0 = _y + _font.Height, X1 = X + lineWidth, Y1 = _y + _font.Height + LineHeight, Id = id });
}

private int Flush(StringBuilder line, string next, bool large)
{
// A word wrapped off an empty line stays on it, so no line is used up.
if (line.Length == 0 && next != null) { line.Append(next); return _font.RawWidth(next); }
// _y advances even for an empty line, so a bare \N still uses up a line of height.
_y += LineHeight;
if (line.Length == 0) return 0;
Lines.Add(new Line { Text = line.ToString(), X = X, Y = _y, Large = large });
line.Clear();
// The return value is the width of the word carried onto the new line, or 0 when there is none.
if (next == null) return 0;
line.Append(next);
return _font.RawWidth(next);
}

// --- token reader ---
private static bool _pendingBack;
private static bool _pendingGo;

private static int Token(string t, StringBuilder word, ref int pos, int len, ref int link, ref int back)
{
if (pos >= len) { word.Clear(); return 0; }
// A \B or \G target comes back on the next call as a marked word.
if (_pendingBack)
{
_pendingBack = false;
word.Clear().Append("\\b").Append(back.ToString("000"));
return 4;
}
if (_pendingGo)
{
_pendingGo = false;
word.Clear().Append("\\g").Append(back.ToString("000"));
return 4;
}
word.Clear();
int i = pos;
while (true)
{
while (i < len && t[i] != ' ' && t[i] != '\\')
{
// Characters above 0xFF are kept, and 0xA0-0xFF are kept only when Translate is set. All others
// lose the high bit, so 0xE9 becomes 0x69.
word.Append(t[i] > 0xFF || t[i] >= 0xA0 && ShellFont.Translate != null ? t[i] : (char)(t[i] & 0x7F));
i++;
}
// When text ends mid-word this returns 0 with the word still filled, and Layout's end branch adds
// it to the line.
if (i >= len) { pos = i; return 0; }
if (word.Length > 0)
{
pos = i;
int blanks = SkipSpaces(t, ref pos, len);
word.Append(' ', blanks);
return 4;
}
if (t[i] != '\\') return 4;
switch (i + 1 < len ? t[i + 1] : '\0')
{
// \A takes two digits and \B/\G take three. pos skips the command and its digits.
case 'A': case 'a': link = Atoi(t, i + 2, 2); pos = i + 4; SkipSpaces(t, ref pos, len); return 6;
case 'B': case 'b': back = Atoi(t, i + 2, 3); _pendingBack = true; pos = i + 5; SkipSpaces(t, ref pos, len); return 7;
case 'C': case 'c': pos = i + 2; SkipSpaces(t, ref pos, len); return 2;
case 'G': case 'g': back = Atoi(t, i + 2, 3); _pendingGo = true; pos = i + 5; SkipSpaces(t, ref pos, len); return 8;
case 'L': case 'l': pos = i + 2; SkipSpaces(t, ref pos, len); return 9;
case 'N': case 'n': pos = i + 2; SkipSpaces(t, ref pos, len); return 1;
case 'S': case 's': pos = i + 2; SkipSpaces(t, ref pos, len); return 3;
case 'T': case 't': pos = i + 2; SkipSpaces(t, ref pos, len); return 5;
}
// An unknown command keeps its backslash in the word.
i += 2;
word.Append('\\');
}
}

private static int SkipSpaces(string t, ref int pos, int len)
{
int n = 0;
while (pos < len && t[pos] == ' ') { pos++; n++; }
return n;
}

/// <summary>
/// This reads at most count characters. Leading blanks and one sign are allowed, parsing stops at
/// the first non-digit, and no digits gives 0.
/// </summary>
private static int Atoi(string t, int at, int count)
{
var s = new StringBuilder();
for (int i = 0; i < count && at + i < t.Length; i++) s.Append(t[at + i]);
string v = s.ToString();
int j = 0, sign = 1, n = 0;
while (j < v.Length && (v[j] == ' ' || v[j] == '\t')) j++;
if (j < v.Length && (v[j] == '-' || v[j] == '+')) { if (v[j] == '-') sign = -1; j++; }
while (j < v.Length && v[j] >= '0' && v[j] <= '9') { n = n * 10 + (v[j] - '0'); j++; }
return n * sign;
}

// --- drawing ---
public void Create(ShellSurface surface, byte[] remap, byte[] largeRemap)
{
// Layout has translated the text already, so the lines are drawn as they stand.
foreach (var l in Lines)
if (l.Object == null) l.Object = new ShellText(surface, l.Large ? _large : _font, l.Text, l.X, l.Y, l.Large ? largeRemap : remap, false);
}

public void Draw()
{
foreach (var l in Lines) l.Object?.Draw();
}

public void StartTyping()
{
if (TypeSound != null && !TypeSound.Playing)
{
TypeSound.SetVolume(10);
TypeSound.Play();
}
foreach (var l in Lines) l.Object?.ResetTyping();
}

/// <summary>Advances the first unfinished line one step; returns true once
/// all lines are complete.</summary>
public bool Advance()
{
// Lines type one at a time in list order. The sound stops only when every line is done.
foreach (var l in Lines)
if (l.Object != null && !l.Object.Done) { l.Object.Advance(); return false; }
TypeSound?.Stop();
return true;
}

public void Hide()
{
TypeSound?.Stop();
foreach (var l in Lines) l.Object?.Hide();
}
}
}
