/*
 * Shows a modal dialog for one tournament's bracket, volleyball board settings and team names, and
 * applies organiser actions through TournamentStore. The constructor and Reload both run
 * FillBracket, FillBoard and FillTeams, which set each control's visibility and read-only state
 * from the stored tournament, its match list and the archived flag. Build, playoff and reset write
 * to the store at once, set _changed and reload the dialog. Save writes board settings and team
 * renames, then closes. TournamentText builds Russian date strings and number-agreed labels for
 * teams and participants.
 */
using System.Windows;
using System.Windows.Controls;
using BelriBex.Core;

namespace BelriBex;

/// <summary>
/// Настройки турнира организатора: построение и сброс сетки.
/// </summary>
public partial class TournamentSettingsWindow : Window
{
    private readonly TournamentStore _store;
    /// <summary>
    /// Maps each team Id to its name editor. FillTeams rebuilds it, and Save_Click reads it to
    /// collect renames.
    /// </summary>
    private readonly Dictionary<string, TextBox> _teamBoxes = new();
    /// <summary>
    /// Not readonly because Reload replaces it with the stored copy after each bracket change.
    /// </summary>
    private Tournament _tournament;
    private readonly bool _archived;
    /// <summary>
    /// Set after every successful store write. Ask returns it, so the caller learns about bracket
    /// changes even when the window is closed without Save.
    /// </summary>
    private bool _changed;

    private TournamentSettingsWindow(TournamentStore store, Tournament tournament, bool archived)
    {
        InitializeComponent();
        _store = store;
        _tournament = tournament;
        _archived = archived;
        SubtitleText.Text = $"{TournamentLabels.Sport(tournament.Sport)} · {TournamentLabels.Format(tournament.Sport, tournament.Format)}";
        FillBracket();
        FillBoard();
        FillTeams();
    }

    public static bool Ask(Window owner, TournamentStore store, Tournament tournament, bool archived)
    {
        var window = new TournamentSettingsWindow(store, tournament, archived) { Owner = owner };
        window.ShowDialog();
        return window._changed;
    }

    private void FillBracket()
    {
        var matches = _store.ListMatches(_tournament.Id);
        // The bracket counts as built once the tournament has any match. That choice decides
        // whether Build or Reset is offered.
        var built = matches.Count > 0;
        var hasPlayoff = matches.Any(match => match.Stage == "playoff");
        BracketHint.Text = built ? "Сетка уже построена. Сброс удалит матчи и счета." : HintFor(_tournament.Format);
        // The group count and advance inputs only matter before a group_playoff bracket is built.
        // Build_Click reads them only while this panel is visible.
        GroupSettings.Visibility = !_archived && _tournament.Format == "group_playoff" && !built
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (_tournament.GroupCount is { } groups) GroupCountBox.Text = groups.ToString();
        if (_tournament.AdvanceCount is { } advance) AdvanceCountBox.Text = advance.ToString();
        BuildButton.Visibility = !_archived && !built ? Visibility.Visible : Visibility.Collapsed;
        ResetButton.Visibility = !_archived && built ? Visibility.Visible : Visibility.Collapsed;
        // Playoff is offered only for group_playoff after the groups exist and before any
        // playoff-stage match exists.
        PlayoffButton.Visibility = !_archived && _tournament.Format == "group_playoff" && built && !hasPlayoff
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (_archived) { GroupCountBox.IsReadOnly = true; AdvanceCountBox.IsReadOnly = true; }
    }

    private void FillBoard()
    {
        var volleyball = _tournament.Sport == "volleyball";
        BoardSection.Visibility = volleyball ? Visibility.Visible : Visibility.Collapsed;
        if (!volleyball) return;
        var settings = VolleyballBoardSettings.Normalize(_tournament.BoardSettings);
        AutoCloseBox.IsChecked = settings.AutoClose;
        // Combo boxes are matched by Tag string. If no item matches, SelectTag leaves the current
        // selection unchanged.
        SelectTag(BestOfBox, settings.BestOf.ToString());
        SelectTag(SubsBox, settings.SubsRule.ToString());
        SelectTag(NameOrderBox, settings.NameOrder);
        ShowLineupBox.IsChecked = settings.ShowLineup;
        ShowTimerBox.IsChecked = settings.ShowTimer;
        PointsLimitBox.IsChecked = settings.PointsLimit;
        PointsToBox.Text = settings.PointsTo.ToString();
        DecidingToBox.Text = settings.DecidingTo.ToString();
        TimeoutSecBox.Text = settings.TimeoutSec.ToString();
        SetBreakSecBox.Text = settings.SetBreakSec.ToString();
        // Point limit fields are dimmed and disabled while the limit is off. PointsLimit_Changed
        // applies the same rule when the checkbox is toggled.
        PointsFields.Opacity = settings.PointsLimit ? 1 : 0.45;
        PointsFields.IsEnabled = settings.PointsLimit;
        if (_archived)
        {
            AutoCloseBox.IsEnabled = false; BestOfBox.IsEnabled = false; SubsBox.IsEnabled = false;
            NameOrderBox.IsEnabled = false; ShowLineupBox.IsEnabled = false; ShowTimerBox.IsEnabled = false;
            PointsLimitBox.IsEnabled = false; PointsToBox.IsReadOnly = true; DecidingToBox.IsReadOnly = true;
            TimeoutSecBox.IsReadOnly = true; SetBreakSecBox.IsReadOnly = true;
        }
    }

    private void FillTeams()
    {
        // Only the section is hidden for athlete sports. The editors below are still built, and
        // Save still sends their names.
        TeamsSection.Visibility = TournamentLabels.IsAthleteSport(_tournament.Sport)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Both are cleared so that Reload neither duplicates rows nor keeps editors for old team
        // objects.
        TeamEditors.Children.Clear();
        _teamBoxes.Clear();
        if (_tournament.Teams.Count == 0)
        {
            TeamEditors.Children.Add(new TextBlock { Text = "Нет зарегистрированных команд", Foreground = System.Windows.Media.Brushes.Gray });
            return;
        }
        foreach (var team in _tournament.Teams)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var seed = new TextBlock { Text = team.Seed.ToString(), Width = 28, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.SlateGray };
            DockPanel.SetDock(seed, Dock.Left);
            var box = new TextBox { Text = team.Name, Style = (Style)Application.Current.FindResource("FieldBox"), IsReadOnly = _archived, Tag = team.Id };
            row.Children.Add(seed);
            row.Children.Add(box);
            TeamEditors.Children.Add(row);
            // Keyed by Id, so a repeated Id would keep only the last editor.
            _teamBoxes[team.Id] = box;
        }
    }

    private void PointsLimit_Changed(object sender, RoutedEventArgs e)
    {
        var on = PointsLimitBox.IsChecked == true;
        PointsFields.Opacity = on ? 1 : 0.45;
        PointsFields.IsEnabled = on;
    }

    private void Build_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            int? groups = null, advance = null;
            // When the panel is hidden, both values stay null for BuildBracket.
            if (GroupSettings.Visibility == Visibility.Visible)
            {
                // Only the integer format is checked here. Text that does not parse stops the
                // build before any store call.
                if (!int.TryParse(GroupCountBox.Text.Trim(), out var parsedGroups) ||
                    !int.TryParse(AdvanceCountBox.Text.Trim(), out var parsedAdvance))
                {
                    ShowError("Число групп и выход из группы — целые числа");
                    return;
                }
                groups = parsedGroups;
                advance = parsedAdvance;
            }
            _store.BuildBracket(_tournament.Id, groups, advance);
            _changed = true;
            Reload();
            // An empty message hides any earlier error.
            ShowError("");
        }
        catch (ArgumentException ex) { ShowError(ex.Message); }
    }

    private void Playoff_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _store.BuildPlayoff(_tournament.Id);
            _changed = true;
            Reload();
            ShowError("");
        }
        catch (ArgumentException ex) { ShowError(ex.Message); }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation because reset removes the matches and their scores. Answering No
        // leaves the store and _changed untouched.
        if (MessageBox.Show(this, "Сбросить сетку и все внесённые счета?", "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _store.ResetBracket(_tournament.Id);
        _changed = true;
        Reload();
        ShowError("");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An archived tournament writes nothing. Setting DialogResult still closes the dialog.
        if (_archived) { DialogResult = _changed; return; }
        try
        {
            // Board settings are saved before renames. If RenameTeams throws, the board settings
            // stay written and the dialog stays open with the error shown.
            if (_tournament.Sport == "volleyball")
                _store.SaveBoardSettings(_tournament.Id, ReadBoardSettings());
            if (_teamBoxes.Count > 0)
            {
                // Every editor is sent, including names that did not change.
                var renames = _teamBoxes
                    .Select(pair => (pair.Key, pair.Value.Text))
                    .ToList();
                _store.RenameTeams(_tournament.Id, renames);
            }
            _changed = true;
            DialogResult = true;
        }
        catch (ArgumentException ex) { ShowError(ex.Message); }
    }

    private VolleyballBoardSettings ReadBoardSettings()
    {
        // Any non-integer field throws ArgumentException, which Save_Click catches and shows as
        // the error text.
        if (!int.TryParse(PointsToBox.Text.Trim(), out var pointsTo) ||
            !int.TryParse(DecidingToBox.Text.Trim(), out var decidingTo) ||
            !int.TryParse(TimeoutSecBox.Text.Trim(), out var timeoutSec) ||
            !int.TryParse(SetBreakSecBox.Text.Trim(), out var setBreakSec))
            throw new ArgumentException("Лимиты очков и секунды — целые числа");
        // Unselected combos fall back to 5, 6 and "number". Hotkeys are not edited in this dialog,
        // so a clone of the current ones is carried over.
        return VolleyballBoardSettings.Normalize(new VolleyballBoardSettings
        {
            AutoClose = AutoCloseBox.IsChecked == true,
            BestOf = TagInt(BestOfBox, 5),
            PointsLimit = PointsLimitBox.IsChecked == true,
            PointsTo = pointsTo,
            DecidingTo = decidingTo,
            TimeoutSec = timeoutSec,
            SetBreakSec = setBreakSec,
            SubsRule = TagInt(SubsBox, 6),
            NameOrder = TagText(NameOrderBox, "number"),
            ShowLineup = ShowLineupBox.IsChecked == true,
            ShowTimer = ShowTimerBox.IsChecked == true,
            Hotkeys = _tournament.BoardSettings.Hotkeys.Clone(),
        });
    }

    private void Reload()
    {
        // If Get returns null, the previous tournament object is kept so the refill below still
        // has data.
        _tournament = _store.Get(_tournament.Id) ?? _tournament;
        SubtitleText.Text = $"{TournamentLabels.Sport(_tournament.Sport)} · {TournamentLabels.Format(_tournament.Sport, _tournament.Format)}";
        FillBracket();
        FillBoard();
        FillTeams();
    }

    private void ShowError(string message)
    {
        // Null, empty or whitespace messages hide the error line instead of showing blank text.
        if (string.IsNullOrWhiteSpace(message)) { ErrorText.Visibility = Visibility.Collapsed; return; }
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private static string HintFor(string format) => format switch
    {
        "round_robin" => "Круговая система: от 3 до 16 команд. Расписание берётся из seeds/volleyball.",
        "single_elimination" => "Олимпийская система: пары первого круга берутся из seeds/single elimination.",
        "double_elimination" => "Двойное выбывание: сетка берётся из seeds/double elimination, от 2 до 64 команд.",
        "group_playoff" => "Сначала группы, затем плей-офф. Число вышедших команд должно быть 2, 4, 8 или 16.",
        _ => ""
    };

    private static void SelectTag(ComboBox box, string tag)
    {
        // Compares each item's Tag as a string, ordinally. The first matching item wins.
        foreach (var item in box.Items.OfType<ComboBoxItem>())
            if (string.Equals(Convert.ToString(item.Tag), tag, StringComparison.Ordinal))
            { box.SelectedItem = item; return; }
    }

    /// <summary>
    /// Returns the fallback when nothing is selected, the tag is null, or the tag is not an
    /// integer.
    /// </summary>
    private static int TagInt(ComboBox box, int fallback) =>
        box.SelectedItem is ComboBoxItem { Tag: { } tag } && int.TryParse(Convert.ToString(tag), out var parsed) ? parsed : fallback;

    private static string TagText(ComboBox box, string fallback) =>
        box.SelectedItem is ComboBoxItem { Tag: { } tag } ? Convert.ToString(tag) ?? fallback : fallback;
}

/// <summary>Русские подписи для списка: дата и склонение «команда/участник» по числу.</summary>
public static class TournamentText
{
    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// With ru-RU and the day before MMMM, the full month name comes out in the genitive case.
    /// </summary>
    public static string Date(DateOnly date) => date.ToString("d MMMM yyyy", Russian);

    public static string Teams(int count)
    {
        // Counts ending in 11–19 take the plural genitive. Otherwise the last digit decides.
        // Examples: 1 and 21 give "команда", 3 and 104 give "команды", 5, 12 and 111 give
        // "команд". A negative count yields a negative remainder and gets "команд".
        var tail100 = count % 100;
        var word = tail100 > 10 && tail100 < 20 ? "команд" :
            count % 10 == 1 ? "команда" : count % 10 is >= 2 and <= 4 ? "команды" : "команд";
        return $"{count} {word}";
    }

    public static string Participants(int count)
    {
        // Uses the same agreement rule as Teams. For example, 1 gives "участник", 22 gives
        // "участника" and 13 gives "участников".
        var tail100 = count % 100;
        var word = tail100 > 10 && tail100 < 20 ? "участников" :
            count % 10 == 1 ? "участник" : count % 10 is >= 2 and <= 4 ? "участника" : "участников";
        return $"{count} {word}";
    }
}
