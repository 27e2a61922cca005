/*
 * Marks a public field for the runtime device inspector panel and carries its numeric range, 0 to
 * 1 unless given.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class DeviceInspectorAttribute : Attribute
{
    private float _min = 0;
    private float _max = 1;

    public float Min
    {
        get { return _min; }
        private set { _min = value; }
    }
    public float Max
    {
        get { return _max; }
        private set { _max = value; }
    }

    /// <summary>
    /// Min and Max become both the slider bounds and the clamp range for typed input.
    /// </summary>
    public DeviceInspectorAttribute(float min = 0, float max = 1)
    {
        _min = min;
        _max = max;
    }
}
