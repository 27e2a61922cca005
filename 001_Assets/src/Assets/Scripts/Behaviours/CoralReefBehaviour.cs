/*
 * On devices other than desktop, this behaviour adds an underwater look to a placed jig: the
 * scene's directional light gets a moving cookie and a higher intensity, a fish prefab is shown,
 * and a ground shadow is spawned. OnJigPlaced turns all three on and OnLeftAR turns them off. A
 * reposition request hides the fish and shadow, and OnJigRepositioned shows them again. The fish
 * instance is kept between uses and only toggled, while the shadow instance is destroyed when
 * turned off and made again when turned on.
 */
using QuanoRen.Managers;
using UnityEngine;

namespace QuanoRen.Core.Behaviours
{
    public class CoralReefBehaviour : BehaviourBase
    {
        [Header("Behaviour settings")]
        [SerializeField] Texture _cookie;
        [SerializeField] float _cookieSize;
        [SerializeField] float _lightSpeed;
        [SerializeField] GameObject _groundShadowPrefab;
        [SerializeField] GameObject _causticsLightPrefab;
        [SerializeField] GameObject _fishPrefab;
        [SerializeField] GameObject _clownFishPanelPrefab;
        private GameObject _groundShadowInstance;
        private GameObject _causticsLightInstance;
        private GameObject _clownFishPanelPrefabInstance;
        private GameObject _fishPrefabInstance;
        /// <summary>
        /// Light intensity from before the effect, saved in ToggleLight(true) and put back in
        /// ToggleLight(false). It is only right if each "on" call is followed by an "off" call
        /// before the next "on".
        /// </summary>
        private float _lightIntensity;

        private void ToggleLight(bool on)
        {
            // On desktop the light is never changed, so both the on and off paths are skipped.
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
                return;

            var light = GameManager.Instance.DirectionalLight;

            if (on)
            {
                // The added MoveLight component also marks the effect as applied; the off path
                // uses its presence to know there is something to undo.
                light.gameObject.AddComponent<MoveLight>().speed = _lightSpeed;
                light.cookie = _cookie;
                light.cookieSize = _cookieSize;
                // Read before the intensity is set to 2, so the off path can restore the earlier
                // value, for example 1.2 back from 2.
                _lightIntensity = light.intensity;
                light.intensity = 2f;
            }
            else
            {
                var moveLight = light.gameObject.GetComponent<MoveLight>();
                // With no MoveLight, the effect was not applied or was already removed, so cookie
                // and intensity are left unchanged.
                if (moveLight == null)
                    return;
                Destroy(moveLight);
                light.cookie = null;
                light.cookieSize = 1f;
                light.intensity = _lightIntensity;
            }   
        }

        private void SetShadowActive(bool active)
        {
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
                return;
            
            // With no prefab set, both showing and removing are skipped.
            if (_groundShadowPrefab == null)
                return;
            
            if (active)
            {
                // Guards against a second copy when the shadow is already present.
                if (_groundShadowPrefab != null && _groundShadowInstance == null)
                {
                    if (GameManager.Instance.IsViewer)
                    {
                        _groundShadowInstance = Instantiate(_groundShadowPrefab,
                            GameManager.Instance.RootParent.transform);
                    }
                    else
                    {
                        _groundShadowInstance = Instantiate(_groundShadowPrefab,
                            GameManager.Instance.RootParent.transform);
                    }
                }
            }
            else
            {
                if (_groundShadowInstance != null)
                {
                    Destroy(_groundShadowInstance);
                    // Set to null at once because Destroy takes effect later. The null check above
                    // then sees the shadow as gone and will create a new one.
                    _groundShadowInstance = null;
                }
            }
        }

        private void ToggleFish(bool on)
        {
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
                return;
            
            if (on)
            {
                if (_fishPrefab != null)
                {
                    if (_fishPrefabInstance == null)
                    {
                        // A viewer parents the fish to RootParent's parent; other modes parent it
                        // to CentreLock.
                        if (GameManager.Instance.IsViewer)
                            _fishPrefabInstance =
                                Instantiate(_fishPrefab, GameManager.Instance.RootParent.transform.parent);
                        else
                            _fishPrefabInstance =
                                Instantiate(_fishPrefab, GameManager.Instance.CentreLock.transform);
                    }
                    else
                    {
                        // A fish made earlier is shown again instead of being created anew.
                        _fishPrefabInstance.SetActive(true);
                    }
                }
            }
            else
            {
                if (_fishPrefabInstance != null)
                {
                    // Only hidden, so the same instance comes back on the next "on" call.
                    _fishPrefabInstance.SetActive(false);
                }
            }
        }

        private void ToggleClownFishPanel(bool? on = null)
        {
            
        }

        private void DestroyClownFishPanel()
        {
            
        }
        
        public override void OnJigLoaded()
        {
            
        }

        public override void OnUnloadingJig()
        {
            
        }

        public override void OnEnteredAR()
        {
            
        }

        public override void OnLeftAR()
        {
            // On desktop each toggle would return early anyway, so this skips all three calls.
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
                return;
            
            ToggleLight(false);
            ToggleFish(false);
            SetShadowActive(false);
        }
        
        public override void OnJigPlaced()
        {
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
                return;
            
            // The light is set before the fish and shadow; each of the three toggles works on its
            // own.
            ToggleLight(true);
            ToggleFish(true);
            SetShadowActive(true);
        }

        /// <summary>
        /// Hides the fish and shadow without destroying them, so OnJigRepositioned can show the
        /// same instances. The light effect stays on throughout.
        /// </summary>
        public override void OnRequestedReposition()
        {
            if (_fishPrefabInstance != null)
            {
                _fishPrefabInstance.SetActive(false);
            }

            if (_groundShadowInstance != null)
            {
                _groundShadowInstance.SetActive(false);
            }
        }

        /// <summary>
        /// Shows only instances that still exist; nothing is created here, so an effect that was
        /// never turned on stays off.
        /// </summary>
        public override void OnJigRepositioned()
        {
            if (_fishPrefabInstance != null)
            {
                _fishPrefabInstance.SetActive(true);
            }

            if (_groundShadowInstance != null)
            {
                _groundShadowInstance.SetActive(true);
            }
        }

        public override void OnElementTapped(string elementTargetName)
        {
            
        }
        
        public override void OnStageChanged(int targetStageIndex)
        {
            
        }
    }
}
