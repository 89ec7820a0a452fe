// Náhrada za EmbedIO 3: kontext požiadavky (IHttpContext, IHttpRequest, IHttpResponse) a jeho rozšírenia.
// Odpoveď sa drží v pamäti a odošle sa s Content-Length; pri SendChunked ide hneď po kúskoch (server-sent events).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO
{
    public interface IHttpContext
    {
        string RequestedPath { get; }
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
        CancellationToken CancellationToken { get; }
        void SetHandled();
    }

    public interface IHttpRequest
    {
        string HttpMethod { get; }
        IPEndPoint RemoteEndPoint { get; }
        NameValueCollection Headers { get; }
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        WebHeaderCollection Headers { get; }
        bool KeepAlive { get; set; }
        bool SendChunked { get; set; }
        Stream OutputStream { get; }
    }

    internal sealed class HttpContext : IHttpContext
    {
        private HttpContext(HttpRequest request, HttpResponse response, CancellationToken cancellationToken)
        {
            Request = request;
            Response = response;
            CancellationToken = cancellationToken;
        }

        public string RequestedPath { get; set; }
        public HttpRequest Request { get; }
        public HttpResponse Response { get; }
        public CancellationToken CancellationToken { get; }
        public bool IsHandled { get; private set; }
        IHttpRequest IHttpContext.Request => Request;
        IHttpResponse IHttpContext.Response => Response;

        public void SetHandled() => IsHandled = true;

        // Prečíta riadok požiadavky, hlavičky a telo podľa Content-Length; null, ak klient nič rozumné neposlal.
        internal static async Task<HttpContext> ReadAsync(Stream stream, IPEndPoint remote, CancellationToken ct)
        {
            var buffer = new byte[8192];
            int length = 0, end;
            while ((end = IndexOfHeaderEnd(buffer, length)) < 0)
            {
                if (length == buffer.Length)
                {
                    if (length >= 65536) return null;
                    Array.Resize(ref buffer, length * 2);
                }
                int read = await stream.ReadAsync(buffer, length, buffer.Length - length, ct).ConfigureAwait(false);
                if (read == 0) return null;
                length += read;
            }

            string[] lines = Encoding.UTF8.GetString(buffer, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3) return null;
            var headers = new NameValueCollection();
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }

            if (string.Equals(headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await stream.WriteAsync(cont, 0, cont.Length, ct).ConfigureAwait(false);
            }

            int.TryParse(headers["Content-Length"], out int contentLength);
            var body = new byte[Math.Max(contentLength, 0)];
            int have = Math.Min(length - end - 4, body.Length);
            Array.Copy(buffer, end + 4, body, 0, have);
            while (have < body.Length)
            {
                int read = await stream.ReadAsync(body, have, body.Length - have, ct).ConfigureAwait(false);
                if (read == 0) return null;
                have += read;
            }

            string target = requestLine[1];
            int q = target.IndexOf('?');
            var request = new HttpRequest
            {
                HttpMethod = requestLine[0].ToUpperInvariant(),
                RemoteEndPoint = remote,
                Headers = headers,
                Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q)),
                Query = q < 0 ? string.Empty : target.Substring(q + 1),
                Body = body
            };
            return new HttpContext(request, new HttpResponse(stream), ct);
        }

        private static int IndexOfHeaderEnd(byte[] buffer, int length)
        {
            for (int i = 0; i + 3 < length; i++)
            {
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
            }
            return -1;
        }
    }

    internal sealed class HttpRequest : IHttpRequest
    {
        public string HttpMethod { get; set; }
        public IPEndPoint RemoteEndPoint { get; set; }
        public NameValueCollection Headers { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public byte[] Body { get; set; }
    }

    internal sealed class HttpResponse : IHttpResponse
    {
        private readonly Stream _connection;
        private readonly MemoryStream _body = new MemoryStream();

        public HttpResponse(Stream connection)
        {
            _connection = connection;
            OutputStream = new ResponseStream(this);
        }

        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; }
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();
        public bool KeepAlive { get; set; }
        public bool SendChunked { get; set; }
        public Stream OutputStream { get; }
        public bool HeadersSent { get; private set; }

        internal void ClearBody() => _body.SetLength(0);

        private void SendHeaders(long contentLength)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(StatusCode).Append(' ').Append(System.Web.HttpWorkerRequest.GetStatusDescription(StatusCode)).Append("\r\n");
            if (ContentType != null) head.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            head.Append(SendChunked ? "Transfer-Encoding: chunked" : "Content-Length: " + contentLength).Append("\r\n");
            head.Append("Connection: close\r\n");
            foreach (string name in Headers.AllKeys) head.Append(name).Append(": ").Append(Headers[name]).Append("\r\n");
            head.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            _connection.Write(bytes, 0, bytes.Length);
            HeadersSent = true;
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            if (!SendChunked)
            {
                _body.Write(buffer, offset, count);
                return;
            }
            if (!HeadersSent) SendHeaders(0);
            if (count == 0) return;
            byte[] size = Encoding.ASCII.GetBytes(count.ToString("X") + "\r\n");
            _connection.Write(size, 0, size.Length);
            _connection.Write(buffer, offset, count);
            _connection.Write(new byte[] { (byte)'\r', (byte)'\n' }, 0, 2);
        }

        internal void Flush()
        {
            if (HeadersSent) _connection.Flush();
        }

        // Koniec požiadavky: odošle, čo zostalo, a pri chunked posiela ukončovací kúsok.
        internal void Close()
        {
            if (!HeadersSent)
            {
                SendHeaders(_body.Length);
                _body.WriteTo(_connection);
            }
            else if (SendChunked)
            {
                byte[] last = Encoding.ASCII.GetBytes("0\r\n\r\n");
                _connection.Write(last, 0, last.Length);
            }
            _connection.Flush();
        }

        private sealed class ResponseStream : Stream
        {
            private readonly HttpResponse _response;

            public ResponseStream(HttpResponse response)
            {
                _response = response;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) => _response.Write(buffer, offset, count);
            public override void Flush() => _response.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }

    public static class HttpContextExtensions
    {
        public static TextWriter OpenResponseText(this IHttpContext context, Encoding encoding = null, bool buffered = false, bool preferCompression = true)
            => new StreamWriter(context.Response.OutputStream, encoding ?? new UTF8Encoding(false));

        public static Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            context.Response.ContentType = contentType;
            byte[] bytes = encoding.GetBytes(content);
            return context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public static Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
            => Task.FromResult(Encoding.UTF8.GetString(((HttpRequest)context.Request).Body));

        public static NameValueCollection GetRequestQueryData(this IHttpContext context)
        {
            var data = new NameValueCollection();
            foreach (string pair in ((HttpRequest)context.Request).Query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                data.Add(Decode(parts[0]), parts.Length > 1 ? Decode(parts[1]) : string.Empty);
            }
            return data;
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
    }
}
