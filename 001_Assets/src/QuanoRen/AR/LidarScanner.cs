using UnityEngine;

namespace QuanoRen.AR
{
    /// <summary>
    /// Scans the surroundings with the device's LiDAR into a mesh that hides the jig behind real objects of the
    /// preset's classes. There is no LiDAR sensor on this host: a scan never starts.
    /// </summary>
    public class LidarScanner : MonoBehaviour
    {
        public bool IsScanning { get; private set; }

        public void StartScan(MeshClassificationPreset preset)
        {
            Debug.Log("[LidarScanner] No LiDAR sensor: the scan does not start.");
            IsScanning = false;
        }

        public void StopScan()
        {
            IsScanning = false;
        }
    }
}
