namespace QuanoRen.Core.Helpers.Utilities
{
    // An item that a keyed collection finds by its key.
    public interface IHasKey<out TKey>
    {
        TKey GetKey();
    }
}
