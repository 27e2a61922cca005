using DG.Tweening;

namespace QuanoRen.JigElements
{
    public static class RenderedElementExtensions
    {
        // Fades the element to an alpha, on its fade material while it is see-through, back on the opaque one at full alpha.
        public static Tween DoFadeAndSwitchMaterial(this RenderedElement element, float alpha, float duration)
        {
            var material = element.Renderer.material;

            if (alpha < 0.99f && element.MaterialType != MaterialTypes.Fade)
            {
                material.color = material.color.DuplicateWithAlpha(.99f);
                element.SetMaterialType(MaterialTypes.Fade);
                material = element.Renderer.material;
            }

            element.Renderer.enabled = true;

            return material.DOColor(material.color.DuplicateWithAlpha(alpha), duration)
                .OnComplete(() =>
                {
                    element.Renderer.enabled = alpha > 0.001f && !element.IsHiddenInHierarchy;
                    if (alpha >= 1f && element.MaterialType != MaterialTypes.Opaque)
                    {
                        element.SetMaterialType(MaterialTypes.Opaque);
                    }
                });
        }
    }
}
