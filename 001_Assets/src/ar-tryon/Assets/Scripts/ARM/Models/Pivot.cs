/*
 * Serializable pivot transform that converts to and from a unit-scale matrix.
 */
using System;
using UnityEngine;

[Serializable]
public class Pivot : ICloneable
{
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;

    public override string ToString()
    {
        return $"Position: {Position}, Rotation: {Rotation}";
    }

    public object Clone()
    {
        return MemberwiseClone();
    }
    
    public Matrix4x4 GetPivotToOriginMatrix()
    {
        // Normalizing keeps TRS from taking a drifted quaternion; GetOriginToPivotMatrix inverts
        // this same matrix.
        return Matrix4x4.TRS(Position, Rotation.normalized, Vector3.one);    
    }

    public Matrix4x4 GetOriginToPivotMatrix()
    {
        return Matrix4x4.Inverse(GetPivotToOriginMatrix());
    }
    
    public bool HasPositionAndRotation()
    {
        // False whenever Position is exactly zero, whatever the rotation.
        return Position != Vector3.zero && !Rotation.IsNoneOrIdentity();
    }
}
