// Stand-in for AR Foundation and its subsystems. There is no AR device on this host: the session's state is
// Unsupported (on a mobile platform, as tests set it, Ready, and tracking while an ARSession is enabled), no
// subsystem exists (occlusion's is null), no body, plane or environment probe is ever tracked, and the camera
// background has no camera image. The components keep the values the project sets.
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARSubsystems
{
    public enum Supported { Unknown, Unsupported, Supported }

    public enum HumanSegmentationDepthMode { Disabled = 0, Fastest = 1, Medium = 2, Best = 3 }

    public enum HumanSegmentationStencilMode { Disabled = 0, Fastest = 1, Medium = 2, Best = 3 }

    public class XROcclusionSubsystemDescriptor
    {
        public Supported humanSegmentationDepthImageSupported { get; set; }
    }

    public class XROcclusionSubsystem
    {
        public XROcclusionSubsystemDescriptor subsystemDescriptor { get; } = new XROcclusionSubsystemDescriptor();
        public bool running { get; private set; }
        public void Start() => running = true;
        public void Stop() => running = false;
    }
}

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState
    {
        None = 0, Unsupported = 1, CheckingAvailability = 2, NeedsInstall = 3, Installing = 4, Ready = 5, SessionInitializing = 6, SessionTracking = 7,
    }

    public class ARSession : Behaviour
    {
        // No AR device: off a mobile platform the session never gets past Unsupported; on one it tracks while enabled.
        public static ARSessionState state => !Application.isMobilePlatform ? ARSessionState.Unsupported
            : Object.FindObjectOfType<ARSession>() is ARSession s && s.enabled ? ARSessionState.SessionTracking : ARSessionState.Ready;

        public void Reset() { }
    }

    public class ARSessionOrigin : MonoBehaviour
    {
    }

    public class ARInputManager : Behaviour
    {
    }

    public class AROcclusionManager : Behaviour
    {
        // Null: no occlusion subsystem without a device.
        public XROcclusionSubsystem subsystem => null;
        public HumanSegmentationDepthMode requestedHumanDepthMode { get; set; }
        public HumanSegmentationStencilMode requestedHumanStencilMode { get; set; }
    }

    public class AREnvironmentProbeManager : Behaviour
    {
        public bool automaticPlacementRequested { get; set; }
        public FilterMode environmentTextureFilterMode { get; set; } = FilterMode.Trilinear;
        public bool environmentTextureHDRRequested { get; set; }
    }

    public class ARHumanBodyManager : Behaviour
    {
    }

    public class ARCameraBackground : Behaviour
    {
        // The material that draws the camera image; no camera image here.
        public Material material => null;
    }
}
