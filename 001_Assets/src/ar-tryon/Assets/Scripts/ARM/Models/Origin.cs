/*
 * Serializable position and rotation pair; MemberwiseClone fully copies it, since Vector3 and
 * Quaternion are value types.
 */
using System;
using UnityEngine;

[Serializable]
public class Origin : ICloneable
{
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;

    public override string ToString()
    {
        return string.Format("Position: {0}, Rotation: {1}", Position, Rotation);
    }

    public object Clone()
    {
        return MemberwiseClone();
    }
}
