using System;
using System.Linq;
using ImaginationOverflow.UniversalDeepLinking;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Behaviours;
using QuanoRen.Core.Sharing;
using QuanoRen.Core.UI;
using QuanoRen.Notification;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QuanoRen
{
    // The app's first scene: its main camera and event system, the managers the rest reaches by Instance,
    // UIController with its main canvas and UIManager with its document, and the handler of the links the operating
    // system opens. Their own Awake and Start do the rest.
    public static class AppStart
    {
        static readonly Type[] SceneObjects =
        {
            typeof(GameManager), typeof(DataManager), typeof(ServerManager), typeof(AccountManager),
            typeof(LinkManager), typeof(SegmentManager), typeof(AnalyticsManager), typeof(AppVersionCheckManager),
            typeof(PullNotificationManager), typeof(SettingsManager), typeof(StageManager), typeof(ElementManager),
            typeof(SelectionManager), typeof(HistoryManager), typeof(GizmoManager), typeof(GroupManager),
            typeof(MaterialManager), typeof(TextureManager), typeof(TextureManagerWorkshop), typeof(SoundManager),
            typeof(VideoManager), typeof(ViewpointManager), typeof(ToolManager), typeof(InputManager),
            typeof(BehaviourManager), typeof(ARManager), typeof(AlertManager), typeof(FontManager),
            typeof(HintManager), typeof(DemoManager), typeof(AppActionManager), typeof(UIManager),
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void LoadFirstScene()
        {
            // As a scene loads: every object exists before any Awake runs.
            var scene = new GameObject("Scene");
            scene.SetActive(false);
            Add(scene, "Main Camera", typeof(Camera), typeof(PostProcessLayer), typeof(PostProcessVolume), typeof(PostEffectMask), typeof(bl_CameraOrbit)).tag = "MainCamera";
            Add(scene, "EventSystem", typeof(EventSystem));
            // The staff tools' object, which SelectionManager finds by its name.
            Add(scene, "JIGHACKS", typeof(JigHacks));
            Add(scene, nameof(UIController), typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(UIController));
            // The canvas of loading indicators (with its cancel button), which anyone reaches through its static calls.
            Add(scene, nameof(LoadingIndicatorCanvasController), typeof(RectTransform), typeof(Canvas), typeof(LoadingIndicatorCanvasController));
            foreach (Type type in SceneObjects)
            {
                Add(scene, type.Name, type);
            }

            // GameManager's second orbit camera, the one that renders a model's library thumbnail: off until the save popup turns it on.
            var thumbnailCamera = new GameObject("ModelThumbnailCamera", typeof(Camera), typeof(bl_CameraOrbit));
            thumbnailCamera.transform.SetParent(scene.transform, false);
            thumbnailCamera.SetActive(false);
            Set(Object.FindObjectOfType<GameManager>(true), "_modelThumbnailCamera", thumbnailCamera.GetComponent<bl_CameraOrbit>());

            // The scene's Segment write key: any key, the server stand-in takes Segment's calls.
            var segment = Object.FindObjectOfType<SegmentManager>(true);
            segment.WriteKey = segment.WriteKeyDev = "stand-in";

            // The labels' canvas carries the tag elements find it by (JigElement.Awake).
            Object.FindObjectOfType<DescriptionCanvasController>(true).tag = "DescriptionCanvas";

            // The sharing panel's dropdowns hold the choices its inspector lists, in the order the code reads them.
            Transform sharing = Object.FindObjectOfType<SharingPanelController>(true).transform;
            Choices(sharing.Find("JigVisibilityDropdown"), "Anyone with the link", "Private", "Password");
            Choices(sharing.Find("ShareLinkDropdown"), "Copy link only", "Copy link and password");
            // A person's cell, the prefab the panel copies, holds the access choices its code names.
            var userCell = Field<SharingPanelUserCell>(sharing.GetComponent<SharingPanelController>(), "_userCell");
            userCell.GetComponentInChildren<TMPro.TMP_Dropdown>(true).AddOptions(new System.Collections.Generic.List<string>
                { SharingPanelUserCell.UserOptions.VIEW, SharingPanelUserCell.UserOptions.EDIT, SharingPanelUserCell.UserOptions.REMOVE });

            // The built-in materials, as the scene's MaterialManager lists them: the ones its code names (the import's
            // and the wall's defaults, the unlit one images take), each with its fade twin at the same index; blank. The first
            // is none of them: a step puts back only a material id above 0 (StageManager.LoadMaterialProperties).
            var materials = Object.FindObjectOfType<MaterialManager>(true);
            foreach (string name in new[] { "Blank", "Default", "Wall", "Unlit" })
            {
                materials.Materials.Add(new Material(Shader.Find("Standard")) { name = name });
                materials.FadeMaterials.Add(new Material(Shader.Find("Standard")) { name = name + " Fade" });
            }
            materials.DefaultImportMaterial = materials.Materials[1];
            materials.DefaultWallMaterial = materials.Materials[2];
            Set(materials, "_unlitMaterial", materials.Materials[3]);

            // The viewer's plan gates (the over-limit panel, the preview banner) sit in its HUD and check the jig as it shows.
            Add(Object.FindObjectOfType<ARUIPanelController>(true).gameObject, nameof(ViewerFeatureGateController), typeof(RectTransform), typeof(ViewerFeatureGateController));

            // The model store slides off screen when hidden and stays active: it loads and refreshes its library while hidden.
            Set(Object.FindObjectOfType<ModelStorePanelController>(true), "_stayActiveWhenHidden", true);

            // The replicate flower's eight tool toggles (position, rotation, scale, label, colour, hidden, spin, text box, in the
            // order it reads them), the hidden one's background, icon colour and icon transitions, and its five step buttons;
            // the middle one, all steps, calls OnAllButtonClicked.
            var flower = Object.FindObjectOfType<ReplicatePanelController>(true);
            var tools = Enumerable.Range(0, 8).Select(i => Control<SimpleToggleV2>(flower, "ReplicableTool" + i)).ToArray();
            Set(flower, "_replicableToolButtons", tools);
            Set(flower, "_hideToggleBackgroundTransition", tools[5].gameObject.AddComponent<ToggleColorTransition>());
            Set(flower, "_hideToggleIconColorTransition", tools[5].gameObject.AddComponent<ToggleStyleColorTransition>());
            Set(flower, "_hideToggleIconSpriteTransition", tools[5].gameObject.AddComponent<ToggleSVGTransition>());
            var steps = Enumerable.Range(0, 5).Select(i => Control<Button>(flower, "ReplicateButton" + i)).ToArray();
            UnityEventTools.AddPersistentListener(steps[2].onClick, flower.OnAllButtonClicked);
            Set(flower, "_replicateButtons", steps);

            // Each part of the app's scene holds its own controls, inspector calls and data (below).
            SignIn();
            Ribbon();
            Workshop();
            Library();
            Sound();
            Home();
            Viewer();
            SignUp();
            Panels();

            // Popups, upgrade popups included, start hidden; they show themselves. So does the viewer's HUD, which ARManager shows
            // on entering a viewing mode (UIPanel.Show): its small QR panel asks for the viewed jig's code when enabled.
            foreach (Component popup in Object.FindObjectsOfType<PopupBase>(true).Concat<Component>(Object.FindObjectsOfType<UpgradePopupPanelController>(true))
                         .Concat(Object.FindObjectsOfType<ARUIPanelController>(true)))
            {
                popup.gameObject.SetActive(false);
            }

            // The hints' keeper sits under the app's UI Toolkit document, which its hint panels join.
            Object.FindObjectOfType<HintManager>(true).transform.SetParent(Object.FindObjectOfType<UIManager>(true).transform, false);

            scene.SetActive(true);
            foreach (Transform root in scene.transform)
            {
                root.SetParent(null);
            }
            Object.Destroy(scene);

            // Links the operating system opens: the web sign-in's redirect goes back to its web view, any other to LinkManager.
            DeepLinkManager.Instance.LinkActivated += link =>
            {
                if (link.Uri.StartsWith(Security.WebLoginRedirectUri)) AccountManager.Instance.AppleObjCAuthCodeReceived(link.Uri);
                else LinkManager.Instance.DeepLinkCallback(!Application.isMobilePlatform, link.QueryString);
            };
        }

        // The sign-in form the scene holds (the one the main canvas names as well) sits inside the Create tab's sign-up overlay,
        // hidden with it after sign-in.
        private static void SignIn()
        {
            var create = Object.FindObjectOfType<CreatePanelController>(true);
            var form = Field<SignupPanelController>(create, "_signupPanelController");
            form.transform.SetParent(Field<GameObject>(create, "_signUpOverlay").transform, false);
            // Its social and web logins, its links, and the texts' links calling the form by name.
            var social = Field<VerticalLayoutGroup>(form, "_socialLayout");
            Click(social, "GoogleButton", form.OnGoogleButtonClicked);
            Click(social, "MicrosoftButton", form.OnMicrosoftButtonClicked);
            Click(social, "AppleButton", form.OnAppleButtonClicked);
            Click(social, "UniversalLoginButton", form.OnUniversalLoginButtonClicked);
            Click(form, "ForgotPasswordLink", form.OnForgotPasswordLinkClicked);
            Click(form, "SignInLink", form.OnSignInLinkClicked);
            Click(form, "JoinTeamLink", form.OnJoinTeamLinkClicked);
            Click(form, "ProxyLink", form.OnProxyLinkClicked);
            Click(Field<GameObject>(form, "_environmentSwitcherGroup").transform, "EnvironmentHelpButton", form.OnEnvironmentHelpButtonClicked);
            foreach (string text in new[] { "_signinText", "_environmentSwitcherText" })
            {
                Field<TMPro.TMP_Text>(form, text).gameObject.AddComponent<OpenHyperLinks>().FunctionTarget = form.gameObject;
            }
            // Hidden until shown: home's tabs other than Create. Each one's background button holds its image as its target graphic,
            // as the scene's button does (a panel hidden at load never wakes it to find it before it is shown).
            foreach (Component panel in new Component[] { Object.FindObjectOfType<TeamPanelController>(true),
                         Object.FindObjectOfType<ExplorePanelController>(true), Object.FindObjectOfType<ContactPanelController>(true) })
            {
                var background = Field<Button>(panel, "_backgroundButton");
                background.targetGraphic = background.GetComponent<Image>();
                panel.gameObject.SetActive(false);
            }
        }

        // The step ribbon's controls, inspector calls and prefab parts.
        private static void Ribbon()
        {
            // The add button appends a step; the edit toggle and the timeline options' toggle call handlers of other names.
            var ribbon = Object.FindObjectOfType<StageRibbonPanelController>(true);
            // No tile is the selected one at load: the scene leaves it empty and selecting a step's tile sets it.
            Object.DestroyImmediate(ribbon.CurrentStep.gameObject);
            ribbon.CurrentStep = null;
            UnityEventTools.AddBoolPersistentListener(ribbon.AddStepButton.onClick, ribbon.OnClickAddStageButton, true);
            UnityEventTools.AddPersistentListener(Field<SimpleToggleV2>(ribbon, "_editButton").onValueChanged, ribbon.OnEditToggleValueChanged);
            var options = Field<SimpleToggleV2>(ribbon, "_timelineOptionsToggle");
            UnityEventTools.AddPersistentListener(options.onValueChanged, ribbon.OnTimelineOptionsToggleChanged);

            // The options' menu, hidden until its toggle opens it, holds its labels, select all steps and transitions, reverse and autoplay.
            var popover = Field<PopoverMenu>(ribbon, "_timelineOptionsPopover");
            Set(popover, "_popoverToggle", options);
            Set(popover, "_toggleTarget", options.gameObject);
            foreach (string item in new[] { "_selectStepsLabel", "_selectTransitionsLabel", "_selectAllTransitionsButton", "_setAutoplayButton" })
            {
                Field<Component>(ribbon, item).transform.SetParent(popover.transform, false);
            }
            Click(popover, "SelectAllStepsButton", ribbon.OnSelectAllStepsClicked);
            Click(popover, "ReverseTimelineButton", ribbon.OnReverseTimelineClicked);
            popover.gameObject.SetActive(false);

            // The step tile prefab: its remove button deletes its step, its custom viewpoint's icon moves the view there.
            var tile = Field<StepTileController>(ribbon, "_stepTile");
            UnityEventTools.AddPersistentListener(Field<Button>(tile, "_removeButton").onClick, tile.OnDeleteButtonClicked);
            Click(Field<GameObject>(tile, "_customViewpointIndicator").transform, "ViewpointButton", tile.OnViewpointButtonClicked);
            // The tiles' row holds three children before its first tile, as the code counts them: the drag's placeholder first
            // and the visual placeholder that follows its slot, both hidden until a drag, then a leading spacer.
            var placeholder = Field<GameObject>(ribbon, "_tilePlaceholder");
            placeholder.transform.SetParent(ribbon.Content.transform, false);
            placeholder.SetActive(false);
            var visualPlaceholder = Field<RectTransform>(ribbon, "_visualPlaceholder");
            visualPlaceholder.SetParent(ribbon.Content.transform, false);
            visualPlaceholder.gameObject.SetActive(false);
            new GameObject("Spacer", typeof(RectTransform)).transform.SetParent(ribbon.Content.transform, false);

            // The transition handle prefab holds its toggle and icon beside its controller.
            var handle = Field<GameObject>(ribbon, "_transitionHandlePrefab");
            handle.AddComponent<Toggle>();
            handle.AddComponent<TransitionHandleIconController>();

            // The autoplay popup's delay field tidies what was typed; a step's instruction field moves up over a mobile keyboard when selected.
            var autoplay = Object.FindObjectOfType<AutoPlayPopupController>(true);
            UnityEventTools.AddPersistentListener(Field<SimpleInputField>(autoplay, "_delayInputField").onEndEdit, autoplay.OnDelayInputFieldEndEdit);
            foreach (var instruction in Object.FindObjectsOfType<StageInstructionPanelController>(true))
            {
                UnityEventTools.AddVoidPersistentListener(instruction.InputField.onSelect, instruction.OnInputFieldSelected);
            }

            // The staff's actions panel (its menu's Actions) also removes every link action of the selection.
            var actions = Object.FindObjectOfType<ActionsPanelController>(true);
            Click(actions, "RemoveAllUrlActionsButton", actions.OnRemoveAllUrlActionsButtonClicked);
        }

        // The workshop's panels: properties, texture, text box, the gizmo's arrows, the thumbnail overlay.
        private static void Workshop()
        {
            // The workspace's own button that opens the properties panel (transform, pivot, snapping, actions, material,
            // viewpoint, texture).
            var workspace = Object.FindObjectOfType<WorkspaceController>(true);
            var properties = Control<JigToggleButtons>(workspace, "DisplayAdvancedToolsPanelButton");
            Set(workspace, "_displayAdvancedToolsPanelButton", properties);
            UnityEventTools.AddPersistentListener(properties.OnSelected, workspace.OnDisplayAdvancedToolPanelButtonClicked);

            // The built-in materials' list, which names each (the panel's material name, a model's preset by its name): its display name and id.
            var materials = Object.FindObjectOfType<MaterialManager>(true);
            materials.MaterialList.AddRange(materials.Materials.Select((material, id) => new MaterialListItem { DisplayName = material.name, MaterialId = id }));

            // The replicate flower's duplicate button opens the duplicate panel, where a tap places a copy of the selection.
            var duplicate = Field<SimpleToggleV2>(Object.FindObjectOfType<ReplicatePanelController>(true), "_duplicateButton");
            UnityEventTools.AddVoidPersistentListener(duplicate.onValueChanged, Object.FindObjectOfType<DuplicatePanelController>(true).Show);

            // The texture panel's import and remove buttons, its basic texturing button (in the advanced panel), and the
            // upload popup's file button.
            var texture = Object.FindObjectOfType<TexturePanelController>(true);
            Click(texture, "ImportDiffuseButton", texture.OnImportDiffuseButtonClicked);
            Click(texture, "ImportNormalButton", texture.OnImportNormalButtonClicked);
            Click(texture, "ImportRMAButton", texture.OnImportRMAButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Button>(texture, "_diffuseRemoveButton").onClick, texture.OnRemoveDiffuseButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Button>(texture, "_normalRemoveButton").onClick, texture.OnRemoveNormalButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Button>(texture, "_rmaRemoveButton").onClick, texture.OnRemoveRMAButtonClicked);
            Click(Field<GameObject>(texture, "_advancedTexturePanel").transform, "BasicTexturingButton", texture.OnBasicTexturingButtonClicked);
            var upload = Field<GameObject>(texture, "_uploadPopupPrefab").GetComponent<TextureUploadPopupController>();
            Click(upload, "UploadFileButton", upload.OnUploadFileButtonClicked);

            // The text box panel's colour button and its font size slider's range (whole sizes from the smallest the panel knows).
            var text = Object.FindObjectOfType<TextEditPanelController>(true);
            Click(text, "TextColorButton", text.OnTextColorButtonClicked);
            var size = Field<Slider>(text, "_textSizeSlider");
            size.maxValue = 100f;
            size.SetValueWithoutNotify(10f);
            (size.minValue, size.wholeNumbers) = (10f, true);
            // The toolbar shows its colour picker and this panel: both hidden until then.
            Object.FindObjectOfType<ToolBarController>(true).ColorPickerController.gameObject.SetActive(false);
            text.gameObject.SetActive(false);

            // The gizmos start off (the pivot editor turns them on). The translate gizmo's arrows: each a bar along its own up
            // from the gizmo's middle, on the Gizmo layer, with its collider and the arrow controller of its axis; the gizmo's
            // size for the view (a fifth of the camera's distance).
            var gizmos = Object.FindObjectOfType<GizmoManager>(true);
            foreach (string name in new[] { "_relativeSize", "_relativeOrthographicSize", "_relativeSizePhones", "_relativeOrthographicSizePhones" })
            {
                Set(gizmos, name, 0.2f);
            }
            Set(gizmos, "_length", 1f);
            Set(gizmos, "_thickness", 0.1f);
            Set(gizmos, "_lengthPhones", 1f);
            Set(gizmos, "_thicknessPhones", 0.1f);
            foreach (string name in new[] { "_translateGizmo", "_rotateGizmo", "_scaleGizmo" })
            {
                Field<Component>(gizmos, name).gameObject.SetActive(false);
            }
            var translate = Field<TranslateGizmoController>(gizmos, "_translateGizmo");
            var bar = new Mesh { name = "Arrow", vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, 0.5f) } };   // its extent, which the collider fits
            foreach (var (name, axis, turn) in new[] { ("XArrow", Axis.X, new Vector3(0f, 0f, -90f)), ("YArrow", Axis.Y, Vector3.zero), ("ZArrow", Axis.Z, new Vector3(90f, 0f, 0f)) })
            {
                Control<MeshFilter>(translate, name).sharedMesh = bar;
                Control<MeshRenderer>(translate, name);
                Control<BoxCollider>(translate, name);
                var handle = Control<TranslateArrowGizmoController>(translate, name);
                handle.transform.localEulerAngles = turn;
                handle.gameObject.layer = LayerMask.NameToLayer("Gizmo");
                (handle.GizmoObject, handle.GizmoController) = (translate.gameObject, translate);
                Set(handle, "_axis", axis);
            }

            // The thumbnail overlays' (tablet and phone) background presets: the button's colour, the background's outer and
            // inner colours (the grey one keeps no saturation), one of which each picks on start; its hue and shade sliders.
            Type preset = Member(typeof(ThumbnailOverlayController), "_presetColors").FieldType.GetElementType();
            Color[] colors = { Color.grey, new Color(0.18f, 0.3f, 0.89f), new Color(0.2f, 0.7f, 0.45f), new Color(1f, 0.55f, 0.1f) };
            Array presets = Array.CreateInstance(preset, colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                object color = Activator.CreateInstance(preset);
                preset.GetField("ButtonColor").SetValue(color, colors[i]);
                preset.GetField("OutterColor").SetValue(color, colors[i]);
                preset.GetField("InnerColor").SetValue(color, Color.Lerp(colors[i], Color.white, 0.5f));
                preset.GetField("SaturationZero").SetValue(color, i == 0);
                presets.SetValue(color, i);
            }
            foreach (var overlay in Object.FindObjectsOfType<ThumbnailOverlayController>(true))
            {
                Set(overlay, "_presetColors", presets.Clone());
                UnityEventTools.AddVoidPersistentListener(Field<Slider>(overlay, "_sliderA").onValueChanged, overlay.OnSliderAValueChanged);
                UnityEventTools.AddVoidPersistentListener(Field<Slider>(overlay, "_sliderB").onValueChanged, overlay.OnSliderBValueChanged);
            }

            // The workspace's performance indicator and the performance panel's optimisation help and its "keep optimised" switch.
            var indicator = Field<GameObject>(workspace, "_performanceIndicatorBtn");
            UnityEventTools.AddPersistentListener((indicator.GetComponent<Button>() ?? indicator.AddComponent<Button>()).onClick, workspace.OnPerformanceIndicatorButtonClicked);
            var performance = Object.FindObjectOfType<PerformancePanelController>(true);
            UnityEventTools.AddPersistentListener(Field<Button>(performance, "_optimizeHelpButton").onClick, performance.OnOptimizationHelpButtonClicked);
            UnityEventTools.AddPersistentListener(Field<UnityBoolEvent>(Field<Switch>(performance, "_keep3DModelsOptimizedToggle"), "_onValueChanged"), performance.OnOptimizeToggleValueChanged);

            // The colour picker's hex code, taken back to the colour's own when an edit ends; the anchor popup's learn more link;
            // the staff tools' face rotation button.
            var picker = Object.FindObjectOfType<GenericColorPicker>(true);
            UnityEventTools.AddPersistentListener(Field<TMPro.TMP_InputField>(picker, "_hexInputField").onEndEdit, picker.OnHexInputFieldEndEdit);
            var anchor = Object.FindObjectOfType<JigAnchorPopupController>(true);
            Click(anchor, "LearnMoreButton", anchor.OnLearnMoreButtonClicked);
            var hacks = Object.FindObjectOfType<JigHacks>(true);
            Click(hacks, "FaceRotButton", hacks.OnFaceRotClicked);
        }

        // The model library: its detail, save and replace popups.
        private static void Library()
        {
            // The store's own buttons and links: the offline status retries, the help, download and dashboard buttons, the team
            // onboarding's learn more and the manage-library link open their pages.
            var store = Object.FindObjectOfType<ModelStorePanelController>(true);
            UnityEventTools.AddPersistentListener(Field<Button>(store, "_offlineStatusButton").onClick, store.OnOfflineButtonClicked);
            Click(store, "HelpButton", store.OnHelpButtonClicked);
            Click(store, "DownloadLinkButton", store.OnDownloadLinkButtonClicked);
            Click(store, "GoToDashboardButton", store.OnGoToDashboardButtonClicked);
            Click(Field<GameObject>(store, "_onboardingPanel").transform, "TeamOnboardingLearnMoreButton", store.OnTeamOnboardingLearnMoreButtonClicked);
            Click(store, "ManageTenantLibraryLink", store.OnManageTenantLibraryLinkClicked);

            // The model's detail popup adds it to the jig or deletes it from the team's library.
            var hero = Object.FindObjectOfType<ModelHeroPanelController>(true);
            Click(hero, "AddToJigButton", hero.OnAddToJigButtonClicked);
            Click(hero, "DeleteButton", hero.OnDeleteButtonClicked);

            // The save popup's save button and its category choice.
            var save = Object.FindObjectOfType<SaveModelPopupController>(true);
            Click(save, "SaveButton", save.OnSaveButtonClicked);
            UnityEventTools.AddPersistentListener(Field<SimpleDropdown>(save, "_tenantCategoryDropdown").onValueChanged, save.OnCategoryDropdownValueChanged);

            // The replace popup: a model from the team's library, an import of the user's own, or neither.
            var replace = Object.FindObjectOfType<ReplaceObjectPopupController>(true);
            Click(replace, "LibraryButton", replace.OnLibraryButtonClicked);
            Click(replace, "ImportCADButton", replace.OnImportCADButtonClicked);
            Click(replace, "HideButton", replace.OnHideButtonClicked);
        }

        // Sound: a step's sound panel, the speaker, the staff's generation.
        private static void Sound()
        {
            // The panel's play and AI toggles call handlers of other names; the stop button sits in the recording layout, and the
            // AI toggle's popover, hidden until the toggle opens it, holds the generate buttons.
            foreach (var panel in Object.FindObjectsOfType<SoundPanelController>(true))
            {
                UnityEventTools.AddPersistentListener(Field<SimpleToggleV2>(panel, "_playSoundToggle").onValueChanged, panel.OnPlayPauseSoundToggleValueChanged);
                var ai = Field<SimpleToggleV2>(panel, "_aiButton");
                UnityEventTools.AddPersistentListener(ai.onValueChanged, panel.OnAIGenerationToggleValueChanged);
                Click(Field<GameObject>(panel, "_recordingStateGroup").transform, "StopRecordingButton", panel.OnStopRecordingButtonClicked);
                // The other states' buttons sit in their groups too (record and import, play and remove, the error's), and the play
                // and recording times in their buttons.
                foreach (var (group, controls) in new[] { ("_defaultStateGroup", new[] { "_recordButton", "_addSoundButton" }),
                             ("_soundSetGroup", new[] { "_playSoundToggle", "_removeSoundButton" }), ("_errorStateGroup", new[] { "_errorButton" }) })
                {
                    foreach (string control in controls) Field<Component>(panel, control).transform.SetParent(Field<GameObject>(panel, group).transform, false);
                }
                Field<Component>(panel, "_playButtonLabel").transform.SetParent(Field<Component>(panel, "_playSoundToggle").transform, false);
                Field<Component>(panel, "_stopRecordingButtonLabel").transform.SetParent(Field<GameObject>(panel, "_recordingStateGroup").transform.Find("StopRecordingButton"), false);
                var popover = Field<PopoverMenu>(panel, "_popoverMenu");
                Set(popover, "_popoverToggle", ai);
                Set(popover, "_toggleTarget", ai.gameObject);
                Click(popover, "GenerateAudioOnThisStepButton", panel.OnGenerateAudioOnThisStepButtonClicked);
                Click(popover, "GenerateAudioOnAllStepsButton", panel.OnGenerateAudioOnAllStepsButtonClicked);
                popover.gameObject.SetActive(false);
            }

            // A step's sound plays on SoundManager's own object, the source it stops.
            var sound = Object.FindObjectOfType<SoundManager>(true);
            Set(sound, "_stageAudioSource", sound.gameObject.AddComponent<AudioSource>());

            // The speaker icon over the main canvas, on as sound starts.
            Set(Control<SoundToggleController>(Object.FindObjectOfType<MainCanvasController>(true), "SpeakerToggle"), "_isOn", true);
        }

        // Home: My Jigs, the hero card, the prompts and links.
        private static void Home()
        {
            // My Jigs: the sort dropdowns, the tutorial and desktop-app tiles, the help centre; the tiles sit in the grid's content,
            // where delete mode finds their remove buttons.
            var create = Object.FindObjectOfType<CreatePanelController>(true);
            foreach (string sort in new[] { "_jigSortDropdown_IPAD", "_jigSortDropdown_IPHONE" })
            {
                UnityEventTools.AddPersistentListener(Field<SimpleDropdown>(create, sort).onValueChanged, create.OnJigSortTypeDropdownValueChanged);
            }
            Click(create, "TutorialTile", create.OnTutorialButtonClicked);
            Click(create, "GetDesktopAppTile", create.OnGetDesktopTileClicked);
            Click(create, "HelpCenterButton", create.OnHelpCenterButtonClicked);
            Set(create, "_jigTilesContainer", Control<RectTransform>(Field<JigGridAdapter>(create, "_jigGrid"), "Content").gameObject);
            // The tablet layout's header holds its jig count and its sort and filter dropdowns, hidden with it on a phone.
            foreach (string part in new[] { "_jigsCountLabel_IPAD", "_jigSortDropdown_IPAD", "_jigShareFilterDropdown_IPAD" })
            {
                Field<Component>(create, part).transform.SetParent(Field<GameObject>(create, "_headerLayout_IPAD").transform, false);
            }

            // The hero card: delete, more options, who it is shared with, available offline, and the staff's jig id.
            var hero = Object.FindObjectOfType<HeroPanelController>(true);
            UnityEventTools.AddPersistentListener(Field<Button>(hero, "_deleteJigButton").onClick, hero.OnDeleteButtonClicked);
            Click(hero, "MoreButton", hero.OnMoreButtonClicked);
            UnityEventTools.AddPersistentListener(Field<SimpleButton>(hero, "_ownerDisplayButton").onClick, hero.OnSharedWithButtonClicked);
            UnityEventTools.AddPersistentListener(Field<ProTagSwitch>(hero, "_availableOfflineSwitch").Toggle.onValueChanged, hero.OnAvailableOfflineSwitchValueChanged);
            Click(Field<GameObject>(hero, "_IDPanel").transform, "IDButton", hero.OnIDButtonClicked);

            // The home screen's links: social pages, the website, the tutorials' learn tile.
            var home = Object.FindObjectOfType<HomePanelController>(true);
            Click(home, "FacebookButton", home.OnFacebookButtonClicked);
            Click(home, "TwitterButton", home.OnTwitterButtonClicked);
            Click(home, "WebsiteButton", home.OnWebsiteButtonClicked);
            UnityEventTools.AddStringPersistentListener(Control<Button>(home, "LearnTileButton").onClick, home.OnLearnTileButtonClicked, "https://link.company.example/e/learn-more");

            // The app options' team list: its cell template holds the label and icon each team's cell is copied with.
            var teams = Field<ListPopover>(home, "_settingsOptionPanelController");
            Set(teams, "_optionCellLabel", Field<UICell>(teams, "_optionCellPrefab").Label);
            Set(teams, "_optionCellImage", Field<UICell>(teams, "_optionCellPrefab").Image);

            // The home bar's Contact tab, a switch beside Create, Explore and Team.
            foreach (var bar in Object.FindObjectsOfType<HomeBarPanelController>(true))
            {
                var contact = Control<Button>(Field<SwitchButtonController>(bar, "_switchButtonController"), "ContactButton").gameObject.AddComponent<SwitchButton>();
                UnityEventTools.AddPersistentListener(contact.OnSelected, bar.OnContactButtonSelected);
                UnityEventTools.AddPersistentListener(contact.OnDeselect, bar.OnContactButtonDeselected);
            }

            // The contact links, the book-a-demo popup's button, the new jig's sample-CAD prompt, the Explore tab's sign-up banner.
            var contactPanel = Object.FindObjectOfType<ContactPanelController>(true);
            Click(contactPanel, "BugButton", contactPanel.OnBugButtonClicked);
            Click(contactPanel, "RequestFeatureButton", contactPanel.OnRequestFeatureButtonClicked);
            Click(contactPanel, "BookADemoButton", contactPanel.OnBookADemoButtonClicked);
            Click(contactPanel, "WriteAReviewButton", contactPanel.OnWriteAReviewButtonClicked);
            var demo = Object.FindObjectOfType<BookADemoPopupController>(true);
            Click(demo, "BookADemoButton", demo.OnBookADemoButtonClicked);
            var sampleCAD = Object.FindObjectOfType<SampleCADPopupController>(true);
            Click(sampleCAD, "SampleButton", sampleCAD.OnSampleButtonClicked);
            Click(sampleCAD, "OwnCADFileButton", sampleCAD.OnOwnCADFileButtonClicked);
            var banner = Object.FindObjectOfType<PromoteSignUpBannerController>(true);
            Click(banner, "SignupPromoteBannerButton", banner.OnSignupPromoteBannerButtonClicked);

            // App options: hide the viewer's UI, people occlusion, presenter mode, news, reset hints, units.
            var options = Object.FindObjectOfType<AppOptionsPanelController>(true);
            UnityEventTools.AddPersistentListener(Field<UnityBoolEvent>(Field<Switch>(options, "_ARUISwitch"), "_onValueChanged"), options.OnHideUISwitchValueChanged);
            UnityEventTools.AddPersistentListener(Field<UnityBoolEvent>(Field<Switch>(options, "_arOcclusionSwitch"), "_onValueChanged"), options.OnOcclusionSwitchValueChanged);
            UnityEventTools.AddPersistentListener(Field<UnityBoolEvent>(Control<Switch>(options, "PresenterModeSwitch"), "_onValueChanged"), options.OnPresenterModeSwitchValueChanged);
            Click(options, "NewsButton", options.OnNewsButtonClicked);
            Click(options, "ResetHintsButton", options.OnResetHintsButtonClicked);
            Click(options, "UnitsButtonRectTransform", options.OnUnitsButtonClicked);
            // The staff's environment choice: the selector sits in the row the panel shows them, its dropdown holding the environments the code knows.
            var environments = options.EnvironmentDropDownController;
            environments.transform.SetParent(Field<GameObject>(options, "_environmentDropdown").transform, false);
            Field<TMPro.TMP_Dropdown>(environments, "_environmentDropdown").AddOptions(Enum.GetNames(typeof(Environments)).ToList());
            // Hidden until the side bar opens them: its background button holds its image as its target graphic, as the scene's does.
            var optionsBackground = Field<Button>(options, "_backgroundButton");
            optionsBackground.targetGraphic = optionsBackground.GetComponent<Image>();
            options.gameObject.SetActive(false);

            // The main canvas's viewer bar (its menu button), which a jig loading from the device's files turns off.
            Object.FindObjectOfType<MainCanvasController>(true).gameObject.AddComponent<ViewerPanel>();
        }

        // The viewer's HUD: sharing, explode, reposition.
        private static void Viewer()
        {
            // The HUD's share button; the explode slider (its toggle is wired by name); the reposition panel's reposition and hide buttons.
            var hud = Object.FindObjectOfType<ARUIPanelController>(true);
            UnityEventTools.AddPersistentListener(Field<Button>(hud, "_shareJigButton").onClick, hud.OnShareButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Slider>(hud, "_explodeJigSlider").onValueChanged, hud.OnExplodeJigRatioValueChanged);
            var reposition = Field<ARRepositionPanelController>(hud, "_repositionPanelController");
            Click(reposition, "RepositionButton", reposition.OnRepositionButtonClicked);
            Click(reposition, "HideButton", reposition.OnHideButtonClicked);
            // Its reset-scale and Vision Pro buttons, the staff's field for the explode's reach; the small QR code's buttons (the centre
            // code, close) and the button that brings it back; the preview banner's See pricing.
            Click(hud, "ResetScaleButton", hud.OnResetScaleButtonClicked);
            Click(hud, "OpenInAVPButton", hud.OnOpenInAVPButtonClicked);
            UnityEventTools.AddPersistentListener(Control<TMPro.TMP_InputField>(hud, "MaxExplodeRatioInputField").onEndEdit, hud.OnMaxExplodeRatioValueChanged);
            var smallQRCode = Field<SimpleQRCodePanelController>(hud, "_smallQRCode");
            Click(smallQRCode, "OpenCentreQRCodePanel", smallQRCode.OnOpenCentreQRCodePanelClicked);
            Click(smallQRCode, "CloseSmallQRButton", smallQRCode.OnCloseSmallQRButtonClicked);
            var qrCodeButton = Field<QRCodeButton>(smallQRCode, "_QRCodeButton");
            UnityEventTools.AddPersistentListener(qrCodeButton.gameObject.AddComponent<Button>().onClick, qrCodeButton.OnQRButtonClicked);
            var previewBanner = Object.FindObjectOfType<PreviewViewerBannerController>(true);
            UnityEventTools.AddPersistentListener(Field<GameObject>(previewBanner, "_buttonContainer").AddComponent<Button>().onClick, previewBanner.OnPreviewViewerButtonClicked);

            // The share popup's close buttons (the main panel's, and the access panel's back to sharing), its refresh, its invite to the
            // team and its password link; an embed option's number field (the cell the popup copies).
            var sharing = Object.FindObjectOfType<SharingPanelController>(true);
            Click(sharing, "MainCloseButton", sharing.OnMainCloseButtonClicked);
            Click(sharing, "SecondaryCloseButton", sharing.OnSecondaryCloseButtonClicked);
            Click(sharing, "RefreshButton", sharing.OnRefreshButtonClicked);
            Click(sharing, "InviteTeamMembersButton", sharing.OnInviteTeamMembersButtonClicked);
            Click(sharing, "PasswordLink", sharing.OnPasswordLinkClicked);
            // The access panel's seat warning: its label in its layout, in the access panel, shown with it.
            var warning = Field<GameObject>(sharing, "_accessPanelWarningLayout").transform;
            warning.SetParent(Field<GameObject>(sharing, "_accessPanel").transform, false);
            Field<TMPro.TextMeshProUGUI>(sharing, "_accessPanelWarningLabel").transform.SetParent(warning, false);
            var embedCell = Field<SharingPanelEmbedCell>(sharing, "_embedCell");
            UnityEventTools.AddPersistentListener(Field<TMPro.TMP_InputField>(embedCell, "_inputField").onEndEdit, embedCell.OnInputfieldEndEdit);
        }

        // Sign-up and onboarding: the about-you form and the onboarding pages.
        private static void SignUp()
        {
            // The about-you form, hidden until the code shows it: its continue button, its terms and privacy links, the use cases.
            var form = Object.FindObjectOfType<UserInfoFormController>(true);
            Click(form, "ContinueButton", form.OnContinueButtonClicked);
            Click(form, "TermsLink", form.OnTermsLinkClicked);
            Click(form, "PrivacyLink", form.OnPrivacyLinkClicked);
            Choices(Field<SimpleDropdown>(form, "_usecaseDropdown").transform, "Training", "Sales", "Marketing", "Education", "Other");
            form.gameObject.SetActive(false);

            // The onboarding panel's pages in their order, the first showing (the others slide in), each with its buttons. The first
            // follows the sign-in form: signed in, the panel fades out; signed up, the next page slides in.
            var onboarding = Object.FindObjectOfType<OnboardingPanelController>(true);
            var signup = Control<OnboardingSignupPageController>(onboarding, "OnboardingSignupPage");
            var landing = Control<OnboardingLandingPageController>(onboarding, "OnboardingLandingPage");
            var examples = Control<OnboardingJigExamplePageController>(onboarding, "OnboardingJigExamplePage");
            var calendar = Control<OnboardingCalendarPageController>(onboarding, "OnboardingCalendarPage");
            onboarding.Pages.AddRange(new OnboardingPageController[] { signup, landing, examples, calendar });
            foreach (OnboardingPageController page in onboarding.Pages)
            {
                // Inside the panel a page's field of it got a panel of its own: the page's panel is the one it sits in.
                Object.DestroyImmediate(Field<OnboardingPanelController>(page, "_onboardingPanelController").gameObject);
                Set(page, "_onboardingPanelController", onboarding);
                page.gameObject.SetActive(page == signup);
            }
            // The sign-in form (a form of its own made for the field while the scene held two goes).
            var signIn = Object.FindObjectOfType<MainCanvasController>(true).SignupPanelController;
            var made = Field<SignupPanelController>(signup, "_signupPanelController");
            if (made != signIn) Object.DestroyImmediate(made.gameObject);
            Set(signup, "_signupPanelController", signIn);
            Click(landing, "ContinueButton", landing.OnContinueButtonClicked);
            Click(examples, "ViewJigButton", examples.OnViewJigButtonClicked);
            Click(examples, "ContinueButton", examples.OnContinueButtonClicked);
            Click(examples, "BackButton", examples.OnBackButtonClicked);
            Click(calendar, "BookDemoButton", calendar.OnBookDemoButtonClicked);
            Click(calendar, "LaterButton", calendar.OnLaterButtonClicked);

            // The example page's tiles, prefabs the page copies into its layout: each a toggle with its example jig and use case.
            // The layouts hold the tiles' toggle group: choosing one turns the others off.
            Field<HorizontalLayoutGroup>(examples, "_examplesHorizontalLayoutGroup").gameObject.AddComponent<ToggleGroup>();
            Field<GridLayoutGroup>(examples, "_examplesGridLayoutGroup").gameObject.AddComponent<ToggleGroup>();
            Transform prefabs = Control<RectTransform>(examples, "JigTiles");
            prefabs.gameObject.SetActive(false);
            foreach (var (jigId, usecase) in new[] { ("ExTrain1", "Training"), ("ExSales1", "Sales"), ("ExMarkt1", "Marketing") })
            {
                var tile = Control<SimpleToggle>(prefabs, "Tile" + usecase).gameObject.AddComponent<JigPreviewTileController>();
                Set(tile, "_jigId", jigId);
                Set(tile, "_usecase", usecase);
                Field<System.Collections.Generic.List<GameObject>>(examples, "_jigTiles").Add(tile.gameObject);
            }
        }

        // Panels the code shows or finds that nothing else holds: the notification banner, the upgrade driver, the toast's link.
        private static void Panels()
        {
            // The plan comparison under the upgrade popup: shown, it loads the dyna config (pricing tiers, feature rules, file formats).
            var driver = Add(Object.FindObjectOfType<GenericUpgradeDriverPopup>(true).gameObject, nameof(UpgradeDriverPanelController), typeof(RectTransform), typeof(UpgradeDriverPanelController)).GetComponent<UpgradeDriverPanelController>();
            UnityEventTools.AddPersistentListener(Field<Button>(driver, "_seeAllFeaturesButton").onClick, driver.OnFeaturesButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Button>(driver, "_upgradeNowButton").onClick, driver.OnUpgradeButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Button>(driver, "_talkToUsButtonPrimary").onClick, driver.OnTalkToUsButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Button>(driver, "_talkToUsButtonSecondary").onClick, driver.OnTalkToUsButtonClicked);

            // The notification banner on the home panel, fading its canvas group in and out: the look of each alert type the
            // notices name, its text's links calling the banner, and its close button.
            var home = Object.FindObjectOfType<HomePanelController>(true);
            var fader = Control<CanvasGroup>(home, nameof(NotificationBannerController)).gameObject.AddComponent<SimpleCanvasGroupFader>();
            Set(fader, "_canvasGroup", fader.GetComponent<CanvasGroup>());
            Set(fader, "_showTweenEaseCurve", null);
            Set(fader, "_hideTweenEaseCurve", null);
            var banner = fader.gameObject.AddComponent<NotificationBannerController>();
            Set(banner, "_panelControllers", new PanelControllerComponent[] { fader });
            var styles = ScriptableObject.CreateInstance<NotificationStylesScriptableObject>();
            styles.NotificationStyles.Add(new NotificationStyle { AlertType = "Info", BackgroundColour = new Color(0.92f, 0.94f, 1f) });
            styles.NotificationStyles.Add(new NotificationStyle { AlertType = "Warning", BackgroundColour = new Color(1f, 0.95f, 0.8f) });
            styles.NotificationStyles.Add(new NotificationStyle { AlertType = "Upgrade", BackgroundColour = new Color(0.33f, 0.39f, 0.99f), ShowFeatureGateLock = true });
            Set(banner, "_notificationsStyleObject", styles);
            Set(banner, "_origin", "Home");
            Field<TMPro.TextMeshProUGUI>(banner, "_notificationText").gameObject.AddComponent<OpenHyperLinks>().FunctionTarget = banner.gameObject;
            UnityEventTools.AddPersistentListener(Field<SVGImporter.SVGImage>(banner, "_closeButton").gameObject.AddComponent<Button>().onClick, banner.OnCloseButtonClicked);

            // The update toast's help link.
            var toast = Object.FindObjectOfType<AutoUpdateToastNotificationController>(true);
            UnityEventTools.AddPersistentListener(Field<GameObject>(toast, "_helpLinkLabel").AddComponent<Button>().onClick, toast.OnHelpLinkClicked);

            // The upgrade popups' talk-to-us buttons, pricing links and close buttons, the information popup's button.
            var canvas = Object.FindObjectOfType<MainCanvasController>(true);
            var upgrade = canvas.GenericUpgradeDriverPopupController;
            Click(upgrade, "TalkToUsButton", upgrade.OnTalkToUsButtonClicked);
            Click(upgrade, "ComparePlansLink", upgrade.OnComparePlansLinkClicked);
            Click(upgrade, "CloseButton", upgrade.Hide);
            var unlockAVP = canvas.UnlockAVPPopupController;
            Click(unlockAVP, "TalkToUsButton", unlockAVP.OnTalkToUsButtonClicked);
            Click(unlockAVP, "LearnMoreLink", unlockAVP.OnLearnMoreLinkClicked);
            Click(unlockAVP, "CloseButton", unlockAVP.Hide);
            // The Vision Pro popup: its title and its close button.
            var openInAVP = canvas.OpenInAvpPopupController;
            Control<TMPro.TextMeshProUGUI>(openInAVP, "TitleLabel").text = "Open this Jig on Apple Vision Pro";
            Click(openInAVP, "CloseButton", openInAVP.Hide);
            Click(canvas.InformationPopupController, "MainButton", canvas.InformationPopupController.OnMainButtonClicked);

            // The staff's tools: the device inspector's hide button; each app options panel's PlayerPrefs panel (hidden until its button opens it) with its delete-all
            // button, and its notification test panel (the prefab it copies) with its button that moves the banner's last showing back a week.
            Click(canvas.DeviceInspectorPanelController, "HideButton", canvas.DeviceInspectorPanelController.OnHideButtonClicked);
            foreach (AppOptionsPanelController options in Object.FindObjectsOfType<AppOptionsPanelController>(true))
            {
                var prefs = Field<RectTransform>(options, "_removePlayerPrefsPanel").gameObject.AddComponent<PlayerPrefsPanelController>();
                Click(prefs, "DeleteAllButton", prefs.OnDeleteAllButtonClicked);
                prefs.gameObject.SetActive(false);
                var test = Field<NotificationTestPanelController>(options, "_notificationTestPanelPrefab");
                Click(test, "SubtractWeekFromLastShownTimeButton", test.OnSubtractWeekFromLastShownTimeClicked);
            }
        }

        // A field the scene's inspector set (declared on the owner's type or a base of it).
        private static T Field<T>(object owner, string name) => (T)Member(owner.GetType(), name).GetValue(owner);

        private static void Set(object owner, string name, object value) => Member(owner.GetType(), name).SetValue(owner, value);

        private static System.Reflection.FieldInfo Member(Type type, string name) =>
            type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
            ?? Member(type.BaseType ?? throw new MissingFieldException(name), name);

        // A button the scene holds under its owner (see Control), its click calling the handler as the inspector's call does.
        private static void Click(Component owner, string name, UnityEngine.Events.UnityAction call) =>
            UnityEventTools.AddPersistentListener(Control<Button>(owner, name).onClick, call);

        // A control the scene holds under its owner: the child of that name (one the code finds, or the field's own object),
        // else a new one, as a control with no field of its own, named after its handler.
        private static T Control<T>(Component owner, string name) where T : Component
        {
            Transform found = owner.transform.Find(name);
            if (found == null)
            {
                found = new GameObject(name, typeof(RectTransform)).transform;
                found.SetParent(owner.transform, false);
            }
            return found.GetComponent<T>() ?? found.gameObject.AddComponent<T>();
        }

        // A dropdown's choices as the scene holds them (its options and the app's JigOptions).
        private static void Choices(Transform dropdown, params string[] texts)
        {
            var simple = dropdown.GetComponent<SimpleDropdown>();
            foreach (string text in texts) simple.JigOptions.Add(new SimpleDropDownOption(text));
            simple.RefreshOptionsFromJigOptions();
        }

        // An object of the scene with its components, unless the scene already holds its last component.
        private static GameObject Add(GameObject scene, string name, params Type[] components)
        {
            var go = Object.FindObjectOfType(components[components.Length - 1], true) is Component existing ? existing.gameObject : null;
            if (go != null)
            {
                return go;
            }

            go = new GameObject(name);
            go.transform.SetParent(scene.transform, false);
            foreach (Type component in components)
            {
                go.AddComponent(component);
            }
            return go;
        }
    }
}
