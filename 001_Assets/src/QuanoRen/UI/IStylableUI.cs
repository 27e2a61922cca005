namespace QuanoRen.UI
{
    // A part of the screen that takes the tenant's colours and images when a JigUIStyle is applied.
    public interface IStylableUI
    {
        void ApplyTheme(JigUIStyle theme);
    }
}
