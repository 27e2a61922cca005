// The native helper that reads the camera permission; a desktop has no such prompt, so it is granted.
public static class GetCheckCameraPermissionPlugin
{
    public static bool Granted = true;

    public static bool IsCameraPermissionGranted() => Granted;

    public static bool IsCameraPermissionDenied() => !Granted;
}
