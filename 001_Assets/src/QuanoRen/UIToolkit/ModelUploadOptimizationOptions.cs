using UnityEngine;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// How an imported model is optimised; the last choice is remembered.
    /// </summary>
    public class ModelUploadOptimizationOptions
    {
        private const string AUTO_OPTIMIZE_KEY = "ModelUploadOptimization.AutoOptimize";
        private const string HAS_DECIMATION_KEY = "ModelUploadOptimization.HasDecimation";
        private const string DECIMATION_RATE_KEY = "ModelUploadOptimization.DecimationRate";

        public bool AutoOptimize = true;
        public bool HasDecimation;
        public float DecimationRate = 0.5f;

        public static ModelUploadOptimizationOptions Load()
        {
            return new ModelUploadOptimizationOptions
            {
                AutoOptimize = PlayerPrefs.GetInt(AUTO_OPTIMIZE_KEY, 1) == 1,
                HasDecimation = PlayerPrefs.GetInt(HAS_DECIMATION_KEY, 0) == 1,
                DecimationRate = PlayerPrefs.GetFloat(DECIMATION_RATE_KEY, 0.5f)
            };
        }

        public void Save()
        {
            PlayerPrefs.SetInt(AUTO_OPTIMIZE_KEY, AutoOptimize ? 1 : 0);
            PlayerPrefs.SetInt(HAS_DECIMATION_KEY, HasDecimation ? 1 : 0);
            PlayerPrefs.SetFloat(DECIMATION_RATE_KEY, DecimationRate);
            PlayerPrefs.Save();
        }
    }
}
