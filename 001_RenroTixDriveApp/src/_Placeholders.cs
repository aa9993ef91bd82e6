// PLACEHOLDERS, to be removed at merge: the classes of issue 5 are written in another branch.
// Only the signatures the App's start and its callers use, doing nothing, so the App compiles.
using System.Windows;
using System.Windows.Controls;

namespace RenroTix.Drive.App.Windows
{
    public class SignInWindow : Window
    {
        public static Task<bool> RunAsync() => Task.FromResult(false);
    }
}

namespace RenroTix.Drive.App.Pages
{
    public class ActivityPage : UserControl, Windows.IRefreshable
    {
        public void Refresh() { }
    }
}

namespace RenroTix.Drive.App.Services
{
    public static class SingleInstance
    {
        public static bool Send(string[] args, int timeoutMs) => false;
        public static bool TryStart(Action<string[]> onArgs) => true;
    }

    public static class ExplorerIntegration
    {
        public static void Register(string folder, string name) { }
        public static void Unregister() { }
    }

    public static class StartupRegistration
    {
        public static Task<StartupState> GetStateAsync() => Task.FromResult(StartupState.Unavailable);
        public static Task<StartupState> SetAsync(bool on) => Task.FromResult(StartupState.Unavailable);
    }
}
