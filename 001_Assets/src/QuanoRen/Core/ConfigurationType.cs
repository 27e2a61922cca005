namespace QuanoRen.Core
{
    // Which half of a graphics configuration applies: the normal 3D view or AR.
    public enum ConfigurationType
    {
        Normal,
        AR
    }
}
