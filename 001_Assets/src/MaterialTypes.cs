public enum MaterialTypes
{
    Opaque,
    Fade
}
