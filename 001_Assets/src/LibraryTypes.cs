// Which model library is shown: the public one or the team's.
public enum LibraryTypes
{
    PublicLibrary,
    TenantLibrary
}
