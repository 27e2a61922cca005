// Replacement for the NGSS soft-shadows asset's directional light settings: the values the project sets.
using UnityEngine;

public class NGSS_Directional : MonoBehaviour
{
    // The shadow map's size in texels, or the quality settings' own.
    public enum ShadowMapResolution { UseQualitySettings = 256, VeryLow = 512, Low = 1024, Med = 2048, High = 4096, Ultra = 8192 }

    public bool NGSS_NO_UPDATE_ON_PLAY;
    public ShadowMapResolution NGSS_SHADOWS_RESOLUTION = ShadowMapResolution.High;
    public int NGSS_SAMPLING_FILTER = 32;
    public int NGSS_SAMPLING_TEST = 16;
    public float NGSS_SHADOWS_SOFTNESS = 1f;
}
