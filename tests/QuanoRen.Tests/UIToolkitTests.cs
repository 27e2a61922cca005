using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuanoRen.Tests
{
    public class UIToolkitTests
    {
        // What a scene gives the app's UI manager: its UXML fields filled from the build output.
        class PanelAssets : MonoBehaviour
        {
            [SerializeField] public VisualTreeAsset _keyboardShortcutsUXML;
            [SerializeField] public VisualTreeAsset _modelOptimizationModalUXML;
        }

        static VisualElement StartDocument()
        {
            TestPlayer.Fresh();
            var go = new GameObject("UI");
            return go.AddComponent<UIDocument>().rootVisualElement;
        }

        static string Screen() => TestPlayer.Run("screen");

        static bool Near(Vector2 a, Vector2 b) => Vector2.Distance(a, b) < 0.01f;

        static void Send(VisualElement target, EventBase evt)
        {
            using (evt) target.SendEvent(evt);
        }

        [Fact]
        public void TextFieldFollowsFocusValidatesAndFiltersTypedCharacters()
        {
            VisualElement root = StartDocument();
            var email = new JigTextField { name = "Email", LabelText = "E-mail", ValidateOnFocusLost = true };
            email.ValidationLogic = v => new TextFieldValidationResult(v.Contains("@"), "Enter an e-mail address");
            email.SetBaseHint("We never share it");
            var rate = new JigTextField { name = "Rate", ValidateInput = JigTextField.DecimalInput, ShowProperty = true, PropertyText = "X" };
            var edits = new List<string>();
            email.OnEditEnded += () => edits.Add(email.Value);
            root.Add(email);
            root.Add(rate);
            TestPlayer.Run("frames 1");

            email.Focus();
            Assert.Equal(TextFieldState.Focused, email.State);
            Assert.NotNull(email.Q(className: "jig-text-field--focused"));

            TestPlayer.Run("type Email bob");
            Assert.Equal(TextFieldState.Error, email.State);
            Assert.False(email.IsValid);
            Assert.Contains("UI/Email/Label: E-mail", Screen());
            Assert.Contains("Enter an e-mail address", Screen());

            TestPlayer.Run("type Email bob@example.com");
            Assert.Equal(TextFieldState.Success, email.State);
            Assert.Contains("We never share it", Screen());
            Assert.Equal(new[] { "bob", "bob@example.com" }, edits);

            TestPlayer.Run("type Rate -1a.5.2-");
            Assert.Equal("-1.52", rate.Value);
            Assert.Contains("UI/Rate/Label: X", Screen());

            email.SetEnabled(false);
            email.Focus();
            Assert.Equal(TextFieldState.Disabled, email.State);
        }

        [Fact]
        public void TextAreaTakesMultiLineTextAndShowsItsStates()
        {
            VisualElement root = StartDocument();
            var area = new JigTextArea { name = "Description", LabelText = "Description" };
            string reported = null;
            area.OnValueChanged += v => reported = v;
            root.Add(area);
            TestPlayer.Run("frames 1");

            area.Focus();
            Assert.Equal(TextAreaState.Active, area.State);
            TestPlayer.Run("type Description first");
            Assert.Equal(TextAreaState.Normal, area.State);
            var input = area.Q<TextField>();
            input.Focus();
            Send(input, KeyDownEvent.GetPooled('\n', KeyCode.None, EventModifiers.None));
            Send(input, KeyDownEvent.GetPooled('2', KeyCode.None, EventModifiers.None));
            Assert.Equal("first\n2", area.Value);
            Assert.Equal("first\n2", reported);
            Assert.NotNull(area.Q<JigScrollbar>());

            area.SetError("Too long");
            Assert.Equal(TextAreaState.Error, area.State);
            Assert.Contains("Too long", Screen());
        }

        [Fact]
        public void VectorFieldNudgesTheFocusedAxisAndReportsChanges()
        {
            VisualElement root = StartDocument();
            var vector = new JigVectorField { name = "Position", ArrowStep = 1f, ShiftArrowStep = 10f };
            var changes = new List<string>();
            vector.AxisChanged += (axis, value) => changes.Add(axis + "=" + value);
            root.Add(vector);
            vector.SetValuesWithoutNotify("1", "2", "3");
            TestPlayer.Run("frames 1");
            Assert.Contains("UI/Position/Label: Y", Screen());

            JigTextField[] fields = vector.Query<JigTextField>().ToList().ToArray();
            TestPlayer.Run("type Position/" + (fields[1].name = "Y") + " 4x.5");
            Assert.Equal("1=4.5", changes.Last());

            fields[0].Focus();
            var input = (VisualElement)vector.focusController.focusedElement;
            Send(input, KeyDownEvent.GetPooled('\0', KeyCode.UpArrow, EventModifiers.None));
            Send(input, KeyUpEvent.GetPooled('\0', KeyCode.UpArrow, EventModifiers.None));
            Assert.Equal("2", fields[0].Value);
            Send(input, KeyDownEvent.GetPooled('\0', KeyCode.DownArrow, EventModifiers.Shift));
            TestPlayer.Run("frames 40");
            Assert.Equal("-8", fields[0].Value);
            Assert.Equal("0=-8", changes.Last());
            Assert.Equal("3", fields[2].Value);
        }

        [Fact]
        public void ButtonsRaiseTheirClicksAndTheToggleReportsItsState()
        {
            VisualElement root = StartDocument();
            var toggle = new JigToggleButton { name = "Snap" };
            var icon = new JigIconButton { name = "Undo" };
            var text = new JigTextButton { name = "ChangePivot", Text = "Change pivot" };
            var link = new JigLink { name = "Help", Text = "Learn more" };
            var clicks = new List<string>();
            toggle.SelectedChanged += on => clicks.Add("snap " + on);
            icon.clicked += () => clicks.Add("undo");
            text.clicked += () => clicks.Add("pivot");
            link.clicked += () => clicks.Add("help");
            root.Add(toggle);
            root.Add(icon);
            root.Add(text);
            root.Add(link);

            TestPlayer.Run("click Snap", "click Undo", "click ChangePivot", "click Help", "click Snap");
            Assert.Equal(new[] { "snap True", "undo", "pivot", "help", "snap False" }, clicks);
            Assert.False(toggle.ClassListContains("jig-toggle-button--selected"));

            icon.SetEnabled(false);
            TestPlayer.Run("click Undo");
            Assert.Equal(5, clicks.Count);
            string screen = Screen();
            Assert.Contains("UI/ChangePivot/Label: Change pivot", screen);
            Assert.Contains("UI/Help/Label: Learn more", screen);
        }

        [Fact]
        public void GradientBoxPaintsItsColoursAtItsAngle()
        {
            VisualElement root = StartDocument();
            var box = new JigGradientBox { StartColor = Color.red, EndColor = Color.blue, Angle = 90f };
            box.style.width = 200f;
            box.style.height = 100f;
            FillGradient painted = default;
            box.generateVisualContent += context => painted = context.painter2D.fillGradient;
            root.Add(box);

            TestPlayer.Run("frames 1");
            Assert.Equal(Color.red, painted.startColor);
            Assert.Equal(Color.blue, painted.endColor);
            Assert.True(Near(painted.start, new Vector2(0f, 50f)) && Near(painted.end, new Vector2(200f, 50f)));

            box.Angle = 180f;
            TestPlayer.Run("frames 1");
            Assert.True(Near(painted.start, new Vector2(100f, 0f)) && Near(painted.end, new Vector2(100f, 100f)));
        }

        [Fact]
        public void ScrollbarFollowsAndDragsItsScrollView()
        {
            VisualElement root = StartDocument();
            var scroll = new ScrollView { name = "List" };
            scroll.style.height = 100f;
            for (int i = 0; i < 4; i++) scroll.Add(new VisualElement { style = { height = 100f } });
            var bar = new JigScrollbar(scroll);
            bar.style.position = Position.Absolute;
            bar.style.top = 0f;
            bar.style.bottom = 0f;
            int scrolled = 0;
            bar.Scrolled += () => scrolled++;
            scroll.hierarchy.Add(bar);
            root.Add(scroll);
            VisualElement handle = bar.Q("handle");

            TestPlayer.Run("frames 3");
            Assert.Equal(24f, handle.layout.height);
            Assert.Equal(2f, handle.layout.y);

            scroll.scrollOffset = new Vector2(0f, 150f);
            TestPlayer.Run("frames 2");
            Assert.Equal(1, scrolled);
            Assert.Equal(38f, handle.layout.y);

            Send(handle, PointerDownEvent.GetPooled(new Event { mousePosition = new Vector2(4f, 50f) }));
            Send(handle, PointerMoveEvent.GetPooled(new Event { mousePosition = new Vector2(4f, 62f) }));
            Send(handle, PointerUpEvent.GetPooled(new Event { mousePosition = new Vector2(4f, 62f) }));
            Assert.Equal(200f, scroll.scrollOffset.y, 3);
            TestPlayer.Run("frames 2");
            Assert.Equal(2, scrolled);
            Assert.Equal(50f, handle.layout.y, 3);
        }

        [Fact]
        public void ArrowMenuShowsItsItemsBesideTheAnchorAndHides()
        {
            VisualElement root = StartDocument();
            var anchor = new VisualElement { name = "AddButton", style = { position = Position.Absolute, top = 300f, height = 40f, width = 40f } };
            var menu = new JigArrowMenu { name = "AddMenu", style = { position = Position.Absolute } };
            var text = new JigArrowMenuItem { name = "TextItem", Label = "Text" };
            var library = new JigArrowMenuItem { name = "LibraryItem", Label = "Library", Dimmed = true };
            menu.Add(text);
            menu.Add(library);
            root.Add(anchor);
            root.Add(menu);
            int chosen = 0, hidden = 0;
            text.Chosen += () => chosen++;
            menu.Hidden += () => hidden++;
            TestPlayer.Run("frames 1");
            Assert.DoesNotContain("Text", Screen());

            menu.ShowBeside(anchor, 80f);
            TestPlayer.Run("frames 20");
            Assert.Equal(1f, menu.style.opacity.value);
            Assert.Equal(anchor.worldBound.center.y, menu.worldBound.center.y, 3);
            Assert.Equal(80f, menu.worldBound.x);
            string screen = Screen();
            Assert.Contains("UI/AddMenu/List/TextItem/Label: Text", screen);
            Assert.Contains("UI/AddMenu/List/LibraryItem/Label: Library", screen);
            Assert.True(library.ClassListContains("jig-arrow-menu__item--dimmed"));

            TestPlayer.Run("click TextItem");
            Assert.Equal(1, chosen);
            menu.Hide();
            TestPlayer.Run("frames 20");
            Assert.Equal(1, hidden);
            Assert.False(menu.IsShown);
            Assert.DoesNotContain("Library", Screen());
        }

        [Fact]
        public void KeyboardShortcutsPanelListsThePlatformsKeysAndCloses()
        {
            VisualElement root = StartDocument();
            var assets = new GameObject("Assets").AddComponent<PanelAssets>();
            var panel = new KeyboardShortcutsPanel(assets._keyboardShortcutsUXML);
            root.Add(panel);
            panel.Show();
            TestPlayer.Run("frames 20");

            string screen = Screen();
            foreach (string heading in new[] { "Core", "Navigation", "Object" }) Assert.Contains(": " + heading + "\n", screen);
            Assert.Contains("/Label: Redo", screen);
            Assert.Contains("Keys/Label: Shift", screen);
            Assert.DoesNotContain("⌘", screen);
            Assert.Contains("OpenURL: https://www.maker.example/help-center/keyboard-shortcuts", TestPlayer.Run("click ViewInWebLink"));

            TestPlayer.Run("click CloseButton", "frames 20");
            Assert.False(panel.IsShown);
            Assert.DoesNotContain("Redo", Screen());

            Application.platform = RuntimePlatform.OSXPlayer;
            try
            {
                var mac = new KeyboardShortcutsPanel(assets._keyboardShortcutsUXML);
                root.Add(mac);
                mac.Show();
                TestPlayer.Run("frames 20");
                Assert.Contains("Keys/Label: ⌘", Screen());
                TestPlayer.Run("click Overlay", "frames 20");
                Assert.False(mac.IsShown);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        [Fact]
        public void ModelOptimizationPanelHandsTheChosenOptionsToItsCaller()
        {
            VisualElement root = StartDocument();
            var assets = new GameObject("Assets").AddComponent<PanelAssets>();
            var panel = new ModelOptimizationModalPanel(assets._modelOptimizationModalUXML, null);
            root.Add(panel);
            Assert.True(panel.IsUsable);
            ModelUploadOptimizationOptions chosen = null;
            int cancelled = 0;
            var initial = new ModelUploadOptimizationOptions { AutoOptimize = true, HasDecimation = false, DecimationRate = 0.5f };

            panel.Show("Optimize chair.fbx", initial, o => chosen = o, () => cancelled++);
            TestPlayer.Run("frames 30");
            string screen = Screen();
            Assert.Contains("Optimize chair.fbx", screen);
            Assert.Contains("AutoOptimizeSwitch/Label: Optimize model automatically", screen);
            Assert.DoesNotContain("DecimationValueField", screen);

            TestPlayer.Run("click DecimateSwitch");
            Assert.Contains("DecimationValueField/TextField: 0.5", Screen());
            TestPlayer.Run("type DecimationValueField 0.73");
            Assert.Contains("DecimationValueField/TextField: 0.7", Screen());
            TestPlayer.Run("type DecimationValueField 5");
            Assert.Contains("DecimationValueField/TextField: 1.0", Screen());
            TestPlayer.Run("type DecimationValueField 0.36", "click AutoOptimizeSwitch", "click Footer/ContinueButton", "frames 30");

            Assert.False(chosen.AutoOptimize);
            Assert.True(chosen.HasDecimation);
            Assert.Equal(0.4f, chosen.DecimationRate, 4);
            Assert.Equal(0, cancelled);
            Assert.False(panel.IsShown);
            Assert.DoesNotContain("Optimize chair.fbx", Screen());

            chosen = null;
            panel.Show("Optimize lamp.obj", null, o => chosen = o, () => cancelled++);
            TestPlayer.Run("frames 30");
            Assert.Contains("DecimationValueField/TextField: 0.4", Screen());
            TestPlayer.Run("click CancelButton", "frames 30");
            Assert.Null(chosen);
            Assert.Equal(1, cancelled);
        }

        [Fact]
        public void StandInFollowsItsElementsScreenRectangleAndClicksThrough()
        {
            VisualElement root = StartDocument();
            var save = new JigIconButton { name = "SaveButton", style = { position = Position.Absolute, left = 100f, top = 50f, width = 40f, height = 30f } };
            root.Add(save);
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            int clicks = 0;
            var standIn = UIToolkitStandIn.Create("SaveStandIn", save, canvas.transform, () => clicks++);
            var rect = (RectTransform)standIn.transform;

            TestPlayer.Run("frames 2");
            Assert.True(Near(rect.position, new Vector2(120f, UnityEngine.Screen.height - 65f)));
            Assert.True(Near(rect.sizeDelta, new Vector2(40f, 30f)));
            Assert.True(standIn.ContainsScreenPoint(new Vector2(105f, UnityEngine.Screen.height - 75f)));

            save.style.left = 300f;
            TestPlayer.Run("frames 2");
            Assert.True(Near(rect.position, new Vector2(320f, UnityEngine.Screen.height - 65f)));
            Assert.False(standIn.ContainsScreenPoint(new Vector2(105f, UnityEngine.Screen.height - 75f)));

            standIn.Click();
            Assert.Equal(1, clicks);
            save.style.visibility = Visibility.Hidden;
            Assert.False(standIn.ContainsScreenPoint(new Vector2(320f, UnityEngine.Screen.height - 65f)));
        }
    }
}
