// A request as the routes see it (method, path, query, headers, body, multipart parts) and the reply they give.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace QuanoRen.Server
{
    sealed class Call
    {
        public Call(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            Path = request.Url.AbsolutePath.TrimEnd('/');
            if (Path.Length == 0) Path = "/";
            foreach (string key in request.QueryString.AllKeys)
                if (key != null) Query[key] = request.QueryString[key];
            foreach (string key in request.Headers.AllKeys) Headers[key] = request.Headers[key];
            using var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            Body = body.ToArray();
            ContentType = request.ContentType ?? "";
        }

        public string Method { get; }
        public string Path { get; }
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body { get; }
        public string ContentType { get; }
        public string Text => Encoding.UTF8.GetString(Body);
        public Match Route { get; set; }

        public string this[string group] => Route.Groups[group].Value;

        public string Q(string key) => Query.TryGetValue(key, out string v) ? v : null;

        public string Bearer =>
            Headers.TryGetValue("Authorization", out string a) && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a.Substring(7).Trim() : null;

        // The body as a JSON object, or an empty object when it is empty or not an object.
        public JsonObject Json
        {
            get
            {
                try
                {
                    return JsonNode.Parse(Body.Length == 0 ? "{}" : Text) as JsonObject ?? new JsonObject();
                }
                catch (JsonException)
                {
                    return new JsonObject();
                }
            }
        }

        // The first part of a multipart/form-data body: its file name and its data.
        public (string fileName, byte[] data) FirstPart()
        {
            Match boundary = Regex.Match(ContentType, "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success) return (null, Body);
            string latin = Encoding.Latin1.GetString(Body);
            string marker = "--" + boundary.Groups[1].Value;
            int start = latin.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) return (null, Body);
            int headerEnd = latin.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
            int next = latin.IndexOf("\r\n" + marker, headerEnd + 4, StringComparison.Ordinal);
            if (headerEnd < 0 || next < 0) return (null, Body);
            string headers = latin.Substring(start, headerEnd - start);
            Match name = Regex.Match(headers, "filename=\"([^\"]*)\"");
            byte[] data = new byte[next - headerEnd - 4];
            Array.Copy(Body, headerEnd + 4, data, 0, data.Length);
            return (name.Success ? name.Groups[1].Value : null, data);
        }
    }

    sealed class Reply
    {
        public int Status { get; init; } = 200;
        public string ContentType { get; init; } = "application/json; charset=utf-8";
        public byte[] Body { get; init; } = Array.Empty<byte>();
        public string Location { get; init; }

        static readonly JsonSerializerOptions s_Writing = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Reply Json(JsonNode node, int status = 200) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(node?.ToJsonString(s_Writing) ?? "null") };

        public static Reply Ok() => Json(new JsonObject());

        public static Reply Redirect(string location) => new Reply { Status = 302, Location = location };

        public static Reply Bytes(byte[] data, string contentType) => new Reply { Body = data, ContentType = contentType };

        public static Reply Error(int status, string message) =>
            Json(new JsonObject { ["message"] = message, ["statusCode"] = status }, status);
    }
}
