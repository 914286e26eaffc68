/*
 * Edits each team's coach and players, letting the user switch teams while keeping unsaved edits
 * per team. Picking a team loads either its pending draft or its stored roster into the form as
 * copies. Leaving a team validates the form and stores it as a draft, and a failed check keeps the
 * selection on that team. Save validates the current team once more, writes every draft to the
 * store and closes with DialogResult true. The _loading flag marks programmatic changes so the
 * handlers ignore them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using BelriBex.Core;

namespace BelriBex;

public partial class RosterWindow : Window
{
    private readonly TournamentStore _store;
    private readonly bool _locked;
    /// <summary>
    /// Validated rosters keyed by team id, waiting for Save; teams never left after editing are
    /// absent and are not written.
    /// </summary>
    private readonly Dictionary<string, TeamRoster> _drafts = new();
    private readonly ObservableCollection<RosterPlayer> _players = new();
    private string? _currentId;
    private bool _loading;
    /// <summary>
    /// The row that was current before the last cell change, so the handler knows which row the
    /// user has just left.
    /// </summary>
    private RosterPlayer? _leftRow;

    public RosterWindow(TournamentStore store, Tournament tournament, bool locked)
    {
        InitializeComponent();
        _store = store;
        _locked = locked;

        PlayersGrid.ItemsSource = _players;
        TeamList.ItemsSource = tournament.Teams.ToList();

        if (locked)
        {
            SaveButton.Visibility = Visibility.Collapsed;
            AddPlayerButton.IsEnabled = false;
            RemovePlayerButton.IsEnabled = false;
            CoachLast.IsReadOnly = true;
            CoachFirst.IsReadOnly = true;
            CoachMiddle.IsReadOnly = true;
            PlayersGrid.IsReadOnly = true;
        }

        if (tournament.Teams.Count > 0)
        {
            TeamList.SelectedIndex = 0;
        }
        else
        {
            Editor.Visibility = Visibility.Collapsed;
            ShowError("Сначала добавьте команды.");
        }
    }

    private void TeamList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // On failed validation the selected value is set back to the team being edited, and
        // _loading stops this handler from reacting to that change.
        if (_currentId is not null && !Remember())
        {
            _loading = true;
            TeamList.SelectedValue = _currentId;
            _loading = false;
            return;
        }

        LoadSelected();
    }

    private void LoadSelected()
    {
        if (TeamList.SelectedItem is not Team team)
        {
            return;
        }

        _currentId = team.Id;
        // A draft takes priority over the stored roster, so returning to a team shows its edits
        // that are not yet saved.
        var roster = _drafts.TryGetValue(team.Id, out var draft) ? draft : team.Roster;

        _loading = true;
        CoachLast.Text = roster.Coach.LastName;
        CoachFirst.Text = roster.Coach.FirstName;
        CoachMiddle.Text = roster.Coach.MiddleName;
        _players.Clear();
        foreach (var player in roster.Players)
        {
            // The copies keep grid edits away from the team's own roster objects until Save.
            _players.Add(Copy(player));
        }
        _loading = false;

        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <returns>true, если состав можно покинуть</returns>
    private bool Remember()
    {
        if (_currentId is null || _loading)
        {
            return true;
        }

        // Капитан в таблице должен быть один. Если отметили другого игрока, снимаем прежнего.
        var captains = _players.Where(player => player.Captain).ToList();
        // For example, if rows A and B are both captains and B is selected, A is cleared; if the
        // selected row is not a captain, the last captain in table order stays.
        if (captains.Count > 1)
        {
            var kept = PlayersGrid.SelectedItem as RosterPlayer;
            if (kept is null || !kept.Captain)
            {
                kept = captains[^1];
            }
            foreach (var player in _players)
            {
                player.Captain = player == kept;
            }
        }

        var roster = ReadForm();
        try
        {
            // An ArgumentException from Validate is shown as the error, and the team stays open.
            roster.Validate();
        }
        catch (ArgumentException ex)
        {
            ShowError(ex.Message);
            return false;
        }

        _drafts[_currentId] = roster;
        ErrorText.Visibility = Visibility.Collapsed;
        return true;
    }

    private TeamRoster ReadForm() => new()
    {
        Coach = new RosterCoach
        {
            LastName = CoachLast.Text,
            FirstName = CoachFirst.Text,
            MiddleName = CoachMiddle.Text,
        },
        Players = _players.Select(Copy).ToList(),
    };

    private void AddPlayer_Click(object sender, RoutedEventArgs e)
    {
        // The 20-player limit is checked here only when a row is added.
        if (_players.Count >= 20)
        {
            ShowError("В составе не больше 20 игроков");
            return;
        }
        _players.Add(new RosterPlayer());
    }

    private void RemovePlayer_Click(object sender, RoutedEventArgs e)
    {
        if (PlayersGrid.SelectedItem is RosterPlayer player)
        {
            _players.Remove(player);
        }
    }

    // Нажали галку «капитан» одного игрока — когда уходят из его строки, снимаем галки со всех остальных.
    private void PlayersGrid_CurrentCellChanged(object sender, EventArgs e)
    {
        var current = _leftRow;
        _leftRow = PlayersGrid.CurrentItem as RosterPlayer;
        if (_loading || !_players.Any(player => player.Captain))
        {
            return;
        }
        // The handler acts only when the row just left is still in the table and is ticked as
        // captain; that row then becomes the single captain.
        if (current is null || !current.Captain || !_players.Contains(current))
        {
            return;
        }
        foreach (var player in _players)
        {
            if (player != current)
            {
                player.Captain = false;
            }
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validating first also stores the current team's form as a draft, so it is included in
        // the loop below.
        if (!Remember())
        {
            return;
        }
        try
        {
            foreach (var (id, roster) in _drafts)
            {
                // If SaveRoster throws, the drafts before the failing one have already been passed
                // to the store, and the window stays open with the message.
                _store.SaveRoster(id, roster);
            }
            DialogResult = true;
        }
        catch (ArgumentException ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private static RosterPlayer Copy(RosterPlayer player) => new()
    {
        LastName = player.LastName,
        FirstName = player.FirstName,
        Number = player.Number,
        Captain = player.Captain,
    };
}
