namespace Meltalor.Core {
    /// <summary>
    /// What the platform hands to the core; the app's provider extends it.
    /// </summary>
    public interface ILiCoreProvider {
    }

    public static class LiModule {
        public static ILiCoreProvider provider { get; private set; }

        public static void init(ILiCoreProvider provider) {
            LiModule.provider = provider;
        }
    }
}
