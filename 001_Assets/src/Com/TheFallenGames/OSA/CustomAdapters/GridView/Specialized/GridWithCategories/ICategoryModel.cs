namespace Com.TheFallenGames.OSA.CustomAdapters.GridView.Specialized.GridWithCategories
{
    /// <summary>A category of a grid with categories: its item cells, in order.</summary>
    public interface ICategoryModel
    {
        int Count { get; }
        ICellModel this[int index] { get; }
    }
}
