// Stand-in for Unity: AudioClip, a sound's samples (real storage; nothing is played).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A sound: interleaved float samples kept in memory. A streamed clip made with a reader
    /// callback keeps no samples; reading its data pulls them from the callback.
    /// </summary>
    public sealed class AudioClip : Object
    {
        /// <summary>Fills the array with the next interleaved samples of a clip made from code.</summary>
        public delegate void PCMReaderCallback(float[] data);

        /// <summary>Moves the reading position of a clip made from code to a sample frame.</summary>
        public delegate void PCMSetPositionCallback(int position);

        private float[] _data;
        private PCMReaderCallback _reader;
        private PCMSetPositionCallback _setPosition;

        private AudioClip()
        {
        }

        /// <summary>Sample frames (samples per channel).</summary>
        public int samples { get; private set; }

        /// <summary>Number of channels.</summary>
        public int channels { get; private set; }

        /// <summary>Sample frames per second.</summary>
        public int frequency { get; private set; }

        /// <summary>Whether the clip was made as a stream.</summary>
        internal bool stream { get; private set; }

        /// <summary>Length in seconds: sample frames divided by the frequency.</summary>
        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        /// <summary>A silent clip of the given size, to be filled with SetData.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        /// <summary>A clip whose samples come from a reader callback.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback)
        {
            return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        }

        /// <summary>
        /// A clip whose samples come from a reader callback, with a callback that moves its reading
        /// position. A clip that is not streamed is filled from the reader at once, as Unity does;
        /// a streamed one keeps no samples and is read on demand.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.stream = stream;
            clip._reader = pcmreadercallback;
            clip._setPosition = pcmsetpositioncallback;
            if (!(stream && pcmreadercallback != null))
            {
                clip._data = new float[(long)Math.Max(0, lengthSamples) * Math.Max(1, channels)];
                if (pcmreadercallback != null)
                {
                    clip.Pull(clip._data, 0);
                }
            }
            return clip;
        }

        /// <summary>A clip holding the given interleaved samples.</summary>
        internal static AudioClip FromSamples(string name, float[] data, int channels, int frequency)
        {
            var clip = new AudioClip();
            clip.name = name;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.samples = data.Length / Math.Max(1, channels);
            clip._data = data;
            return clip;
        }

        /// <summary>
        /// Writes interleaved samples from a sample frame on; samples past the end wrap to the
        /// start. A streamed clip fed by a reader takes no data and returns false.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data == null || data == null || _data.Length == 0)
            {
                return false;
            }
            long start = (long)offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }

        /// <summary>
        /// Reads interleaved samples from a sample frame on into the array (wrapping at the end); a
        /// streamed clip fed by a reader moves the reader there and asks it for the samples.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }
            if (_data == null)
            {
                Pull(data, offsetSamples);
                return true;
            }
            if (_data.Length == 0)
            {
                return false;
            }
            long start = (long)offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[(start + i) % _data.Length];
            }
            return true;
        }

        /// <summary>Moves the reader to the frame and fills the array from it in chunks of at most 4096 frames.</summary>
        private void Pull(float[] data, int offsetSamples)
        {
            if (_reader == null)
            {
                return;
            }
            _setPosition?.Invoke(offsetSamples);
            int chunk = 4096 * Math.Max(1, channels);
            var buffer = new float[Math.Min(chunk, data.Length)];
            for (int at = 0; at < data.Length; at += buffer.Length)
            {
                int n = Math.Min(buffer.Length, data.Length - at);
                if (n != buffer.Length)
                {
                    buffer = new float[n];
                }
                _reader(buffer);
                Array.Copy(buffer, 0, data, at, n);
            }
        }
    }
}
