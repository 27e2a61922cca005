namespace QuanoRen.Core.Transitions
{
    public enum AnimationGroupDragSide
    {
        None,
        Left,
        Right
    }

    public enum AnimationGroupMembershipDeltaKind
    {
        Neutral,
        Exit,
        Enter
    }

    public enum AnimationGroupDragMembershipEventKind
    {
        Enter,
        Exit
    }
}
