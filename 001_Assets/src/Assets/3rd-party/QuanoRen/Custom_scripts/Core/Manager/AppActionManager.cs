/*
 * Gives ActionManagerCore a static Instance that forwards to
 * JigSingleton<AppActionManager>.Instance.
 */
namespace QuanoRen
{
    public class AppActionManager : ActionManagerCore
    {
        public static AppActionManager Instance => JigSingleton<AppActionManager>.Instance;
    }
}
