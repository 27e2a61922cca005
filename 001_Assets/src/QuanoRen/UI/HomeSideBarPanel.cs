namespace QuanoRen.UI
{
    /// <summary>The panels the home screen's side bar can show.</summary>
    public enum HomeSideBarPanel
    {
        Login,
        Settings
    }
}
