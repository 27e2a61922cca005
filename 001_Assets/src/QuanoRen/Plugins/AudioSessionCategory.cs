namespace QuanoRen.Plugins
{
    // The iOS audio session category the app asks for.
    public enum AudioSessionCategory
    {
        Ambient,
        SoloAmbient,
        Playback,
        Record,
        PlayAndRecord
    }
}
