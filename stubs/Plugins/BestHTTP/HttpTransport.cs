// The one HttpClient every Best.HTTP request goes through. Each request's connect timeout is enforced while its
// connection is opened; an upload stream is sent as it is read, so that its progress can be reported.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Best.HTTP
{
    internal static class HttpTransport
    {
        internal static readonly HttpRequestOptionsKey<TimeSpan> ConnectTimeoutKey = new HttpRequestOptionsKey<TimeSpan>("Best.HTTP.ConnectTimeout");

        internal static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectCallback = ConnectAsync,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        sealed class ConnectTimeoutException : IOException
        {
            public ConnectTimeoutException(EndPoint endPoint) : base("Connecting to " + endPoint + " timed out") { }
        }

        static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken token)
        {
            TimeSpan limit = context.InitialRequestMessage.Options.TryGetValue(ConnectTimeoutKey, out TimeSpan t) ? t : TimeSpan.FromSeconds(20);
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
            connect.CancelAfter(limit);
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, connect.Token);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                socket.Dispose();
                throw new ConnectTimeoutException(context.DnsEndPoint);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        internal static bool IsConnectTimeout(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is ConnectTimeoutException) return true;
            return false;
        }
    }

    // Sends the request's upload stream from where it stands, counting what has gone out. The stream stays open:
    // the project reads a MemoryStream upload again to resend a clone of the request.
    internal sealed class UploadContent : HttpContent
    {
        readonly Stream m_Source;
        readonly Action<long> m_Sent;

        internal UploadContent(Stream source, Action<long> sent)
        {
            m_Source = source;
            m_Sent = sent;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context) =>
            await SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken token)
        {
            var buffer = new byte[64 * 1024];
            long sent = 0;
            int read;
            while ((read = await m_Source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read, token);
                sent += read;
                m_Sent(sent);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = m_Source.CanSeek ? m_Source.Length - m_Source.Position : -1;
            return m_Source.CanSeek;
        }

        protected override void Dispose(bool disposing) { }
    }
}
