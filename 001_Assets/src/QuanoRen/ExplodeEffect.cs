using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace QuanoRen
{
    // Spreads a model's parts apart from where they rest, by a value (0 = assembled), and brings them back.
    // Each kind of explosion says in which direction, and how far per unit of value, a part moves.
    public abstract class ExplodeEffect
    {
        protected readonly JigElement Root;
        protected readonly List<Transform> Parts = new List<Transform>();
        private readonly Dictionary<Transform, Vector3> _restPositions = new Dictionary<Transform, Vector3>();
        // Where each part is drawn at rest (its renderers' centre in the model's space): an imported OBJ's groups all rest at the origin.
        private readonly Dictionary<Transform, Vector3> _drawnPositions = new Dictionary<Transform, Vector3>();
        // Where a moved part rests until it is back there, so an effect started while another is still putting the part
        // back (the tools reset the old effect as they start the new one) takes its rest, not a place on the way.
        private static readonly Dictionary<Transform, Vector3> s_AtRest = new Dictionary<Transform, Vector3>();
        private bool _enabled;

        public float ExplodedValue { get; private set; }
        public bool IsJigExploded => _enabled && ExplodedValue > 0f;

        protected ExplodeEffect(JigElement root)
        {
            Root = root;
            if (root == null)
            {
                return;
            }
            foreach (Transform child in root.transform)
            {
                Parts.Add(child);
            }
        }

        public void EnableExplode(bool enable)
        {
            if (enable && !_enabled)
            {
                _restPositions.Clear();
                _drawnPositions.Clear();
                foreach (var part in Parts)
                {
                    if (part != null)
                    {
                        if (!s_AtRest.TryGetValue(part, out var rest))
                        {
                            s_AtRest[part] = rest = part.localPosition;
                        }
                        _restPositions[part] = rest;
                        _drawnPositions[part] = Drawn(part, rest);
                    }
                }
            }
            _enabled = enable;
        }

        public void ExplodeJig(float value, float duration = 0f)
        {
            if (!_enabled)
            {
                return;
            }
            ExplodedValue = value;
            Vector3 centre = RestCentre();
            for (int i = 0; i < Parts.Count; i++)
            {
                var part = Parts[i];
                if (part == null || !_restPositions.TryGetValue(part, out var rest))
                {
                    continue;
                }
                MoveTo(part, rest + GetOffset(_drawnPositions[part], centre, i) * value, duration, null);
            }
        }

        public void ResetExplodedJig(bool instant, Action onComplete = null)
        {
            ExplodedValue = 0f;
            int pending = 0;
            foreach (var pair in _restPositions)
            {
                if (pair.Key != null)
                {
                    pending++;
                }
            }
            if (pending == 0)
            {
                onComplete?.Invoke();
                return;
            }
            foreach (var pair in _restPositions)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                var part = pair.Key;
                MoveTo(part, pair.Value, instant ? 0f : 0.8f, () =>
                {
                    s_AtRest.Remove(part);
                    if (--pending == 0)
                    {
                        onComplete?.Invoke();
                    }
                });
            }
        }

        public void Destroy()
        {
            foreach (var part in Parts)
            {
                if (part != null)
                {
                    DOTween.Kill(part);
                }
            }
            _restPositions.Clear();
            _drawnPositions.Clear();
            Parts.Clear();
            _enabled = false;
            ExplodedValue = 0f;
        }

        // How far and where a part at rest position `rest` moves per unit of value.
        protected abstract Vector3 GetOffset(Vector3 rest, Vector3 centre, int partIndex);

        protected Vector3 RestCentre()
        {
            if (_restPositions.Count == 0)
            {
                return Vector3.zero;
            }
            Vector3 sum = Vector3.zero;
            foreach (var position in _drawnPositions.Values)
            {
                sum += position;
            }
            return sum / _restPositions.Count;
        }

        protected int PartCount => Parts.Count;

        // A part's drawn centre in its parent's space, as it is at rest; a part drawing nothing, its rest.
        private static Vector3 Drawn(Transform part, Vector3 rest)
        {
            var renderers = part.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return rest;
            }
            Bounds bounds = renderers[0].bounds;
            foreach (var renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            return part.parent.InverseTransformPoint(bounds.center) - part.localPosition + rest;
        }

        private static void MoveTo(Transform part, Vector3 target, float duration, Action onComplete)
        {
            DOTween.Kill(part);
            if (duration <= 0f)
            {
                part.localPosition = target;
                onComplete?.Invoke();
                return;
            }
            part.DOLocalMove(target, duration).SetEase(Ease.OutQuad).SetTarget(part).OnComplete(() => onComplete?.Invoke());
        }
    }
}
