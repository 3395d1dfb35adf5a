using System;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// A music disc image in the layout MW2.Formats.CueSheet reads: a .cue sheet naming one
    /// BINARY .bin with a data track 1 and the audio track that the WALK mission plays (raw
    /// 44.1 kHz 16-bit stereo, 2352 bytes a sector, 75 sectors a second). The data track is
    /// filled with 0x7F bytes and the audio is silent but for its first frame (Marker, left and
    /// right), so a reader that starts anywhere but the track's INDEX 01 reads something else.
    /// </summary>
    public static class SampleMusic
    {
        /// <summary>The audio track's number; WALK's MUS entry names it.</summary>
        public const int Track = 2;
        /// <summary>The data track's and the audio track's length in sectors (one second of audio).</summary>
        public const int DataSectors = 16, AudioSectors = 75;
        /// <summary>The 16-bit value of the audio track's first frame.</summary>
        public const short Marker = 0x4000;
        public const string CueName = "SAMPLE.cue", BinName = "SAMPLE.bin";

        /// <summary>Writes the .cue and .bin into dir (made when missing); gives the .cue's path.</summary>
        public static string WriteDisc(string dir)
        {
            Directory.CreateDirectory(dir);
            const int Sector = 2352;
            var bin = new byte[(DataSectors + AudioSectors) * Sector];
            for (int i = 0; i < DataSectors * Sector; i++) bin[i] = 0x7F;
            for (int c = 0; c < 2; c++) BitConverter.GetBytes(Marker).CopyTo(bin, DataSectors * Sector + c * 2);
            File.WriteAllBytes(Path.Combine(dir, BinName), bin);
            string cue = Path.Combine(dir, CueName);
            File.WriteAllText(cue, "FILE \"" + BinName + "\" BINARY\r\n" +
                "  TRACK 01 MODE1/2352\r\n    INDEX 01 00:00:00\r\n" +
                "  TRACK " + Track.ToString("00") + " AUDIO\r\n    INDEX 00 00:00:" + DataSectors.ToString("00") + "\r\n" +
                "    INDEX 01 00:00:" + DataSectors.ToString("00") + "\r\n");
            return cue;
        }
    }
}
