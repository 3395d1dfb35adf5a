// Stand-in for Unity: UnityWebRequest and its async operation. Only local files are read, and a
// request ends inside SendWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    /// <summary>
    /// A request for an address. Here only local files (file:// addresses or plain paths) are read,
    /// at once inside SendWebRequest: an audio handler decodes an OGG Vorbis file into a clip.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        /// <summary>How a request ended.</summary>
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        /// <summary>A request for the address with a handler for what comes back.</summary>
        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        /// <summary>The address asked for.</summary>
        public string url { get; set; }

        /// <summary>How the request ended (InProgress until sent).</summary>
        public Result result { get; private set; } = Result.InProgress;

        /// <summary>What went wrong, or null.</summary>
        public string error { get; private set; }

        /// <summary>What the request received.</summary>
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>True once the request has ended.</summary>
        public bool isDone
        {
            get { return result != Result.InProgress; }
        }

        /// <summary>
        /// Sends the request; it is done before this returns, so the operation is already done.
        /// A missing file is a connection error; a file that cannot be decoded is a data processing
        /// error.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Run();
            var op = new UnityWebRequestAsyncOperation(this);
            op.Complete();
            return op;
        }

        private void Run()
        {
            string path = LocalPath(url);
            if (path == null || !File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            if (downloadHandler is DownloadHandlerAudioClip audio)
            {
                if (audio.audioType != AudioType.OGGVORBIS)
                {
                    Fail(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
                    return;
                }
                try
                {
                    audio.audioClip = DecodeOgg(path);
                }
                catch (Exception e)
                {
                    Fail(Result.DataProcessingError, "Data Processing Error, see Download Handler error: " + e.Message);
                    return;
                }
            }
            result = Result.Success;
        }

        private void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        /// <summary>The file path of a file:// address or a plain path; null for other addresses.</summary>
        private static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme.Length > 1)
            {
                return uri.IsFile ? uri.LocalPath : null;
            }
            return url;
        }

        /// <summary>Decodes a whole OGG Vorbis file into a clip that holds its interleaved samples.</summary>
        private static AudioClip DecodeOgg(string path)
        {
            using (var reader = new VorbisReader(path))
            {
                int channels = reader.Channels;
                int rate = reader.SampleRate;
                var chunks = new List<float[]>();
                var buffer = new float[4096 * Math.Max(1, channels)];
                long total = 0;
                int n;
                while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    var chunk = new float[n];
                    Array.Copy(buffer, chunk, n);
                    chunks.Add(chunk);
                    total += n;
                }
                var data = new float[total];
                long at = 0;
                foreach (float[] chunk in chunks)
                {
                    Array.Copy(chunk, 0, data, at, chunk.Length);
                    at += chunk.Length;
                }
                return AudioClip.FromSamples(Path.GetFileNameWithoutExtension(path), data, channels, rate);
            }
        }

        /// <summary>Frees the request and its handler.</summary>
        public void Dispose()
        {
            downloadHandler?.Dispose();
        }
    }

    /// <summary>The operation of a sent web request; a coroutine that yields it resumes once it is done.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        /// <summary>The request this operation belongs to.</summary>
        public UnityWebRequest webRequest { get; private set; }
    }

    /// <summary>Requests for media files.</summary>
    public static class UnityWebRequestMultimedia
    {
        /// <summary>A request that receives an audio file of the given kind as an AudioClip.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
        }
    }
}
