/*
 * Extends the Unity Toggle so that each ToggleStateTransition under it, inactive ones included,
 * follows its on, off, disabled and hover state, and adds a long-press gesture. Value changes,
 * Selectable state transitions and pointer enter and exit all go through SetAllTargetsState, which
 * forces Disabled whenever the toggle is not interactable. A left-button press schedules
 * InvokeLongPress, and releasing or leaving first cancels it. When it does fire, the toggle flips
 * once and the click that follows the release is swallowed.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
    public class SimpleToggleV2 : UnityEngine.UI.Toggle, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Raised with true when a press is held for the long-press delay, just before the toggle
        /// flips.
        /// </summary>
        public UnityEngine.UI.Toggle.ToggleEvent OnLongPressed = new UnityEngine.UI.Toggle.ToggleEvent();

        private ToggleStateTransition[] _targets;
        private bool _hasLongPressed;

        protected override void Awake()
        {
            base.Awake();
            _targets = GetComponentsInChildren<ToggleStateTransition>(true);
            onValueChanged.AddListener(OnValueChanged);
        }

        public void SetIsOnWithoutNotify(bool value){
            base.SetIsOnWithoutNotify(value);
            // The base call skips onValueChanged, so the targets are updated here directly to keep
            // the visuals in step with the new value.
            OnValueChanged(value);
        }

        void SetAllTargetsState(ToggleStateTransition.State state, bool instant){
            if (_targets == null || _targets.Length == 0) return;
            ToggleStateTransition.State transitionState = interactable ? state : ToggleStateTransition.State.Disabled;
            foreach (var target in _targets)
            {
                if (target != null && target.enabled)
                {
                    target.DoStateTransition(transitionState, instant);
                }
            }
        }

        void OnValueChanged(bool isOn){
            var state = isOn ? ToggleStateTransition.State.On : ToggleStateTransition.State.Off;
            SetAllTargetsState(state, false);
        }

        protected override void DoStateTransition(SelectionState state, bool instant){
            if (state == SelectionState.Disabled)
                SetAllTargetsState(ToggleStateTransition.State.Disabled, instant);
            else
                SetAllTargetsState(isOn ? ToggleStateTransition.State.On : ToggleStateTransition.State.Off, instant);

            base.DoStateTransition(state, instant);
        }

        public override void OnPointerClick(PointerEventData eventData){
            if (_hasLongPressed) return;
            base.OnPointerClick(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData){
            base.OnPointerEnter(eventData);
            
            if (!interactable || isOn) return;
            // This runs after base.OnPointerEnter, whose state transition sets the targets to On
            // or Off. In the other order that transition would overwrite the highlight.
            SetAllTargetsState(ToggleStateTransition.State.Highlighted, false);
        }

        public void OnPointerDown(PointerEventData eventData){
            if (eventData.button != PointerEventData.InputButton.Left){
                return;
            }
            // Cleared on each new press so that a long press from an earlier gesture does not
            // block this press's click.
            _hasLongPressed = false;
            Invoke( nameof( InvokeLongPress ), GlobalSettings.LongPressDuration );
        }

        public override void OnPointerUp(PointerEventData eventData) {
            base.OnPointerUp(eventData);
            
            CancelInvoke( nameof( InvokeLongPress ) );
        }

        public override void OnPointerExit(PointerEventData eventData){
            _hasLongPressed = false;
            base.OnPointerExit(eventData);
            
            CancelInvoke( nameof( InvokeLongPress ) );
            SetAllTargetsState(isOn ? ToggleStateTransition.State.On : ToggleStateTransition.State.Off, false);
        }

        private void InvokeLongPress(){
            _hasLongPressed = true;
            OnLongPressed?.Invoke(true);
            // OnSubmit flips isOn as a click would. The click that arrives on release is then
            // dropped by OnPointerClick because _hasLongPressed is set.
            OnSubmit(null);
        }
    }
}
