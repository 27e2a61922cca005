// Stand-in for UnityEngine.Networking: requests go out for real through one HttpClient (file:// ones read the
// file); the frame loop notices when one has finished and, on the main thread, hands the body to the download
// handler (text, a texture of the image's size, an audio clip), sets the result and completes the request's
// AsyncOperation.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";
        public const string kHttpVerbHEAD = "HEAD";

        static readonly HttpClient s_Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> s_Pending = new List<UnityWebRequest>();
        static bool s_Hooked;

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Cancel;
        Task<(HttpStatusCode status, byte[] body, Dictionary<string, string> headers)> m_Task;
        UnityWebRequestAsyncOperation m_Operation;
        bool m_Aborted;

        public UnityWebRequest() : this(null, kHttpVerbGET) { }
        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(string url, string method) : this(url, method, null, null) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get => url == null ? null : new Uri(url); set => url = value?.ToString(); }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")));
            request.uploadHandler.contentType = contentType;
            return request;
        }

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        // Form encoding as Unity writes it: spaces become '+'.
        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        public static string UnEscapeURL(string s) => s == null ? null : WebUtility.UrlDecode(s);

        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;

        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;

        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this, isDone = false };
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri target))
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host", 0);
                return m_Operation;
            }
            m_Cancel = new CancellationTokenSource();
            if (target.IsFile)
            {
                m_Task = ReadFile(target.LocalPath);
                Track();
                return m_Operation;
            }
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (!string.IsNullOrEmpty(uploadHandler.contentType))
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var header in m_RequestHeaders)
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            m_Task = Send(message, m_Cancel.Token);
            Track();
            return m_Operation;
        }

        void Track()
        {
            if (!s_Hooked)
            {
                PlayerLoop.AfterUpdate += PollAll;
                s_Hooked = true;
            }
            s_Pending.Add(this);
        }

        // A file:// address reads the file: found, it answers 200 with its bytes; missing, 404.
        static Task<(HttpStatusCode, byte[], Dictionary<string, string>)> ReadFile(string path) => Task.Run(() =>
            System.IO.File.Exists(path)
                ? (HttpStatusCode.OK, System.IO.File.ReadAllBytes(path), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
                : (HttpStatusCode.NotFound, new byte[0], new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));

        static async Task<(HttpStatusCode, byte[], Dictionary<string, string>)> Send(HttpRequestMessage message, CancellationToken token)
        {
            using (message)
            using (HttpResponseMessage response = await s_Client.SendAsync(message, token).ConfigureAwait(false))
            {
                byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                return (response.StatusCode, body, headers);
            }
        }

        static void PollAll()
        {
            foreach (UnityWebRequest request in s_Pending.ToArray())
            {
                // The network answers within the frame after the request, so that runs repeat exactly.
                ((IAsyncResult)request.m_Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(request.timeout > 0 ? request.timeout : 100));
                if (!request.m_Task.IsCompleted) continue;
                s_Pending.Remove(request);
                request.Complete();
            }
        }

        void Complete()
        {
            if (m_Aborted) return;
            if (m_Task.IsCanceled || (m_Task.IsFaulted && m_Task.Exception?.GetBaseException() is OperationCanceledException))
            {
                Finish(Result.ConnectionError, "Request timeout", 0);
                return;
            }
            if (m_Task.IsFaulted)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host", 0);
                return;
            }
            var (status, body, headers) = m_Task.Result;
            m_ResponseHeaders = headers;
            downloadedBytes = (ulong)body.Length;
            int code = (int)status;
            if (code >= 400)
            {
                downloadHandler?.Receive(body, false);
                Finish(Result.ProtocolError, $"HTTP/1.1 {code} {status}", code);
                return;
            }
            string failure = downloadHandler?.Receive(body, true);
            Finish(failure == null ? Result.Success : Result.DataProcessingError, failure, code);
        }

        void Finish(Result outcome, string message, long code)
        {
            result = outcome;
            error = message;
            responseCode = code;
            isDone = true;
            if (downloadHandler != null) downloadHandler.isDone = true;
            m_Operation.Complete();
        }

        public void Abort()
        {
            if (m_Operation == null || isDone) return;
            m_Aborted = true;
            m_Cancel?.Cancel();
            s_Pending.Remove(this);
            Finish(Result.ConnectionError, "Request aborted", 0);
        }

        public void Dispose()
        {
            if (!isDone && m_Operation != null) Abort();
            m_Cancel?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;

        public bool isDone { get; internal set; }
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public string error { get; protected set; }

        // Takes the body; a handler that makes an asset from it says why it could not (null when it could).
        internal string Receive(byte[] body, bool success)
        {
            m_Data = body;
            if (!success) return null;
            error = Process(body);
            return error;
        }

        protected virtual string Process(byte[] body) => null;

        public static string GetCheckedDownload(UnityWebRequest www) => www.downloadHandler?.text;

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }

        public Texture2D texture { get; private set; }

        protected override string Process(byte[] body)
        {
            texture = AssetDecoding.Texture(body);
            return texture == null ? "Failed to decode texture" : null;
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Url;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Url = url;
            this.audioType = audioType;
        }

        public AudioType audioType { get; }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        protected override string Process(byte[] body)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(new Uri(m_Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(m_Url).AbsolutePath : m_Url);
            audioClip = AssetDecoding.Audio(name, body);
            return audioClip == null ? "Failed to decode audio" : null;
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
