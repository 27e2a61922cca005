/*
 * Picks one of four serialized graphics configurations by quality level and pushes its values into
 * Unity quality settings, the directional light, the camera post-processing components and the
 * NGSS_Directional shadow component. SetQuality must run before Apply, because Apply reads
 * CurrentConfiguration without a null check. Apply has a normal branch and an AR branch that reads
 * the AR variant of each setting. After writing the shadow values it clears
 * NGSS_NO_UPDATE_ON_PLAY, and a coroutine hosted on SettingsManager sets it again once the current
 * view is ready.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace QuanoRen.Core {

    [System.Serializable]
    public class GraphicsSettings
    {
        [SerializeField] GraphicsConfiguration _low = null;
        [SerializeField] GraphicsConfiguration _medium = null;
        [SerializeField] GraphicsConfiguration _high = null;
        [SerializeField] GraphicsConfiguration _veryHigh = null;

        public GraphicsQuality CurrentQuality { get; private set; }
        public GraphicsConfiguration CurrentConfiguration { get; private set; }

        /// <summary>
        /// Holds the pending coroutine that will set NGSS_NO_UPDATE_ON_PLAY back to true, so a new
        /// request can stop it first.
        /// </summary>
        Coroutine _disableNGSSUpdateCoroutine ;

        public void SetQuality(GraphicsQuality quality)
        {
            CurrentQuality = quality;
            if (quality == GraphicsQuality.Low)
            {
                CurrentConfiguration = _low;
            }
            else if (quality == GraphicsQuality.Medium)
            {
                CurrentConfiguration = _medium;
            }
            else if (quality == GraphicsQuality.High)
            {
                CurrentConfiguration = _high;
            }
            else if (quality == GraphicsQuality.VeryHigh)
            {
                CurrentConfiguration = _veryHigh;
            }
            else
            {
                // Any unlisted quality value falls back to the medium configuration, while
                // CurrentQuality still records the value passed in.
                CurrentConfiguration = _medium;
            }

            Apply();
        }

        public void Apply(ConfigurationType type = ConfigurationType.Normal)
        {
            if (type == ConfigurationType.Normal)
            {
                QualitySettings.antiAliasing = CurrentConfiguration.Antialiasing;
                QualitySettings.shadowCascades = CurrentConfiguration.ShadowCascades;
                GameManager.Instance.DirectionalLight.shadowBias = CurrentConfiguration.ShadowBias;
                GameManager.Instance.DirectionalLight.shadowStrength = CurrentConfiguration.ShadowStrength;

                // An "AOOn" preference above zero forces both post-process components on even when
                // the configuration turns them off. PlayerPrefs.GetInt returns 0 for a missing
                // key, so by default only the configuration decides. PostEffectMask ignores the
                // preference.
                GameManager.Instance.MainCamera.GetComponent<PostProcessLayer>().enabled = CurrentConfiguration.FXAA || PlayerPrefs.GetInt("AOOn") > 0;
                GameManager.Instance.MainCamera.GetComponent<PostProcessVolume>().enabled = CurrentConfiguration.AmbientOcclusion || PlayerPrefs.GetInt("AOOn") > 0;

                GameManager.Instance.MainCamera.GetComponent<PostEffectMask>().enabled = CurrentConfiguration.AmbientOcclusion;

                NGSS_Directional NGSS = GameManager.Instance.DirectionalLight.GetComponent<NGSS_Directional>();
                if (NGSS != null)
                {
                    // The flag is cleared before the new shadow values are written and is set
                    // again only by the coroutine started below.
                    NGSS.NGSS_NO_UPDATE_ON_PLAY = false;
                    NGSS.NGSS_SHADOWS_RESOLUTION = CurrentConfiguration.ShadowResolution;
                    NGSS.NGSS_SAMPLING_FILTER = CurrentConfiguration.ShadowSampling;
                    NGSS.NGSS_SAMPLING_TEST = CurrentConfiguration.ShadowSamplingTest;
                    NGSS.NGSS_SHADOWS_SOFTNESS = CurrentConfiguration.ShadowSoftness;

                    DisableNGSSUpdateOnPlay(NGSS);
                }
            }
            else
            {
                // Only the AR branch touches ARManager, so a normal apply leaves
                // UseLiveReflections as the last AR apply set it.
                ARManager.Instance.UseLiveReflections = CurrentConfiguration.EnvirnomentReflectionsAR;

                QualitySettings.antiAliasing = CurrentConfiguration.AntialiasingAR;
                QualitySettings.shadowCascades = CurrentConfiguration.ShadowCascadesAR;
                GameManager.Instance.DirectionalLight.shadowBias = CurrentConfiguration.ShadowBiasAR;
                GameManager.Instance.DirectionalLight.shadowStrength = CurrentConfiguration.ShadowStrengthAR;

                GameManager.Instance.MainCamera.GetComponent<PostProcessLayer>().enabled = CurrentConfiguration.FXAAAR || PlayerPrefs.GetInt("AOOn") > 0;
                GameManager.Instance.MainCamera.GetComponent<PostProcessVolume>().enabled = CurrentConfiguration.AmbientOcclusionAR || PlayerPrefs.GetInt("AOOn") > 0;

                GameManager.Instance.MainCamera.GetComponent<PostEffectMask>().enabled = CurrentConfiguration.AmbientOcclusionAR;

                NGSS_Directional NGSS;
                if (GameManager.Instance.DirectionalLight.TryGetComponent(out NGSS))
                {
                    NGSS.NGSS_NO_UPDATE_ON_PLAY = false;
                    NGSS.NGSS_SHADOWS_RESOLUTION = CurrentConfiguration.ShadowResolutionAR;
                    NGSS.NGSS_SAMPLING_FILTER = CurrentConfiguration.ShadowSamplingAR;
                    NGSS.NGSS_SAMPLING_TEST = CurrentConfiguration.ShadowSamplingTestAR;
                    NGSS.NGSS_SHADOWS_SOFTNESS = CurrentConfiguration.ShadowSoftnessAR;
                
                    DisableNGSSUpdateOnPlay(NGSS);
                }
            }
        }

        void DisableNGSSUpdateOnPlay(NGSS_Directional ngss)
        {
            // Stopping the earlier coroutine means only the most recent request decides when the
            // flag is set again.
            if (_disableNGSSUpdateCoroutine != null)
            {
                SettingsManager.Instance.StopCoroutine(_disableNGSSUpdateCoroutine);
            }
            _disableNGSSUpdateCoroutine = SettingsManager.Instance.StartCoroutine(CRDisableNGSSUpdateOnPlay(ngss));
        }

        public void RefreshNGSSShaders()
        {
            // Unlike Apply, this does not check for the component, so the directional light must
            // carry an NGSS_Directional.
            NGSS_Directional NGSS = GameManager.Instance.DirectionalLight.GetComponent<NGSS_Directional>();
            NGSS.NGSS_NO_UPDATE_ON_PLAY = false;
            DisableNGSSUpdateOnPlay(NGSS);
        }

        IEnumerator CRDisableNGSSUpdateOnPlay(NGSS_Directional ngss)
        {
            // In Edit view this waits for the jig to load. In View it waits until AR placement is
            // ready, then for five end-of-frame waits. In any other view there is no yield, so the
            // flag is set during the StartCoroutine call itself.
            if (GameManager.Instance.CurrentView == GameManager.AppView.Edit)
            {
                yield return new WaitUntil(() => GameManager.Instance.IsJigLoaded);
            }
            else if (GameManager.Instance.CurrentView == GameManager.AppView.View)
            {
                yield return new WaitUntil(() => ARManager.Instance.ARHitTest.ReadyToPlace);
                for (int i = 0; i < 5; i++)
                {
                    yield return new WaitForEndOfFrame();
                }

            }

            ngss.NGSS_NO_UPDATE_ON_PLAY = true;
        }
    }
}
