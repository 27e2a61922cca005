using System.Collections.Generic;
using QuanoRen.UI;
using QuanoRen.UI.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static QuanoRen.Tests.UITestKit;

namespace QuanoRen.Tests
{
    // Toggles, buttons, feedback and the small panels and cells of the uGUI interface.
    public class UIComponentTests
    {
        public UIComponentTests() => TestPlayer.Fresh();

        [Fact]
        public void SimpleToggleV2DrivesItsTransitionsAndLongPresses()
        {
            var root = new GameObject("Toggle");
            root.SetActive(false);
            var toggle = root.AddComponent<SimpleToggleV2>();
            var color = Add<Image>("Color", root).gameObject.AddComponent<ToggleColorTransition>();
            color.SetColor(Color.green, ToggleStateTransition.State.On);
            color.SetColor(Color.gray, ToggleStateTransition.State.Off);
            color.SetColor(Color.red, ToggleStateTransition.State.Disabled);
            var vector = Add<ToggleSVGTransition>("Vector", root);
            var legacy = Add<ToggleLegacySVGTransition>("Legacy", root);
            root.SetActive(true);
            var graphic = color.GetComponent<Image>();

            toggle.isOn = true;
            Assert.Equal(Color.green, graphic.color);
            Assert.Equal("OnSprite", vector.GetComponent<Unity.VectorGraphics.SVGImage>().sprite.name);
            Assert.Same(Get<SVGImporter.SVGAsset>(legacy, "_onSprite"), legacy.GetComponent<SVGImporter.SVGImage>().vectorGraphics);

            bool notified = false;
            toggle.onValueChanged.AddListener(_ => notified = true);
            toggle.SetIsOnWithoutNotify(false);
            Assert.False(notified);
            Assert.Equal(Color.gray, graphic.color);
            Send(toggle, ExecuteEvents.pointerEnterHandler);
            Send(toggle, ExecuteEvents.pointerExitHandler);
            Assert.Equal("OffSprite", vector.GetComponent<Unity.VectorGraphics.SVGImage>().sprite.name);

            toggle.interactable = false;
            Assert.Equal(Color.red, graphic.color);
            toggle.interactable = true;

            bool longPressed = false;
            toggle.OnLongPressed.AddListener(_ => longPressed = true);
            Send(toggle, ExecuteEvents.pointerDownHandler);
            Seconds(GlobalSettings.LongPressDuration);
            Assert.True(longPressed);
            Assert.True(toggle.isOn);
        }

        [Fact]
        public void ToggleGroupKeepsOneOnAndTextBoldOnToggleBoldsTheLabel()
        {
            var group = Add<ToggleGroup>();
            var first = Add<TextBoldOnToggle>("First", group.gameObject).GetComponent<Toggle>();
            var second = Add<TextBoldOnToggle>("Second", group.gameObject).GetComponent<Toggle>();
            first.group = group;
            second.group = group;
            Assert.True(Runner.Click("ToggleGroup/First"));
            Assert.True(first.isOn);
            Assert.Equal(FontStyles.Bold, Child<TextMeshProUGUI>(first, "Text").fontStyle);
            Runner.Click("Second");
            Assert.False(first.isOn);
            Assert.Equal(FontStyles.Normal, Child<TextMeshProUGUI>(first, "Text").fontStyle);
            Assert.Equal(FontStyles.Bold, Child<TextMeshProUGUI>(second, "Text").fontStyle);
        }

        [Fact]
        public void SwitchAnimatesItsHandleAndRaisesClickAndValue()
        {
            var sw = Add<Switch>();
            var values = new List<bool>();
            int clicks = 0;
            Get<UnityBoolEvent>(sw, "_onValueChanged").AddListener(values.Add);
            Get<UnityEvent>(sw, "_onClick").AddListener(() => clicks++);
            var handle = Child<RectTransform>(sw, "HandleRect");

            TestPlayer.Run("click Switch", "frames 3");
            Assert.InRange(handle.anchorMin.x, 0.1f, 0.99f);
            TestPlayer.Run("frames 10");
            Assert.Equal(1f, handle.anchorMin.x, 3);
            Assert.Equal(1f, Child<Graphic>(sw, "FillGraphic").color.a, 3);
            Assert.Equal(new[] { true }, values);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void TransitionHandleSwitchesBetweenManualAndAutoplay()
        {
            var root = new GameObject("Handle");
            root.AddComponent<Toggle>().isOn = true;
            var icons = root.AddComponent<TransitionHandleIconController>();
            var handle = root.AddComponent<TransitionHandleController>();
            var autoplay = new TransitionHandleIconController.SpriteSet { IconOn = new Sprite { name = "PlayOn" }, IconOff = new Sprite { name = "PlayOff" }, Background = new Sprite { name = "PlayBack" } };
            Set(icons, "_autoplay", autoplay);
            icons.SetAutoplay(true);
            Assert.Equal("PlayBack", Get<Unity.VectorGraphics.SVGImage>(icons, "_backgroundImage").sprite.name);
            Assert.Equal("PlayOn", Get<Sprite>(Get<ToggleSVGTransition>(icons, "_iconTransition"), "_onSprite").name);

            var background = Get<Unity.VectorGraphics.SVGImage>(handle, "_backgroundImage");
            handle.DoPunchBorderColor(Color.red, 0.5f, 1f);
            Assert.Equal(Color.red, background.color);
            Seconds(1.6f);
            Assert.Equal(Color.white, background.color);
        }

        [Fact]
        public void ButtonsTintTheirGraphicsPerState()
        {
            var button = Add<MultipleTargetButton>();
            var extra = Add<Image>("Extra", button.gameObject);
            Set(button, "_additionalTargetGraphics", new Graphic[] { extra });
            Send(button, ExecuteEvents.pointerEnterHandler);
            Frames(10);
            Assert.Equal(button.colors.highlightedColor, extra.canvasRenderer.GetColor());
            button.interactable = false;
            Frames(10);
            Assert.Equal(button.colors.disabledColor, extra.canvasRenderer.GetColor());

            var safe = Add<TouchSafeButton>();
            var image = safe.gameObject.AddComponent<Image>();
            safe.targetGraphic = image;
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                Send(safe, ExecuteEvents.pointerEnterHandler);
                Frames(10);
                Assert.Equal(safe.colors.normalColor, image.canvasRenderer.GetColor());
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        [Fact]
        public void HoverAndFeedbackAnimateOnHover()
        {
            var hover = Add<HoverStateIconButton>();
            var icon = Child<RectTransform>(hover, "IconRect");
            Send(hover, ExecuteEvents.pointerEnterHandler);
            Seconds(0.5f);
            Assert.Equal(300f, icon.sizeDelta.x, 2);
            Send(hover, ExecuteEvents.pointerExitHandler);
            Seconds(0.5f);
            Assert.Equal(100f, icon.sizeDelta.x, 2);

            var feedback = Add<FeedbackController>();
            var image = Add<Image>("Target", feedback.gameObject);
            feedback.Feedbacks.Add(new Feedback { FeedbackType = Feedback.Type.ColorTint, TargetGraphic = image, HighlightedColor = Color.yellow, NormalColor = Color.white });
            feedback.Feedbacks.Add(new Feedback { FeedbackType = Feedback.Type.Scale, TargetRectTransform = image.rectTransform });
            Send(feedback, ExecuteEvents.pointerEnterHandler);
            Seconds(0.1f);
            Assert.Equal(Color.yellow, image.color);
            Assert.Equal(1.05f, image.rectTransform.localScale.x, 3);
        }

        [Fact]
        public void PointerHelpersForwardAndLongPressFiresAfterTheHold()
        {
            var trigger = Add<LongPressTrigger>();
            int fired = 0;
            Get<UnityEvent>(trigger, "_onLongPress").AddListener(() => fired++);
            Send(trigger, ExecuteEvents.pointerDownHandler);
            Send(trigger, ExecuteEvents.pointerUpHandler);
            Seconds(1f);
            Assert.Equal(0, fired);
            Send(trigger, ExecuteEvents.pointerDownHandler);
            Seconds(GlobalSettings.LongPressDuration);
            Assert.Equal(1, fired);

            var down = Add<PointerDownEvent>();
            var up = down.gameObject.AddComponent<PointerUpEvent>();
            var seen = new List<Vector2>();
            down.Callback.AddListener(e => seen.Add(e.position));
            up.Callback.AddListener(e => seen.Add(e.position));
            Send(down, ExecuteEvents.pointerDownHandler, new Vector2(3, 4));
            Send(up, ExecuteEvents.pointerUpHandler, new Vector2(5, 6));
            Assert.Equal(new[] { new Vector2(3, 4), new Vector2(5, 6) }, seen);
        }

        [Fact]
        public void FloatingButtonSlidesInAndLoadingAnimatorSpins()
        {
            var floating = Add<FloatingButton>();
            Set(floating, "_startPosition", -50f);
            Set(floating, "_targetPosition", 20f);
            floating.Show();
            var group = Child<CanvasGroup>(floating, "CanvasGroup");
            Assert.Equal(0f, group.alpha);
            Seconds(0.8f);
            Assert.Equal(1f, group.alpha, 3);
            Assert.Equal(20f, Child<RectTransform>(floating, "RectTranform").anchoredPosition.y, 2);

            var spinner = Add<LoadingAnimator>();
            Frames(15);
            float angle = spinner.transform.localEulerAngles.z;
            Assert.InRange(angle, 1f, 359f);
            spinner.enabled = false;
            Frames(15);
            Assert.Equal(angle, spinner.transform.localEulerAngles.z, 3);
        }

        [Fact]
        public void LabelsAndCellsShowTheirTexts()
        {
            var label = Add<SimpleDisplayLabel>();
            label.Show("Saved");
            var cell = Add<TenantUserDisplayCell>();
            cell.SetUserDisplay("Ada Lovelace", "AL", Color.blue);
            var ui = Add<UICell>();
            ui.SetText("Cell text");
            ui.SetImageColor(Color.green);
            var notice = Add<NotificationTestEntryDisplay>();
            notice.DisplayNotice(new QuanoRen.Notification.NotificationDetails { Name = "Update", NotificationText = "New version", Dismissible = true });
            var build = Add<BuildNumberTarget>();
            build.SetText("1.2", "34");

            string screen = TestPlayer.Run("screen");
            Assert.Contains("SimpleDisplayLabel/DisplayLabel: Saved", screen);
            Assert.Contains("TenantUserDisplayCell/DisplayLabel: Ada Lovelace", screen);
            Assert.Contains("TenantUserDisplayCell/LogoLabel: AL", screen);
            Assert.Contains("UICell/Label: Cell text", screen);
            Assert.Contains("NotificationTestEntryDisplay/PlansDisplay: Dismissible", screen);
            Assert.Contains("BuildNumberTarget: version 1.2 (34)", screen);
            Assert.Equal(Color.blue, Child<SVGImporter.SVGImage>(cell, "LogoImage").color);
            Assert.Equal(Color.green, Child<RawImage>(ui, "RawImage").color);

            label.Hide();
            Assert.DoesNotContain("Saved", TestPlayer.Run("screen"));
        }

        [Fact]
        public void InputFieldsMirrorTypedText()
        {
            var scalable = Add<ScalableInputField>();
            var inspector = Add<DeviceInspectorUI>();
            TestPlayer.Run("type ScalableInputField/InputField Hello", "type DeviceInspectorUI/InputField 42");
            Assert.Equal("Hello", scalable.Text.text);
            Assert.False(scalable.Placeholder.activeSelf);
            Assert.Equal("42", inspector.InputField.text);
        }

        [Fact]
        public void TextureCellShowsItsMapAndRaisesUploadAndRemove()
        {
            var cell = Add<QuanoRen.TextureCellController>();
            var clicked = new List<string>();
            cell.SetForType("_BumpMap", () => clicked.Add("upload"), () => clicked.Add("remove"), "Normal map");
            cell.FileNameLabel.text = "bricks.png";
            string screen = TestPlayer.Run("click TextureCellController/UploadButton", "click RemoveButton", "screen");
            Assert.Equal(new[] { "upload", "remove" }, clicked);
            Assert.Contains("TextureCellController/TypeLabel: Normal map", screen);
            Assert.Contains("TextureCellController/FileNameLabel: bricks.png", screen);
            Assert.Equal("_BumpMap", cell.TextureType);
        }

        [Fact]
        public void ShortcutsPanelListsTheShortcutRows()
        {
            var panel = Add<ShortcutsPanelController>();
            Get<GameObject>(panel, "_shortcutElementPrefab").AddComponent<ShortcutElement>();
            string screen = TestPlayer.Run("frames 1", "screen");
            Assert.Equal(14, Child<Transform>(panel, "ShortcutList").childCount);
            Assert.Contains("ShortcutsPanelController/ShortcutList/Replicate Position/ShortcutText: Replicate Position: Ctrl+F2", screen);
            Assert.Contains("Move Root/ShortcutText: Move Root: 1", screen);
        }

        [Fact]
        public void DemoSplashFadesAwayAfterThreeSeconds()
        {
            var splash = Add<QuanoRen.DemoSplashController>();
            splash.Show();
            Seconds(3.5f);
            Assert.True(splash.gameObject.activeSelf);
            Assert.InRange(splash.Background.color.a, 0.01f, 0.99f);
            Seconds(0.6f);
            Assert.False(splash.gameObject.activeSelf);
        }

        [Fact]
        public void JigPreviewTileReportsItsTileWhenTurnedOn()
        {
            var go = new GameObject("Tile");
            go.SetActive(false);
            var toggle = go.AddComponent<SimpleToggle>();
            var tile = go.AddComponent<JigPreviewTileController>();
            Set(tile, "_jigId", "jig-7");
            go.SetActive(true);
            string reported = null;
            tile.OnJigTileSelected = (hero, background, qr, id, usecase) => reported = id;
            Runner.Click("Tile");
            Assert.Equal("jig-7", reported);
        }

        [Fact]
        public void RectTransformDimensionsChangedForwardsSizeChanges()
        {
            var forwarder = Add<RectTransformDimensionsChanged>();
            int changes = 0;
            Get<UnityEvent>(forwarder, "_onRectTransformDimensionsChanged").AddListener(() => changes++);
            ((RectTransform)forwarder.transform).sizeDelta = new Vector2(10, 20);
            Assert.Equal(1, changes);
        }
    }
}
