public enum ServerLogLevel { Off, Errors, Verbose }

public static class ServerLogSettings
{
    public const string EDITOR_PREFS_KEY = "QuanoRen.ServerLogLevel";
    public const ServerLogLevel DEFAULT_LEVEL = ServerLogLevel.Errors;

    public static ServerLogLevel Level { get; set; } = DEFAULT_LEVEL;

    // When false, Jigs should skip emitting these logs entirely so the
    // associated string concatenation / formatting work doesn't run.
    public static bool LogNormal => Level >= ServerLogLevel.Errors;
    public static bool LogVerbose => Level >= ServerLogLevel.Verbose;
}
