/*
 * Starts and stops a loading tween, built by the DoLoadingAnimation extension, on this object's
 * RectTransform; with _auto set, the tween follows the object being enabled and disabled.
 */
using DG.Tweening;
using UnityEngine;

namespace QuanoRen.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LoadingAnimator : MonoBehaviour
    {
        [SerializeField]
        private bool _auto = true;
        
        private Tweener _tweener;

        private RectTransform _rectTransform;

        public RectTransform RectTransform
        {
            get
            {
                if (_rectTransform == null)
                {
                    _rectTransform = GetComponent<RectTransform>();
                }

                return _rectTransform;
            }
        }
        
        public void Begin()
        {
            // Any running tween is killed first, so repeated Begin calls leave only one tween
            // animating the transform.
            if (_tweener != null)
            {
                _tweener.Kill();
            }
            _tweener = RectTransform.DoLoadingAnimation(1f);
        }

        public void Stop()
        {
            // _tweener keeps its reference after Kill, and Begin replaces it on the next start.
            if (_tweener != null)
            {
                _tweener.Kill();
            }
        }

        private void OnEnable()
        {
            if (_auto)
            {
                Begin();
            }
        }

        private void OnDisable()
        {
            if (_auto)
            {
                Stop();
            }
        }
    }
}
