// Replacement for Best.HTTP's request: a real HTTP request sent through System.Net.Http.HttpClient on a worker;
// its progress callbacks and its finished callback run on the frame loop (HTTPUpdateDelegator), as the plug-in
// does. The project's own retry counter (RetryAttempts) and header cache (CachedHeaders) sit here too; the
// request does not retry by itself, the project resends a clone (HTTPRequestExtensions.TryResend).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Best.HTTP.Request.Authenticators;
using Best.HTTP.Request.Settings;
using Best.HTTP.Request.Upload.Forms;
using Best.HTTP.Shared;

namespace Best.HTTP
{
    public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch, Merge, Options, Connect, Query }

    public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

    public delegate void OnRequestFinishedDelegate(HTTPRequest req, HTTPResponse resp);

    public delegate void OnProgressDelegate(HTTPRequest req, long progress, long length);

    public delegate void OnHeaderEnumerationDelegate(string header, List<string> values);

    public class HTTPRequest
    {
        readonly Dictionary<string, List<string>> m_Headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Written by the worker, read by the frame loop.
        CancellationTokenSource m_Abort;
        volatile bool m_AbortRequested;
        volatile bool m_Done;
        long m_Uploaded, m_UploadLength = -1, m_Downloaded, m_DownloadLength = -1;
        long m_ReportedUpload = -1, m_ReportedDownload = -1;
        HTTPRequestStates m_FinalState;
        HTTPResponse m_FinalResponse;
        Exception m_FinalException;

        public HTTPRequest(Uri uri) : this(uri, HTTPMethods.Get, null) { }
        public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback) : this(uri, HTTPMethods.Get, callback) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType) : this(uri, methodType, null) { }

        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            MethodType = methodType;
            Callback = callback;
        }

        public Uri Uri { get; set; }
        public HTTPMethods MethodType { get; set; }
        public OnRequestFinishedDelegate Callback { get; set; }
        public HTTPRequestStates State { get; private set; } = HTTPRequestStates.Initial;
        public HTTPResponse Response { get; set; }
        public Exception Exception { get; private set; }

        public TimeoutSettings TimeoutSettings { get; set; } = new TimeoutSettings();
        public DownloadSettings DownloadSettings { get; set; } = new DownloadSettings();
        public UploadSettings UploadSettings { get; set; } = new UploadSettings();
        public ProxySettings ProxySettings { get; set; } = new ProxySettings();
        public IAuthenticator Authenticator { get; set; }

        // The project's additions to its copy of the plug-in.
        public int RetryAttempts { get; set; }
        public Dictionary<string, List<string>> CachedHeaders { get; set; }

        public bool IsDone => State >= HTTPRequestStates.Finished;

        public void AddHeader(string name, string value)
        {
            if (!m_Headers.TryGetValue(name, out List<string> values)) m_Headers[name] = values = new List<string>();
            values.Add(value);
        }

        public void SetHeader(string name, string value) => m_Headers[name] = new List<string> { value };

        public bool HasHeader(string name) => m_Headers.ContainsKey(name);

        public void RemoveHeader(string name) => m_Headers.Remove(name);

        public void EnumerateHeaders(OnHeaderEnumerationDelegate callback, bool callBeforeSendCallback = false)
        {
            foreach (KeyValuePair<string, List<string>> header in m_Headers) callback(header.Key, header.Value);
        }

        public HTTPRequest Send()
        {
            if (State == HTTPRequestStates.Queued || State == HTTPRequestStates.Processing) return this;
            Authenticator?.SetupRequest(this);
            if (UploadSettings.UploadStream is MultipartFormDataStream form) SetHeader("Content-Type", form.ContentType);
            State = HTTPRequestStates.Processing;
            Response = null;
            Exception = null;
            m_Done = false;
            m_AbortRequested = false;
            m_Abort = new CancellationTokenSource();
            m_Uploaded = m_Downloaded = 0;
            m_UploadLength = m_DownloadLength = -1;
            m_ReportedUpload = m_ReportedDownload = -1;
            HTTPUpdateDelegator.Track(this);
            m_Work = Task.Run(ProcessAsync);
            return this;
        }

        // The callback still runs, on the next frame, with the state Aborted.
        public void Abort()
        {
            if (State != HTTPRequestStates.Queued && State != HTTPRequestStates.Processing) return;
            m_AbortRequested = true;
            try
            {
                m_Abort.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        async Task ProcessAsync()
        {
            using var timeout = new CancellationTokenSource(TimeoutSettings.Timeout);
            using var token = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, m_Abort.Token);
            try
            {
                using HttpRequestMessage message = BuildMessage();
                using HttpResponseMessage reply = await HttpTransport.Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token.Token);
                var headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in reply.Headers) headers[header.Key] = new List<string>(header.Value);
                foreach (var header in reply.Content.Headers) headers[header.Key] = new List<string>(header.Value);
                Interlocked.Exchange(ref m_DownloadLength, reply.Content.Headers.ContentLength ?? -1);
                byte[] data = await ReadBodyAsync(reply.Content, token.Token);
                m_FinalResponse = new HTTPResponse(this, (int)reply.StatusCode, reply.ReasonPhrase ?? "", headers, data);
                m_FinalState = HTTPRequestStates.Finished;
            }
            catch (Exception e)
            {
                m_FinalException = e;
                if (m_AbortRequested) m_FinalState = HTTPRequestStates.Aborted;
                else if (HttpTransport.IsConnectTimeout(e)) m_FinalState = HTTPRequestStates.ConnectionTimedOut;
                else if (timeout.IsCancellationRequested) m_FinalState = HTTPRequestStates.TimedOut;
                else m_FinalState = HTTPRequestStates.Error;
            }
            m_Done = true;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), Uri);
            message.Options.Set(HttpTransport.ConnectTimeoutKey, TimeoutSettings.ConnectTimeout);
            Stream upload = UploadSettings.UploadStream;
            if (upload != null)
            {
                if (upload.CanSeek) Interlocked.Exchange(ref m_UploadLength, upload.Length - upload.Position);
                message.Content = new UploadContent(upload, sent => Interlocked.Exchange(ref m_Uploaded, sent));
            }
            foreach (KeyValuePair<string, List<string>> header in m_Headers)
            {
                if (message.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return message;
        }

        async Task<byte[]> ReadBodyAsync(HttpContent content, CancellationToken token)
        {
            using Stream body = await content.ReadAsStreamAsync(token);
            using var data = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                data.Write(buffer, 0, read);
                Interlocked.Exchange(ref m_Downloaded, data.Length);
            }
            return data.ToArray();
        }

        // Called by the frame loop each frame while the request is out; true once its callback has run. An
        // exception in a callback is logged, as Unity logs one from a message, and the request goes on.
        Task m_Work;

        internal bool Poll()
        {
            // The network answers within the frame after the request, so that runs repeat exactly (progress included:
            // it is read once the answer is in, not while it may still be arriving).
            if (!m_Done) ((IAsyncResult)m_Work)?.AsyncWaitHandle.WaitOne(TimeoutSettings.Timeout + TimeSpan.FromSeconds(1));
            long uploaded = Interlocked.Read(ref m_Uploaded);
            if (UploadSettings.OnUploadProgress != null && uploaded != m_ReportedUpload && uploaded > 0)
            {
                m_ReportedUpload = uploaded;
                Run(() => UploadSettings.OnUploadProgress(this, uploaded, Interlocked.Read(ref m_UploadLength)));
            }
            long downloaded = Interlocked.Read(ref m_Downloaded);
            if (DownloadSettings.OnDownloadProgress != null && downloaded != m_ReportedDownload && downloaded > 0)
            {
                m_ReportedDownload = downloaded;
                Run(() => DownloadSettings.OnDownloadProgress(this, downloaded, Interlocked.Read(ref m_DownloadLength)));
            }
            if (!m_Done) return false;
            if (m_AbortRequested) m_FinalState = HTTPRequestStates.Aborted;   // aborted before its answer reached the frame loop
            State = m_FinalState;
            Response = m_FinalState == HTTPRequestStates.Finished ? m_FinalResponse : null;
            Exception = m_FinalState == HTTPRequestStates.Finished ? null : m_FinalException;
            m_Abort.Dispose();
            if (Callback != null) Run(() => Callback(this, Response));
            return true;
        }

        static void Run(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }

        public override string ToString() => $"{MethodType.ToString().ToUpperInvariant()} {Uri}";
    }
}
