// The older Best.HTTP (v2) namespace and its bundled LitJson, which ServerIO.cs and ServerManager.cs still
// import: LitJson's JsonMapper, writing and reading public fields and properties through System.Text.Json.
using System;
using System.Text.Json;

namespace BestHTTP.JSON.LitJson
{
    public static class JsonMapper
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) =>
            obj == null ? "null" : JsonSerializer.Serialize(obj, obj.GetType(), s_Options);

        public static T ToObject<T>(string json) => JsonSerializer.Deserialize<T>(json, s_Options);

        public static object ToObject(string json, Type type) => JsonSerializer.Deserialize(json, type, s_Options);
    }
}
