/*
 * Parses a cue sheet into tracks with a byte offset and length inside their image file, then
 * streams one audio track as float samples. Load runs two passes: it first scans lines to collect
 * tracks plus their INDEX 00 and INDEX 01 positions, then turns those positions into each track's
 * Offset and Length. Reader assumes 16-bit little-endian stereo frames of 4 bytes and serves them
 * from a Track built by Load. Its Seek, Read and Dispose share one lock over the frame position
 * and the file stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MW2.Formats
{
    // A .cue sheet plus the raw 2352-byte data image it points at: the music soundtrack. This
    // reader supplies the frames.
    public sealed class CueSheet
    {
        public const int SectorBytes = 2352;
        public const int SampleRate = 44100;

        public sealed class Track
        {
            public int Number;
            public bool Audio;
            public string File;
            public long Offset;     // byte offset into File, frame-aligned
            public long Length;     // frame bytes; the next track's offset, or EOF
            /// <summary>
            /// One frame is two 16-bit samples, so 4 bytes; a 2352-byte sector holds 588 frames.
            /// </summary>
            public int Frames { get { return (int)(Length / 4); } }
        }

        public readonly string Path;
        public readonly List<Track> Tracks = new List<Track>();

        CueSheet(string path)
        {
            Path = path;
        }

        public Track Find(int number)
        {
            return Tracks.Find(t => t.Number == number && t.Audio);
        }

        public int AudioTracks { get { return Tracks.FindAll(t => t.Audio).Count; } }

        /// <summary>
        /// The lazy name group with optional quotes keeps surrounding quotes out of the captured
        /// file name.
        /// </summary>
        static readonly Regex FileLine = new Regex("^\\s*FILE\\s+\"?(.+?)\"?\\s+(BINARY|MOTOROLA|WAVE|MP3|AIFF)\\s*$", RegexOptions.IgnoreCase);
        static readonly Regex TrackLine = new Regex("^\\s*TRACK\\s+(\\d+)\\s+(\\S+)", RegexOptions.IgnoreCase);
        static readonly Regex IndexLine = new Regex("^\\s*INDEX\\s+(\\d+)\\s+(\\d+):(\\d+):(\\d+)", RegexOptions.IgnoreCase);

        public static CueSheet Load(string path)
        {
            path = System.IO.Path.GetFullPath(path);
            var sheet = new CueSheet(path);
            string dir = System.IO.Path.GetDirectoryName(path) ?? "";

            string currentFile = null;
            bool binary = false;
            Track current = null;
            // Both maps hold byte offsets, already multiplied by SectorBytes when stored.
            var indices = new Dictionary<Track, long>();    // INDEX 01 frame absolute
            var pregaps = new Dictionary<Track, long>();

            // Raw bytes, one char per byte: cues may carry Windows-1252 punctuation (0x92 and
            // friends) that is not valid UTF-8.
            byte[] raw = File.ReadAllBytes(path);
            var chars = new char[raw.Length];
            for (int i = 0; i < raw.Length; i++) { chars[i] = (char)raw[i]; }
            // Splitting on '\n' alone leaves any '\r' at the line end; FILE's trailing \s*$
            // absorbs it, and the TRACK and INDEX patterns are not end-anchored.
            foreach (string line in new string(chars).Split('\n'))
            {
                Match m = FileLine.Match(line);
                if (m.Success)
                {
                    currentFile = Resolve(dir, m.Groups[1].Value);
                    // Only tracks in a BINARY file can be marked Audio; WAVE, MP3 and others count
                    // as non-audio.
                    binary = m.Groups[2].Value.Equals("BINARY", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                m = TrackLine.Match(line);
                if (m.Success)
                {
                    if (currentFile == null) { throw new InvalidDataException("TRACK before FILE in " + path); }
                    current = new Track
                    {
                        Number = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                        Audio = binary && m.Groups[2].Value.Equals("AUDIO", StringComparison.OrdinalIgnoreCase),
                        File = currentFile,
                    };
                    sheet.Tracks.Add(current);
                    continue;
                }
                m = IndexLine.Match(line);
                if (!m.Success || current == null) { continue; }
                int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // MM:SS:FF with 75 sectors per second: 02:30:10 gives (2*60+30)*75+10 = 11260
                // sectors, or 26,483,520 bytes.
                long frames =
                    (long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60 +
                     long.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)) * 75 +
                    long.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                // INDEX 00 marks a pregap and INDEX 01 the track start; any other index number is
                // ignored.
                if (index == 0) { pregaps[current] = frames * SectorBytes; }
                else if (index == 1) { indices[current] = frames * SectorBytes; }
            }

            if (sheet.Tracks.Count == 0) { throw new InvalidDataException("No tracks in " + path); }

            for (int i = 0; i < sheet.Tracks.Count; i++)
            {
                Track t = sheet.Tracks[i];
                // The out parameter writes the start straight into t.Offset; a track without INDEX
                // 01 aborts the whole load.
                if (!indices.TryGetValue(t, out t.Offset))
                {
                    throw new InvalidDataException(string.Format("Track {0} has no INDEX 01", t.Number));
                }
                if (!File.Exists(t.File)) { throw new FileNotFoundException("CD image file is missing: " + t.File); }
                long fileEnd = new FileInfo(t.File).Length;
                // When the next track shares this file, this track ends at the next one's pregap
                // if it has one, otherwise at its INDEX 01; a track that is last in its file runs
                // to the file's end.
                if (i + 1 < sheet.Tracks.Count && sheet.Tracks[i + 1].File == t.File)
                {
                    Track next = sheet.Tracks[i + 1];
                    long pregap, start;
                    fileEnd = pregaps.TryGetValue(next, out pregap) ? pregap : indices.TryGetValue(next, out start) ? start : fileEnd;
                }
                // Clamped to zero and rounded down to whole frames: 10 bytes become 8.
                t.Length = Math.Max(0, fileEnd - t.Offset) / 4 * 4;
            }
            return sheet;
        }

        // Cue sheets name their .bin loosely (case, alternate extensions); match the file system.
        static string Resolve(string dir, string name)
        {
            // Tries the exact path first, then a case-insensitive match on the bare file name in
            // the cue's directory. If neither exists the exact path comes back, and Load then
            // throws FileNotFoundException.
            string exact = System.IO.Path.Combine(dir, name);
            if (File.Exists(exact)) { return exact; }
            string stem = System.IO.Path.GetFileName(name);
            if (Directory.Exists(dir))
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    if (string.Equals(System.IO.Path.GetFileName(f), stem, StringComparison.OrdinalIgnoreCase)) { return f; }
                }
            }
            return exact;
        }

        // Streams one track's frames on demand rather than the whole image.
        public sealed class Reader : IDisposable
        {
            readonly FileStream _file;
            readonly Track _track;
            /// <summary>
            /// Next frame to read, relative to the track start; Seek and Read both move it under
            /// _lock.
            /// </summary>
            long _frame;
            readonly byte[] _bytes = new byte[64 * 1024];
            readonly object _lock = new object();

            public Reader(Track track)
            {
                _track = track;
                _file = new FileStream(track.File, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            }

            public void Seek(int frame)
            {
                // Clamped to [0, Frames], so seeking past the end makes the next Read return
                // silence.
                lock (_lock) { _frame = Math.Max(0, Math.Min(frame, _track.Frames)); }
            }

            public void Read(float[] data)
            {
                lock (_lock)
                {
                    int filled = 0;
                    while (filled < data.Length)
                    {
                        // Counted in samples, two per frame, to match the units of data.
                        long remaining = (_track.Frames - _frame) * 2;
                        if (remaining <= 0) { break; }
                        // Capped by free space in data, by buffer capacity (32768 samples) and by
                        // what remains, then made even so only whole frames are read.
                        int want = (int)Math.Min(Math.Min(data.Length - filled, _bytes.Length / 2), remaining) & ~1;
                        if (want == 0) { break; }

                        _file.Seek(_track.Offset + _frame * 4, SeekOrigin.Begin);
                        int total = 0, goal = want * 2;
                        // FileStream.Read may return fewer bytes than asked, so it loops until
                        // goal or end of file.
                        while (total < goal)
                        {
                            int got = _file.Read(_bytes, total, goal - total);
                            if (got <= 0) { break; }
                            total += got;
                        }
                        // A short read is cut down to whole frames before converting.
                        want = (total / 4) * 2;
                        if (want == 0) { break; }

                        for (int i = 0; i < want; i++)
                        {
                            // Little-endian signed 16-bit scaled to [-1, 1): bytes 0x00, 0x40 give
                            // 16384, which becomes 0.5.
                            data[filled + i] = (short)(_bytes[i * 2] | (_bytes[i * 2 + 1] << 8)) / 32768f;
                        }
                        filled += want;
                        _frame += want / 2;
                    }
                    // Zeroes whatever could not be filled, so the end of the track or a short file
                    // reads as silence.
                    Array.Clear(data, filled, data.Length - filled);
                }
            }

            public void Dispose()
            {
                // Taking the lock keeps the stream from closing in the middle of a Read.
                lock (_lock) { _file.Dispose(); }
            }
        }
    }
}
