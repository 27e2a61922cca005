using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen
{
    /// <summary>
    /// The canvas of loading indicators. Anyone starts and stops an indicator by key; the canvas shows
    /// the latest one still running, with its message, progress and cancel button.
    /// </summary>
    public class LoadingIndicatorCanvasController : MonoBehaviour
    {
        private static readonly List<LoadingIndicator> _indicators = new List<LoadingIndicator>();
        private static LoadingIndicatorCanvasController _instance;

        [SerializeField] private GameObject _panel;
        [SerializeField] private TextMeshProUGUI _text;
        [SerializeField] private TextMeshProUGUI _progressText;
        [SerializeField] private Image _background;
        [SerializeField] private Button _cancelButton;

        private void Awake()
        {
            _instance = this;
            _cancelButton.onClick.AddListener(OnCancelButtonClicked);
            Refresh();
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public static void StartLoadingIndicator(string key, string text, float backgroundAlpha = 0f)
        {
            StartLoadingIndicator(key, Vector3.zero, text, backgroundAlpha);
        }

        public static void StartLoadingIndicator(string key, Vector3 position, string text, float backgroundAlpha = 0f)
        {
            var indicator = GetLoadingIndicator(key);
            if (indicator == null)
            {
                indicator = new LoadingIndicator(key);
                _indicators.Add(indicator);
            }

            indicator.Position = position;
            indicator.Text = text;
            indicator.BackgroundAlpha = backgroundAlpha;
            Refresh();
        }

        public static void StopLoadingIndicator(string key)
        {
            _indicators.RemoveAll(i => i.Key == key);
            Refresh();
        }

        public static void SetLoadingIndicatorText(string key, string text)
        {
            var indicator = GetLoadingIndicator(key);
            if (indicator != null)
            {
                indicator.Text = text;
                Refresh();
            }
        }

        public static void SetLoadingIndicatorCancelable(string key, bool cancelable, Action onCancel)
        {
            var indicator = GetLoadingIndicator(key);
            if (indicator != null)
            {
                indicator.Cancelable = cancelable;
                indicator.OnCancel = onCancel;
                Refresh();
            }
        }

        public static LoadingIndicator GetLoadingIndicator(string key)
        {
            return _indicators.FirstOrDefault(i => i.Key == key);
        }

        public static int GetLoadingIndicatorCount()
        {
            return _indicators.Count;
        }

        /// <summary>The indicator on show: the last started of those still running.</summary>
        public static LoadingIndicator Current => _indicators.Count > 0 ? _indicators[_indicators.Count - 1] : null;

        internal static void Refresh()
        {
            if (_instance != null)
            {
                _instance.Display(Current);
            }
        }

        private void Display(LoadingIndicator indicator)
        {
            _panel.SetActive(indicator != null);
            _text.text = indicator?.Text ?? string.Empty;
            _progressText.text = indicator?.ProgressText ?? string.Empty;
            _cancelButton.gameObject.SetActive(indicator != null && indicator.Cancelable);
            if (indicator == null)
            {
                return;
            }

            var color = _background.color;
            color.a = indicator.BackgroundAlpha;
            _background.color = color;
        }

        private void OnCancelButtonClicked()
        {
            var indicator = Current;
            if (indicator == null || !indicator.Cancelable)
            {
                return;
            }

            StopLoadingIndicator(indicator.Key);
            indicator.OnCancel?.Invoke();
        }

        /// <summary>One running indicator.</summary>
        public class LoadingIndicator
        {
            public readonly string Key;
            public string Text;
            public string ProgressText;
            public Vector3 Position;
            public float BackgroundAlpha;
            public bool Cancelable;
            public Action OnCancel;

            public LoadingIndicator(string key)
            {
                Key = key;
            }

            public void SetProgressText(string text)
            {
                ProgressText = text;
                Refresh();
            }
        }
    }
}
