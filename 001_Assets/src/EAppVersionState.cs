// Whether the server still supports this app version.
public enum EAppVersionState
{
    Unknown,
    Supported,
    ExpiringSoon,
    Expired
}
