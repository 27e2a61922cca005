/*
 * Tests whether a quaternion is the identity (0,0,0,1) within a tiny tolerance.
 */
using UnityEngine;

public static class QuaternionExtensions
{
    public static bool IsNoneOrIdentity(this Quaternion q)
    {
        return Mathf.Abs(q.w - 1f) < .000001f && (q.x * q.x + q.y * q.y + q.z * q.z) < 1e-12f;
    }
}
