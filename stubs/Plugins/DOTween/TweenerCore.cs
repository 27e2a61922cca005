// DOTween replacement: the typed tweener and plug-in options DOTween's own API names, for fields declared with them.
namespace DG.Tweening.Core
{
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        internal TweenerCore() { }
    }
}

namespace DG.Tweening.Plugins.Options
{
    public struct FloatOptions
    {
        public bool snapping;
    }
}
