using System;
using System.Windows;
using BelriBex.Core;

namespace BelriBex;

public partial class App : System.Windows.Application
{
    public static readonly System.Collections.Generic.List<MatchConfig> ImportedMatches = [];
    public static TournamentStore Store { get; } = NewStore();

    public static TournamentStore NewStore()
    {
        return new TournamentStore(GetAppPath("tournaments.json"));
    }

    private static string GetAppPath(string filename)
    {
        var dir = AppContext.BaseDirectory;
        return System.IO.Path.Combine(dir, filename);
    }

    public App()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, "خطأ غير متوقع", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
    }
}
