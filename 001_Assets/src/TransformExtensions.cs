using UnityEngine;

public static class TransformExtensions
{
    public static Quaternion Inverse(Quaternion rotation) => Quaternion.Inverse(rotation);
}
