/*
 * Plays a one-shot scale animation each time the object is enabled. OnEnable records the current
 * local scale as the base, Update multiplies it by the curve sampled over the duration, and
 * OnDisable restores the base.
 */
using UnityEngine;

namespace QuanoRen
{
    public class AnimateScaleWithCurve : MonoBehaviour
    {
        [SerializeField] private float _animationDuration = 0.2f;
        
        [SerializeField]
        private TweenCurveScriptableObject _scaleCurve;
        
        private Vector3 _initialScale;
        private float _elapsedTime;
        private bool _isAnimating;

        private void Update()
        {
            if (_isAnimating)
            {
                _elapsedTime += Time.deltaTime;
                // With a duration of 0.2 and 0.1 seconds elapsed, t = 0.5. Clamp01 makes the final
                // frame sample exactly 1.
                float t = Mathf.Clamp01(_elapsedTime / _animationDuration);
                float scaleFactor = _scaleCurve.Curve.Evaluate(t);

                transform.localScale = _initialScale * scaleFactor;

                if (t >= 1f)
                {
                    _isAnimating = false;
                }
            }
        }

        private void OnEnable()
        {
            _initialScale = transform.localScale;
            _elapsedTime = 0f;
            _isAnimating = true;
            // The start value is applied at once, so the object is not drawn at its base scale
            // before the first Update.
            var val = _scaleCurve.Curve.Evaluate(0f);
            transform.localScale = _initialScale * val;
            
        }
        
        private void OnDisable()
        {
            // OnEnable reads the current scale as its base. Restoring it here stops a
            // mid-animation disable from shrinking the base for the next run.
            transform.localScale = _initialScale;
        }
    }
}
