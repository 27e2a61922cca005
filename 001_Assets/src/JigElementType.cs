public enum JigElementType
{
    Unknown,
    RenderedPart,
    Empty,
    InnerParent,
    SceneRoot,
    Text
}
