/*
 * Shows one tournament's page as a WPF user control. Bind saves the store, the navigator and the
 * tournament id, then Reload reads the tournament and its matches again and repaints the page.
 * Cards and buttons are switched on or off by sport, format, archive status and whether a bracket
 * exists. Match sports hand the bracket to VolleyballBoard, with callbacks for the score dialogs
 * and the scoreboard, while other formats get a locally built list of headings, standings and
 * editable score rows. Handlers write through the store and then call Reload, so the screen is
 * rebuilt from stored data rather than patched, and ArgumentException messages from store calls
 * appear in the team or bracket error text.
 */
using BelriBex.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelriBex;

public partial class TournamentPageView : UserControl
{
    /// <summary>
    /// Null until Bind runs; Reload and every handler that uses the store return early while it is
    /// null.
    /// </summary>
    private TournamentStore? _store;
    /// <summary>
    /// Used only to go back to the list; the null-conditional calls skip navigation if none was
    /// bound.
    /// </summary>
    private IAppNavigator? _navigator;
    private string? _tournamentId;
    /// <summary>
    /// Last tab reported by the match-sport board through its tab callback. It is passed back on
    /// each render, so the value survives the rebuild that every Reload does.
    /// </summary>
    private string? _volleyTab;
    /// <summary>
    /// Copied from the tournament status on each Reload. The board callbacks, MatchRow and
    /// Edit_Click read it to block score entry and editing once the tournament is archived.
    /// </summary>
    private bool _archived;
    /// <summary>Показывается ли форма состава. После создания сразу — можно добавлять без нажатия «Изменить».</summary>
    public bool EditingTeams { get; private set; } = true;

    public TournamentPageView()
    {
        InitializeComponent();
        WheelRouting.Attach(PageScroll);
    }

    /// <summary>
    /// The fields are set first, because Reload and the two sub-views depend on them. MasView and
    /// NmView get Reload as their callback, so their changes repaint this page. The final Reload
    /// does the first paint.
    /// </summary>
    public void Bind(TournamentStore store, IAppNavigator navigator, string tournamentId)
    {
        _store = store;
        _navigator = navigator;
        _tournamentId = tournamentId;
        MasView.Bind(store, Reload);
        NmView.Bind(store, Reload);
        Reload();
    }

    private void Reload()
    {
        // Nothing to show before Bind has supplied a store and an id.
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        // The tournament no longer exists in the store, so the page leaves to the list instead of
        // painting empty data.
        if (tournament is null)
        {
            _navigator?.ShowList();
            return;
        }

        var matches = _store.ListMatches(tournament.Id);
        // Maps team id to display name for the bracket and the champion line. ToDictionary throws
        // if two teams share an Id, so team ids must be unique within a tournament.
        var teamNames = tournament.Teams.ToDictionary(team => team.Id, team => team.Name);
        _archived = tournament.Status == "archived";

        TitleText.Text = tournament.Name;
        PaintMetaChips(tournament);
        DescriptionText.Text = tournament.Description ?? "";
        DescriptionText.Visibility = string.IsNullOrWhiteSpace(tournament.Description)
            ? Visibility.Collapsed : Visibility.Visible;

        // Replaces the initial true on every reload. Teams can be edited only while no matches
        // exist and the tournament is active, so building a bracket locks the roster until it is
        // reset.
        EditingTeams = matches.Count == 0 && !_archived;
        TeamEditor.Visibility = EditingTeams ? Visibility.Visible : Visibility.Collapsed;
        LockedText.Text = _archived
            ? "Турнир в архиве. Команды и счёт менять нельзя."
            : "Состав зафиксирован. Чтобы изменить команды, сбросьте сетку.";
        LockedText.Visibility = EditingTeams ? Visibility.Collapsed : Visibility.Visible;

        TeamItems.ItemsSource = null;
        // The label is built from seed and name, plus a player count when the roster is not empty.
        // For example, seed 3 "Lions" with no players gives "3. Lions", and with 7 players gives
        // "3. Lions · игроков 7".
        TeamItems.ItemsSource = tournament.Teams.Select(team => new TeamRow
        {
            Id = team.Id,
            Label = team.Roster.Players.Count == 0
                ? $"{team.Seed}. {team.Name}"
                : $"{team.Seed}. {team.Name} · игроков {team.Roster.Players.Count}",
        }).ToList();
        EmptyTeamsText.Visibility = tournament.Teams.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var hasBracket = matches.Count > 0;
        var hasPlayoff = matches.Any(match => match.Stage == "playoff");
        var matchSport = TournamentLabels.IsMatchSport(tournament.Sport);
        var isVolleyball = tournament.Sport == "volleyball";
        var isMasWrestling = tournament.Sport == "mas_wrestling";
        var isNmSport = TournamentLabels.IsNmSport(tournament.Sport);
        var isAthleteSport = TournamentLabels.IsAthleteSport(tournament.Sport);
        // Athlete sports have no team list, bracket or settings button; their content comes from
        // MasView or NmView below.
        TeamsCard.Visibility = isAthleteSport ? Visibility.Collapsed : Visibility.Visible;
        BracketCard.Visibility = isAthleteSport ? Visibility.Collapsed : Visibility.Visible;
        SettingsButton.Visibility = isAthleteSport ? Visibility.Collapsed : Visibility.Visible;
        MasView.Visibility = isMasWrestling ? Visibility.Visible : Visibility.Collapsed;
        NmView.Visibility = isNmSport ? Visibility.Visible : Visibility.Collapsed;
        // The sub-views are filled only for their own sport, so the data for a hidden view is
        // never loaded.
        if (isMasWrestling)
        {
            MasView.Show(tournament);
        }
        if (isNmSport)
        {
            NmView.Show(tournament);
        }
        // Example: an active group_playoff tournament that has group matches but no playoff
        // matches shows Reset and Playoff, and hides Build and the group settings.
        BuildButton.Visibility = !_archived && !hasBracket && !isAthleteSport ? Visibility.Visible : Visibility.Collapsed;
        ResetButton.Visibility = !_archived && hasBracket ? Visibility.Visible : Visibility.Collapsed;
        GroupSettings.Visibility = !_archived && tournament.Format == "group_playoff" && !hasBracket
            ? Visibility.Visible : Visibility.Collapsed;
        PlayoffButton.Visibility = !_archived && tournament.Format == "group_playoff" && hasBracket && !hasPlayoff
            ? Visibility.Visible : Visibility.Collapsed;
        EditButton.Visibility = _archived ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = _archived ? Visibility.Collapsed : Visibility.Visible;
        ArchiveBadge.Visibility = _archived ? Visibility.Visible : Visibility.Collapsed;
        // The roster button appears for any match sport. The protocol also needs a bracket, and
        // printing needs either an athlete sport or a bracket.
        RosterButton.Visibility = matchSport ? Visibility.Visible : Visibility.Collapsed;
        ProtocolButton.Visibility = matchSport && hasBracket ? Visibility.Visible : Visibility.Collapsed;
        PrintButton.Visibility = isAthleteSport || hasBracket ? Visibility.Visible : Visibility.Collapsed;
        // Athlete sports can be finished at any time while active. Other sports can be finished
        // only after TournamentProgress.IsComplete reports the format's matches as complete.
        FinishButton.Visibility = !_archived && (isAthleteSport || TournamentProgress.IsComplete(tournament.Format, matches))
            ? Visibility.Visible : Visibility.Collapsed;
        // The hint is chosen in order: match sports with a bracket, with separate wording for
        // volleyball; then any other sport with a bracket; and with no bracket, the format's build
        // rules from HintFor.
        BracketHint.Text = hasBracket && matchSport
            ? isVolleyball
                ? "«Табло» ведёт партии, тайм-ауты и замены. «Счёт» записывает готовый результат."
                : "Таблица и карточки как в волейболе. «Счёт» записывает результат матча. Ничья возможна в группе и в круговой системе."
            : hasBracket
                ? "Пустые поля очищают счёт. Победитель сразу попадает в следующий матч."
                : HintFor(tournament.Format);
        RenderBracket(tournament, matches, teamNames);
        // Each rebuild clears any earlier bracket error. Error paths call ShowBracketError without
        // reloading, so their message stays visible until the next Reload.
        BracketError.Visibility = Visibility.Collapsed;
    }

    private void PaintMetaChips(Tournament tournament)
    {
        // Cleared first because this runs on every reload and would otherwise stack duplicate
        // chips.
        MetaChips.Children.Clear();
        AddMetaChip(TournamentLabels.Sport(tournament.Sport));
        AddMetaChip(TournamentLabels.Format(tournament.Sport, tournament.Format));
        AddMetaChip(TournamentText.Date(tournament.Date));
        // The group and advance chips appear only when both counts are stored; if only one is set,
        // neither chip is shown.
        if (tournament.GroupCount is { } metaGroups && tournament.AdvanceCount is { } metaAdvance)
        {
            AddMetaChip($"групп {metaGroups}");
            AddMetaChip($"выход {metaAdvance}");
        }
        AddMetaChip(tournament.Status == "archived" ? "Архив" : "Активен");
    }

    /// <summary>
    /// FindResource searches this control's resource tree and throws if a key is missing, so the
    /// SiteChip and Ink resources must be defined.
    /// </summary>
    private void AddMetaChip(string text)
    {
        MetaChips.Children.Add(new Border
        {
            Style = (Style)FindResource("SiteChip"),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.ExtraBold,
                Foreground = (Brush)FindResource("Ink"),
            },
        });
    }

    /// <summary>
    /// Fills BracketPanel from scratch each time. It returns right after the clear when there are
    /// no matches, which also leaves the champion line hidden.
    /// </summary>
    private void RenderBracket(Tournament tournament, IReadOnlyList<Match> matches, Dictionary<string, string> names)
    {
        BracketPanel.Children.Clear();
        ChampionText.Visibility = Visibility.Collapsed;
        if (matches.Count == 0)
        {
            return;
        }

        var championId = BracketBuilder.ChampionId(matches);
        // When BracketBuilder finds no champion and a round robin is complete, the first standings
        // row is used instead.
        if (championId is null && tournament.Format == "round_robin" && TournamentProgress.IsComplete(tournament.Format, matches))
        {
            championId = BracketBuilder.Standings(tournament.Sport, tournament.Teams, matches).FirstOrDefault()?.TeamId;
        }
        // The champion line is shown only when the id maps to a known team; round robins say first
        // place, other formats say winner.
        if (championId is not null && names.TryGetValue(championId, out var championName))
        {
            ChampionText.Text = tournament.Format == "round_robin" ? $"Первое место: {championName}" : $"Победитель: {championName}";
            ChampionText.Visibility = Visibility.Visible;
        }

        // Match sports draw their own board and return here. The callbacks store the chosen tab,
        // open a score dialog, open the live scoreboard or open the board settings, and the
        // archived flag is passed as well.
        if (TournamentLabels.IsMatchSport(tournament.Sport))
        {
            VolleyballBoard.Render(BracketPanel, tournament, matches, names, _volleyTab,
                tab => _volleyTab = tab,
                (match, teamNames) =>
                {
                    // The lambda reads the field when it is clicked, not when it was created, so
                    // archiving blocks clicks even on a board that has already been drawn.
                    if (_archived)
                    {
                        ShowBracketError("Турнир в архиве, счёт менять нельзя.");
                        return;
                    }
                    if (tournament.Sport == "volleyball")
                    {
                        OpenVolleyballMatch(match, teamNames);
                    }
                    else
                    {
                        OpenMatchScore(match, teamNames);
                    }
                },
                match => OpenBoard(match),
                () => OpenBoardSettings(),
                _archived);
            return;
        }

        // Headings are emitted whenever the group or round name changes from the previous match.
        // This assumes the store lists matches grouped by group and then by round.
        string? shownGroup = null;
        string? shownRound = null;
        var shownRoundRobinStandings = false;
        foreach (var match in matches)
        {
            // A reset-stage match is drawn only once both teams are known. For example, a reset
            // with Team2Id still null is skipped entirely, while matches from every other stage
            // are always drawn.
            var noPlaceholder = match.Stage != "reset" || (match.Team1Id is not null && match.Team2Id is not null);
            if (noPlaceholder)
            {
                // Round-robin standings are computed over all matches and shown once, just before
                // the first round-robin match.
                if (match.Stage == "round_robin" && !shownRoundRobinStandings)
                {
                    AddStandings(BracketBuilder.Standings(tournament.Sport, tournament.Teams, matches));
                    shownRoundRobinStandings = true;
                }

                if (match.Stage == "group" && match.GroupName != shownGroup)
                {
                    shownGroup = match.GroupName;
                    // Clearing the round forces a round heading in each new group, even if its
                    // round name matches the last round of the previous group.
                    shownRound = null;
                    // The group's teams are those that appear in any match of that group; both
                    // they and the matches are filtered before standings are computed.
                    var groupTeams = tournament.Teams.Where(team => matches.Any(item => item.GroupName == shownGroup && (item.Team1Id == team.Id || item.Team2Id == team.Id))).ToList();
                    AddHeading("Группа " + shownGroup);
                    AddStandings(BracketBuilder.Standings(tournament.Sport, groupTeams, matches.Where(item => item.GroupName == shownGroup).ToList()));
                }

                if (match.RoundName != shownRound)
                {
                    shownRound = match.RoundName;
                    AddHeading(match.RoundName);
                }

                BracketPanel.Children.Add(MatchRow(match, names));
            }
        }
    }

    private void AddHeading(string text)
    {
        BracketPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(0, 8, 0, 8),
        });
    }

    private void AddStandings(IReadOnlyList<StandingRow> rows)
    {
        foreach (var row in rows)
        {
            BracketPanel.Children.Add(new TextBlock
            {
                Text = $"{row.Place}. {row.Name} — {row.Points} очк., разница {row.Difference:+0;-0;0}",
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 4),
            });
        }
    }

    /// <summary>
    /// Lays out one match: team 1 (column 0 by default), score, colon, score, team 2 and a save
    /// button. SaveMatch_Click depends on the two score TextBoxes being the only TextBoxes in the
    /// grid, added score 1 first.
    /// </summary>
    private Grid MatchRow(Match match, Dictionary<string, string> names)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Scores can be entered only when both slots hold a team and the tournament is active;
        // otherwise the boxes and the button are disabled.
        var playable = match.Team1Id is not null && match.Team2Id is not null && !_archived;
        var team1 = new TextBlock { Text = TeamName(names, match.Team1Id), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var score1 = ScoreBox(match.Score1, playable);
        var separator = new TextBlock { Text = ":", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        var score2 = ScoreBox(match.Score2, playable);
        var team2 = new TextBlock { Text = TeamName(names, match.Team2Id), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // The match id is kept in Tag so the shared click handler knows which match to save.
        var save = new Button { Content = "Сохранить", Tag = match.Id, Margin = new Thickness(8, 0, 0, 0), Style = (Style)Application.Current.FindResource("GhostButton"), IsEnabled = playable };
        save.Click += SaveMatch_Click;
        Grid.SetColumn(score1, 1);
        Grid.SetColumn(separator, 2);
        Grid.SetColumn(score2, 3);
        Grid.SetColumn(team2, 4);
        Grid.SetColumn(save, 5);
        grid.Children.Add(team1);
        grid.Children.Add(score1);
        grid.Children.Add(separator);
        grid.Children.Add(score2);
        grid.Children.Add(team2);
        grid.Children.Add(save);
        return grid;
    }

    private static TextBox ScoreBox(int? score, bool enabled)
    {
        // A null score shows as an empty box, which ParseScore turns back into null when saving.
        var box = new TextBox { Text = score?.ToString() ?? "", Width = 56, IsEnabled = enabled, Style = (Style)Application.Current.FindResource("FieldBox"), HorizontalContentAlignment = HorizontalAlignment.Center };
        return box;
    }

    /// <summary>
    /// A missing id, or an id not found in the map, shows the "still to come" label, which covers
    /// bracket slots waiting for a winner.
    /// </summary>
    private static string TeamName(Dictionary<string, string> names, string? teamId) =>
        teamId is not null && names.TryGetValue(teamId, out var name) ? name : "Ожидается";

    /// <summary>
    /// An unknown format gets no hint.
    /// </summary>
    private static string HintFor(string format) => format switch
    {
        "round_robin" => "Круговая система: от 3 до 16 команд. Расписание берётся из seeds/volleyball.",
        "single_elimination" => "Олимпийская система: пары первого круга берутся из seeds/single elimination.",
        "double_elimination" => "Двойное выбывание: сетка берётся из seeds/double elimination, от 2 до 64 команд.",
        "group_playoff" => "Сначала группы, затем плей-офф. Число вышедших команд должно быть 2, 4, 8 или 16.",
        _ => "",
    };

    private void OpenVolleyballMatch(Match match, Dictionary<string, string> names)
    {
        if (_store is null || match.Team1Id is null || match.Team2Id is null)
        {
            return;
        }

        // Best-of falls back to 5 when there is no id, the tournament is missing or the setting is
        // null.
        var bestOf = _tournamentId is null ? 5 : (_store.Get(_tournamentId)?.BoardSettings.BestOf ?? 5);
        var setsData = VolleyballScoreDialog.Ask(
            Window.GetWindow(this),
            TeamName(names, match.Team1Id),
            TeamName(names, match.Team2Id),
            match.SetsData,
            bestOf);
        if (setsData is null)
        {
            return;
        }

        try
        {
            // The dialog returns the result, optionally followed by '|' and round data. For
            // example, "3|x" gives result 3 and rounds "x", and "2" gives result 2 with no rounds.
            var separator = setsData.Split('|');
            var result = int.Parse(separator[0]);
            var rounds = separator.Length > 1 ? separator[1] : "";
            // Blank round data is stored as null rather than as an empty string.
            _store.SaveVolleyball(match.Id, string.IsNullOrWhiteSpace(rounds) ? null : rounds, result);
            BracketError.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowBracketError(exception.Message);
        }
    }

    private void OpenMatchScore(Match match, Dictionary<string, string> names)
    {
        if (_store is null || match.Team1Id is null || match.Team2Id is null)
        {
            return;
        }

        var tournament = _tournamentId is null ? null : _store.Get(_tournamentId);
        // Draws are allowed only if BracketBuilder allows them for this sport and stage; a missing
        // tournament means no draws.
        var allowsDraw = tournament is not null && BracketBuilder.AllowsDraw(tournament.Sport, match.Stage);
        // The dialog's score label says goals for football and points for every other sport.
        var scorePhrase = tournament?.Sport == "football" ? "Голы" : "Очки";
        var result = MatchScoreDialog.Ask(
            Window.GetWindow(this),
            TeamName(names, match.Team1Id),
            TeamName(names, match.Team2Id),
            match.Score1,
            match.Score2,
            allowsDraw,
            scorePhrase);
        if (result is null)
        {
            return;
        }

        try
        {
            _store.SaveScore(match.Id, result.Score1, result.Score2);
            BracketError.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowBracketError(exception.Message);
        }
    }

    private void OpenBoard(Match match)
    {
        if (_store is null || _tournamentId is null || match.Team1Id is null || match.Team2Id is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is null)
        {
            return;
        }

        // Reload runs right after this call returns, so anything the scoreboard has saved by then
        // appears on the page.
        VolleyballScoreboardWindow.Show(Window.GetWindow(this), _store, tournament, match, _archived);
        Reload();
    }

    private void OpenBoardSettings()
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is null)
        {
            return;
        }

        var dialog = new BoardSettingsWindow(_store, tournament, _archived)
        {
            Owner = Window.GetWindow(this),
        };
        // Only a confirmed dialog causes a reload; cancelling leaves the page as it is.
        if (dialog.ShowDialog() == true)
        {
            Reload();
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is not null && TournamentSettingsWindow.Ask(Window.GetWindow(this), _store, tournament, _archived))
        {
            Reload();
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Archived tournaments cannot be edited, which matches the Edit button being hidden in
        // that state.
        if (_store is null || _tournamentId is null || _archived)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is not null && TournamentEditWindow.Ask(Window.GetWindow(this), _store, tournament))
        {
            Reload();
        }
    }

    private void Roster_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is null)
        {
            return;
        }

        var dialog = new RosterWindow(_store, tournament, _archived)
        {
            Owner = Window.GetWindow(this),
        };
        if (dialog.ShowDialog() == true)
        {
            Reload();
        }
    }

    private void Protocol_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is null)
        {
            return;
        }

        // The protocol gets a fresh match list. Nothing follows the modal dialog, because viewing
        // it changes no data here.
        var window = new ProtocolWindow(tournament, _store.ListMatches(tournament.Id))
        {
            Owner = Window.GetWindow(this),
        };
        window.ShowDialog();
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        if (_tournamentId is null)
        {
            return;
        }

        // Only the id is needed here; the spectator window is given nothing else.
        SpectatorWindow.ShowFor(Window.GetWindow(this), _tournamentId);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        var tournament = _store.Get(_tournamentId);
        if (tournament is null)
        {
            return;
        }

        // Printing branches by sport: mas wrestling prints categories and participants, the other
        // athlete sports print disciplines, places and the overall result, and team sports print
        // standings once a bracket exists.
        if (tournament.Sport == "mas_wrestling")
        {
            var masCategories = _store.MasCategories(tournament.Id);
            var masParticipants = _store.MasParticipants(tournament.Id);
            var sheets = DocumentPrint.MasProtocol(tournament, masCategories, masParticipants);
            DocumentPrint.Print(sheets, tournament.Name);
            return;
        }

        if (TournamentLabels.IsNmSport(tournament.Sport))
        {
            var disciplines = _store.NmDisciplines(tournament.Id);
            var members = _store.NmParticipants(tournament.Id);
            var places = _store.NmPlacesByDiscipline(tournament.Id);
            var individualOverall = _store.NmIndividualOverall(tournament.Id);
            var sheets = DocumentPrint.NmProtocol(tournament, disciplines, members, places, individualOverall);
            DocumentPrint.Print(sheets, tournament.Name);
            return;
        }

        var matches = _store.ListMatches(tournament.Id);
        if (matches.Count == 0)
        {
            ShowBracketError("Сетку ещё не построили, печатать нечего.");
            return;
        }
        DocumentPrint.Print(DocumentPrint.Standings(tournament, matches), tournament.Name);
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        // Sport is null if the tournament has vanished, and then the team-tournament wording is
        // used.
        var sport = _store.Get(_tournamentId)?.Sport;
        var finishAthleteCompetition = sport is not null && TournamentLabels.IsAthleteSport(sport);
        var message = finishAthleteCompetition
            ? "Завершить соревнование и перенести его в архив? Результаты и состав больше нельзя будет менять."
            : "Завершить турнир и перенести его в архив? Счета больше нельзя будет менять.";
        if (MessageBox.Show(message, "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Archiving is followed by Reload, which hides the editing and score controls and shows
        // the archive badge.
        _store.SetStatus(_tournamentId, "archived");
        Reload();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        if (MessageBox.Show("Вы уверены, что хотите отменить этот турнир? Все данные будут удалены без возможности восстановления.", "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // No Reload follows, because the tournament is gone; the page goes straight back to the
        // list.
        _store.Delete(_tournamentId);
        _navigator?.ShowList();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _navigator?.ShowList();

    private void Add_Click(object sender, RoutedEventArgs e) => AddTeam();

    private void TeamNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the name box adds the team; marking it handled stops the key being processed
        // further.
        if (e.Key == Key.Enter)
        {
            AddTeam();
            e.Handled = true;
        }
    }

    private void AddTeam()
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        try
        {
            // The store checks the name. Only on success is the box cleared, the error hidden and
            // the page rebuilt. Focus comes back to the box last, so several teams can be typed in
            // a row.
            _store.AddTeam(_tournamentId, TeamNameBox.Text);
            TeamNameBox.Clear();
            ErrorText.Visibility = Visibility.Collapsed;
            Reload();
            TeamNameBox.Focus();
        }
        catch (ArgumentException exception)
        {
            ShowTeamError(exception.Message);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The team id comes from the Tag of the row's remove button, so the handler ignores
        // senders without a string Tag.
        if (_store is null || sender is not Button button || button.Tag is not string teamId)
        {
            return;
        }

        try
        {
            _store.RemoveTeam(teamId);
            ErrorText.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowTeamError(exception.Message);
        }
    }

    private void Build_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        try
        {
            int? groupCount = null;
            int? advance = null;
            // Group settings are read only while their panel is visible, that is for an active
            // group_playoff tournament without a bracket; otherwise both counts stay null.
            if (GroupSettings.Visibility == Visibility.Visible)
            {
                // Both boxes are trimmed before parsing. For example, "4 " parses as 4, while
                // "two" stops the build with a message before the store is called.
                if (!int.TryParse(GroupCountBox.Text.Trim(), out var parsedGroups) || !int.TryParse(AdvanceCountBox.Text.Trim(), out var parsedAdvance))
                {
                    ShowBracketError("Число групп и выход из группы — целые числа");
                    return;
                }
                groupCount = parsedGroups;
                advance = parsedAdvance;
            }

            _store.BuildBracket(_tournamentId, groupCount, advance);
            BracketError.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowBracketError(exception.Message);
        }
    }

    private void Playoff_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        try
        {
            _store.BuildPlayoff(_tournamentId);
            BracketError.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowBracketError(exception.Message);
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null || _tournamentId is null)
        {
            return;
        }

        // Reset wipes every entered score, so it asks first; declining changes nothing.
        if (MessageBox.Show("Сбросить сетку и все внесённые счета?", "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _store.ResetBracket(_tournamentId);
        Reload();
    }

    private void SaveMatch_Click(object sender, RoutedEventArgs e)
    {
        // The score boxes are found through the button's parent grid, which MatchRow builds.
        if (_store is null || sender is not Button button || button.Tag is not string matchId || button.Parent is not Grid grid)
        {
            return;
        }

        // In the order MatchRow adds them, cells[0] is team 1's score and cells[1] is team 2's
        // score.
        var cells = grid.Children.OfType<TextBox>().ToList();
        try
        {
            _store.SaveScore(matchId, ParseScore(cells[0].Text), ParseScore(cells[1].Text));
            BracketError.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowBracketError(exception.Message);
        }
    }

    /// <summary>
    /// Blank text returns null, which clears that score. Text is trimmed before parsing, so " 12 "
    /// gives 12, while "1.5" throws ArgumentException for the caller to show as a bracket error.
    /// </summary>
    private static int? ParseScore(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (!int.TryParse(text.Trim(), out var score))
        {
            throw new ArgumentException("Счёт — целое число от 0 до 999");
        }
        return score;
    }

    /// <summary>
    /// Errors from the team form go to ErrorText; AddTeam and Remove_Click hide it again after a
    /// successful change.
    /// </summary>
    private void ShowTeamError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Errors from the bracket area go to BracketError, which the next Reload hides again.
    /// </summary>
    private void ShowBracketError(string message)
    {
        BracketError.Text = message;
        BracketError.Visibility = Visibility.Visible;
    }
}
