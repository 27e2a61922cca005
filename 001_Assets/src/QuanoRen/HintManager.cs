using System.Collections;
using System.Collections.Generic;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen
{
    /// <summary>
    /// The scene's keeper of hint popovers; panels offer their help buttons only when it is present.
    /// A hint is known by its tag; it shows once (the user having seen it is kept in PlayerPrefs)
    /// unless forced, after an optional delay and for an optional time.
    /// </summary>
    public class HintManager : JigSingleton<HintManager>
    {
        private const string SEEN_KEY_PREFIX = "hintSeen_";

        [SerializeField] private VisualTreeAsset _hintUXML;
        [SerializeField] private List<Hint> _hints = new List<Hint>();

        private readonly Dictionary<string, HintPanel> _panels = new Dictionary<string, HintPanel>();
        private readonly Dictionary<string, Coroutine> _showRoutines = new Dictionary<string, Coroutine>();
        private readonly Dictionary<string, Coroutine> _timers = new Dictionary<string, Coroutine>();

        public Hint GetHint(string tag)
        {
            var hint = _hints.Find(h => h.Name == tag);
            if (hint == null)
            {
                hint = new Hint { Name = tag };
                _hints.Add(hint);
            }

            return hint;
        }

        public HintPanel GetHintController(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return null;
            }

            if (!_panels.TryGetValue(tag, out var panel))
            {
                panel = new HintPanel(_hintUXML);
                panel.SetupPanel(GetHint(tag));
                var document = GetComponentInParent<UIDocument>();
                document?.rootVisualElement?.Add(panel);
                _panels[tag] = panel;
            }

            return panel;
        }

        public bool TryGetHintController(string tag, out HintPanel hintController)
        {
            hintController = GetHintController(tag);
            return hintController != null;
        }

        public void SetTarget(string tag, GameObject target)
        {
            GetHint(tag).Target = target;
        }

        public bool IsOn(string tag)
        {
            return _panels.TryGetValue(tag, out var panel) && panel.IsShown;
        }

        public bool HasSeen(string tag)
        {
            return PlayerPrefs.GetInt(SEEN_KEY_PREFIX + tag, 0) > 0;
        }

        public void MarkAsSeen(string tag)
        {
            PlayerPrefs.SetInt(SEEN_KEY_PREFIX + tag, 1);
        }

        public void Show(string tag, float delay = 0f, bool force = false, float duration = 0f, string title = "", string text = "")
        {
            if (!force && HasSeen(tag))
            {
                return;
            }

            StopRoutine(_showRoutines, tag);
            _showRoutines[tag] = StartCoroutine(CRShow(tag, delay, duration, title, text));
        }

        public void Hide(string tag, bool overrideTimer = false)
        {
            if (_timers.ContainsKey(tag) && !overrideTimer)
            {
                return;
            }

            StopRoutine(_showRoutines, tag);
            StopRoutine(_timers, tag);

            if (_panels.TryGetValue(tag, out var panel))
            {
                panel.Hide();
            }
        }

        public void ResetAllHints()
        {
            foreach (var hint in _hints)
            {
                PlayerPrefs.DeleteKey(SEEN_KEY_PREFIX + hint.Name);
            }

            PlayerPrefs.Save();
        }

        private IEnumerator CRShow(string tag, float delay, float duration, string title, string text)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            _showRoutines.Remove(tag);

            var hint = GetHint(tag);
            if (!string.IsNullOrEmpty(title))
            {
                hint.Title = title;
            }

            if (!string.IsNullOrEmpty(text))
            {
                hint.Text = text;
            }

            var panel = GetHintController(tag);
            panel.SetupPanel(hint);
            panel.Show();
            MarkAsSeen(tag);

            if (duration > 0f)
            {
                StopRoutine(_timers, tag);
                _timers[tag] = StartCoroutine(CRHideAfter(tag, duration));
            }
        }

        private IEnumerator CRHideAfter(string tag, float duration)
        {
            yield return new WaitForSeconds(duration);
            _timers.Remove(tag);
            Hide(tag, true);
        }

        private void StopRoutine(Dictionary<string, Coroutine> routines, string tag)
        {
            if (routines.TryGetValue(tag, out var routine))
            {
                if (routine != null)
                {
                    StopCoroutine(routine);
                }

                routines.Remove(tag);
            }
        }
    }
}
