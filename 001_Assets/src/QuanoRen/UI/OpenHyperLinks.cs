using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
    // Opens the links of a text when clicked: <link=FUNC:Name> calls Name on FunctionTarget, <link=N> opens the URL
    // registered under N by AddURL, any other link id is opened as a URL. Nothing is drawn here, so a click on the
    // text is taken as a click on its first link.
    [RequireComponent(typeof(TMP_Text))]
    public class OpenHyperLinks : MonoBehaviour, IPointerClickHandler
    {
        const string FunctionPrefix = "FUNC:";

        static readonly List<string> s_Urls = new List<string>();
        static readonly Regex s_Link = new Regex("<link=\"?([^\">]*)\"?>");

        public GameObject FunctionTarget;

        // Registers a URL to be linked by a short id (texts show the id instead of the address); returns the id.
        public static int AddURL(string url)
        {
            int index = s_Urls.IndexOf(url);
            if (index >= 0) return index;
            s_Urls.Add(url);
            return s_Urls.Count - 1;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            var text = GetComponent<TMP_Text>();
            if (text == null) return;
            var match = s_Link.Match(text.text);
            if (match.Success) OpenLink(match.Groups[1].Value);
        }

        public void OpenLink(string linkId)
        {
            if (linkId.StartsWith(FunctionPrefix))
            {
                if (FunctionTarget != null) FunctionTarget.SendMessage(linkId.Substring(FunctionPrefix.Length));
                return;
            }
            if (int.TryParse(linkId, out int id) && id >= 0 && id < s_Urls.Count)
            {
                Application.OpenURL(s_Urls[id]);
                return;
            }
            Application.OpenURL(linkId);
        }
    }
}
