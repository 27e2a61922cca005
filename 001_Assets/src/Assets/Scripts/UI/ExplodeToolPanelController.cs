/*
 * Runs the explode tool panel, which lets the user spread the selected jig elements apart in one
 * of three modes: from the centre, along one chosen axis, or into a grid. Each mode's toggle
 * handler passes a factory to one shared apply routine. That routine builds one effect for each
 * selected element that is not a single-object model and records it in a dictionary keyed by
 * element. The slider handler, the reset path and the re-selection check all read that dictionary.
 * Selection events reset the controls, then restore the centre switch and slider for any element
 * that is already exploded.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class ExplodeToolPanelController : JigResizingPanel
    {
        /// <summary>
        /// Builds the effect for one element, so the same apply routine serves the centre, axis and
        /// grid modes.
        /// </summary>
        private delegate ExplodeEffect GetExplodeEffect(JigElement element);
        
        [Header("Settings")] 
        [SerializeField] private float _defaultSliderNormalizedSetting = 0.5f;
        
        [Header("Explode Tool Setup")]
        [SerializeField] private Switch _explodeCentreSwitch;
        [Space]
        [SerializeField] private Switch _explodeOnAxisSwitch;
        [SerializeField] private RectTransform _explodeAxisSwitchesPanel;
        [SerializeField] private Switch _axisSelectXSwitch;
        [SerializeField] private Switch _axisSelectYSwitch;
        [SerializeField] private Switch _axisSelectZSwitch;
        [Space]
        [SerializeField] private Switch _explodeGridSwitch;
        [Space]
        [SerializeField] private Slider _explodeValueSlider;
        
        /// <summary>
        /// Holds the live effect for each exploded element. An element has an entry only while it
        /// is exploded, and the slider and reset paths act only on elements found here.
        /// </summary>
        private Dictionary<JigElement, ExplodeEffect> _explodeEffects = new Dictionary<JigElement, ExplodeEffect>();

        private void OnEnable()
        {
            base.OnEnable();
            
            ResetUI();
            
            EventManager.StartListening(Events.ElementSelected, OnElementSelected);
            EventManager.StartListening(Events.ElementUnSelected, OnElementUnselected);
        }

        private void OnDisable()
        {
            base.OnDisable();
            
            // Only forgets the effects. ResetExplodedJig is not called on them here, unlike in
            // ResetSelectedExplode.
            _explodeEffects.Clear();
            
            EventManager.StopListening(Events.ElementSelected, OnElementSelected);
            EventManager.StopListening(Events.ElementUnSelected, OnElementUnselected);
        }

        private void OnElementSelected(object arg1, object arg2)
        {
            ResetUI();
            // Runs after ResetUI, so the centre switch and slider come back on only if a selected
            // element already has an effect.
            CheckForExplodedCentreSettings(JigSingleton<SelectionManager>.Instance.SelectedJigElements);
        }
        
        private void OnElementUnselected(object arg1, object arg2)
        {
            ResetUI();
        }

        private void ResetUI()
        {
            // Sets the slider without raising its change event, so resetting does not re-explode
            // the selected elements.
            _explodeValueSlider.SetValueWithoutNotify(_defaultSliderNormalizedSetting * _explodeValueSlider.maxValue);
            _explodeCentreSwitch.SetIsOn(false, false, false);
            _explodeValueSlider.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// When value is true and a factory is given, this replaces each selected element's effect
        /// with a new one at the current slider value. Any other call undoes the effects of the
        /// current selection.
        /// </summary>
        private void ApplyExplodeJigEffect(bool value, GetExplodeEffect getExplodeEffectAction = null)
        {
            if (value && getExplodeEffectAction != null)
            {
                // Turns off the multi-select pivot controller while parts are moving. The reset
                // callbacks turn it back on.
                UpdateMultiSelectPivotScript(false);
                
                foreach (var je in JigSingleton<SelectionManager>.Instance.SelectedJigElements)
                {
                    // Single-object models have no parts to spread, so they get no effect.
                    if (!je.IsSingleObjectModel())
                    {
                        if (_explodeEffects.ContainsKey(je))
                        {
                            var oldExplode = _explodeEffects[je];
                            // The old effect is disabled, destroyed and removed from the
                            // dictionary only inside the callback, once its reset has finished.
                            oldExplode.ResetExplodedJig(false, () =>
                            {
                                oldExplode.EnableExplode(false);
                                UpdateMultiSelectPivotScript(true);
                                oldExplode.Destroy();
                                _explodeEffects.Remove(je);
                            });
                        }
                        
                        var newExplode = getExplodeEffectAction.Invoke(je);
                        newExplode.EnableExplode(true);
                        newExplode.ExplodeJig(_explodeValueSlider.value, 0.8f);
                        _explodeEffects.Add(je, newExplode);
                    }
                }
            }
            else
            {
                ResetSelectedExplode();
            }
        }

        private void ResetSelectedExplode()
        {
            foreach (var je in JigSingleton<SelectionManager>.Instance.SelectedJigElements)
            {
                if (_explodeEffects.ContainsKey(je))
                {
                    var explode = _explodeEffects[je];
                    explode.ResetExplodedJig(false, () =>
                    {
                        explode.EnableExplode(false);
                        UpdateMultiSelectPivotScript(true);
                        explode.Destroy();
                        _explodeEffects.Remove(je);
                    });
                }
            }
        }

        /// <summary>
        /// If several elements are selected, the switch's Interactable state follows whichever
        /// element is last in the list.
        /// </summary>
        private void CheckForExplodedCentreSettings(List<JigElement> selectedElements)
        {
            foreach (var je in selectedElements)
            {
                if (je.IsSingleObjectModel())
                {
                    _explodeCentreSwitch.Interactable = false;
                }
                else
                {
                    _explodeCentreSwitch.Interactable = true;
                    
                    if (_explodeEffects.ContainsKey(je))
                    {
                        _explodeCentreSwitch.SetIsOn(true, false, false);
                        _explodeValueSlider.gameObject.SetActive(true);
                        // Moves the slider to the stored explode amount without notifying, so
                        // showing the amount does not change it.
                        _explodeValueSlider.SetValueWithoutNotify(_explodeEffects[je].ExplodedValue);
                    }
                }
            }
        }

        public void OnExplodeCentreToggleChanged(bool value)
        {
            _explodeValueSlider.gameObject.SetActive(value);

            if (value)
            {
                // The centre mode hides the axis and grid toggles while it is on, so only one mode
                // can be chosen at a time.
                _explodeOnAxisSwitch.gameObject.SetActive(false);
                _explodeGridSwitch.gameObject.SetActive(false);
                ApplyExplodeJigEffect(true, jigElement => new ExplodeJigFromCentre(jigElement));
            }
            else
            {
                ApplyExplodeJigEffect(false);
                _explodeOnAxisSwitch.gameObject.SetActive(true);
                _explodeGridSwitch.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Turning the axis mode on only shows the X, Y and Z switches. No effect starts until one
        /// of them is switched on.
        /// </summary>
        public void OnExplodeAxisToggleChanged(bool value)
        {
            _explodeAxisSwitchesPanel.gameObject.SetActive(value);
            _explodeValueSlider.gameObject.SetActive(value);
            
            _explodeCentreSwitch.gameObject.SetActive(!value);
            _explodeGridSwitch.gameObject.SetActive(!value);

            // Turning the axis mode off undoes any axis effect on the current selection.
            if(!value)
                ResetSelectedExplode();
        }

        private void ApplyExplodeAlongAxisEffect()
        {
            // Builds a unit vector from the axis switches. With only Y on, the vector is (0,1,0).
            ApplyExplodeJigEffect(true, je => new ExplodeJigAlongAxis(je,
                new Vector3(_axisSelectXSwitch.IsOn ? 1 : 0, _axisSelectYSwitch.IsOn ? 1 : 0, _axisSelectZSwitch.IsOn ? 1 : 0))); 
        }
        
        public void OnAxisExplodeXChanged(bool value)
        {
            if (value)
            {
                // Clears the other two axis switches so that only one axis is active. SetIsOn is
                // called with the same flags as in ResetUI.
                _axisSelectYSwitch.SetIsOn(false, false, false);
                _axisSelectZSwitch.SetIsOn(false, false, false);
                ApplyExplodeAlongAxisEffect();
            }
            else
            {
                ApplyExplodeJigEffect(false);
            }
        }

        public void OnAxisExplodeYChanged(bool value)
        {
            if (value)
            {
                _axisSelectXSwitch.SetIsOn(false, false, false);
                _axisSelectZSwitch.SetIsOn(false, false, false);
                ApplyExplodeAlongAxisEffect();
            }
            else
            {
                ApplyExplodeJigEffect(false);
            }
        }

        public void OnAxisExplodeZChanged(bool value)
        {
            if (value)
            {
                _axisSelectXSwitch.SetIsOn(false, false, false);
                _axisSelectYSwitch.SetIsOn(false, false, false);
                ApplyExplodeAlongAxisEffect();
            }
            else
            {
                ApplyExplodeJigEffect(false);
            }
        }

        public void OnGridExplodeToggleChanged(bool value)
        {
            _explodeValueSlider.gameObject.SetActive(value);
            // The grid mode hides the centre and axis toggles while it is on.
            _explodeCentreSwitch.gameObject.SetActive(!value);
            _explodeOnAxisSwitch.gameObject.SetActive(!value);
            
            if (value)
            {
                ApplyExplodeJigEffect(true, je => new ExplodeJigIntoGrid(je, false));    
            }
            else
            {
                ApplyExplodeJigEffect(false);
            }
        }

        /// <summary>
        /// Moves every selected element that has an effect to the new amount. Selected elements
        /// without an effect are skipped.
        /// </summary>
        public void OnExplodeCentreSliderValueChanged(float value)
        {
            foreach (var je in JigSingleton<SelectionManager>.Instance.SelectedJigElements)
            {
                if(_explodeEffects.ContainsKey(je))
                    _explodeEffects[je].ExplodeJig(value);
            }
        }

        /// <summary>
        /// Does nothing when there is no multi-select pivot, or when the pivot has no
        /// MultiSelectPivotController.
        /// </summary>
        private void UpdateMultiSelectPivotScript(bool state)
        {
            if (JigSingleton<SelectionManager>.Instance.MultiSelectPivot != null)
            {
                var mp = JigSingleton<SelectionManager>.Instance.MultiSelectPivot.GetComponent<MultiSelectPivotController>();
                if (mp != null)
                {
                    mp.enabled = state;
                }
            }
        }
    }
}
