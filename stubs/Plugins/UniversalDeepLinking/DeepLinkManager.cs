// Replacement for the UniversalDeepLinking plug-in: a link the operating system opens (the runner's `link URL`
// line, Runner.LinkOpened) is handed to the app's LinkActivated handlers on the main thread. A link opened before
// any handler is added is kept and handed to the first one, as a link that launched the app is. A scene reset
// (Runner.Reset, a fresh player) starts a fresh manager with no handlers.
using System;
using System.Collections.Generic;
using ImaginationOverflow.UniversalDeepLinking.Utilities;
using UnityEngine;

namespace ImaginationOverflow.UniversalDeepLinking
{
    public delegate void LinkActivationHandler(LinkActivation linkActivation);

    public class LinkActivation
    {
        public LinkActivation(string uri, string rawQueryString, Dictionary<string, string> queryString)
        {
            Uri = uri;
            RawQueryString = rawQueryString;
            QueryString = queryString;
        }

        public string Uri { get; }
        public string RawQueryString { get; }
        public Dictionary<string, string> QueryString { get; }

        public override string ToString() => Uri;
    }

    public class DeepLinkManager
    {
        static DeepLinkManager s_Instance;
        static GameObject s_Session;

        LinkActivationHandler m_Handlers;
        LinkActivation m_Pending;

        DeepLinkManager() { }

        public static DeepLinkManager Instance
        {
            get
            {
                if (s_Instance == null || s_Session == null)
                {
                    // The hidden object marks the player session: a reset destroys it with the scene.
                    s_Session = new GameObject("Deep Link Session") { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(s_Session);
                    s_Instance = new DeepLinkManager();
                    Runner.LinkOpened += s_Instance.OnLinkOpened;
                }
                return s_Instance;
            }
        }

        public event LinkActivationHandler LinkActivated
        {
            add
            {
                m_Handlers += value;
                if (m_Pending == null || value == null) return;
                LinkActivation pending = m_Pending;
                m_Pending = null;
                value(pending);
            }
            remove => m_Handlers -= value;
        }

        void OnLinkOpened(string url)
        {
            if (this != s_Instance) return;
            LinkActivation activation = QueryStringParser.MakeActivation(url);
            if (m_Handlers == null) m_Pending = activation;
            else m_Handlers(activation);
        }
    }
}

namespace ImaginationOverflow.UniversalDeepLinking.Utilities
{
    public static class QueryStringParser
    {
        public static LinkActivation MakeActivation(string url)
        {
            url = (url ?? "").Trim();
            string raw = "";
            int question = url.IndexOf('?');
            if (question >= 0)
            {
                raw = url.Substring(question + 1);
                int hash = raw.IndexOf('#');
                if (hash >= 0) raw = raw.Substring(0, hash);
            }
            return new LinkActivation(url, raw, Parse(raw));
        }

        // "a=1&b=x%20y" -> {a: "1", b: "x y"}; a key without '=' maps to "", a repeated key keeps its last value.
        public static Dictionary<string, string> Parse(string rawQueryString)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(rawQueryString)) return result;
            foreach (string pair in rawQueryString.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = Decode(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? "" : Decode(pair.Substring(equals + 1));
                result[key] = value;
            }
            return result;
        }

        static string Decode(string s) => System.Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
