using UnityEngine;

public static class TransformExtensions
{
    public static Quaternion Inverse(this Quaternion rotation) => Quaternion.Inverse(rotation);
}
