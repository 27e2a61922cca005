using QuanoRen.UI;

namespace Com.TheFallenGames.OSA.CustomAdapters.GridView.Specialized.GridWithCategories
{
    /// <summary>A cell of a grid with categories: an item of its category, or a fake header/footer cell of it.</summary>
    public interface ICellModel
    {
        ICategoryModel ParentCategory { get; set; }
        int Id { get; set; }
        CellType Type { get; set; }
    }
}
