// The frame-loop side of Best.HTTP: a hidden object, made when the first request is sent (and again if a scene
// reset destroyed it), whose Update reports each request's progress and runs its finished callback on the main
// thread, as the plug-in's own update delegator does. Requests sent before a reset are dropped with it.
using System.Collections.Generic;
using UnityEngine;

namespace Best.HTTP.Shared
{
    public sealed class HTTPUpdateDelegator : MonoBehaviour
    {
        static HTTPUpdateDelegator s_Instance;
        readonly List<HTTPRequest> m_Requests = new List<HTTPRequest>();

        internal static void Track(HTTPRequest request)
        {
            if (s_Instance == null)
            {
                var go = new GameObject("HTTP Update Delegator") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                s_Instance = go.AddComponent<HTTPUpdateDelegator>();
            }
            s_Instance.m_Requests.Add(request);
        }

        void Update()
        {
            foreach (HTTPRequest request in m_Requests.ToArray())
            {
                if (request.Poll()) m_Requests.Remove(request);
            }
        }
    }
}
