// Whether Movo's filter logs its counts.
public static class MovoLogSettings
{
    public static bool Enabled;
}
