using System;

namespace QuanoRen.Core.Sharing
{
    // What the back end read from a jig link: the jig it opens, or why it could not.
    [Serializable]
    public class DecodeBranchLinkResult
    {
        public string Error;
        public string JigID;
        public string JigName;
        public string Visibility;
        public string Url;
    }

    // The link data the editor pretends a deep link carried (the Unity editor has no real link to open).
    [Serializable]
    public class FakeBranchLinkMetadata
    {
        public string JigId = "";
        public string Visibility = "link";
        public string Origin = "Link";
        public string Mode = "view";
        public string RoomName = "";
    }

    // The link service's callback shape, kept by the HTTP API that replaced its plug-in.
    public static class Branch
    {
        public delegate void BranchCallbackWithUrl(string url, string error);
    }

    // A team's branding for a jig's viewers: the logo as a data URI.
    [Serializable]
    public class TenantBranding
    {
        public string LogoBase64 = "";
        public string ColorHex1 = "";
    }
}
