using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// A shell sound played through a Unity AudioSource fed an AudioClip built
    /// from the decoded sample resource. The volume is scaled by the master
    /// volume, and applied again when play starts.
    /// </summary>
    public sealed class ShellSound
    {
        /// <summary>
        /// Fixed point with 16 fraction bits, so 65536 is full scale. At 32768, volume 127 becomes
        /// 127 * 32768 &gt;&gt; 16 = 63, about 0.5 on the AudioSource.
        /// </summary>
        public static int MasterVolume = 65536;

        readonly AudioSource _source;
        readonly AudioClip _clip;
        int _volume = 127;
        int _loops = 1;
    
        public ShellSound(GameObject host, ShellDatabase db, int record)
        {
            byte[] raw = db.Raw(record);
            // A missing, undecodable or empty record leaves _source null, and every member then
            // does nothing.
            if (raw == null) return;
            var s = MW2.Formats.SoundSample.Decode(raw);
            if (s == null || s.Samples == null || s.Samples.Length == 0)
                return;
            // The clip length counts frames, so the interleaved samples are divided by the channel
            // count.
            _clip = AudioClip.Create("shell" + record, s.Samples.Length / Mathf.Max(1, s.Channels),
                s.Channels, s.Rate, false);
            _clip.SetData(s.Samples, 0);
            _source = host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.clip = _clip;
            _source.spatialBlend = 0f;   // the UI sound is flat 2D
        }

        public void SetVolume(int v)
        {
            // Volumes are clamped to 0..127 before scaling.
            _volume = v < 0 ? 0 : v > 127 ? 127 : v;
            if (_source != null)
                _source.volume = (_volume * MasterVolume >> 16) / 127f;
        }

        /// <summary>The sound repeats until Stop.</summary>
        public void LoopForever() { _loops = 0; }
    
        public void Play()
        {
            if (_source == null) return;
            // A loop count of 0 means endless; any other count plays once.
            _source.loop = _loops == 0;
            SetVolume(_volume);    // picks up the current master volume
            _source.Play();
        }

        /// <summary>
        /// Kept for its callers; starts the sound without waiting for it.
        /// </summary>
        public void PlayAndWait() { Play(); }

        public bool Playing => _source != null && _source.isPlaying;

        public void Stop()
        {
            if (_source != null) _source.Stop();
        }

        /// <summary>
        /// Left to the shell when it defers the release; released at once
        /// otherwise.
        /// </summary>
        public void Release()
        {
            if (Mw2Shell.Instance != null && Mw2Shell.Instance.DeferRelease(this))
                return;
            ReleaseNow();
        }

        public void ReleaseNow()
        {
            if (_source == null) return;
            _source.Stop();
            Object.Destroy(_source);
            Object.Destroy(_clip);
        }
    }
}
