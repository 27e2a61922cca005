using System;

namespace QuanoRen.Core.ServerResponse
{
    [Serializable]
    public class UpdateJigVisibilityResponse
    {
        public string Password;
        public JigMetaData JigMetaData;
    }

    // "success" with the resource token, or the default (no status) when the request failed.
    [Serializable]
    public struct GenerateTokenResponse
    {
        public string Status;
        public string Token;
        public string JigId;
    }

    [Serializable]
    public class CopyJigMetaDataResponse
    {
        public string Id;
        public int Version;
        public string ProjectName;
        public string OriginalId;
        public string DeeplinkURL;
    }

    [Serializable]
    public class NarrationV1Response
    {
        public string Url;
        public string text;
    }

    [Serializable]
    public class ThumbnailResponse
    {
        public string ThumbnailUrl;
        public JigMetaData JigMetaData;
    }

    [Serializable]
    public class CountOpResponse
    {
        [Serializable]
        public class CountData
        {
            public int Count;
        }

        public CountData Data = new CountData();
    }
}
