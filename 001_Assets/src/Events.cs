// The app's events that EventManager carries.
public enum Events
{
    JigLoaded,
    UnloadingJig,
    EnteredAR,
    LeftAR,
    RequestedReposition,
    JigPlaced,
    StageChanged
}
