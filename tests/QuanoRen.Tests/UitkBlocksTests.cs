using System.Collections.Generic;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuanoRen.Tests
{
    public class UitkBlocksTests
    {
        class Panel : JigPanel
        {
            public readonly List<bool> Covered = new List<bool>();

            public Panel(bool isModal) : base(null, isModal)
            {
            }

            protected override void OnCoveredChanged(bool covered) => Covered.Add(covered);
        }

        static VisualElement StartDocument()
        {
            TestPlayer.Fresh();
            return new GameObject("UI").AddComponent<UIDocument>().rootVisualElement;
        }

        [Fact]
        public void DropdownRaisesChoicesGatesAndIgnoresDisabledOptions()
        {
            VisualElement root = StartDocument();
            var dropdown = new JigDropdown { name = "Kind", Placeholder = "Select type" };
            root.Add(dropdown);
            dropdown.SetOptions(new List<string> { "Spin", "Slide", "Pulse" });
            dropdown.SetOptionDisabled(1, true);
            dropdown.SetOptionDisabled(2, true);
            dropdown.SetOptionFeatureGated(2, true);
            var chosen = new List<int>();
            var gated = new List<int>();
            dropdown.OnSelectionChanged += chosen.Add;
            dropdown.OnFeatureGateClicked += gated.Add;
            TestPlayer.Run("frames 1");
            Assert.Contains("Select type", TestPlayer.Run("screen"));

            dropdown.SelectOption(0);
            Assert.Empty(chosen);
            dropdown.Clear();
            Assert.Equal(-1, dropdown.SelectedIndex);

            TestPlayer.Run("click Kind/Field", "click Option1", "click Option2");
            Assert.Empty(chosen);
            Assert.Equal(new[] { 2 }, gated);
            TestPlayer.Run("click Kind/Field", "click Option0");
            Assert.Equal(new[] { 0 }, chosen);
            Assert.Equal("Spin", dropdown.SelectedText);
            Assert.False(dropdown.IsOpen);
        }

        [Fact]
        public void ModalPopupCoversLowerPanelsAndOwnedUIFollowsItsOwner()
        {
            VisualElement root = StartDocument();
            var layers = new UILayerService(root);
            new OverlayService(layers);
            var drawer = new Panel(false);
            var modal = new Panel(true);
            layers.Add(drawer, UILayer.Base);
            layers.Add(modal, UILayer.Popups);
            drawer.Show();
            TestPlayer.Run("frames 1");

            modal.Show();
            TestPlayer.Run("frames 1");
            modal.Hide(true);
            TestPlayer.Run("frames 1");
            Assert.Equal(new[] { true, false }, drawer.Covered);

            // A picker anchored to the drawer goes when its content scrolls; a sheet covers the drawer while it lives.
            var picker = new GameObject("Picker").AddComponent<MonoBehaviourStub>();
            var dismissed = new List<OwnedUIRules>();
            OwnedUI.Add(picker, () => picker.gameObject.activeSelf, dismissed.Add, OwnedUIRules.Anchored);
            OwnedUI.ContentMoved();
            Assert.Equal(new[] { OwnedUIRules.Anchored }, dismissed);

            var sheet = new GameObject("Sheet").AddComponent<MonoBehaviourStub>();
            OwnedUI.Add(sheet, () => sheet.gameObject.activeSelf, null, OwnedUIRules.CoverOwner);
            Assert.True(drawer.IsCovered);
            sheet.gameObject.SetActive(false);
            TestPlayer.Run("frames 10");
            Assert.False(drawer.IsCovered);
            Assert.Equal(new[] { true, false, true, false }, drawer.Covered);
        }

        class MonoBehaviourStub : MonoBehaviour
        {
        }
    }
}
