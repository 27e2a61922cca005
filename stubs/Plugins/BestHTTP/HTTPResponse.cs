// Best.HTTP replacement: a response's status, headers and data, as the project reads them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Best.HTTP
{
    public class HTTPResponse
    {
        readonly Dictionary<string, List<string>> m_Headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public int StatusCode { get; set; }
        public string Message { get; set; } = "";
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public string DataAsText => System.Text.Encoding.UTF8.GetString(Data ?? Array.Empty<byte>());
        public Dictionary<string, List<string>> Headers => m_Headers;

        public void AddHeader(string name, string value)
        {
            if (!m_Headers.TryGetValue(name, out List<string> values)) m_Headers[name] = values = new List<string>();
            values.Add(value);
        }

        public bool HasHeader(string headerName) => m_Headers.ContainsKey(headerName);

        public List<string> GetHeaderValues(string name) => m_Headers.TryGetValue(name, out List<string> values) ? values : null;

        public string GetFirstHeaderValue(string name) => GetHeaderValues(name)?.FirstOrDefault();
    }
}
