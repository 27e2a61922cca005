using UnityEngine;

public static class Vector3Extensions
{
    public static Vector3 Abs(this Vector3 vector) => new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));

    public static bool IsZero(this Vector3 vector) => vector.sqrMagnitude < 1e-10f;

    // A direction (no translation) taken into the space the matrix maps to.
    public static Vector3 TransformDirectionToSpace(this Vector3 direction, Matrix4x4 space) => space.MultiplyVector(direction);

    // A point taken into the space the matrix maps to.
    public static Vector3 TransformPointToSpace(this Vector3 point, Matrix4x4 space) => space.MultiplyPoint3x4(point);
}
