using System.IO;
using System.Windows;
using BelriBex.Core;

namespace BelriBex;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup assigns it; reading it earlier yields null.
    /// </summary>
    public static TournamentStore Store { get; private set; } = null!;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Store lives next to the executable so the whole computer sees the
        // same tournaments list.
        var dbPath = Path.Combine(AppContext.BaseDirectory, "belribex.db");
        Store = new TournamentStore(dbPath);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The spectator server is stopped before Store is disposed.
        SpectatorServer.Instance.Stop();
        Store.Dispose();
        base.OnExit(e);
    }
}
