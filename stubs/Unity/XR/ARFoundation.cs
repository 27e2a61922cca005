// Stand-in for AR Foundation and its subsystems. There is no AR device on this host: the session's state is
// Unsupported (on a mobile platform, as tests set it, Ready, and tracking while an ARSession is enabled), no
// subsystem exists (occlusion's is null), no body or environment probe is ever tracked, and the camera
// background has no camera image. The one plane a tracking session finds is the floor, the world's y = 0: a raycast
// answers where the camera's ray through the screen point comes down on it. The components keep the values the project sets.
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARSubsystems
{
    public enum Supported { Unknown, Unsupported, Supported }

    [System.Flags]
    public enum TrackableType { None = 0, PlaneWithinPolygon = 1, PlaneWithinBounds = 2, PlaneWithinInfinity = 4, PlaneEstimated = 8, Planes = 15, FeaturePoint = 16, All = 127 }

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

    public struct ARRaycastHit
    {
        public Pose pose;
        public float distance;
        public TrackableType hitType;
    }

    public class ARRaycastManager : Behaviour
    {
        // The floor (y = 0) under the screen point, while the session tracks and the ray comes down on it.
        public bool Raycast(Vector2 screenPoint, System.Collections.Generic.List<ARRaycastHit> hitResults, TrackableType trackableTypes = TrackableType.All)
        {
            hitResults.Clear();
            Camera camera = Camera.main;
            if (ARSession.state != ARSessionState.SessionTracking || (trackableTypes & TrackableType.Planes) == 0 || camera == null) return false;
            Ray ray = camera.ScreenPointToRay(screenPoint);
            if (ray.origin.y <= 0f || ray.direction.y >= 0f) return false;
            float distance = -ray.origin.y / ray.direction.y;
            hitResults.Add(new ARRaycastHit { pose = new Pose(ray.GetPoint(distance), Quaternion.identity), distance = distance, hitType = TrackableType.PlaneWithinPolygon });
            return true;
        }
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
        // Null: no segmentation images without a device.
        public Texture2D humanStencilTexture => null;
        public Texture2D humanDepthTexture => null;
    }

    public class ARCameraBackground : Behaviour
    {
        // The material that draws the camera image; no camera image here.
        public Material material => null;
    }
}

namespace UnityEngine
{
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }
}
