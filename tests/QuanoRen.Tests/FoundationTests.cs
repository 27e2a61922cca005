using System;
using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using QuanoRen.Core;
using QuanoRen.Core.Attributes;
using QuanoRen.Core.Config;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using QuanoRen.Core.Transitions;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace QuanoRen.Tests
{
    public class FoundationTests
    {
        enum Sample { [StringValue("shown text")] Shown, Plain }

        [Fact]
        public void ExtensionHelpersGiveTheRightResults()
        {
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1 }.Add(new[] { 2, 3 }));

            Assert.Equal(0.5f, Color.red.DuplicateWithAlpha(0.5f).a);
            Assert.True(new Color(0.5f, 0.5f, 0.5f, 0.2f).Equals(new Color(0.505f, 0.5f, 0.5f, 1f), true));
            Assert.False(new Color(0.5f, 0.5f, 0.5f, 0.2f).Equals(new Color(0.5f, 0.5f, 0.5f, 1f), false));
            Assert.Equal(ColorExtensions.HSLFromString("a@b.c"), ColorExtensions.HSLFromString("a@b.c"));
            Assert.True(Color.red == ColorExtensions.HSLToRGB(0f, 1f, 0.5f));

            Assert.Equal("3 days ago", DateTime.Now.AddDays(-3).AddMinutes(-1).GetFormattedTimeAgo());
            Assert.Equal("1 hour ago", DateTime.Now.AddMinutes(-61).GetFormattedTimeAgo());
            Assert.Equal("2 years ago", DateTime.Now.AddDays(-731).GetFormattedTimeAgo());

            Assert.Equal("shown text", Sample.Shown.GetStringValue());
            Assert.Equal("Team only", JigMetaData.CopyPermissions.owner_tenant.ToDisplayString());

            var list = new List<int> { 1 };
            list.AddWithDuplicateCheck(1);
            list.AddWithDuplicateCheck(2);
            Assert.Equal(new[] { 1, 2 }, list);
            Assert.True(((List<int>)null).IsNullOrEmpty());
            Assert.Equal(new Vector3(1, 1, 0), new List<Vector3> { Vector3.zero, new Vector3(2, 2, 0) }.GetCenter());
            var pivots = new List<Pivot> { new Pivot { Position = Vector3.one } };
            Assert.NotSame(pivots[0], pivots.Clone()[0]);

            Assert.True(Quaternion.identity.IsNoneOrIdentity());
            Assert.False(Quaternion.Euler(0, 10, 0).IsNoneOrIdentity());

            var json = new JSONObject { { "a", 1 } };
            Assert.Equal("{\"a\":1}", json.ToBase64().FromBase64());
            Assert.Equal("héllo", "héllo".ToBase64().FromBase64());

            Color current = Color.white;
            Assert.False(SetPropertyUtility.SetColor(ref current, Color.white));
            Assert.True(SetPropertyUtility.SetColor(ref current, Color.black));
            Assert.Equal(Color.black, current);
            string text = "a";
            Assert.True(SetPropertyUtility.SetClass(ref text, "b"));
            Assert.False(SetPropertyUtility.SetStruct(ref current, Color.black));
        }

        const string DynaJson = @"{
            ""pricing"": { ""sets"": [
                { ""name"": ""old"", ""dateOfferedFrom"": ""2020-01-01"", ""tiers"": [ { ""name"": ""free"", ""maxJigs"": 3 } ] },
                { ""name"": ""2024"", ""dateOfferedFrom"": ""2024-01-01"", ""tiers"": [
                    { ""name"": ""free"", ""maxJigs"": 5, ""viewJigStepMax"": 10 },
                    { ""name"": ""team"", ""maxJigs"": 50, ""AllowPrivateJigs"": true },
                    { ""name"": ""organization"", ""maxJigs"": -1, ""AllowPasswordJigs"": true } ] } ] },
            ""feature"": { ""categories"": [ { ""name"": ""Jig"", ""enabled"": true, ""features"": [
                { ""name"": ""StaleProtection"", ""enabled"": true, ""clients"": [ { ""name"": ""workshop"", ""versionRange"": { ""min"": ""0.9"", ""max"": ""2.0"" } } ] } ] } ] },
            ""fileformats"": { ""fileTypes"": [
                { ""name"": ""mp3"", ""uploadType"": ""Sounds"", ""extensions"": [ ""mp3"" ], ""constraints"": { ""sizes"": [ { ""sizeMaxBytes"": 10485760 }, { ""sizeMaxBytes"": 31457280 } ] } },
                { ""name"": ""glb"", ""uploadType"": ""Models"", ""constraints"": { ""sizes"": [ { ""sizeMaxBytes"": 999999999 } ] } } ] }
        }";

        [Fact]
        public void DynaConfigParsesAndItsRulesAnswer()
        {
            var config = JsonUtility.FromJson<DynaConfig>(DynaJson);

            var latest = config.pricing.GetLatestSet();
            Assert.Equal("2024", latest.name);
            Assert.Equal(5, latest.GetFreeTier().maxJigs);
            Assert.True(latest.GetStarterTier().AllowPrivateJigs);
            Assert.True(latest.GetOrgTier().AllowPasswordJigs);
            Assert.Equal("old", config.pricing.GetSet("OLD").name);

            Assert.True(config.feature.IsSUPAllowed());
            config.feature.GetCategory("Jig").GetFeature("StaleProtection").GetClient("workshop").versionRange.min = "1.0.1";
            Assert.False(config.feature.IsSUPAllowed());
            config.feature.GetCategory("Jig").enabled = false;
            Assert.False(config.feature.IsSUPAllowed());

            Assert.Equal(30, config.fileformats.MaxSoundUploadSizeMB);
            Assert.Contains(config.fileformats.fileTypes, t => t.extensions.Contains("mp3"));
        }

        [Fact]
        public void UserProfileRolesAndAnalyticsNames()
        {
            var profile = new UserProfileAttributes { SignupFirstName = "A", SignupLastName = "B", SignupOrganisationName = "C", SignupUsecase = "D" };
            Assert.True(profile.IsMissingData());
            profile.SetSignupRole("Marketing");
            Assert.False(profile.IsMissingData());
            Assert.Equal("Work", profile.SignupType);
            Assert.True(profile.IsCurrentRoleChangeMaker());
            profile.SetSignupRole("Student");
            Assert.False(profile.IsCurrentRoleChangeMaker());

            var field = typeof(UserProfileAttributes).GetField(nameof(UserProfileAttributes.SignupType));
            Assert.Equal("userType", ((AnalyticsNameAttribute)Attribute.GetCustomAttribute(field, typeof(AnalyticsNameAttribute))).Name);
            Assert.Equal(AnalyticsPlatform.Segment, ((ExcludeFromAnalyticsAttribute)Attribute.GetCustomAttribute(field, typeof(ExcludeFromAnalyticsAttribute))).ExcludedPlatforms);
        }

        [Fact]
        public void KeyboardShortcutTableUsesThePlatformsGlyphs()
        {
            Assert.Equal(3, KeyboardShortcutData.COLUMNS.Length);
            ShortcutEntry redo = KeyboardShortcutData.COLUMNS[0].Entries.Single(e => e.Label == "Redo");
            try
            {
                Application.platform = RuntimePlatform.OSXPlayer;
                Assert.Equal(new[] { "⌘", "⇧", "Z" }, redo.KeysFor(KeyboardShortcutData.UseMacKeys));
                Application.platform = RuntimePlatform.WindowsPlayer;
                Assert.Equal(new[] { "Ctrl", "Shift", "Z" }, redo.KeysFor(KeyboardShortcutData.UseMacKeys));
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        [Fact]
        public void MaterialPropertyValuesSurviveSerialisation()
        {
            var color = new MaterialProperty("_Color", ShaderPropertyType.Color, new Color(0.25f, 0.5f, 1f, 1f));
            var copy = JsonUtility.FromJson<MaterialProperty>(JsonUtility.ToJson(color));
            Assert.Equal(color, copy);
            Assert.Equal(("_Color", ShaderPropertyType.Color), copy.GetKey());

            var range = new MaterialProperty("_Glossiness", ShaderPropertyType.Range, 0.75f);
            Assert.True(JsonUtility.FromJson<MaterialProperty>(JsonUtility.ToJson(range)).TryGetValue(out float gloss));
            Assert.Equal(0.75f, gloss);
            Assert.NotEqual(range, new MaterialProperty("_Glossiness", ShaderPropertyType.Range, 0.5f));
        }

        [Fact]
        public void PivotMatricesInvertEachOther()
        {
            var pivot = new Pivot { Position = new Vector3(1, 2, 3), Rotation = Quaternion.Euler(0, 90, 0) };
            Vector3 p = new Vector3(4, 5, 6);
            Vector3 back = pivot.GetOriginToPivotMatrix().MultiplyPoint3x4(pivot.GetPivotToOriginMatrix().MultiplyPoint3x4(p));
            Assert.True((back - p).magnitude < 1e-4f);
            Assert.True(pivot.HasPositionAndRotation());
            Assert.False(new Pivot { Position = Vector3.one }.HasPositionAndRotation());
            var origin = new Origin { Position = Vector3.one };
            Assert.Equal(origin.Position, ((Origin)origin.Clone()).Position);
        }

        [Fact]
        public void JigMeshClonesRenamesAndTakesItsMaterialAndOrigin()
        {
            TestPlayer.Fresh();
            var data = new GameObject("Data").AddComponent<DataManager>();
            var materials = new GameObject("Materials").AddComponent<MaterialManager>();
            materials.Materials.Add(materials.DefaultImportMaterial);
            data.JigData.JigModelData.Materials.Add(new JigMaterial { Id = 7 });

            string uid = Guid.NewGuid().ToString();
            var mesh = new JigMesh { UID = uid, Name = uid + "_Wheel Hub", Pivot = new Pivot { Position = Vector3.one } };
            data.JigData.JigModelData.Models.Add(new JigModel { SubMeshes = { new GuidToMeshNameMap { UID = uid, Name = "Wheel Hub" } } });
            Assert.Same(data.JigData.JigModelData.Models[0], mesh.Model);

            mesh.SetMaterial(7);
            Assert.Equal(7, mesh.MaterialId);
            mesh.SetMaterial(99);
            Assert.Equal(materials.DefaultImportMaterialId, mesh.MaterialId);

            JigMesh copy = mesh.Clone("copy-id");
            Assert.Equal("copy-id_Wheel Hub", copy.Name);
            Assert.NotSame(mesh.Pivot, copy.Pivot);
            mesh.Rename("renamed");
            Assert.Equal("renamed_Wheel Hub", mesh.Name);

            var memeMeta = new MemeMetaFile();
            memeMeta.Asset3DData.Meshes.Add(new Asset3DData.MeshData
            {
                Name = "Wheel Hub",
                AbsoluteWorldTransform = new AbsoluteWorldTransform { Position = new Vector3(1, 2, 3), RotationQuat = Quaternion.Euler(0, 90, 0) }
            });
            mesh.SetOriginData(memeMeta);
            Assert.Equal(new Vector3(1, 2, 3), mesh.Origin.Position);
            copy.SetOriginData(new MemeMetaFile());
            Assert.Equal(Vector3.zero, copy.Origin.Position);
        }

        [Fact]
        public void StepSelectionFollowsFocusToggleExtendAndDelete()
        {
            var state = new StepSelectionState();
            var changes = new List<List<int>>();
            int cleared = 0;
            state.MultiSelectionChanged += l => changes.Add(new List<int>(l));
            state.SelectionCleared += () => cleared++;

            state.SetFocus(2);
            state.ToggleInSelection(4);
            Assert.Equal(new[] { 2, 4 }, state.MultiSelectedIndices);
            Assert.Equal((2, 4), (state.SelectionMin, state.SelectionMax));

            state.ExtendSelection(5);
            Assert.Equal(new[] { 2, 3, 4, 5 }, state.MultiSelectedIndices);

            state.OnStepDeleted(3);
            Assert.Equal(new[] { 2, 3, 4 }, state.MultiSelectedIndices);

            state.SelectAll(6);
            Assert.Equal((0, 5), (state.SelectionMin, state.SelectionMax));
            state.ToggleInSelection(0);
            Assert.True(state.HasMultiSelection);

            state.Clear();
            Assert.False(state.IsMultiSelecting);
            Assert.Equal(1, cleared);
            Assert.Equal(5, changes.Count);
        }

        [Fact]
        public void MembershipDeltasRoundTripThroughTheDragState()
        {
            Assert.False(AnimationGroupMembershipDelta.Enter("g", AnimationGroupDragSide.None).IsValid);
            Assert.False(default(AnimationGroupMembershipDelta).IsValid);
            Assert.True(AnimationGroupMembershipDelta.Exit("g").IsValid);

            var state = AnimationGroupDragMembershipState.ForStartingGroup("a").WithEnteredGroup("b", AnimationGroupDragSide.Left);
            Assert.Equal("b", state.CurrentGroupId);
            var deltas = state.ToDeltas();
            Assert.Equal(new[] { AnimationGroupMembershipDeltaKind.Exit, AnimationGroupMembershipDeltaKind.Enter }, deltas.Select(d => d.Kind));

            var again = AnimationGroupDragMembershipState.FromDeltas("a", deltas);
            Assert.Equal("b", again.EnteredGroupId);
            Assert.True(again.StartingGroupExited);
            Assert.False(AnimationGroupDragMembershipState.ForStartingGroup("a").WithStartingGroupExited(true).HasCurrentGroup);
        }

        [Fact]
        public void JLoggerPrefixesTheTypeAndHandsTheGroupingKeyToItsListeners()
        {
            var seen = new List<(string message, string key)>();
            Application.LogCallback listener = (message, _, type) => seen.Add((message, JLogger.PendingGroupingKey));
            Application.logMessageReceived += listener;
            try
            {
                JLogger.LogError(JigErrorType.JigLoading, "no mesh", null, "mesh-missing");
                JLogger.LogError(JigErrorType.UIError, "oops");
            }
            finally
            {
                Application.logMessageReceived -= listener;
            }
            Assert.Equal(("Jig: [JigLoading] - no mesh", "mesh-missing"), seen[0]);
            Assert.Equal(("Jig: [UIError] - oops", null), seen[1]);
            Assert.Null(JLogger.PendingGroupingKey);
        }

        [Fact]
        public void SentryThrottlerBoundsEachErrorAndAllEvents()
        {
            DateTime now = new DateTime(2026, 1, 1);
            var throttler = new JigSentryThrottler(new[] { "Timeout:" }, () => now);

            Assert.Equal(10, Enumerable.Range(0, 15).Count(i => throttler.ShouldCaptureEvent("Timeout: " + i, "trace", LogType.Error)));
            Assert.True(throttler.ShouldCaptureEvent("just a log", "trace", LogType.Log));
            now = now.AddHours(1);
            Assert.True(throttler.ShouldCaptureEvent("Timeout: again", "trace", LogType.Error));

            Assert.Equal(29, Enumerable.Range(0, 40).Count(i => throttler.ShouldCaptureException(new InvalidOperationException("e" + i))));
            now = now.AddMinutes(1);
            Assert.Equal(30, Enumerable.Range(0, 40).Count(i => throttler.ShouldCaptureEvent("other " + i, "t", LogType.Exception)));
            now = now.AddMinutes(1);
            Assert.Equal(30, Enumerable.Range(0, 40).Count(i => throttler.ShouldCaptureEvent("again " + i, "t", LogType.Exception)));
            now = now.AddMinutes(1);
            Assert.Equal(10, Enumerable.Range(0, 40).Count(i => throttler.ShouldCaptureEvent("more " + i, "t", LogType.Assert)));

            Assert.Equal(10, Enumerable.Range(0, 12).Count(_ => throttler.ShouldCaptureBreadcrumb("same", LogType.Error)));
        }

        [Fact]
        public void SentryThrottlerForgetsTheLeastRecentlySeenError()
        {
            DateTime now = new DateTime(2026, 1, 1);
            var throttler = new JigSentryThrottler(Array.Empty<string>(), () => now);
            for (int i = 0; i < 10; i++) throttler.ShouldCaptureBreadcrumb("first", LogType.Error);
            Assert.False(throttler.ShouldCaptureBreadcrumb("first", LogType.Error));
            for (int i = 0; i < 200; i++) throttler.ShouldCaptureBreadcrumb("filler " + i, LogType.Error);
            Assert.True(throttler.ShouldCaptureBreadcrumb("first", LogType.Error));
        }

        [Fact]
        public void ServerLogSettingsSwitchTheLevel()
        {
            try
            {
                ServerLogSettings.Level = ServerLogLevel.Off;
                Assert.False(ServerLogSettings.LogNormal);
                ServerLogSettings.Level = ServerLogLevel.Verbose;
                Assert.True(ServerLogSettings.LogNormal && ServerLogSettings.LogVerbose);
            }
            finally
            {
                ServerLogSettings.Level = ServerLogSettings.DEFAULT_LEVEL;
            }
        }
    }
}
