namespace QuanoRen
{
    // What the flower of step buttons does: import a model into steps, or replicate the selection to them.
    public enum FlowerMode
    {
        Import,
        Replicate
    }
}
