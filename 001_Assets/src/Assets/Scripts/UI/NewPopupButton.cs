/*
 * Describes one button of a V2 popup: its label, click action, primary or secondary look, and
 * optional icon and custom colours. The constructors only store these settings. InitPanelButton
 * then binds them to a concrete SimpleButton, replaces its click listeners, and applies label,
 * style, icon and colours. It must run before SetState, because SetState uses the button and its
 * PopupButtonRefs, which are only assigned there. ButtonStateLabels can swap the label text as the
 * button's selection state changes.
 */
using SVGImporter;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class NewPopupButton
    {
        /// <summary>
        /// Optional per-state labels read by SetState; a state with no entry keeps the current
        /// label.
        /// </summary>
        public Dictionary<SelectableStateTransition.SelectionState, string> ButtonStateLabels;
        private SimpleButton PanelButton;

        private PopupPanelControllerV2 PopupPanel;

        public bool IsPrimary { get; private set; }
        public SVGAsset Icon { get; private set; }
        private string Label;
        private Action Action;
        private Color Colour;
        private Color TextColour;
        /// <summary>
        /// Color is a struct, so these flags are what tell "no custom colour" apart from the
        /// default value.
        /// </summary>
        private bool HasSetColour;
        private bool HasSetTextColour;
        private PopupButtonRefs _popupButtonRefs;

        public NewPopupButton(string label, Action action = null, bool isPrimary = true, SVGAsset buttonIcon = null)
        {
            Label = label;
            Action = action;
            IsPrimary = isPrimary;
            Icon = buttonIcon;
        }

        public NewPopupButton(string label, Color colour, Action action = null, bool isPrimary = true, SVGAsset buttonIcon = null)
        {
            Label = label;
            Action = action;

            IsPrimary = isPrimary;
            Colour = colour;
            Icon = buttonIcon;
            HasSetColour = true;
        }

        public NewPopupButton(string label, Color colour, Color textColour, Action action = null, bool isPrimary = true, SVGAsset buttonIcon = null)
        {
            Label = label;
            Action = action;

            IsPrimary = isPrimary;
            Colour = colour;
            TextColour = textColour;
            Icon = buttonIcon;
            HasSetColour = true;
            HasSetTextColour = true;
        }

        public void InitPanelButton(PopupPanelControllerV2 popupPanel, SimpleButton panelButton, bool hidePanelOnClick = true)
        {
            PopupPanel = popupPanel;
            PanelButton = panelButton;

            // The button's object must carry a PopupButtonRefs component; every later step goes
            // through it.
            _popupButtonRefs = PanelButton.GetComponent<PopupButtonRefs>();

            // Override button label in base SimpleButton
            PanelButton.gameObject.SetActive(true);
            // Clearing listeners means a reused button does not keep firing actions from earlier
            // popups.
            PanelButton.onClick.RemoveAllListeners();

            _popupButtonRefs.SetButtonLabel(Label);

            if (IsPrimary)
            {
                _popupButtonRefs.SetButtonStyle(PopupButtonStyle.Primary);
            }

            // The caller's action runs before the panel hides; passing hidePanelOnClick as false
            // keeps the popup open.
            PanelButton.onClick.AddListener(() =>
            {
                Action?.Invoke();
                
                if (PopupPanel != null && hidePanelOnClick)
                {
                    PopupPanel.Hide();
                }
            });

            SetPanelButtonIcon(Icon);
            SetColour(IsPrimary);
        }

        private void SetPanelButtonIcon(SVGAsset imageToSet = null)
        {
            _popupButtonRefs.SetButtonIcon(imageToSet);
        }

        /// <summary>
        /// Primary buttons get a fully opaque normal colour and a white label. Secondary buttons
        /// get alpha 0, so the border carries the look. The theme is applied next, and custom
        /// colours last.
        /// </summary>
        private void SetColour(bool isPrimary)
        {
            if (isPrimary)
            {
                var colours = PanelButton.colors;
                var color = colours.normalColor;
                color.a = 1;
                colours.normalColor = color;
                PanelButton.colors = colours;

                _popupButtonRefs.SetButtonLabelColor(Color.white);
                _popupButtonRefs.SetButtonBorder(false);
            }
            else
            {
                var colors = PanelButton.colors;
                var color = colors.normalColor;
                color.a = 0;
                colors.normalColor = color;
                PanelButton.colors = colors;

                _popupButtonRefs.SetButtonBorder(true);
            }

            if (JigUIStyle.Current != null)
            {
                _popupButtonRefs.ApplyTheme(JigUIStyle.Current);
            }
            else
            {
                _popupButtonRefs.ApplyTheme(JigUIStyle.Default);
            }

            if (HasSetColour)
            {
                // A custom colour replaces the alpha-adjusted normal colour entirely, so its own
                // alpha applies even to secondary buttons.
                var customColours = PanelButton.colors;
                customColours.normalColor = Colour;
                PanelButton.colors = customColours;
            }

            if (HasSetTextColour)
            {
                _popupButtonRefs.SetButtonLabelColor(TextColour);
            }
        }

        // Overrides states from SimpleButton
        public void SetState(SelectableStateTransition.SelectionState state, bool instant = false)
        {
            // The label changes only when a mapping exists for this state; the visual state change
            // below happens either way.
            if (ButtonStateLabels != null && ButtonStateLabels.ContainsKey(state))
            {
                _popupButtonRefs.SetButtonLabel(ButtonStateLabels[state]);
            }

            PanelButton.SetState(state, instant);
        }
    }
}
