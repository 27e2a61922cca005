// Stand-in for Unity's GUIUtility: the system clipboard is a text held by the process (no desktop clipboard here).
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
