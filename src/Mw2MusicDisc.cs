/*
 * Plays the soundtrack from a CD image chosen on the command line or saved in player preferences.
 * Track loads the image's cue sheet the first time it is asked for a path, caches it for that path
 * and looks up tracks by number. Save stores a new path and clears the cache, and Check validates
 * an image before it is used. Clip wraps a track in a streamed AudioClip.
 */
using System;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>A copy of the original game's CD: the game's audio in <see cref="CueSheet"/>'s
    /// layout, played where the soundtrack would otherwise be.</summary>
    public static class Mw2MusicDisc
    {
        public const string PreferenceKey = "MW2.MusicDisc";
        public const string Argument = "--music-disc";

        /// <summary>
        /// This is the cache key: the sheet is reloaded only when ImagePath differs from it.
        /// </summary>
        private static string _loadedPath;
        private static CueSheet _sheet;

        /// <summary>The image to play from: on the command line, else the saved one.</summary>
        public static string ImagePath
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                int at = Array.IndexOf(args, Argument);
                if (at >= 0 && at + 1 < args.Length)
                    return args[at + 1];
                return PlayerPrefs.GetString(PreferenceKey, "");
            }
        }

        public static void Save(string path)
        {
            PlayerPrefs.SetString(PreferenceKey, path ?? "");
            PlayerPrefs.Save();
            // Clearing both forces the next Track call to reload, even for the same path.
            _loadedPath = null;
            _sheet = null;
        }

        public static string Check(string path)
        {
            try
            {
                // An image with no audio tracks counts as a problem; a null result means the image
                // is usable.
                return CueSheet.Load(path).AudioTracks == 0 ? "The CD image has no audio tracks: " + path : null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>The track to play in the game's place, or null.</summary>
        public static CueSheet.Track Track(int number)
        {
            string path = ImagePath;
            if (string.IsNullOrEmpty(path))
                return null;
            if (_loadedPath != path)
            {
                // The path is recorded before loading, so a broken image is logged once and not
                // retried until the path changes.
                _loadedPath = path;
                try
                {
                    _sheet = CueSheet.Load(path);
                }
                catch (Exception e)
                {
                    _sheet = null;
                    Debug.LogWarning("MW2: music disc image: " + e.Message);
                }
            }
            return _sheet?.Find(number);
        }

        public static AudioClip Clip(CueSheet.Track track, out IDisposable owner)
        {
            CueSheet.Reader source = new CueSheet.Reader(track);
            owner = source;
            // The clip streams 44.1 kHz stereo from the reader given back as owner. A track with
            // zero frames still gets a length of 1.
            return AudioClip.Create(string.Format("CD track {0}", track.Number), Math.Max(1, track.Frames), 2, 44100, true, source.Read, source.Seek);
        }
    }
}
