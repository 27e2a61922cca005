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
            // The main canvas's viewer bar (its menu button), which a jig loading from the device's files turns off.
            Object.FindObjectOfType<MainCanvasController>(true).gameObject.AddComponent<ViewerPanel>();
        }

        // The viewer's HUD: sharing, explode, reposition.
        private static void Viewer()
        {
        }

        // Sign-up and onboarding: the about-you form and the onboarding pages.
        private static void SignUp()
        {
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
