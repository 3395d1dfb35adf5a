// Stand-in for Unity: the audio components (AudioBehaviour, AudioSource, AudioListener) and enums.
// No sound is heard; a playing source keeps its clock in game time.
using System;

namespace UnityEngine
{
    /// <summary>How a 3D sound gets quieter with distance.</summary>
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    /// <summary>The kind of an audio file.</summary>
    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14,
    }

    /// <summary>Base of the audio components.</summary>
    public class AudioBehaviour : Behaviour
    {
    }

    /// <summary>
    /// A sound player. Nothing is heard: after Play the source counts as playing for the clip's
    /// length divided by the pitch's size, in game time (Time.time), or for ever when looping,
    /// until Stop; Pause freezes the clock until UnPause. A disabled source does not play.
    /// </summary>
    public sealed class AudioSource : AudioBehaviour
    {
        private AudioClip _clip;
        private float _pitch = 1f;
        private bool _started;
        private bool _paused;
        private float _anchorTime;
        private float _anchorPosition;

        /// <summary>The clip played; a new clip stops the source.</summary>
        public AudioClip clip
        {
            get { return _clip; }
            set
            {
                if (!ReferenceEquals(value, _clip))
                {
                    _started = false;
                    _paused = false;
                }
                _clip = value;
            }
        }

        /// <summary>Loudness, 0..1.</summary>
        public float volume { get; set; } = 1f;

        /// <summary>Playback speed factor; the clock keeps its place when it changes.</summary>
        public float pitch
        {
            get { return _pitch; }
            set
            {
                if (_started && !_paused)
                {
                    _anchorPosition = Position;
                    _anchorTime = Time.time;
                }
                _pitch = value;
            }
        }

        /// <summary>Whether the clip starts again at its end.</summary>
        public bool loop { get; set; }

        /// <summary>Whether the source plays when it wakes (kept only).</summary>
        public bool playOnAwake { get; set; } = true;

        /// <summary>0 for a 2D sound, 1 for a fully 3D one.</summary>
        public float spatialBlend { get; set; }

        /// <summary>Priority among sources (0 highest).</summary>
        public int priority { get; set; } = 128;

        /// <summary>Distance within which the sound is at full volume.</summary>
        public float minDistance { get; set; } = 1f;

        /// <summary>Distance beyond which the sound gets no quieter.</summary>
        public float maxDistance { get; set; } = 500f;

        /// <summary>How the sound gets quieter with distance.</summary>
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>Strength of the Doppler effect.</summary>
        public float dopplerLevel { get; set; } = 1f;

        /// <summary>Spread angle of a 3D sound in degrees.</summary>
        public float spread { get; set; }

        /// <summary>Whether the source is silenced (its clock still runs).</summary>
        public bool mute { get; set; }

        /// <summary>Seconds played into the clip (for ever growing when looping, taken modulo the length).</summary>
        private float Position
        {
            get
            {
                if (!_started)
                {
                    return 0f;
                }
                if (_paused)
                {
                    return _anchorPosition;
                }
                return _anchorPosition + (Time.time - _anchorTime) * Math.Abs(_pitch);
            }
        }

        /// <summary>True from Play until the clip's length has played (never ending when looping) or Stop.</summary>
        public bool isPlaying
        {
            get
            {
                if (!_started || _paused || _clip == null || !isActiveAndEnabled)
                {
                    return false;
                }
                return loop || Position < _clip.length;
            }
        }

        /// <summary>The playing position in seconds.</summary>
        public float time
        {
            get
            {
                float p = Position;
                float len = _clip != null ? _clip.length : 0f;
                if (len <= 0f)
                {
                    return 0f;
                }
                return loop ? p % len : Math.Min(p, len);
            }
            set
            {
                _anchorPosition = value;
                _anchorTime = Time.time;
            }
        }

        /// <summary>The playing position in sample frames.</summary>
        public int timeSamples
        {
            get { return _clip != null ? (int)(time * _clip.frequency) : 0; }
            set { time = _clip != null && _clip.frequency > 0 ? (float)value / _clip.frequency : 0f; }
        }

        /// <summary>Plays the clip from its start (nothing without a clip).</summary>
        public void Play()
        {
            if (_clip == null)
            {
                return;
            }
            _started = true;
            _paused = false;
            _anchorTime = Time.time;
            _anchorPosition = 0f;
        }

        /// <summary>Stops playing and rewinds.</summary>
        public void Stop()
        {
            _started = false;
            _paused = false;
            _anchorPosition = 0f;
        }

        /// <summary>Freezes the clock where it is.</summary>
        public void Pause()
        {
            if (_started && !_paused)
            {
                _anchorPosition = Position;
                _paused = true;
            }
        }

        /// <summary>Lets a paused clock run on from where it stopped.</summary>
        public void UnPause()
        {
            if (_started && _paused)
            {
                _paused = false;
                _anchorTime = Time.time;
            }
        }
    }

    /// <summary>The ear of the scene: the master volume and pause (kept only).</summary>
    public sealed class AudioListener : AudioBehaviour
    {
        /// <summary>Master volume, 0..1.</summary>
        public static float volume { get; set; } = 1f;

        /// <summary>Whether all sound is paused.</summary>
        public static bool pause { get; set; }
    }
}
