namespace QuanoRen.UI
{
    /// <summary>What a cell of a categorised grid shows: a jig, or a category's header or footer.</summary>
    public enum CellType
    {
        Item,
        Header,
        Footer
    }
}
