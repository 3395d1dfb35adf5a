/*
 * Keeps the sound volumes and detail toggles in static fields that start at defaults. The first
 * accessor call made after Mw2Input.GameFolder is set fills them from the sound config; before
 * that the defaults are returned and loading is retried on the next access. The volume menu works
 * in three steps: VolumePreview changes only the live values and plays a sample, VolumeAccept also
 * writes them into the config object, and VolumeCancel copies them back from it. SaveConfig writes
 * the config to the user folder and clears the loaded flag, so the next access reads it again.
 */
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// The five sound settings and the world detail settings.
    public static class Mw2Options
    {
        /// <summary>
        /// Volumes use 65536 as the full level, so EffectsGain is 1.0 at the default and 0.5 at
        /// 32768.
        /// </summary>
        static int _betty = 65536;
        static int _effects = 65536;
        static int _voice = 65536;
        static int _music = 65536;
        /// <summary>
        /// Bit 2 follows whether voice is on, and bits 4 and 8 are cleared together when music is
        /// set to 0.
        /// </summary>
        static int _soundFlags = 11;
        /// <summary>
        /// Filled from config words 9 to 12; any nonzero value means on.
        /// </summary>
        static int _chunks = 1, _particles = 1, _lights = 1, _shadows = 1;
        static bool _loaded;
        static SoundConfig? _config;
        public static SoundConfig Config { get { EnsureLoaded(); return _config!; } }
        public static int Effects { get { EnsureLoaded(); return _effects; } }
        public static int Voice { get { EnsureLoaded(); return _voice; } }
        public static int Music { get { EnsureLoaded(); return _music; } }
        public static int SoundFlags { get { EnsureLoaded(); return _soundFlags; } }
        public static bool ExplosionChunks { get { EnsureLoaded(); return _chunks != 0; } }
        public static bool Particles { get { EnsureLoaded(); return _particles != 0; } }
        public static bool MultipleLights { get { EnsureLoaded(); return _lights != 0; } }
        public static bool Shadows { get { EnsureLoaded(); return _shadows != 0; } }

        static DifficultyConfig? _difficulty;
        public static DifficultyConfig GameOptions
        {
            // Before the folder is known this loads DifficultyConfig with no folder; a later
            // EnsureLoaded replaces it with the folder's copy.
            get { EnsureLoaded(); return _difficulty ??= DifficultyConfig.Load(null); }
        }
        public static float EffectsGain => Effects / 65536f;
        public static float VoiceGain => Voice / 65536f;

        static void EnsureLoaded()
        {
            if (_loaded) return;
            string? folder = Mw2Input.GameFolder;
            if (string.IsNullOrEmpty(folder)) return;
            // Set only once a folder exists, so an early access does not lock in the defaults.
            _loaded = true;
            if (string.IsNullOrEmpty(SoundConfig.UserFolder))
                SoundConfig.UserFolder = UnityEngine.Application.persistentDataPath;
            _config = SoundConfig.Load(folder);
            _betty = _config.Betty;
            _effects = _config.Effects; _voice = _config.Voice; _music = _config.Music;
            _soundFlags = _config.Flags;
            _chunks = _config.Word[9]; _particles = _config.Word[10];
            _lights = _config.Word[11]; _shadows = _config.Word[12];
            _difficulty = DifficultyConfig.Load(folder);
            // Also hands the loaded difficulty to Mw2MechCombat.
            Mw2MechCombat.Difficulty = _difficulty.Difficulty;
        }

        /// <summary>
        /// Makes the next access reload from disk, discarding live values that were never written
        /// into the config.
        /// </summary>
        public static void Reset() => _loaded = false;

        public static void SaveConfig()
        {
            // Does nothing before a load; a failed write is only logged, and the next access
            // reloads either way.
            if (!_loaded || _config == null) return;
            if (!_config.Save(SoundConfig.UserFolder))
                Debug.LogWarning("MW2: mw2snd.cfg could not be written to " + SoundConfig.UserFolder);
            _loaded = false;
        }

        static Mw2Audio? Audio => Mw2Audio.Instance;

        /// <summary>
        /// Arg 0 is effects, 1 voice, 2 music, 3 betty and 4 the voice switch as 0 or 1; any other
        /// arg gives 0. Reading music also sets flag bit 8 and resumes music.
        /// </summary>
        public static int VolumeGet(int arg)
        {
            EnsureLoaded();
            switch (arg)
            {
                case 0: return _effects;
                case 1: return _voice;
                case 2: _soundFlags |= 8;
                    if (Audio != null) Audio.MusicResume();
                    return _music;
                case 3: return _betty;
                case 4: return (_soundFlags & 2) == 0 ? 0 : 1;
            }
            return 0;
        }

        public static void VolumePreview(int arg, int value)
        {
            EnsureLoaded();
            if (arg < 0 || arg >= 5) return;
            var audio = Audio;
            // Previewing any setting but music pauses the music; the music case resumes it.
            if (arg != 2 && audio != null) audio.MusicPause();
            switch (arg)
            {
                case 0: { int old = _effects; _effects = value;
                    // A sample plays only when the value changed: effects plays 227 at the new
                    // volume, and voice plays 49 at its volume or, once turned off, 79 at full
                    // level.
                    if (old != value && audio != null)
                        audio.PlayPreview(227, _effects);
                    break; }
                case 1: { int old = _voice; _voice = value;
                    if (value == 0) _soundFlags &= ~2;
                    else _soundFlags |= 2;
                    if (old != value && audio != null)
                    {
                        if ((_soundFlags & 2) == 0)
                            audio.PlayPreview(79, 65536);
                        else
                            audio.PlayPreview(49, _voice);
                    }
                    break; }
                case 2:
                {
                    int old = _music; _music = value;
                    if (old != value && audio != null)
                    {
                        audio.ApplyMusicVolume();
                        // Music starts again when it was previously at 0.
                        if (old == 0) audio.MusicStart();
                    }
                    if (audio != null) audio.MusicResume();
                    break;
                }
                case 3: _betty = value; break;
            }
        }

        public static void VolumeAccept(int arg, int value)
        {
            EnsureLoaded();
            var config = _config;
            switch (arg)
            {
                case 0: _effects = value; config!.Effects = value;
                    break;
                case 1: _voice = value; config!.Voice = value;
                    if (value == 0) _soundFlags &= ~2;
                    else _soundFlags |= 2;
                    break;
                case 2: _music = value; config!.Music = value;
                    // Music at 0 clears flag bits 4 and 8 and stops music, any other value sets
                    // them and pauses; for music and the voice switch the live flags are then
                    // replaced by the config's.
                    if (value == 0) { config.Flags &= ~12; if (Audio != null) Audio.MusicStop(); }
                    else { config.Flags |= 12;
                        if (Audio != null) Audio.MusicPause(); }
                    _soundFlags = config.Flags;
                    break;
                case 3: _betty = value; config!.Betty = value;
                    break;
                case 4:
                    if (value == 0) config!.Flags &= ~2;
                    else config!.Flags |= 2;
                    _soundFlags = config.Flags;
                    break;
            }
        }

        public static void VolumeCancel(int arg)
        {
            EnsureLoaded();
            var config = _config;
            switch (arg)
            {
                // Restores each live value from the config object, so a preview that was never
                // accepted is undone.
                case 0: _effects = config!.Effects; break;
                case 1: _voice = config!.Voice;
                    if (_voice == 0) _soundFlags &= ~2;
                    else _soundFlags |= 2;
                    break;
                case 2: _music = config!.Music;
                    if (_music == 0) { _soundFlags &= ~12; if (Audio != null) Audio.MusicStop(); }
                    else { _soundFlags |= 12;
                        if (Audio != null) { Audio.ApplyMusicVolume(); Audio.MusicPause(); } }
                    break;
                case 3: _betty = config!.Betty; break;
                case 4: _soundFlags = config!.Flags; break;
            }
        }

        public static int ChunksGet() { EnsureLoaded(); return _chunks; }
        /// <summary>
        /// Each setter writes both the live value and the config word, so the change applies at
        /// once and is kept by the next SaveConfig without any accept step.
        /// </summary>
        public static void ChunksSet(int value) { EnsureLoaded(); _chunks = value; _config!.Word[9] = value; }
        public static int ParticlesGet() { EnsureLoaded(); return _particles; }
        public static void ParticlesSet(int value) { EnsureLoaded(); _particles = value; _config!.Word[10] = value; }
        public static int LightsGet() { EnsureLoaded(); return _lights; }
        public static void LightsSet(int value) { EnsureLoaded(); _lights = value; _config!.Word[11] = value; }
        public static int ShadowsGet() { EnsureLoaded(); return _shadows; }
        public static void ShadowsSet(int value) { EnsureLoaded(); _shadows = value; _config!.Word[12] = value; }
    }
}
