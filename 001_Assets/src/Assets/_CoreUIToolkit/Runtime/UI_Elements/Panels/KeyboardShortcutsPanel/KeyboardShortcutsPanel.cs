/*
 * Builds a modal that lists the shortcut columns from KeyboardShortcutData and shows or hides it
 * through a JigPopupTransition over an overlay and a card. The constructor looks up the UXML
 * elements, wires the optional close button, help link, backdrop click and detach handling, then
 * fills the columns once. Show and Hide check the transition and the shown state first. AnimateIn,
 * AnimateOut and OnHide are the JigPanel overrides that run the transition and restore the hidden,
 * click-through state.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Modal listing the desktop application's keyboard shortcuts, opened from the info menu.
    /// </summary>
    public class KeyboardShortcutsPanel : JigPanel
    {
        private const string USS_COLUMN = "keyboard-shortcuts-column";
        private const string USS_COLUMN_SPACED = "keyboard-shortcuts-column--spaced";
        private const string USS_COLUMN_HEADING = "keyboard-shortcuts-column-heading";
        private const string USS_HEADING_TEXT = "text-body-small-semibold";
        private const string USS_ITEM_SPACED = "keyboard-shortcuts-item--spaced";

        private const string LINK_TEXT = "Learn more";

        private readonly VisualElement _overlay;
        private readonly VisualElement _columns;
        private readonly JigPopupTransition _transition;

        public KeyboardShortcutsPanel(VisualTreeAsset keyboardShortcutsUXML) : base(keyboardShortcutsUXML)
        {
            _overlay = this.Q<VisualElement>("Overlay");
            VisualElement card = this.Q<VisualElement>("CardShadow");
            _columns = this.Q<VisualElement>("Columns");
            JigIconButton closeButton = this.Q<JigIconButton>("CloseButton");
            JigLink viewInWebLink = this.Q<JigLink>("ViewInWebLink");

            if (_overlay == null || card == null || _columns == null)
            {
                Debug.LogError("KeyboardShortcutsPanel: Required elements not found in UXML");
                // Returning here skips all wiring and leaves _transition null, so Show and Hide
                // become no-ops and the panel can never appear.
                return;
            }

            _transition = new JigPopupTransition(_overlay, card);

            if (closeButton != null)
            {
                closeButton.clicked += () => Hide();
            }

            if (viewInWebLink != null)
            {
                viewInWebLink.Size = JigLink.LinkSize.Small;
                viewInWebLink.Text = LINK_TEXT;
                viewInWebLink.ShowIcon = true;
                // Opens the help-center page for keyboard shortcuts.
                viewInWebLink.clicked += () => OpenUrlWrapper.OpenUrl("https://www.maker.example/help-center/keyboard-shortcuts");
            }

            BuildColumns();

            _overlay.RegisterCallback<ClickEvent>(evt =>
            {
                // Only clicks whose target is the overlay itself hide the panel; clicks on the
                // card or its children have a different target and are ignored.
                if (evt.target == _overlay)
                {
                    Hide();
                }
            });

            // Detaching forces an immediate hide, so a running animation is cut short instead of
            // being left pending.
            RegisterCallback<DetachFromPanelEvent>(_ => Hide(true));

            this.StretchToParentSize();
            // The full-size root ignores picking while hidden so it does not block clicks on the
            // UI beneath it; Show switches it to Position.
            pickingMode = PickingMode.Ignore;
        }

        public void Show()
        {
            if (_transition == null || IsShown)
            {
                return;
            }

            // Re-showing during a hide animation would otherwise resume the leftover hide
            _transition.Cancel();

            pickingMode = PickingMode.Position;
            _overlay.style.display = DisplayStyle.Flex;
            base.Show();

            // Moves the panel last among its siblings so it draws over them.
            BringToFront();
        }

        public void Hide(bool immediate = false)
        {
            // Returns when already hidden, unless an immediate hide arrives while the transition
            // is still running; in that case, as on detach, the call still reaches base.Hide(true)
            // while a hide animation is in flight.
            if (_transition == null || (!IsShown && !(immediate && _transition.IsRunning)))
            {
                return;
            }

            // Whatever the transition is running is cancelled before handing over to the base
            // hide.
            _transition.Cancel();
            base.Hide(immediate);
        }

        /// <summary>
        /// Keys are chosen once, when the panel is constructed.
        /// </summary>
        private void BuildColumns()
        {
            // Example: on Windows the Redo row gets Ctrl, Shift, Z, and on a Mac player or the Mac
            // editor it gets ⌘, ⇧, Z.
            bool isMac = KeyboardShortcutData.UseMacKeys;

            for (int c = 0; c < KeyboardShortcutData.COLUMNS.Length; c++)
            {
                ShortcutColumn column = KeyboardShortcutData.COLUMNS[c];

                var columnElement = new VisualElement { pickingMode = PickingMode.Ignore };
                columnElement.AddToClassList(USS_COLUMN);
                // Every column except the first gets the spacing class, so the gap appears only
                // between columns; items use the same rule below.
                if (c > 0)
                {
                    columnElement.AddToClassList(USS_COLUMN_SPACED);
                }

                var heading = new Label(column.Heading) { pickingMode = PickingMode.Ignore };
                heading.AddToClassList(USS_HEADING_TEXT);
                heading.AddToClassList(USS_COLUMN_HEADING);
                columnElement.Add(heading);

                for (int i = 0; i < column.Entries.Length; i++)
                {
                    ShortcutEntry entry = column.Entries[i];

                    var item = new JigShortcutItem { Text = entry.Label };
                    item.SetKeys(entry.KeysFor(isMac));
                    // The icon class from the data is applied as a USS class on the item.
                    item.AddToClassList(entry.IconClass);
                    if (i > 0)
                    {
                        item.AddToClassList(USS_ITEM_SPACED);
                    }
                    columnElement.Add(item);
                }

                _columns.Add(columnElement);
            }
        }

        protected override void AnimateIn()
        {
            // Skipped when a hide was cancelled before it ever started: resuming it here
            // would run it to the end and fire onComplete's OnHide mid-show.
            if (IsShown)
            {
                _transition.Show();
            }
        }

        protected override void AnimateOut(Action onComplete)
        {
            // The transition calls onComplete when its hide animation finishes.
            _transition.Hide(onComplete);
        }

        protected override void OnHide()
        {
            // Collapsing the overlay and ignoring picking again returns the panel to the
            // click-through hidden state the constructor set up.
            _overlay.style.display = DisplayStyle.None;
            pickingMode = PickingMode.Ignore;
        }
    }
}
