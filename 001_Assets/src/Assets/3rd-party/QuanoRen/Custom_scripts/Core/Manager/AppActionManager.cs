namespace QuanoRen
{
    public class AppActionManager : ActionManagerCore
    {
    }
}
