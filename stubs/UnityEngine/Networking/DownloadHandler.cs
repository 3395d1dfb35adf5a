// Stand-in for Unity: DownloadHandler and DownloadHandlerAudioClip, which hold what a web request got.
using System;

namespace UnityEngine.Networking
{
    /// <summary>What a web request received.</summary>
    public class DownloadHandler : IDisposable
    {
        /// <summary>Frees the handler (nothing is held outside managed memory).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Receives an audio file and holds it as an AudioClip.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>A handler for an audio file of the given kind at the address.</summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            this.audioType = audioType;
        }

        /// <summary>The kind of audio file expected.</summary>
        internal AudioType audioType { get; private set; }

        /// <summary>Whether the clip may start before the whole file has come (kept only; the clip is decoded whole).</summary>
        public bool streamAudio { get; set; }

        /// <summary>The clip once the request has succeeded, else null.</summary>
        public AudioClip audioClip { get; internal set; }

        /// <summary>The clip of a finished request's audio handler, or null.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }
    }
}
