using System.Runtime.Serialization;

namespace QuanoRen.Core.ServerResponse.EmbedTemplate
{
    // The web viewer's embed template (viewer/params-config.json): where the viewer is and the query parameters an
    // embed may set.
    [DataContract]
    public class Response
    {
        [DataMember] public string viewerUrl;
        [DataMember] public int width;
        [DataMember] public int height;
        [DataMember] public QueryParamDocs queryParamDocs;
    }

    [DataContract]
    public class QueryParamDocs
    {
        [DataMember(Name = "en-US")] public EmbedJigResponse[] enUS;
    }
}
