// Replacement for Best.HTTP's response: the status, the reason phrase, the headers and the whole body, read
// before the request's callback runs.
using System;
using System.Collections.Generic;
using System.Text;

namespace Best.HTTP
{
    public class HTTPResponse
    {
        string m_Text;

        public HTTPResponse(HTTPRequest request, int statusCode, string message, Dictionary<string, List<string>> headers, byte[] data)
        {
            Request = request;
            StatusCode = statusCode;
            Message = message;
            Headers = headers;
            Data = data ?? Array.Empty<byte>();
        }

        public HTTPRequest Request { get; }
        public int StatusCode { get; }
        public string Message { get; }
        public Dictionary<string, List<string>> Headers { get; }
        public byte[] Data { get; }
        public bool IsSuccess => (StatusCode >= 200 && StatusCode < 300) || StatusCode == 304;
        public string DataAsText => m_Text ??= Encoding.UTF8.GetString(Data);

        public bool HasHeader(string name) => Headers.ContainsKey(name);

        public List<string> GetHeaderValues(string name) => Headers.TryGetValue(name, out List<string> values) ? values : null;

        public string GetFirstHeaderValue(string name) =>
            Headers.TryGetValue(name, out List<string> values) && values.Count > 0 ? values[0] : null;

        public override string ToString() => $"{StatusCode} {Message}";
    }
}
