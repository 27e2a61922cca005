/*
 * Builds and drives the runtime UI Toolkit layer. Awake scales the main panel and registers its
 * document. Start fills a root element, attaches it and wraps it in a layer service, then adds
 * each panel whose template is assigned; the navigation bar and advanced tools each get a
 * UIDocument of their own on a new GameObject. The _documents list, filled in that order, is what
 * pointer hit testing and focus lookup walk. Update closes the context menu on a left click
 * outside it, and on a right click it looks for an IContextMenu through a uGUI raycast or else a
 * physics raycast. Every popup helper goes through one shared PopupMediaPanel and logs a warning
 * instead when that panel was never built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Owns the UI Toolkit <see cref="UIDocument"/> (the top-left context menu, the popup media
    /// panel, the keyboard shortcuts sheet, the model optimization modal and the JIG settings
    /// panel), the enter-AR fanfare and the on-screen UI helpers.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class UIManager : JigSingleton<UIManager>
    {
        /// <summary>
        /// Volume given to the AudioSource when PlayEnterARSound first creates it; every later play
        /// reuses that source at this level.
        /// </summary>
        private const float ENTER_AR_VOLUME = 0.358f;

        /// <summary>
        /// Templates for the panels built in Start. The popup, shortcuts, optimization and settings
        /// templates are each checked for null, and a missing one leaves its panel null, which the
        /// public helpers test before use.
        /// </summary>
        [SerializeField] private VisualTreeAsset _contextMenuUXML;
        [SerializeField] private VisualTreeAsset _contextMenuItemUXML;
        [SerializeField] private VisualTreeAsset _popupMediaUXML;
        [SerializeField] private VisualTreeAsset _keyboardShortcutsUXML;
        [SerializeField] private VisualTreeAsset _modelOptimizationModalUXML;
        [SerializeField] private VisualTreeAsset _modelOptimizationHintUXML;
        [SerializeField] private VisualTreeAsset _jigSettingsUXML;
        [SerializeField] private VisualTreeAsset _jigSettingsHintUXML;
        [Header("Navigation bar"), SerializeField] private VisualTreeAsset _navigationBarUXML;
        [SerializeField] private PanelSettings _navigationBarPanelSettings;
        /// <summary>
        /// Handed to the NavigationBarPanel constructor; only used when the navigation bar is
        /// built.
        /// </summary>
        [SerializeField] private QuanoRen.UI.TextureUploadPopupController _textureUploadPopupPrefab;
        [SerializeField] private AudioClip _enterARSound;
        /// <summary>
        /// When false, AdvancedTools returns null and Start neither builds the advanced tools
        /// document nor logs the missing-asset error.
        /// </summary>
        [Header("Advanced tools panel"), SerializeField] private bool _useUIToolkitAdvancedTools = true;
        [SerializeField] private VisualTreeAsset _advancedToolsUXML;
        [SerializeField] private PanelSettings _advancedToolsPanelSettings;
        /// <summary>
        /// Must be assigned and report IsAssigned, or AdvancedTools returns null.
        /// </summary>
        [SerializeField] private MaterialRowTemplates _materialRowTemplates;
        [Space, SerializeField] private UIToolkitIcons _icons;
        [SerializeField] private PanelSettings _panelSettings;
        /// <summary>
        /// ConfigureScale writes _uiScale (desktop) or _uiScaleMobile into each PanelSettings, and
        /// _referenceResolution becomes their reference resolution; PanelToMainCanvasUnits reuses
        /// all three.
        /// </summary>
        [SerializeField] private float _uiScale = 1f;
        [SerializeField] private float _uiScaleMobile = 2f;
        [SerializeField] private Vector2Int _referenceResolution = new(2048, 1536);

        private UIDocument _uiDocument;
        private VisualElement _root;
        /// <summary>
        /// Holds the HUD document first, then one entry per CreateDocument call; hit testing and
        /// focus lookup walk it in this order.
        /// </summary>
        private readonly List<UIDocument> _documents = new();
        /// <summary>
        /// Pairs each registered document with the element attached to its root.
        /// </summary>
        private readonly List<(UIDocument, VisualElement)> _documentContents = new();
        /// <summary>
        /// Null until Start runs, so IsPopupVisible reads false and HintLayer returns null before
        /// then.
        /// </summary>
        private UILayerService _layerService;
        private ContextMenuPanel _contextMenuPanel;
        private PopupMediaPanel _popupMediaPanel;
        private KeyboardShortcutsPanel _keyboardShortcutsPanel;
        private ModelOptimizationModalPanel _modelOptimizationModalPanel;
        private JigSettingsPanel _jigSettingsPanel;
        private NavigationBarPanel _navigationBarPanel;
        private AdvancedToolsPanel _advancedToolsPanel;
        /// <summary>
        /// Created lazily by PlayEnterARSound on this GameObject and reused afterwards.
        /// </summary>
        private AudioSource _enterARAudio;

        public Vector2 ScreenSize => new(_uiDocument.rootVisualElement.resolvedStyle.width,
            _uiDocument.rootVisualElement.resolvedStyle.height);

        public PopupMediaPanel PopupMedia => _popupMediaPanel;

        /// <summary>
        /// True only once Start has built the layers, the Popups layer is attached to a panel, and
        /// at least one child's inline display is not None; style.display reads the inline value,
        /// so a child hidden only by a stylesheet still counts as visible.
        /// </summary>
        public bool IsPopupVisible => _layerService?.GetLayer(UILayer.Popups) is { panel: not null } popups
                                      && popups.Children().Any(child => child.style.display.value != DisplayStyle.None);

        // Hit testing for the UI are (replacement for uGUI's IsPointerOverGameObject, which
        // doesn't see UI Toolkit). Checks every document, not just the HUD one - e.g. the
        // advanced tools panel.
        public bool IsPointerOverContent(Vector2 screenPosition)
        {
            // takes uGUI-style screen coordinates - top left origin - like IsPointerOverGameObject; flip them for RuntimePanelUtils
            screenPosition.y = Screen.height - screenPosition.y;

            // The first document that reports a hit wins; destroyed documents compare equal to
            // null under Unity's overloaded operator and are skipped.
            foreach (var document in _documents)
            {
                if (document != null && IsPointerOverContent(document.rootVisualElement, screenPosition)) return true;
            }

            return false;
        }

        private static bool IsPointerOverContent(VisualElement root, Vector2 topLeftScreenPosition)
        {
            // A root that is not attached to a panel cannot be hit.
            if (root?.panel == null) return false;

            // Converts the screen point into the panel's coordinate space, which is what Pick
            // expects.
            var panelPosition = RuntimePanelUtils.ScreenToPanel(root.panel, topLeftScreenPosition);
            var picked = root.panel.Pick(panelPosition);
            // A pick that lands on the root itself does not count, so an empty full-screen root
            // never blocks input. Contains keeps the hit inside this document's tree, because
            // documents that use the same PanelSettings share one panel.
            return picked != null && picked != root && root.Contains(picked);
        }

        public ModelOptimizationModalPanel ModelOptimizationModal => _modelOptimizationModalPanel;
        public JigSettingsPanel JigSettings => _jigSettingsPanel;
        public NavigationBarPanel NavigationBar => _navigationBarPanel;
        public AdvancedToolsPanel AdvancedTools
        {
            get
            {
                // Every required asset has to be present; otherwise callers get null and must
                // handle it.
                if (!_useUIToolkitAdvancedTools || _advancedToolsUXML == null || _advancedToolsPanelSettings == null
                                                || _materialRowTemplates == null || !_materialRowTemplates.IsAssigned)
                {
                    return null;
                }

                // Built on the first successful get and cached, so Start and later callers share
                // one instance. A null result is never cached, so the checks run again on each
                // access.
                return _advancedToolsPanel ??= new AdvancedToolsPanel(_advancedToolsUXML, _jigSettingsHintUXML,
                                                                      _materialRowTemplates);
            }
        }

        /// <summary>
        /// Device-width panel units -> main-canvas world units along the panel screen's horizontal
        /// resolution.
        /// </summary>
        public float PanelToMainCanvasUnits(float panelWidth)
        {
            // Reference width in panel units at the active scale: 2048 / 1 = 2048 on desktop, 2048
            // / 2 = 1024 on mobile. If MainCanvasWidth were 1920, a 512-unit panel width would map
            // to 512 / 2048 * 1920 = 480 on desktop and 960 on mobile.
            var referenceWidth = _referenceResolution.x / (GameManager.Instance.IsMobile ? _uiScaleMobile : _uiScale);
            return panelWidth / referenceWidth * UIController.MainCanvasWidth;
        }
        /// <summary>
        /// The Base layer, which also hosts the settings panel; null before Start.
        /// </summary>
        public VisualElement HintLayer => _layerService?.GetLayer(UILayer.Base);
        public UIToolkitIcons Icons => _icons;

        /// <summary>The focused element hosted by one of the manager's documents, if any.</summary>
        public VisualElement FocusedElement
        {
            get
            {
                // Returns the first focused element found in list order, so the HUD document takes
                // precedence when several documents hold focus.
                foreach (var document in _documents)
                {
                    if (document == null) continue;

                    if (document.rootVisualElement?.focusController?.focusedElement is VisualElement focusedElement)
                    {
                        return focusedElement;
                    }
                }

                return null;
            }
        }

        public override void Awake()
        {
            base.Awake();
            _uiDocument = GetComponent<UIDocument>();
            // Without a UIDocument the component disables itself, and the enabled checks in Start
            // and Update then make both return early.
            if (_uiDocument == null)
            {
                Debug.LogError("UIManager: UIDocument not found..");
                enabled = false;
                return;
            }

            // Created here so Start's guard can test it; it is only attached to the document in
            // Start.
            _root = new VisualElement
            {
                name = "UIManager-content"
            };
            // Registered first, so the HUD document is the first one checked by hit testing and
            // FocusedElement.
            _documents.Add(_uiDocument);
            // Scales the HUD PanelSettings in Awake, before any content is attached in Start.
            ConfigureScale(_panelSettings, GameManager.Instance.IsMobile);
        }

        private void Start()
        {
            if (!enabled || _root == null) return;

            // The content root and, inside AttachContent, the document root are both stretched and
            // made transparent to picking.
            FillPanel(_root);
            AttachContent(_uiDocument, _root);
            _documentContents.Add((_uiDocument, _root));
            // Device and compact classes go on _root, so styles under it can branch on them; the
            // separate documents created later are not given them here.
            ResponsiveClasses.ApplyDeviceClass(_root, GameManager.Instance.IsMobile);
            // On every relayout the compact class is recomputed from the new width, measured in
            // panel units.
            _root.RegisterCallback<GeometryChangedEvent>(OnRootGeometryChanged);

            // All panels except the navigation bar and advanced tools live in this service's
            // layers under _root.
            _layerService = new UILayerService(_root);
            // ReSharper disable once ObjectCreationAsStatement
            new OverlayService(_layerService);
            // Built unconditionally, so after a normal Start the null checks in Update and
            // ShowContextMenuFor only matter when Start returned early.
            _contextMenuPanel = new ContextMenuPanel(_contextMenuUXML, _contextMenuItemUXML);
            _layerService.Add(_contextMenuPanel, UILayer.Menus);

            if (_popupMediaUXML != null)
            {
                _popupMediaPanel = new PopupMediaPanel(_popupMediaUXML);
                _layerService.Add(_popupMediaPanel, UILayer.Popups);

                // Icons are optional; without them the popup keeps whatever icons its template
                // provides.
                if (_icons != null && _icons.PopupIcons != null)
                {
                    _popupMediaPanel.SetIcons(_icons.PopupIcons);
                }
            }

            if (_keyboardShortcutsUXML != null)
            {
                _keyboardShortcutsPanel = new KeyboardShortcutsPanel(_keyboardShortcutsUXML);
                _layerService.Add(_keyboardShortcutsPanel, UILayer.Popups);
            }

            if (_modelOptimizationModalUXML != null)
            {
                _modelOptimizationModalPanel = new ModelOptimizationModalPanel(
                    _modelOptimizationModalUXML, _modelOptimizationHintUXML);
                _layerService.Add(_modelOptimizationModalPanel, UILayer.Popups);
            }

            if (_jigSettingsUXML != null)
            {
                // The settings panel receives the Panels layer element but is added to the Base
                // layer itself.
                _jigSettingsPanel = new JigSettingsPanel(_jigSettingsUXML, _jigSettingsHintUXML,
                                                        _layerService.GetLayer(UILayer.Panels));
                _layerService.Add(_jigSettingsPanel, UILayer.Base);
                // SendToBack makes it the first child of the Base layer, so siblings added later,
                // such as hints, draw above it.
                _jigSettingsPanel.SendToBack();
            }

            // The navigation bar needs both its template and its own PanelSettings, because it
            // lives in a separate document.
            if (_navigationBarUXML != null && _navigationBarPanelSettings != null)
            {
                _navigationBarPanel = new NavigationBarPanel(_navigationBarUXML, _textureUploadPopupPrefab);
                CreateDocument("NavigationBar UI Toolkit", _navigationBarPanelSettings, _navigationBarPanel);
            }

            // its own document (with its own PanelSettings + sorting order) like the navigation
            // bar: the toolkit's panel root colour covers that document's whole screen, so it has
            // to keep a screen of its own
            if (AdvancedTools is { } advancedTools)
            {
                CreateDocument("AdvancedTools UI Toolkit", _advancedToolsPanelSettings, advancedTools);
            }
            else if (_useUIToolkitAdvancedTools)
            {
                // Reached only when the feature flag is on but an asset is missing; the panel
                // stays null.
                Debug.LogError("UIManager: the advanced tools panel needs _advancedToolsUXML, "
                               + "_advancedToolsPanelSettings and _materialRowTemplates; using the uGUI panel.");
            }
        }

        private static void FillPanel(VisualElement root)
        {
            // Stretches the element to fill its parent and sets it to ignore picking. The
            // full-screen container then never catches clicks itself, while its children stay
            // pickable.
            root.style.flexGrow = 1;
            root.style.height = Length.Percent(100);
            root.pickingMode = PickingMode.Ignore;
        }

        private static void AttachContent(UIDocument document, VisualElement content)
        {
            // The document root gets the same treatment before the content is added, so neither
            // level blocks clicks meant for the scene or uGUI.
            FillPanel(document.rootVisualElement);
            document.rootVisualElement.Add(content);
        }

        private void OnRootGeometryChanged(GeometryChangedEvent evt)
        {
            ResponsiveClasses.UpdateCompactClass(_root, evt.newRect.width);
        }

        private void CreateDocument(string name, PanelSettings panelSettings, VisualElement content)
        {
            // Each extra PanelSettings asset is scaled by the same rule as the HUD one, so all
            // documents line up.
            ConfigureScale(panelSettings, GameManager.Instance.IsMobile);
            // Text input setup runs on the content before it is attached to the new document.
            JigTextInput.Setup(content);

            // Each call creates a new root-level GameObject; it is not parented under the manager.
            var go = new GameObject(name);
            var document = go.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            AttachContent(document, content);
            // Registering the document makes it visible to IsPointerOverContent and
            // FocusedElement.
            _documents.Add(document);
            _documentContents.Add((document, content));
        }

        private void Update()
        {
            if (!enabled || _root == null || _root.panel == null) return;

            var mouse = Mouse.current;
            // Without a mouse device nothing happens, so touch-only input never opens or closes
            // the context menu here.
            if (mouse == null) return;

            if (mouse.leftButton.wasPressedThisFrame)
            {
                var mousePosition = mouse.GetUIToolkitPosition();
                var panelPosition = RuntimePanelUtils.ScreenToPanel(_root.panel, mousePosition);
                if (_contextMenuPanel != null)
                {
                    // worldBound is in panel space, like panelPosition; a click inside the menu
                    // leaves it open so its items can receive the click.
                    if (!_contextMenuPanel.worldBound.Contains(panelPosition))
                    {
                        _contextMenuPanel.Close();
                    }
                }
            }

            if (mouse.rightButton.wasPressedThisFrame)
            {
                // Any open menu is closed first, so a right click that finds no target simply
                // dismisses it.
                if (_contextMenuPanel != null) _contextMenuPanel.Close();
                // The raw Input System position has a bottom-left origin.
                HandleRightClick(mouse.position.ReadValue());
            }
        }

        private void HandleRightClick(Vector2 mouseBottomLeft)
        {
            // Flipped to a top-left origin for menu placement; a point at y = 100 on a 1080-pixel
            // screen becomes y = 980.
            var mouseTopLeft = new Vector2(mouseBottomLeft.x, Screen.height - mouseBottomLeft.y);
            var eventSystem = EventSystem.current;
            if (eventSystem == null) return;

            // uGUI raycasting takes the unflipped bottom-left position.
            var pointerEventData = new PointerEventData(eventSystem)
            {
                position = mouseBottomLeft
            };
            var raycastResults = new List<RaycastResult>();
            eventSystem.RaycastAll(pointerEventData, raycastResults);

            // Only the first result is used, which RaycastAll's sorting places frontmost.
            if (raycastResults.Count > 0)
            {
                var firstResult = raycastResults[0];
                var hitObject = firstResult.gameObject;
                // A hit on the touch pad falls through to the physics raycast, so objects behind
                // it can still be right-clicked. Any other uGUI hit returns here even if it has no
                // IContextMenu, so UI blocks right clicks on the world.
                if (hitObject != UIController.Instance.TouchPadArea)
                {
                    ShowContextMenuFor(hitObject.GetComponentInParent<IContextMenu>(), mouseTopLeft);
                    return;
                }
            }

            var mainCam = Camera.main;
            if (mainCam == null) return;

            if (Physics.Raycast(mainCam.ScreenPointToRay(mouseBottomLeft), out var hit))
            {
                // Takes the first MonoBehaviour on the collider's own GameObject; the overload
                // below then looks up IContextMenu on that same object, so the menu source must
                // sit on the collider's GameObject. No MonoBehaviour means null and no menu.
                var hitObject = hit.collider.GetComponent<MonoBehaviour>();
                ShowContextMenuFor(hitObject, mouseTopLeft);
            }
        }

        // looks up the IContextMenu component on the MonoBehaviour's GameObject and builds the
        // menu from it
        public void ShowContextMenuFor(MonoBehaviour target, Vector2 position)
        {
            if (_contextMenuPanel == null || target == null) return;

            var contextMenu = target.GetComponent<IContextMenu>();
            ShowContextMenuFor(contextMenu, position);
        }

        public void ShowContextMenuFor(IContextMenu contextMenu, Vector2 position)
        {
            if (_contextMenuPanel == null || contextMenu == null) return;

            var options = contextMenu.GetOptions();
            // A null or empty option list opens nothing, and any previous menu has already been
            // closed by Update.
            if (options == null || options.Length == 0) return;

            // The menu is filled before ShowAt positions it.
            _contextMenuPanel.Populate(options);
            _contextMenuPanel.ShowAt(position);
        }

        private void OnValidate()
        {
            // Also rewrites the serialized PanelSettings asset whenever inspector values change,
            // using Application.isMobilePlatform rather than GameManager.
            ConfigureScale(_panelSettings, Application.isMobilePlatform);
        }

        private void ConfigureScale(PanelSettings panelSettings, bool isMobile)
        {
            // A missing PanelSettings is skipped, so optional documents can pass null.
            if (panelSettings == null) return;

            panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panelSettings.referenceResolution = _referenceResolution;
            // 0 (width) keeps the panel's width fixed and grows its height when the screen is
            // taller than the reference; 1 (height) would do the UI Document editor's "Fit"
            // behaviour — squashed on tall screens, leaving a gap where the panel ends.
            // match = 0.5 (geometric mean, the default) scales by sqrt(width x height), so a
            // wide screen still raised the scale ~10% over the width-only scaling the standalone
            // prefabs (popups, pickers) use, and the HUD looked ~10% bigger than it. match = 0
            // ties the HUD's scale to the width alone, like the other panels.
            panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            // Example with the 2048x1536 reference on a 2560x1440 screen: the width ratio is 1.25
            // and the height ratio 0.9375. Match 0.5 gives sqrt(1.25 * 0.9375) ≈ 1.083, while
            // match 0 gives 1.25, the same as width-only scaling.
            panelSettings.match = 0f;

            // The scale multiplies the screen-match factor, so mobile UI renders twice as large at
            // the default values.
            panelSettings.scale = isMobile
                ? _uiScaleMobile
                : _uiScale;
        }

        public void ShowPopup(string title, string description = "", PopupType type = PopupType.None,
            bool dismissable = true, params PopupButton[] buttons)
        {
            // Without the popup panel each Show helper logs a warning and returns; nothing is
            // queued.
            if (!PopupAvailable()) return;

            // Configure runs before Show on each variant. Only this one passes dismissable
            // through; the others pass true, except the loading popup, which passes false.
            _popupMediaPanel.Configure(title, description, type, false, "Don't show this again", dismissable);
            _popupMediaPanel.Show(buttons);
        }

        public void ShowPopupWithMedia(string title, string description, Texture2D image,
            PopupType type = PopupType.None, params PopupButton[] buttons)
        {
            if (!PopupAvailable()) return;

            _popupMediaPanel.Configure(title, description, type, false, "Don't show this again", true);
            // A null image skips SetMediaImage, and the popup is still shown.
            if (image != null)
            {
                _popupMediaPanel.SetMediaImage(image);
            }

            _popupMediaPanel.Show(buttons);
        }

        public void ShowPopupWithInput(string title, string description, string inputPlaceholder,
            string inputLabel = null, string inputInitialValue = "", PopupType type = PopupType.None,
            Func<string, TextFieldValidationResult> validationLogic = null, params PopupButton[] buttons)
        {
            if (!PopupAvailable()) return;

            _popupMediaPanel.Configure(title, description, type, false, "Don't show this again", true);
            _popupMediaPanel.SetInputField(inputPlaceholder, inputInitialValue, inputLabel);
            // Without validation logic the input field keeps its default validation.
            if (validationLogic != null)
            {
                _popupMediaPanel.SetInputFieldValidation(validationLogic);
            }

            _popupMediaPanel.Show(buttons);
        }

        public void ShowPopupWithDropdown(string title, string description,
            List<PopupDropdownOption> dropdownOptions, PopupType type = PopupType.None,
            params PopupButton[] buttons)
        {
            if (!PopupAvailable()) return;

            _popupMediaPanel.Configure(title, description, type, false, "Don't show this again", true);
            _popupMediaPanel.CreateDropdown(dropdownOptions);
            _popupMediaPanel.Show(buttons);
        }

        public void ShowLoadingPopup(string title, string description, params PopupButton[] buttons)
        {
            if (!PopupAvailable()) return;

            // The loading popup is not dismissable and has its Loading state set after Show;
            // SetPopupSuccess or SetPopupFailed later change that state and make it dismissable
            // again.
            _popupMediaPanel.Configure(title, description, PopupType.Info, false, "Don't show this again", false);
            _popupMediaPanel.Show(buttons);
            _popupMediaPanel.SetPopupState(PopupState.Loading);
        }

        // The uGUI popups' SetPopupSuccess / SetPopupFailed idiom: recolour the card, optionally
        // swap the texts, and make it dismissable again so it can be closed once the operation
        // has concluded.
        public void SetPopupSuccess(string title = null, string description = null)
        {
            SetPopupOutcome(PopupType.Success, PopupState.Success, title, description);
        }

        public void SetPopupFailed(string title = null, string description = null)
        {
            SetPopupOutcome(PopupType.Error, PopupState.Failed, title, description);
        }

        private void SetPopupOutcome(PopupType type, PopupState state, string title, string description)
        {
            // Unlike the Show helpers, this returns silently when there is no popup panel.
            if (_popupMediaPanel == null) return;

            // Null or empty texts leave the current title and description in place.
            if (!string.IsNullOrEmpty(title)) _popupMediaPanel.Title = title;
            if (!string.IsNullOrEmpty(description)) _popupMediaPanel.Description = description;
            _popupMediaPanel.Type = type;
            _popupMediaPanel.SetPopupState(state);
            _popupMediaPanel.Dismissable = true;
        }

        public void HidePopup(bool immediate = false)
        {
            // Does nothing when the popup panel was never built.
            _popupMediaPanel?.Hide(immediate);
        }

        public void ShowKeyboardShortcuts()
        {
            // Warns instead of throwing when the shortcuts template was not assigned.
            if (_keyboardShortcutsPanel == null)
            {
                Debug.LogWarning("UIManager: KeyboardShortcuts UXML not assigned. Cannot show the shortcuts sheet.");
                return;
            }

            _keyboardShortcutsPanel.Show();
        }

        public void HideKeyboardShortcuts(bool immediate = false)
        {
            _keyboardShortcutsPanel?.Hide(immediate);
        }

        // Plays the enter-AR fanfare.
        public void PlayEnterARSound()
        {
            if (_enterARSound == null) return;

            // The source is created only once; later calls restart the same clip through Play.
            if (_enterARAudio == null)
            {
                _enterARAudio = gameObject.AddComponent<AudioSource>();
                _enterARAudio.playOnAwake = false;
                _enterARAudio.clip = _enterARSound;
                _enterARAudio.volume = ENTER_AR_VOLUME;
            }

            _enterARAudio.Play();
        }

        private bool PopupAvailable()
        {
            if (_popupMediaPanel != null) return true;

            Debug.LogWarning("UIManager: PopupMedia UXML not assigned. Cannot show popup.");
            return false;
        }
    }
}
