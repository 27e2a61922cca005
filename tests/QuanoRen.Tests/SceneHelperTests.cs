using System;
using System.Collections.Generic;
using Best.HTTP;
using QuanoRen.Core;
using QuanoRen.Core.Behaviours;
using QuanoRen.Managers;
using QuanoRen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static QuanoRen.Tests.UITestKit;

namespace QuanoRen.Tests
{
    // The animation-group ribbon pieces, the scene helpers and the managers the uGUI components lean on.
    public class SceneHelperTests
    {
        public SceneHelperTests() => TestPlayer.Fresh();

        static readonly AnimationGroupColorConfig Config = new AnimationGroupColorConfig(Color.gray, Color.white, 0.2f, 0.5f, 1f);

        [Fact]
        public void BracketAndPillColourByStateAndRaiseTheirClicks()
        {
            var bracket = Add<AnimationGroupBracketController>("Bracket");
            var body = Add<Image>("Body", bracket.gameObject);
            var border = Add<Image>("Border", bracket.gameObject);
            bracket.Init(body, border, Config, 4f, 8f, new List<RectTransform>());
            Frames(10);
            Assert.Equal(Color.gray, body.color);
            bracket.SetEditMode(true, instant: true);
            Assert.Equal(0.2f, body.color.a, 3);
            Send(bracket, ExecuteEvents.pointerEnterHandler);
            Frames(10);
            Assert.Equal(0.5f, body.color.a, 3);
            bracket.SetSelected(true, instant: true);
            Assert.Equal(1f, border.color.a);
            int clicks = 0;
            bracket.OnClicked += () => clicks++;
            Runner.Click("Bracket/HitArea");

            var pill = Add<AnimationGroupPillController>("Pill");
            var background = Add<Image>("Background", pill.gameObject);
            var label = Add<TextMeshProUGUI>("Label", pill.gameObject);
            pill.Init(background, label, Config);
            Assert.False(pill.gameObject.activeSelf);
            pill.SetEditMode(true, instant: true);
            pill.SetData("SlideIn");
            pill.OnClicked += () => clicks++;
            bool? pressed = null;
            pill.PressedChanged += p => pressed = p;
            Runner.Click("Pill/HitArea");
            Assert.Equal(2, clicks);
            Assert.False(pressed);
            Assert.Contains("Pill/Label: Slide In", TestPlayer.Run("screen"));
        }

        [Fact]
        public void PreviewButtonColoursBySelectionAndClicksOnlyInEditMode()
        {
            var button = Add<AnimationPreviewButtonController>("Preview");
            var background = Add<Image>("Background", button.gameObject);
            var icon = Add<Image>("Icon", button.gameObject);
            var play = new Sprite { name = "Play" };
            var stop = new Sprite { name = "Stop" };
            button.Init(background, icon, play, stop, Config, Color.blue, Color.cyan, Color.magenta);
            int clicks = 0;
            button.OnClicked += () => clicks++;
            Runner.Click("Preview/HitArea");
            Assert.Equal(0, clicks);

            button.SetEditMode(true, instant: true);
            button.SetGroupSelected(true);
            Frames(10);
            Assert.Equal(Color.blue, background.color);
            button.SetPreviewPlaying(true);
            Frames(10);
            Assert.Equal(Color.magenta, background.color);
            Assert.Same(stop, icon.sprite);
            Runner.Click("Preview/HitArea");
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void ShowOnDeviceHidesItsObjectOffTheDevicesInItsSet()
        {
            Add<GameManager>();
            GameObject Shown(DeviceCategoryFlags flags)
            {
                var go = new GameObject(flags.ToString());
                go.SetActive(false);
                Set(go.AddComponent<ShowOnDevice>(), "supportedDeviceFlags", flags);
                go.SetActive(true);
                return go;
            }
            Assert.True(Shown(DeviceCategoryFlags.Desktop | DeviceCategoryFlags.Ipad).activeSelf);
            Assert.False(Shown(DeviceCategoryFlags.Iphone).activeSelf);
            Assert.Equal(0f, SafeInsets.Left);
            Assert.NotNull(Add<FontManager>().BaseFontSemiBold);
            Assert.NotNull(FontManager.Instance);
        }

        [Fact]
        public void MaterialManagerWritesThePaletteAndAnswersLookUps()
        {
            Add<DataManager>();
            var manager = Add<MaterialManager>();
            var red = new Material(Shader.Find("Standard")) { name = "Red" };
            var glow = new Material(Shader.Find("Unlit/Color")) { name = "Glow" };
            manager.Materials.AddRange(new[] { red, glow });
            manager.FadeMaterials = new List<Material> { new Material(Shader.Find("Standard")) { name = "RedFade" } };
            Frames(1);

            var written = DataManager.Instance.JigData.JigModelData.Materials;
            Assert.Equal(new[] { "Red", "Glow" }, written.ConvertAll(m => m.Name));
            Assert.Equal(1, written[1].Id);
            Assert.Equal(0, manager.GetMaterialId("red (Instance)"));
            Assert.Equal(0, manager.GetMaterialId("RedFade"));
            Assert.Equal(new[] { "Red", "Glow", "RedFade" }, manager.MaterialNames);
            Assert.False(manager.MaterialHasBuiltInDiffuse(0));
            red.mainTexture = new Texture2D(4, 4);
            Assert.True(manager.MaterialHasBuiltInDiffuse(0));
            var textures = manager.GetAllShaderProperties(red, UnityEngine.Rendering.ShaderPropertyType.Texture);
            Assert.Equal("Albedo", textures["_MainTex"]);
            Assert.Equal(2, textures.Count);
        }

        [Fact]
        public void BehaviourManagerForwardsEventsToTheTaggedBehaviour()
        {
            var game = Add<GameManager>();
            game.CurrentDevice = DeviceCategory.Iphone;
            Add<DataManager>().JigData.JigMetaData.Tags.Add("coral");
            var manager = Add<BehaviourManager>();
            var reef = Add<CoralReefBehaviour>("Reef", manager.gameObject);
            Set(reef, "_behaviourTag", "coral");
            Get<GameObject>(reef, "_fishPrefab").name = "Fish";
            float intensity = game.DirectionalLight.intensity;

            EventManager.TriggerEvent(Events.JigLoaded);
            EventManager.TriggerEvent(Events.JigPlaced);
            Transform fish = game.CentreLock.transform.Find("Fish(Clone)");
            Assert.True(fish.gameObject.activeSelf);
            Assert.NotNull(game.DirectionalLight.GetComponent<MoveLight>());
            Assert.Equal(2f, game.DirectionalLight.intensity);

            EventManager.TriggerEvent(Events.RequestedReposition);
            Assert.False(fish.gameObject.activeSelf);
            EventManager.TriggerEvent(Events.JigPlaced);
            Assert.True(fish.gameObject.activeSelf);
            EventManager.TriggerEvent(Events.LeftAR);
            Assert.False(fish.gameObject.activeSelf);
            Assert.Equal(intensity, game.DirectionalLight.intensity);
        }

        [Fact]
        public void VisualMarkerShowsMarkersAtConstantScreenSize()
        {
            var vertex = new GameObject("Vertex");
            vertex.AddComponent<Renderer>();
            var face = new GameObject("Face");
            face.AddComponent<Renderer>();
            var snap = new GameObject("Snap").transform;
            var parent = new GameObject("Parent").transform;
            parent.localScale = Vector3.one * 2f;
            bool placed = false;
            var marker = new VisualMarker();
            marker.Init(vertex, face, snap, () => placed = true);

            marker.ShowCrossMarker(parent, Vector3.up, new Vector3(0, 0, 10));
            Assert.True(marker.MarkerGO.GetComponent<Renderer>().enabled);
            Assert.True(marker.IsValidAndHovered);
            var camera = Add<Camera>();
            marker.SetMarkerScale(camera, 0.1f);
            Assert.Equal(0.5f, marker.MarkerGO.transform.localScale.x, 3);
            marker.Place();
            Assert.True(placed && marker.IsValidAndPlaced);
            marker.Reset();
            Assert.Null(marker.MarkerGO);
            Assert.Equal(2, snap.childCount);
        }

        [Fact]
        public void GizmosSizeTheirArrowsAndCube()
        {
            var scale = Add<ScaleGizmoController>();
            scale.SetSize(1f, 5f);
            Assert.Equal(new Vector3(0.9f, 5f, 0.9f), Child<Transform>(scale, "XArrow").localScale);
            Assert.Equal(0.9f * 1.8f, scale.Cube.transform.localScale.x, 4);
            var translate = Add<TranslateGizmoController>();
            Assert.Same(Child<Transform>(translate, "ZArrow").gameObject, translate.ZArrow);
        }

        [Fact]
        public void PaletteReportsThePickedColour()
        {
            var palette = new GameObject("Palette", typeof(RectTransform)).AddComponent<PaletteGradient>();
            var joystick = Child<ColorJoystick>(palette, "ColorJoystick");
            Send(palette, ExecuteEvents.pointerDownHandler, new Vector2(25, 25));
            Assert.Equal(new Vector3(25, 25, 0), joystick.transform.localPosition);
            ColorPickerController.LastPickedColor = Color.red;
            Assert.Contains("element_color_selected #FF0000", Log(() => Send(palette, ExecuteEvents.pointerUpHandler)));
            var logger = Add<OnPointerUpLogColorPicked>();
            Assert.Contains("element_color_selected #FF0000", Log(() => Send(logger, ExecuteEvents.pointerUpHandler)));
        }

        [Fact]
        public void SmallServicesDoWhatTheirCodeDoes()
        {
            var data = new AppData();
            data.JigList.Add(new JigMetaData { Id = "a" });
            data.JigList.Add(new JigMetaData { Id = "b" });
            data.RemoveJig("a");
            Assert.Null(data.GetJig("a"));
            Assert.Equal("b", data.GetJig("b").Id);

            var headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Assert.False(new HTTPResponse(null, 200, "OK", headers, null).IsFromAWSCache());
            headers["X-Cache"] = new List<string> { "Hit from cloudfront" };
            Assert.True(new HTTPResponse(null, 200, "OK", headers, null).IsFromAWSCache());

            var web = Add<WebViewController>();
            Assert.Contains("OpenURL: https://example.com/help", Log(() => web.ShowWebPage("https://example.com/help")));
            var sparkle = Add<Sparkle>();
            Assert.Contains("[Sparkle] Not available in editor", Log(sparkle.CheckForUpdates));
            Assert.False(sparkle.IsUpdateReady());
            QuanoRen.Haptics.Haptics.ImpactMedium();
            QuanoRen.Plugins.AudioSessionSetter.SetAudioSession(QuanoRen.Plugins.AudioSessionCategory.Playback);
        }
    }
}
