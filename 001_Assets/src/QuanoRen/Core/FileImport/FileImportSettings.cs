namespace QuanoRen.Core.FileImport
{
    // Import limits: sizes in MB, resolutions in pixels, and the model formats each plan may upload.
    public static class FileImportSettings
    {
        public static int ImageMaxSize = 10;
        public static int StaffImageMaxSize = 100;
        public static int VideoMaxSize = 100;
        public static int SoundMaxSize = 20;
        public static int ModelSmallMaxSize = 50;
        public static int ImageMaxResolution = 2048;
        public static int PhotoMaxResolution = 4096;
        // Without the dot: the model store writes ".GLB .OBJ" from them.
        public static readonly string[] AllowedModelExtensionsFree = { "glb", "obj" };
        public static readonly string[] AllowedModelExtensionsPro = { "glb", "obj", "gltf", "fbx", "stl", "step", "stp" };
    }
}
