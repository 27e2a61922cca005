/*
 * Property control for float shader properties. It binds to a slider cell and treats controls as
 * equal when their values are within 0.01 of each other.
 */
using System;
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Rendering;

public class MaterialPropertyControlFloat : MaterialPropertyControl
{
    private SliderPropertyCellController _numericCellController;

    public MaterialPropertyControlFloat(MaterialProperty property, RenderedElement jigElement) : base(property, jigElement)
    {
        MaterialProperty = property;
        InitialiseUI();
    }

    /// <summary>
    /// Builds a float control from an existing control, with the base constructor given
    /// ShaderPropertyType.Float.
    /// </summary>
    public MaterialPropertyControlFloat(MaterialPropertyControl control, RenderedElement jigElement) : base(control, ShaderPropertyType.Float, jigElement)
    {
        InitialiseUI();
    }

    public override void SetSpawnedUI(GameObject spawnedUI)
    {
        // The spawned cell must carry a SliderPropertyCellController; otherwise the error is
        // logged and the control stays unbound.
        if(!spawnedUI.TryGetComponent(out _numericCellController))
        {
            Debug.LogError("Spawned UI didn't not have a SliderPropertyController component.");
            return;
        }

        _numericCellController.Init(this);
    }

    public override bool Equals(MaterialPropertyControl otherControl)
    {
        if (otherControl is MaterialPropertyControlFloat otherFloatControl)
        {
            // When this control has a GetValue delegate, both controls' delegate results are cast
            // to float and compared. For example, 0.504 and 0.51 differ by 0.006 and count as
            // equal.
            if (GetValue != null)
            {
                return Math.Abs((float)otherFloatControl.GetValue.Invoke() - (float)GetValue.Invoke()) < 0.01f;
            }
            else
            {
                // Without a delegate, a failed float read on either side counts as not equal.
                if (!TryGetFloat(out float controlValue, out _) || !otherControl.TryGetFloat(out float otherValue, out _))
                    return false;

                return Math.Abs(controlValue - otherValue) < 0.01f;
            }
        }

        return false;
    }
}
