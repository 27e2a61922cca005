// An element's outline, by its index into the outline effect's colours; None and Auto are never drawn as such.
public enum OutlineColor
{
    None = -1,
    Auto = -2,
    Model = 0,
    Group = 1,
    Part = 2,
    SubPart = 3
}
