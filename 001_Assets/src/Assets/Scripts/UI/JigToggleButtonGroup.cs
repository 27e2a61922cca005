/*
 * Keeps a list of JigToggleButtons that work as one set, and every change to the list also sets or
 * clears the button's Group field so both sides agree. Buttons call DeselectAll or
 * DeselectUniselectable on their group just before they turn on, which gives single selection and
 * mixed selection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.UI
{
    public class JigToggleButtonGroup : MonoBehaviour
    {
        #region Public Types

        #endregion

        #region Private Members
        
        private List<JigToggleButtons> _buttons = new List<JigToggleButtons>();
        
        #endregion

        #region Public Members
        
        public List<JigToggleButtons> Buttons
        {
            get { return _buttons; }
        }

        #endregion

        #region Unity events

        #endregion

        #region Private methods


        #endregion

        #region Public Methods

        public void AddButton(JigToggleButtons button)
        {
            // The Contains check stops a button from being listed twice, so adding it again does
            // nothing.
            if (_buttons.Contains(button) == false)
            {
                _buttons.Add(button);
                button.Group = this;
            }
        }

        public void RemoveButton(JigToggleButtons button)
        {
            if (_buttons.Contains(button))
            {
                button.Group = null;
                _buttons.Remove(button);
            }
        }

        public void Clear(List<JigToggleButtons> excludedButtons = null)
        {
            if (_buttons != null && _buttons.Count > 0)
            {
                // Loops over a copy because matching buttons are removed from _buttons inside the
                // loop; buttons in excludedButtons stay in the group.
                var buttonList = new List<JigToggleButtons>(_buttons);
                foreach (var button in buttonList)
                {
                    if (excludedButtons == null || excludedButtons.Contains(button) == false)
                    {
                        button.Group = null;
                        _buttons.Remove(button);
                    }
                }
            }
        }

        public void DeselectAll(bool invokeAction = true)
        {
            if (_buttons.Count < 1) return;
            for (int i = 0; i < _buttons.Count; i++)
            {
                // Deselect skips buttons that are already off or not interactable, so a disabled
                // button that is on stays on.
                _buttons[i].Deselect(invokeAction);
            }
        }

        public void DeselectUniselectable()
        {
            if (_buttons.Count < 1) return;
            for (int i = 0; i < _buttons.Count; i++)
            {
                // Only single-select buttons are cleared, so multi-select buttons keep their state
                // when another button turns on.
                if (_buttons[i].MultiSelection == false)
                    _buttons[i].Deselect();
            }
        }

        #endregion
    }
}
