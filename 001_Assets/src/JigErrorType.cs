public enum JigErrorType
{
    UIError,
    JigLoading,
    PipelineProcessing
}
