/*
 * Property control for vector shader properties with no UI binding: SetSpawnedUI only logs an
 * error. Equals always returns false, so the panel's mismatch check always flags a vector control.
 */
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.JigElements;
using UnityEngine;

public class MaterialPropertyControlVector : MaterialPropertyControl
{
    public MaterialPropertyControlVector(MaterialProperty property, RenderedElement renderedElement) : base(property, renderedElement)
    {
        MaterialProperty = property;
        InitialiseUI();
    }

    public override void SetSpawnedUI(GameObject spawnedUI)
    {
        Debug.LogError("MaterialPropertyControlVector: UI not handled yet. SetSpawnedUI() Should be implemented");
    }

    public override bool Equals(MaterialPropertyControl otherControl)
    {
        return false;
    }
}
