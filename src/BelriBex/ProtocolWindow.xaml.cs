/*
 * Lists the tournament's matches that have both teams assigned and prints game protocols through
 * DocumentPrint, either for the selected match or for all listed matches. The constructor filters
 * and sorts the matches once and builds the display rows from team names. Both click handlers
 * reuse that same list.
 */
using System.Windows;
using BelriBex.Core;

namespace BelriBex;

/// <summary>Печать протоколов игр.</summary>
public partial class ProtocolWindow : Window
{
    private readonly Tournament _tournament;
    private readonly List<Match> _matches;

    public ProtocolWindow(Tournament tournament, IReadOnlyList<Match> matches)
    {
        InitializeComponent();
        _tournament = tournament;
        // Matches missing either team are dropped, and the rest are ordered by round, then by
        // match number, so printing follows the list order.
        _matches = matches.Where(match => match.Team1Id is not null && match.Team2Id is not null)
            .OrderBy(match => match.RoundNumber).ThenBy(match => match.MatchNumber).ToList();

        // ToDictionary throws if two teams share an Id.
        var names = tournament.Teams.ToDictionary(team => team.Id, team => team.Name);
        MatchList.ItemsSource = _matches.Select(match => new Row(match, Line(match, names))).ToList();
        MatchList.DisplayMemberPath = "Title";

        EmptyText.Visibility = _matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        MatchList.Visibility = _matches.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PrintOne_Click(object sender, RoutedEventArgs e)
    {
        if (MatchList.SelectedItem is not Row row)
        {
            MessageBox.Show(this, "Выберите матч.", Ui.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DocumentPrint.Print(DocumentPrint.Protocols(_tournament, [row.Match]), "Протокол игры");
    }

    private void PrintAll_Click(object sender, RoutedEventArgs e)
    {
        if (_matches.Count == 0)
        {
            return;
        }

        DocumentPrint.Print(DocumentPrint.Protocols(_tournament, _matches), "Протоколы игр");
    }

    private static string Line(Match match, Dictionary<string, string> names)
    {
        // A team id with no matching team shows as a dash.
        var team1 = match.Team1Id is not null && names.TryGetValue(match.Team1Id, out var a) ? a : "—";
        var team2 = match.Team2Id is not null && names.TryGetValue(match.Team2Id, out var c) ? c : "—";
        // A match with no Score1 shows the not-played text; otherwise, for example, Score1 3 and
        // Score2 1 give "3:1".
        var score = match.Score1 is null ? "не сыгран" : $"{match.Score1}:{match.Score2}";
        return $"{match.RoundName}: {team1} — {team2} ({score})";
    }

    private sealed record Row(Match Match, string Title);
}
