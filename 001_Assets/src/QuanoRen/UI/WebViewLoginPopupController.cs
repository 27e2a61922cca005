using System;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>
    /// The sign-in web view: opens the identity provider's page and hands back the authorisation
    /// code from the redirect it receives.
    /// </summary>
    public class WebViewLoginPopupController : MonoBehaviour
    {
        private Action<string> _onAuthCode;

        public string Url { get; private set; }

        public void Show(string url, Action<string> onAuthCode)
        {
            Url = url;
            _onAuthCode = onAuthCode;
            gameObject.SetActive(true);
            Application.OpenURL(url);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void ProcessAuthCodeReceived(string uri)
        {
            string code = GetQueryValue(uri, "code");
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            var callback = _onAuthCode;
            _onAuthCode = null;
            Hide();
            callback?.Invoke(code);
        }

        public static string GetQueryValue(string uri, string key)
        {
            int start = uri?.IndexOf('?') ?? -1;
            if (start < 0)
            {
                return null;
            }

            foreach (var pair in uri.Substring(start + 1).Split('&', '#'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == key)
                {
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }

            return null;
        }
    }
}
