using System.Collections;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>
    /// A short message over the workspace ("Properties copied!") that hides itself after a while.
    /// </summary>
    public class NotificationPanelController : MonoBehaviour
    {
        private const float DISPLAY_SECONDS = 2f;
        private const float LONG_DISPLAY_SECONDS = 4f;

        [SerializeField] private TextMeshProUGUI _text;

        private Coroutine _hideRoutine;

        public string Text => _text.text;

        public bool IsShown => gameObject.activeSelf;

        public void Push(string message, bool longDisplay = false)
        {
            _text.text = message;
            gameObject.SetActive(true);
            Hide(longDisplay ? LONG_DISPLAY_SECONDS : DISPLAY_SECONDS, true);
        }

        public void Hide(float delay, bool animate)
        {
            if (_hideRoutine != null)
            {
                StopCoroutine(_hideRoutine);
                _hideRoutine = null;
            }

            if (delay <= 0f || !gameObject.activeInHierarchy)
            {
                gameObject.SetActive(false);
                return;
            }

            _hideRoutine = StartCoroutine(CRHide(delay));
        }

        private IEnumerator CRHide(float delay)
        {
            yield return new WaitForSeconds(delay);
            _hideRoutine = null;
            gameObject.SetActive(false);
        }
    }
}
