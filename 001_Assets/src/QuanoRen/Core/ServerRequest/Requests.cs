using System;

namespace QuanoRen.Core.ServerRequest
{
    // The password a viewer typed for a protected resource ("jig" and its id).
    [Serializable]
    public struct GenerateTokenRequest
    {
        public string ResourceType;
        public string ResourceId;
        public string Password;
    }

    [Serializable]
    public class NarrationV1Request
    {
        public string text;
        public string jigId;
        public string voice;

        public static NarrationV1Request CreateStandardNarrationRequest(string text, string jigId) =>
            new NarrationV1Request { text = text, jigId = jigId, voice = "standard" };
    }
}
