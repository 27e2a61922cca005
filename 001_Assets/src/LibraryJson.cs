// The library's JSON helpers, imported by `using static` where library entries are made.
public static class LibraryJson
{
}
