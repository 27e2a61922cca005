/*
 * Property control for shader range properties. It reads the range limits from the element's
 * shader, binds to a slider cell, and compares values within a 0.01 tolerance.
 */
using System;
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;

public class MaterialPropertyControlRange : MaterialPropertyControl
{
    private SliderPropertyCellController _numericCellController;
    /// <summary>
    /// Limits as returned by Shader.GetPropertyRangeLimits: x is the minimum and y the maximum.
    /// </summary>
    private Vector2 _rangeLimits;

    public SliderPropertyCellController NumericCellController => _numericCellController;

    public Vector2 RangeLimits => _rangeLimits;

    //Checks whether or not the range is a negative range: e.g. -1=>1
    public bool RangeIsNegative => _rangeLimits.x < 0;

    public MaterialPropertyControlRange(MaterialProperty property, RenderedElement jigElement) : base(property, jigElement)
    {
        MaterialProperty = property;

        Shader shader = jigElement.Renderer.material.shader;
        // The limits are read once, at construction, from this element's material shader, with the
        // property looked up by its name.
        _rangeLimits = shader.GetPropertyRangeLimits(shader.FindPropertyIndex(MaterialProperty.Name));

        InitialiseUI();
    }

    public override void SetSpawnedUI(GameObject spawnedUI)
    {
        if(!spawnedUI.TryGetComponent(out _numericCellController))
        {
            Debug.LogError("Spawned UI didn't not have a SliderPropertyController component.");
            return;
        }

        _numericCellController.Init(this);
    }

    public override bool Equals(MaterialPropertyControl otherControl)
    {
        if (otherControl is MaterialPropertyControlRange otherRangeController)
        {
            // Equality uses the GetValue delegates when this control has one; otherwise it uses
            // TryGetFloat on both, and a failed read counts as not equal. For example, 0.3 and
            // 0.305 compare as equal.
            if (GetValue != null)
            {
                return Math.Abs((float)otherRangeController.GetValue.Invoke() - (float)GetValue.Invoke()) < 0.01f;
            }

            if (!TryGetFloat(out float controlValue, out _) || !otherControl.TryGetFloat(out float otherValue, out _))
                return false;

            return Math.Abs(controlValue - otherValue) < 0.01f;
        }

        return false;
    }
}
