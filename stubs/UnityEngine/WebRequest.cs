// Stand-in for UnityEngine.Networking's UnityWebRequest, its async operation, download handlers
// and UnityWebRequestMultimedia.GetAudioClip. Requests for local files (file:// URIs or plain
// paths) are read and, for audio, decoded when sent; the operation is done at once. A missing
// file, a network URL (no network here) or a file that does not decode fails the request.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        public const string kHttpVerbGET = "GET";

        private bool m_Sent;
        private bool m_Disposed;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        /// <summary>Performs the request now; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            m_Sent = true;
            Perform();
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Complete();
            return op;
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }

        private void Perform()
        {
            if (!TryLocalPath(url, out string path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host (no network in this world: " + url + ")");
                return;
            }
            if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host (no file at " + path + ")");
                return;
            }
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host (" + e.Message + ")");
                return;
            }
            downloadedBytes = (ulong)bytes.Length;
            responseCode = 200;
            string problem = downloadHandler != null ? downloadHandler.Receive(bytes, path) : null;
            if (problem != null)
            {
                Fail(Result.DataProcessingError, problem);
                return;
            }
            result = Result.Success;
        }

        private void Fail(Result r, string message)
        {
            result = r;
            error = message;
            downloadHandler?.Failed(message);
        }

        private static bool TryLocalPath(string url, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(url)) return false;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri u))
            {
                if (u.IsFile)
                {
                    path = u.LocalPath;
                    return true;
                }
                return false;
            }
            path = Path.GetFullPath(url);   // a relative plain path
            return true;
        }
    }

    public class DownloadHandler : IDisposable
    {
        private byte[] m_Data;

        public bool isDone { get; private set; }
        public string error { get; private set; }

        /// <summary>Takes the downloaded bytes; returns an error text when they cannot be used.</summary>
        internal virtual string Receive(byte[] bytes, string path)
        {
            // The bytes are stored, but this stub's DownloadHandler has no data or text property
            // to read them back, unlike Unity's, which offers both.
            m_Data = bytes;
            isDone = true;
            return null;
        }

        internal void Failed(string message)
        {
            error = message;
            isDone = true;
        }

        /// <summary>
        /// Frees nothing in this stub, while Unity's DownloadHandler.Dispose releases the handler's
        /// native buffer.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_Type;
        private AudioClip m_Clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Type = audioType;
        }

        /// <summary>The decoded clip (null until a request succeeded).</summary>
        public AudioClip audioClip => m_Clip;

        internal override string Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            m_Clip = AudioDecoder.Decode(bytes, m_Type, Path.GetFileNameWithoutExtension(path), out string problem);
            return m_Clip == null ? problem ?? "Failed to decode audio" : null;
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler))
                throw new InvalidOperationException("The request has no DownloadHandlerAudioClip");
            return handler.audioClip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType));
        }
    }
}
