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

        // The sign-in form the scene holds.
        private static void SignIn()
        {
        }

        // The step ribbon's controls, inspector calls and prefab parts.
        private static void Ribbon()
        {
        }

        // The workshop's panels: properties, texture, text box, the gizmo's arrows, the thumbnail overlay.
        private static void Workshop()
        {
        }

        // The model library: its detail, save and replace popups.
        private static void Library()
        {
        }

        // Sound: a step's sound panel, the speaker, the staff's generation.
        private static void Sound()
        {
        }

        // Home: My Jigs, the hero card, the prompts and links.
        private static void Home()
        {
        }

        // The viewer's HUD: sharing, explode, reposition.
        private static void Viewer()
        {
            // The HUD's share button; the explode slider (its toggle is wired by name); the reposition panel's reposition and hide buttons.
            var hud = Object.FindObjectOfType<ARUIPanelController>(true);
            UnityEventTools.AddPersistentListener(Field<Button>(hud, "_shareJigButton").onClick, hud.OnShareButtonClicked);
            UnityEventTools.AddPersistentListener(Field<Slider>(hud, "_explodeJigSlider").onValueChanged, hud.OnExplodeJigRatioValueChanged);
            var reposition = Field<ARRepositionPanelController>(hud, "_repositionPanelController");
            UnityEventTools.AddPersistentListener(Control<Button>(reposition, "RepositionButton").onClick, reposition.OnRepositionButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(reposition, "HideButton").onClick, reposition.OnHideButtonClicked);
            // Its reset-scale and Vision Pro buttons, the staff's field for the explode's reach; the small QR code's buttons (the centre
            // code, close) and the button that brings it back; the preview banner's See pricing.
            UnityEventTools.AddPersistentListener(Control<Button>(hud, "ResetScaleButton").onClick, hud.OnResetScaleButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(hud, "OpenInAVPButton").onClick, hud.OnOpenInAVPButtonClicked);
            UnityEventTools.AddPersistentListener(Control<TMPro.TMP_InputField>(hud, "MaxExplodeRatioInputField").onEndEdit, hud.OnMaxExplodeRatioValueChanged);
            var smallQRCode = Field<SimpleQRCodePanelController>(hud, "_smallQRCode");
            UnityEventTools.AddPersistentListener(Control<Button>(smallQRCode, "OpenCentreQRCodePanel").onClick, smallQRCode.OnOpenCentreQRCodePanelClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(smallQRCode, "CloseSmallQRButton").onClick, smallQRCode.OnCloseSmallQRButtonClicked);
            var qrCodeButton = Field<QRCodeButton>(smallQRCode, "_QRCodeButton");
            UnityEventTools.AddPersistentListener(qrCodeButton.gameObject.AddComponent<Button>().onClick, qrCodeButton.OnQRButtonClicked);
            var previewBanner = Object.FindObjectOfType<PreviewViewerBannerController>(true);
            UnityEventTools.AddPersistentListener(Field<GameObject>(previewBanner, "_buttonContainer").AddComponent<Button>().onClick, previewBanner.OnPreviewViewerButtonClicked);

            // The share popup's close buttons (the main panel's, and the access panel's back to sharing), its refresh, its invite to the
            // team and its password link; an embed option's number field (the cell the popup copies).
            var sharing = Object.FindObjectOfType<SharingPanelController>(true);
            UnityEventTools.AddPersistentListener(Control<Button>(sharing, "MainCloseButton").onClick, sharing.OnMainCloseButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(sharing, "SecondaryCloseButton").onClick, sharing.OnSecondaryCloseButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(sharing, "RefreshButton").onClick, sharing.OnRefreshButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(sharing, "InviteTeamMembersButton").onClick, sharing.OnInviteTeamMembersButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(sharing, "PasswordLink").onClick, sharing.OnPasswordLinkClicked);
            var embedCell = Field<SharingPanelEmbedCell>(sharing, "_embedCell");
            UnityEventTools.AddPersistentListener(Field<TMPro.TMP_InputField>(embedCell, "_inputField").onEndEdit, embedCell.OnInputfieldEndEdit);
        }

        // Sign-up and onboarding: the about-you form and the onboarding pages.
        private static void SignUp()
        {
            // The about-you form, hidden until the code shows it: its continue button, its terms and privacy links, the use cases.
            var form = Object.FindObjectOfType<UserInfoFormController>(true);
            UnityEventTools.AddPersistentListener(Control<Button>(form, "ContinueButton").onClick, form.OnContinueButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(form, "TermsLink").onClick, form.OnTermsLinkClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(form, "PrivacyLink").onClick, form.OnPrivacyLinkClicked);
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
            UnityEventTools.AddPersistentListener(Control<Button>(landing, "ContinueButton").onClick, landing.OnContinueButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(examples, "ViewJigButton").onClick, examples.OnViewJigButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(examples, "ContinueButton").onClick, examples.OnContinueButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(examples, "BackButton").onClick, examples.OnBackButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(calendar, "BookDemoButton").onClick, calendar.OnBookDemoButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(calendar, "LaterButton").onClick, calendar.OnLaterButtonClicked);

            // The example page's tiles, prefabs the page copies into its layout: each a toggle with its example jig and use case.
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

            // The upgrade popups' talk-to-us buttons and pricing links, the information popup's button.
            var canvas = Object.FindObjectOfType<MainCanvasController>(true);
            var upgrade = canvas.GenericUpgradeDriverPopupController;
            UnityEventTools.AddPersistentListener(Control<Button>(upgrade, "TalkToUsButton").onClick, upgrade.OnTalkToUsButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(upgrade, "ComparePlansLink").onClick, upgrade.OnComparePlansLinkClicked);
            var unlockAVP = canvas.UnlockAVPPopupController;
            UnityEventTools.AddPersistentListener(Control<Button>(unlockAVP, "TalkToUsButton").onClick, unlockAVP.OnTalkToUsButtonClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(unlockAVP, "LearnMoreLink").onClick, unlockAVP.OnLearnMoreLinkClicked);
            UnityEventTools.AddPersistentListener(Control<Button>(canvas.InformationPopupController, "MainButton").onClick, canvas.InformationPopupController.OnMainButtonClicked);

            // The staff's tools: the device inspector's hide button; each app options panel's PlayerPrefs panel with its delete-all
            // button, and its notification test panel (the prefab it copies) with its button that moves the banner's last showing back a week.
            UnityEventTools.AddPersistentListener(Control<Button>(canvas.DeviceInspectorPanelController, "HideButton").onClick, canvas.DeviceInspectorPanelController.OnHideButtonClicked);
            foreach (AppOptionsPanelController options in Object.FindObjectsOfType<AppOptionsPanelController>(true))
            {
                var prefs = Field<RectTransform>(options, "_removePlayerPrefsPanel").gameObject.AddComponent<PlayerPrefsPanelController>();
                UnityEventTools.AddPersistentListener(Control<Button>(prefs, "DeleteAllButton").onClick, prefs.OnDeleteAllButtonClicked);
                var test = Field<NotificationTestPanelController>(options, "_notificationTestPanelPrefab");
                UnityEventTools.AddPersistentListener(Control<Button>(test, "SubtractWeekFromLastShownTimeButton").onClick, test.OnSubtractWeekFromLastShownTimeClicked);
            }
        }

        // A field the scene's inspector set (declared on the owner's type or a base of it).
        private static T Field<T>(object owner, string name) => (T)Member(owner.GetType(), name).GetValue(owner);

        private static void Set(object owner, string name, object value) => Member(owner.GetType(), name).SetValue(owner, value);

        private static System.Reflection.FieldInfo Member(Type type, string name) =>
            type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
            ?? Member(type.BaseType ?? throw new MissingFieldException(name), name);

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
