// Replacement for the NGSS soft-shadows asset's directional light settings: the values the project sets.
using UnityEngine;

public class NGSS_Directional : MonoBehaviour
{
    public bool NGSS_NO_UPDATE_ON_PLAY;
    public int NGSS_SHADOWS_RESOLUTION = 4096;
    public int NGSS_SAMPLING_FILTER = 32;
    public int NGSS_SAMPLING_TEST = 16;
    public float NGSS_SHADOWS_SOFTNESS = 1f;
}
