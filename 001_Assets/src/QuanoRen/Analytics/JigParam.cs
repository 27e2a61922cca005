namespace QuanoRen.Analytics
{
    // Parameters that the analytics path puts in the address instead of the meta list.
    public enum JigParam
    {
        JigId,
        StartOfActivity,
        ActivityDuration
    }
}
