// Stand-in for uGUI's Graphic and MaskableGraphic: a colour, a raycast flag and the canvas renderer's colour that
// CrossFadeColor/CrossFadeAlpha fade over frames. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly List<Graphic> s_Fading = new List<Graphic>();
        static bool s_Hooked;

        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] protected Material m_Material;

        CanvasRenderer m_CanvasRenderer;
        Color m_FadeFrom, m_FadeTo;
        float m_FadeDuration, m_FadeElapsed;
        bool m_FadeIgnoreTimeScale;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => m_CanvasRenderer ??= GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            Color current = canvasRenderer.GetColor();
            if (!useRGB) targetColor = new Color(current.r, current.g, current.b, targetColor.a);
            if (!useAlpha) targetColor.a = current.a;
            StartFade(current, targetColor, duration, ignoreTimeScale);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            Color current = canvasRenderer.GetColor();
            StartFade(current, new Color(current.r, current.g, current.b, alpha), duration, ignoreTimeScale);
        }

        void StartFade(Color from, Color to, float duration, bool ignoreTimeScale)
        {
            s_Fading.Remove(this);
            if (duration <= 0f || !gameObject.activeInHierarchy)
            {
                canvasRenderer.SetColor(to);
                return;
            }
            m_FadeFrom = from;
            m_FadeTo = to;
            m_FadeDuration = duration;
            m_FadeElapsed = 0f;
            m_FadeIgnoreTimeScale = ignoreTimeScale;
            s_Fading.Add(this);
            if (!s_Hooked)
            {
                s_Hooked = true;
                PlayerLoop.AfterUpdate += StepFades;
            }
        }

        static void StepFades()
        {
            foreach (Graphic g in s_Fading.ToArray())
            {
                if (g == null)
                {
                    s_Fading.Remove(g);
                    continue;
                }
                g.m_FadeElapsed += g.m_FadeIgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                float t = Mathf.Clamp01(g.m_FadeElapsed / g.m_FadeDuration);
                g.canvasRenderer.SetColor(Color.Lerp(g.m_FadeFrom, g.m_FadeTo, t));
                if (t >= 1f) s_Fading.Remove(g);
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }
}

namespace UnityEngine
{
    // The colour a Graphic is drawn with on top of its own colour (what uGUI's colour tint and cross-fades change).
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public Color GetColor() => m_Color;
        public void SetColor(Color color) { m_Color = color; }
        public float GetAlpha() => m_Color.a;
        public void SetAlpha(float alpha) { m_Color.a = alpha; }
        public bool cull { get; set; }
    }
}
