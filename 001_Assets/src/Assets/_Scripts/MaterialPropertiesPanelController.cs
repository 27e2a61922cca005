/*
 * Builds the material properties panel for the selected rendered elements, showing one control for
 * each material property that all of them share. Selection, model-load and stage events, plus the
 * colour picker's new-material event, all lead to RefreshPanel, which destroys every spawned cell
 * and rebuilds the panel. In a rebuild, OnElementSelected gathers the elements,
 * GetCommonProperties narrows the first element's property controls to the shared ones and flags
 * values that differ, and DisplayPropertyControls instantiates the headers and cells, plus a
 * transparency slider for colour. Every spawned object is recorded in _spawnedUI so the next
 * rebuild can clean it up. Separate button handlers reset materials, open the material library,
 * and copy the colour property to other stages through a popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Extensions;
using QuanoRen.JigElements;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class MaterialPropertiesPanelController : MonoBehaviour
{
    /// <summary>
    /// Property controls taken from the first selected element whose names survived the
    /// intersection in GetCommonProperties. Each one is given every applicable element before its
    /// UI is spawned.
    /// </summary>
    private List<MaterialPropertyControl> _commonControls = new List<MaterialPropertyControl>();

    /// <summary>
    /// Rendered elements from the current selection that the panel edits. The list is replaced on
    /// every OnElementSelected.
    /// </summary>
    private List<RenderedElement> _applicableElements = new List<RenderedElement>();

    /// <summary>
    /// Maps a shader header attribute string to the prefab spawned for it. "Header(Hidden)" maps to
    /// null because hiding is done by ending DisplayPropertyControls early, not by spawning
    /// anything.
    /// </summary>
    private Dictionary<string, GameObject> HeaderAttributesAndUI = new Dictionary<string, GameObject>();

    /// <summary>
    /// hasMultipleMaterials becomes true once any selected element that has at least one property
    /// control uses a material ID different from the first element's.
    /// </summary>
    private struct PropertyCheckResult
    {
        public bool hasMultipleMaterials;
    }

    [Header("Sections")]
    [SerializeField] private Transform _mainContent;
    [SerializeField] private TextMeshProUGUI _materialNameTitle;
    [SerializeField] private LayoutGroup _materialNameLayoutGroup;
    [SerializeField] private Transform _multipleSelectionWarning;
    [SerializeField] private Button _replicateButton;

    [SerializeField] private GameObject _sliderPrefab;
    [SerializeField] private GameObject _deltaSliderPrefab;
    [SerializeField] private GameObject _colorSwatchPrefab;
    [SerializeField] private GameObject _textureSwatchPrefab;
    [SerializeField] private GameObject _advancedSettingsPrefab;
    [SerializeField] private GameObject _separatorPrefab;

    /// <summary>
    /// Used as both the object name and the label of the extra slider spawned after the _Color
    /// cell.
    /// </summary>
    private const string ALPHA_SLIDER_NAME = "Transparency";

    private HintPanel _helpHintController;
    [SerializeField] private GameObject _helpHint;

    private HintPanel _replicateHintController;

    /// <summary>
    /// Every header, cell and slider instantiated by DisplayPropertyControls. DestroyAllSpawnedUI
    /// empties it on each rebuild, so anything spawned but not added here would survive rebuilds.
    /// </summary>
    private readonly List<GameObject> _spawnedUI = new List<GameObject>();

    public void OnEnable()
    {
        EventManager.StartListening(Events.SelectionChanged, OnSelectionChanged);
        EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
        EventManager.StartListening(Events.ModelLoaded, OnModelLoaded);
        EventManager.StartListening(Events.StageChanged, OnStageChanged);

        // Clears cells left from a previous enable so the immediate rebuild does not duplicate
        // them.
        DestroyAllSpawnedUI();
        OnElementSelected();

        // If the UIController does not exist yet, the panel does not refresh on new-material
        // events until it is enabled again, because this is the only place that subscribes.
        if (JigSingleton<UIController>.Instance)
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ColorPickerController.OnNewMaterialSet += RefreshPanel;

        _replicateHintController?.ShowOnClicked(_replicateButton.gameObject, false);
    }

    private void OnDisable()
    {
        EventManager.StopListening(Events.SelectionChanged, OnSelectionChanged);
        EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
        EventManager.StopListening(Events.ModelLoaded, OnModelLoaded);
        EventManager.StopListening(Events.StageChanged, OnStageChanged);

        // Both the controller and its toolbar are checked, using Unity's bool conversion, before
        // unsubscribing.
        if (JigSingleton<UIController>.Instance &&
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController)
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ColorPickerController.OnNewMaterialSet -= RefreshPanel;

        _helpHintController?.Hide(false, true);
        _replicateHintController?.Hide(false, true);
    }

    public void Awake()
    {
        if (!_mainContent)
            Debug.LogError("_mainContent in AdvancedMaterialPanelController was not set.");

        // Both hint controllers are looked up once and may be null, so every later use goes
        // through ?. Unity runs Awake before OnEnable, so these and the header map are ready for
        // the first OnEnable.
        _helpHintController = JigSingleton<HintManager>.Instance.GetHintController("materialPanelHelp");
        _replicateHintController = JigSingleton<HintManager>.Instance.GetHintController("materialReplicate");

        InitHeaderAttributesAndUI();

        // The warning starts hidden, and OnElementSelected shows it only when the selection mixes
        // materials.
        if (_multipleSelectionWarning)
            _multipleSelectionWarning.gameObject.SetActive(false);
    }

    private void Update()
    {
        // Replicating copies to other steps, so the button is interactable only with at least two
        // stages. It is polled every frame.
        _replicateButton.interactable = JigSingleton<StageManager>.Instance != null &&
                                        JigSingleton<StageManager>.Instance.StageCount > 1;
    }

    private void InitHeaderAttributesAndUI()
    {
        // Dictionary.Add throws on a duplicate key, so this must run only once per instance, as it
        // does from Awake.
        HeaderAttributesAndUI.Add("Header(Advanced settings)", _advancedSettingsPrefab);
        HeaderAttributesAndUI.Add("Header(Divider)", _separatorPrefab);
        HeaderAttributesAndUI.Add("Header(Hidden)", null);
    }

    /// <summary>
    /// Returns whether the selection mixes materials. It also fills _commonControls and sets
    /// IsMismatched on controls whose values differ from the same-named control of the first
    /// element.
    /// </summary>
    private PropertyCheckResult GetCommonProperties(List<RenderedElement> selectedElements)
    {
        var result = new PropertyCheckResult();

        if (selectedElements.IsNullOrEmpty())
            return result;

        // Despite its name, this flag becomes true as soon as any element seen so far, starting
        // with the first, has a material that does not allow custom textures. Once true, it stays
        // true.
        var allElementsSupportsCustomTextures = !selectedElements[0].Renderer.material.AllowsCustomTextures();
        // ToDictionary throws if the first element exposes two controls with the same property
        // name.
        Dictionary<string, MaterialPropertyControl> referenceControls =
            selectedElements[0].GetPropertyControls().ToDictionary(p => p.MaterialProperty.Name, p => p);
        var commonPropertyNames = new HashSet<string>(referenceControls.Keys);

        foreach (var element in selectedElements)
        {
            if (!allElementsSupportsCustomTextures)
                allElementsSupportsCustomTextures = !element.Renderer.material.AllowsCustomTextures();

            var currentTypes = new HashSet<string>();

            foreach (var control in element.GetPropertyControls())
            {
                // Element 0 is also walked here, so its controls are compared with the reference
                // set and always count as the same material.
                var sameMaterial = element.CurrentMaterialID == selectedElements[0].CurrentMaterialID;

                if (!result.hasMultipleMaterials)
                    result.hasMultipleMaterials = !sameMaterial;

                // A name counts for this element when the materials match, or always for _Color,
                // so a shared colour survives a mixed-material selection. Texture properties are
                // left out once the flag is true. Example: two elements with different materials
                // that both expose _Color and _Glossiness leave only _Color after the
                // intersection.
                var controlType = control.MaterialProperty.Type;

                // Compare against the supported types so it doesn't take from the colour sample
                if (sameMaterial || control.MaterialProperty.Name == "_Color")
                    if (!allElementsSupportsCustomTextures || controlType != ShaderPropertyType.Texture)
                        currentTypes.Add(control.MaterialProperty.Name);

                // Controls with no same-named reference control are never compared or flagged.
                if (referenceControls.TryGetValue(control.MaterialProperty.Name, out var referenceControl))
                    SetPropertyIsMismatched(control, referenceControl);
            }

            // Check any properties that appear in this compare list to the current common type that don't exist in the current list and so are not equal, then remove them from the main commonTypes list
            commonPropertyNames.IntersectWith(currentTypes);
        }

        // The surviving controls are the first element's instances, so binding and UI for the
        // whole selection go through those objects. A property missing from any one element is
        // excluded.
        _commonControls = referenceControls.Values.Where(p => commonPropertyNames.Contains(p.MaterialProperty.Name)).ToList();

        return result;
    }

    private void SetPropertyIsMismatched(MaterialPropertyControl control, MaterialPropertyControl referenceControl)
    {
        // Property control level
        if (!control.Equals(referenceControl))
        {
            referenceControl.IsMismatched = true;
            control.IsMismatched = true;
        }

        // Color samples of swatches level
        if (referenceControl is MaterialPropertyControlColor controlRef)
        {
            // For colour controls the attached controls, which the transparency slider is bound
            // to, are compared on their own and flagged independently of the colour controls.
            var otherSelectedControl = control as MaterialPropertyControlColor;

            // If either attached control is null, or the other control is not a colour control,
            // nothing is flagged at this level.
            if (otherSelectedControl != null && referenceControl.AttachedControl != null && control.AttachedControl != null
                && !controlRef.AttachedControl.Equals(otherSelectedControl.AttachedControl))
            {
                controlRef.AttachedControl.IsMismatched = true;
                otherSelectedControl.AttachedControl.IsMismatched = true;
            }
        }
    }

    private void OnElementSelected()
    {
        // The title and name row are cleared first, so they stay hidden when the selection is
        // empty or the material has no list item.
        _materialNameTitle.SetText("");
        _materialNameLayoutGroup.gameObject.SetActive(false);

        // Selected elements without a RenderedElement component are dropped by the null filter.
        _applicableElements = JigSingleton<SelectionManager>.Instance.GetApplicableElementsInSelection(true, false, false)
            .Select(e => e.GetComponent<RenderedElement>())
            .Where(r => r != null)
            .ToList();

        // An empty result returns here and leaves the multiple-selection warning in whatever state
        // the last build set.
        if (_applicableElements.IsNullOrEmpty())
            return;

        PropertyCheckResult result = GetCommonProperties(_applicableElements);

        if (result.hasMultipleMaterials)
        {
            _multipleSelectionWarning.gameObject.SetActive(true);
            _materialNameLayoutGroup.gameObject.SetActive(false);
        }
        else
        {
            _multipleSelectionWarning.gameObject.SetActive(false);

            // With a single material throughout, the title comes from the first element's material
            // ID.
            MaterialListItem materialItem = JigSingleton<MaterialManager>.Instance.GetMaterialItem(_applicableElements[0].CurrentMaterialID);
            if (materialItem != null)
            {
                _materialNameTitle.SetText(materialItem.DisplayName);
                _materialNameLayoutGroup.gameObject.SetActive(true);
            }
        }

        // Each common control is given every applicable element, not just the first element it was
        // taken from.
        foreach (MaterialPropertyControl control in _commonControls)
            foreach (RenderedElement element in _applicableElements)
            {
                if (element == null) { continue; }

                control.AddJigElementToControl(element);
            }

        AdvancedMaterialPropertiesPanelController spawnedAdvancedPropertiesPanel = DisplayPropertyControls(_commonControls);

        // ToggleFeatureGate(false) runs only when an Advanced settings header was actually
        // spawned.
        if (spawnedAdvancedPropertiesPanel) 
            spawnedAdvancedPropertiesPanel.ToggleFeatureGate(false);
    }

    private AdvancedMaterialPropertiesPanelController DisplayPropertyControls(List<MaterialPropertyControl> allControls)
    {
        if (allControls.IsNullOrEmpty())
            return null;

        AdvancedMaterialPropertiesPanelController spawnedAdvancedPropertiesPanel = null;
        // Items go under _mainContent until an Advanced settings header appears. From then on they
        // go inside that section.
        var currentParent = _mainContent;
        
        foreach (var control in allControls)
        {
            //A hidden attribute hides this and all following properties
            if (control.MaterialProperty.Attributes.Contains("Header(Hidden)"))
            {
                // Returning here still hands back any Advanced settings panel already spawned, so
                // the caller can still gate it.
                return spawnedAdvancedPropertiesPanel;
            }

            //Otherwise display all the headers of the item
            if (!control.LayoutHeaderPrefabs.IsNullOrEmpty())
                foreach (var headerPrefab in control.LayoutHeaderPrefabs)
                {
                    // Null prefabs spawn nothing.
                    if (!headerPrefab) 
                        continue;

                    // Header prefabs are matched by reference against the mapped Advanced settings
                    // prefab.
                    if (headerPrefab == HeaderAttributesAndUI["Header(Advanced settings)"])
                    {
                        // Only one Advanced settings section is allowed. A second one is skipped,
                        // and later items keep going into the first one.
                        if(spawnedAdvancedPropertiesPanel)
                            Debug.LogError("Advanced Material Panel has tried to spawn in multiple Advanced Settings sections.");
                        else
                        {
                            // This section is spawned under this panel's own transform rather than
                            // _mainContent, and it becomes the parent for everything after it.
                            var spawnedAdvancedSettings = Instantiate(headerPrefab, transform);
                            currentParent = spawnedAdvancedSettings.transform;

                            _spawnedUI.Add(spawnedAdvancedSettings);

                            spawnedAdvancedPropertiesPanel = spawnedAdvancedSettings.GetComponent<AdvancedMaterialPropertiesPanelController>();
                        }
                    }
                    else
                    {
                        var spawnedHeader = Instantiate(headerPrefab, currentParent);
                        _spawnedUI.Add(spawnedHeader);
                    }
                }

            //Then all the UI elements of the item
            if (control.CellPrefab)
            {
                GameObject spawnedPrefab = Instantiate(control.CellPrefab, currentParent);
                spawnedPrefab.name = control.MaterialProperty.Description;

                // SetSpawnedUI, which binds the control to its cell, is called only when the cell
                // has a MaterialPropertyCellController.
                if (spawnedPrefab.TryGetComponent(out MaterialPropertyCellController cellController))
                {
                    cellController.SetDescription(control.MaterialProperty.Description);
                    control.SetSpawnedUI(spawnedPrefab);
                }

                // The cell is tracked even without a cell controller, so it is still destroyed on
                // the next rebuild.
                _spawnedUI.Add(spawnedPrefab);

                //Only for colour property right now
                if(control.MaterialProperty.Name == "_Color")
                {
                    if (control is MaterialPropertyControlColor controlColor)
                    {
                        // The colour cell gets an extra transparency slider placed right after it.
                        // The slider is initialised with the colour control's attached control
                        // rather than through SetSpawnedUI.
                        GameObject spawnedAlphaFloatPrefab = Instantiate(_sliderPrefab, currentParent);
                        spawnedAlphaFloatPrefab.name = ALPHA_SLIDER_NAME;

                        if (spawnedAlphaFloatPrefab.TryGetComponent(out SliderPropertyCellController sliderCellController))
                        {
                            sliderCellController.SetDescription(ALPHA_SLIDER_NAME);
                            sliderCellController.Init(controlColor.AttachedControl);
                        }

                        _spawnedUI.Add(spawnedAlphaFloatPrefab);
                    }

                }
            }
        }

        return spawnedAdvancedPropertiesPanel;
    }

    /// <summary>
    /// Returns the mapped prefab for each recognised attribute, in input order. Unknown attributes
    /// are skipped, repeated ones give repeated entries, and Header(Hidden) gives a null entry.
    /// </summary>
    public List<GameObject> GetUIElementFromHeaderAttributes(List<string> attributes)
    {
        var UIElements = new List<GameObject>();
        foreach (var attribute in attributes.Where(attribute => HeaderAttributesAndUI.ContainsKey(attribute)))
        {
            UIElements.Add(HeaderAttributesAndUI[attribute]);
        }
        return UIElements;
    }
    
    /// <summary>
    /// Chooses a cell prefab from the shader property type. Types without a case, such as Vector,
    /// return null.
    /// </summary>
    public GameObject GetUIElementFromType(MaterialPropertyControl propertyControl)
    {
        switch (propertyControl.MaterialProperty.Type)
        {
            case ShaderPropertyType.Int:
                return _sliderPrefab;
            case ShaderPropertyType.Texture:
                return _textureSwatchPrefab;

            case ShaderPropertyType.Range:
                if (propertyControl is MaterialPropertyControlRange range)
                {
                    // A range with a lower limit below zero, for example -1 to 1, gets the delta
                    // slider; 0 to 1 gets the plain slider.
                    return range.RangeIsNegative ? _deltaSliderPrefab : _sliderPrefab;
                }

                // A Range-typed property whose control is not a MaterialPropertyControlRange gets
                // no prefab.
                Debug.LogError("Tried to get UI element for range property but the type was not correct.");
                return null;
            case ShaderPropertyType.Float:
                return _sliderPrefab;
            case ShaderPropertyType.Color:
                return _colorSwatchPrefab;
            default: 
                return null;
        }
    }

    private void DestroyAllSpawnedUI()
    {
        // Walks backwards so removing the current entry does not shift entries still to be
        // visited.
        for (var i = _spawnedUI.Count - 1; i >= 0; i--)
        {
            var spawnedUI = _spawnedUI[i];
            _spawnedUI.Remove(spawnedUI);

            // The bool check skips objects that Unity has already destroyed. Cleanup runs before
            // Destroy, and Unity defers the actual destruction to the end of the frame.
            if (spawnedUI && spawnedUI.TryGetComponent(out MaterialPropertyCellController cellController))
            {
                cellController.Cleanup();
            }

            Destroy(spawnedUI);
        }
    }

    public void OnResetMaterialButtonClicked()
    {
        List<JigElement> selectedElements = JigSingleton<SelectionManager>.Instance.GetApplicableElementsInSelection(true, false, true);

        foreach (var element in selectedElements)
        {
            if (element == null)
                continue;

            // Each rendered element has its current material ID applied again through SetMaterial,
            // with a null second argument.
            if (element is RenderedElement renderedElement)
                renderedElement.SetMaterial(element.CurrentMaterialID, null, true, false, true);
        }

        // Rebuilds so the cells show the values after the reset.
        RefreshPanel();

        TexturePanelController texturePanelController =
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ColorPickerController.TexturePanelController;

        // The texture panel is updated only if it is currently open.
        if (texturePanelController.isActiveAndEnabled)
            texturePanelController.SetUIForSelection();

        JigAnalytics.LogMaterialReset();
    }

    public void RefreshPanel()
    {
        // Rebuilds only when a SelectionManager exists and something is selected; otherwise the
        // panel is just emptied.
        if (JigSingleton<SelectionManager>.Instance &&
            !JigSingleton<SelectionManager>.Instance.SelectedJigElements.IsNullOrEmpty())
        {
            DestroyAllSpawnedUI();
            OnElementSelected();
        }
        else
            DestroyAllSpawnedUI();
    }

    private void OnSelectionChanged(object arg0, object arg1)
    {
        // The event arguments are ignored, and every subscribed event does the same full rebuild.
        RefreshPanel();
    }

    public void OnReplicateButtonClicked()
    {
        ShowReplicatePopup();
    }

    private void OnModelLoaded(object arg0, object arg1)
    {
        RefreshPanel();
    }

    private void OnStageChanged(object arg0, object arg1)
    {
        RefreshPanel();
    }

    private void ShowReplicatePopup()
    {
        var popup = JigSingleton<UIManager>.Instance.PopupMedia;

        popup.Configure(
            title: "Apply changes to selected steps",
            description: "Which steps would you like to apply these changes to?",
            type: PopupType.Info,
            showCheckbox: false,
            checkboxLabel: "Don't show this again"
        );

        // stages and notification are captured by both the dropdown callbacks and the Apply
        // callback: the chosen option writes them and Apply reads them.
        var stages = new List<StageData>();
        string notification = string.Empty;

        var options = new List<PopupDropdownOption>
            {
                new PopupDropdownOption("All steps", () =>
                {
                    stages = JigSingleton<StageManager>.Instance.AllStagesExceptCurrent;
                    notification = "Applied to\nall steps!";
                }),
                new PopupDropdownOption("All following steps", () =>
                {
                    stages = JigSingleton<StageManager>.Instance.FollowingStages;
                    notification = "Applied to all\nfollowing steps!";
                }),
                new PopupDropdownOption("All previous steps", () =>
                {
                    stages = JigSingleton<StageManager>.Instance.PreviousStages;
                    notification = "Applied to all\nprevious steps!";
                }),
                new PopupDropdownOption("The next step", () =>
                {
                    // The single-step options wrap their one stage in a list, so SpreadProperty
                    // always receives a list.
                    stages = new List<StageData>() { JigSingleton<StageManager>.Instance.FollowingStage };
                    notification = "Applied to\nnext step!";
                }),
                new PopupDropdownOption("The previous step", () =>
                {
                    stages = new List<StageData>() { JigSingleton<StageManager>.Instance.PreviousStage };
                    notification = "Applied to\nprevious step!";
                }),
            };
        popup.CreateDropdown(options, null);

        popup.Show(new[]
        {
            PopupButton.Primary("Apply", () =>
            {
                // The selected option's callback must run first because it fills stages and
                // notification. If no option is current, stages stays empty and no notification
                // text is set.
                popup.CurrentDropdownCallback?.Invoke();

                // Only the Color element property is copied to the chosen stages.
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Color, stages);

                // The chosen stages' tiles are animated, together with the current stage index.
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.DoPunchScaleOnTiles(
                    JigSingleton<StageManager>.Instance.CurrentStageIndex,
                    stages
                );

                JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push(notification, true);
            }),
            PopupButton.Secondary("Cancel")
        });
    }

    public void OnOpenMaterialLibraryButtonClicked()
    {
        // Opens the colour picker via its toggle, then switches it to the materials tab.
        JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ToggleColourPicker();

        ColorPickerController colorPickerController =
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ColorPickerController;

        if (colorPickerController)
        {
            colorPickerController.MaterialSwitchButton.Select();
            colorPickerController.OnMaterialButtonClicked();

            // Scrolls the material list to the position of the selected element's current
            // material.
            int currentMaterialID = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement().CurrentMaterialID;
            float scrollPos = colorPickerController.GetMaterialScrollValuePos(currentMaterialID);

            JigUtilities.ScrollToNormalizedValue(colorPickerController.MaterialTabScrollRect, scrollPos);
        }
    }

    public void OnHelpHintClicked()
    {
        _helpHintController?.ShowOnClicked(_helpHint, true);
    }
}
