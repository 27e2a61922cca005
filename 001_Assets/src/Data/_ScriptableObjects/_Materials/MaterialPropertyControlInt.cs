/*
 * Property control for integer shader properties. SetSpawnedUI only logs an error, and Equals
 * always returns false, so the panel's mismatch check always flags an integer control.
 */
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.JigElements;
using UnityEngine;

public class MaterialPropertyControlInt : MaterialPropertyControl
{
    public MaterialPropertyControlInt(MaterialProperty property, RenderedElement jigElement) : base(property, jigElement)
    {
        MaterialProperty = property;
        InitialiseUI();
    }

    public override void SetSpawnedUI(GameObject spawnedUI)
    {
        Debug.LogError("MaterialPropertyControlInt: integer properties have no UI cell.");
    }

    public override bool Equals(MaterialPropertyControl otherControl)
    {
        return false;
    }
}
