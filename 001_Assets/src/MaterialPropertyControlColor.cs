using QuanoRen;
using QuanoRen.Core;
using QuanoRen.JigElements;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// A colour material property. Its alpha is edited by an attached float control (the alpha slider).
/// </summary>
public class MaterialPropertyControlColor : MaterialPropertyControl
{
    public enum ColorPropertyType
    {
        Color,
        HDR
    }

    public ColorPropertyType PropertyType { get; }

    public MaterialPropertyControlColor(MaterialProperty property, RenderedElement jigElement, ColorPropertyType type) : base(property, jigElement)
    {
        MaterialProperty = property;
        PropertyType = type;
        AttachedControl = new MaterialPropertyControlFloat(this, jigElement);
        AttachedControl.GetValue = () => TryGetColor(out var color, out _) ? color.a : 1f;
        InitialiseUI();
    }

    public override void SetSpawnedUI(GameObject spawnedUI)
    {
        var graphic = spawnedUI.GetComponentInChildren<Graphic>(true);
        if (graphic != null && TryGetColor(out var color, out _))
        {
            graphic.color = color;
        }
    }

    public override bool Equals(MaterialPropertyControl otherControl)
    {
        if (otherControl is MaterialPropertyControlColor && TryGetColor(out var color, out _) && otherControl.TryGetColor(out var otherColor, out _))
        {
            return color == otherColor;
        }

        return false;
    }
}
