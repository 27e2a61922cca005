namespace QuanoRen.Core
{
    // The app's entry to its managers.
    public class Game
    {
        public static Game GetInstance { get; } = new Game();

        public AccountManager AccountManager => AccountManager.Instance;
    }
}
