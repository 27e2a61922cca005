namespace QuanoRen.UI
{
    /// <summary>How the main canvas lays itself out; Auto follows the device.</summary>
    public enum UILayout
    {
        Auto
    }
}
