using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Config;
using QuanoRen.UIToolkit;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class FoundationTests
    {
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
    }
}
