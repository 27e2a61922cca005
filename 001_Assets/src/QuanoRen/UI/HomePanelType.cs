namespace QuanoRen.UI
{
    /// <summary>The tabs of the home screen.</summary>
    public enum HomePanelType
    {
        Create,
        Explore,
        Team
    }
}
