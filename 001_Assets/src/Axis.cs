// The axes a gizmo arrow moves along.
[System.Flags]
public enum Axis
{
    X = 1,
    Y = 2,
    Z = 4,
    All = X | Y | Z
}
