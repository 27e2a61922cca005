// Stand-in for Unity's GUIUtility: the system clipboard is a text held by the process (no desktop clipboard here); what
// is copied is printed, as a user would see it pasted.
namespace UnityEngine
{
    public static class GUIUtility
    {
        static string s_CopyBuffer = string.Empty;

        public static string systemCopyBuffer
        {
            get => s_CopyBuffer;
            set
            {
                s_CopyBuffer = value ?? string.Empty;
                Debug.Log("Copied to the clipboard: " + s_CopyBuffer);
            }
        }
    }
}
