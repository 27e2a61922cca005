using System;
using UnityEngine;

namespace QuanoRen.Core.ServerResponse
{
    // Bodies of the server's input/output answers.
    public static class IOModels
    {
        // The answer to an asset upload queued for processing.
        [Serializable]
        public class JigAssetUploadV1OfflineResponse
        {
            public string status;
            public string queueId;
            public string textureURI;
            public string assetFileID;
            public string languageTag;

            public static JigAssetUploadV1OfflineResponse FromJson(string json)
            {
                return string.IsNullOrEmpty(json) ? new JigAssetUploadV1OfflineResponse() : JsonUtility.FromJson<JigAssetUploadV1OfflineResponse>(json);
            }
        }
    }
}
