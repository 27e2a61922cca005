using UnityEngine;

namespace QuanoRen.Core
{
    // One graphics level's settings, for the normal view and for AR.
    [CreateAssetMenu(menuName = "QuanoRen/Graphics Configuration")]
    public class GraphicsConfiguration : ScriptableObject
    {
        public int Antialiasing = 2;
        public int ShadowCascades = 2;
        public float ShadowBias = 0.05f;
        public float ShadowStrength = 1f;
        public bool FXAA;
        public bool AmbientOcclusion;
        public NGSS_Directional.ShadowMapResolution ShadowResolution = NGSS_Directional.ShadowMapResolution.Med;
        public int ShadowSampling = 32;
        public int ShadowSamplingTest = 16;
        public float ShadowSoftness = 1f;

        public bool EnvirnomentReflectionsAR;
        public int AntialiasingAR = 2;
        public int ShadowCascadesAR = 1;
        public float ShadowBiasAR = 0.05f;
        public float ShadowStrengthAR = 0.6f;
        public bool FXAAAR;
        public bool AmbientOcclusionAR;
        public NGSS_Directional.ShadowMapResolution ShadowResolutionAR = NGSS_Directional.ShadowMapResolution.Low;
        public int ShadowSamplingAR = 16;
        public int ShadowSamplingTestAR = 8;
        public float ShadowSoftnessAR = 1f;
    }
}
