// Where a loaded jig came from.
public enum JigOrigin
{
    Server,
    LocalFile,
    Resource
}
