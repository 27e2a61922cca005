// The native helper that reads the camera permission; a desktop has no such prompt, so it is granted, unless the Player
// plays a device whose user denied it (QUANOREN_CAMERA=denied).
public static class GetCheckCameraPermissionPlugin
{
    public static bool Granted = System.Environment.GetEnvironmentVariable("QUANOREN_CAMERA") != "denied";

    public static bool IsCameraPermissionGranted() => Granted;

    public static bool IsCameraPermissionDenied() => !Granted;
}
