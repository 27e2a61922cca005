// Stand-in for Unity's quality settings: the values set are kept and read back; nothing is rendered.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static int shadowCascades { get; set; } = 4;
    }
}
