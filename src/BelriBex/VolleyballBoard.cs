/*
 * Builds the WPF content for one tournament board from a tournament and its matches, and redraws
 * it whenever a tab is chosen. Render asks BuildTabs which tabs exist and resolves the selected
 * key. It adds the HeaderBar, then either a result matrix with round-by-round cards, or a bracket
 * pane. Clicking a tab calls back to the caller and then calls Render again with the same data, so
 * the host is cleared and rebuilt on every switch. The static brushes are shared by every element
 * built here, and the edit, openBoard and locked arguments are passed unchanged down to the cells
 * and cards that use them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

/// <summary>Live volleyball board: round-by-round compact matrix followed by match cards.</summary>
internal static partial class VolleyballBoard
{
    /// <summary>
    /// Each field is created once and handed to every element these methods build, across all
    /// calls, so changing one recolours every board drawn afterwards.
    /// </summary>
    private static readonly SolidColorBrush Green = Brush("#166534"), GreenSoft = Brush("#DCFCE7"), RedSoft = Brush("#FEE2E2"),
        RedInk = Brush("#991B1B"), Amber = Brush("#FEF3C7"), Line = Brush("#E5E7EB"), Ink = Brush("#0F172A"), Slate = Brush("#F1F5F9"), Chip = Brush("#F8FAFC"),
        BoardSoft = Brush("#EFF6FF"), BoardInk = Brush("#1D4ED8"), EditInk = Brush("#0F172A"), BracketDone = Brush("#22C55E"), ByeAmber = Brush("#F59E0B");

    /// <summary>
    /// Render compares Key with the caller's selectedTab. Kind is "matrix" or "bracket" and picks
    /// which body is drawn. Group is null for the whole round-robin tab and otherwise holds the
    /// group name used to filter matches.
    /// </summary>
    private sealed record VolleyTab(string Key, string Title, string Kind, string? Group);

    /// <summary>
    /// The header's tab callback first reports the new key through tabSelected and then re-enters
    /// Render with the same arguments. The caller therefore only needs to store the key and does
    /// not have to redraw.
    /// </summary>
    public static void Render(Panel host, Tournament tournament, IReadOnlyList<Match> matches,
        Dictionary<string, string> names, string selectedTab, Action<string> tabSelected,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, Action openSettings, bool locked)
    {
        // Clearing first makes each call replace the board rather than append to it, which the
        // recursive redraw from the tab handler depends on.
        host.Children.Clear();
        var tabs = BuildTabs(tournament, matches);
        // With no tabs the host stays empty and no header or settings button is shown. This
        // happens when the format is not round_robin, there are no group-stage matches, and
        // nothing qualifies for a bracket tab.
        if (tabs.Count == 0) return;

        // Selection must survive a state reload; otherwise keep the first section.
        string key = tabs.Any(tab => tab.Key == selectedTab) ? selectedTab : tabs[0].Key;

        // The same flag controls the settings button and the set-style rendering of cards and
        // brackets. Any sport string other than exactly "volleyball" turns both off.
        bool showSettings = tournament.Sport == "volleyball";
        host.Children.Add(HeaderBar(tabs, key,
            next => { tabSelected(next); Render(host, tournament, matches, names, next, tabSelected, edit, openBoard, openSettings, locked); },
            openSettings, showSettings));

        // First cannot fail here because key was taken either from selectedTab after checking it
        // exists in tabs, or from tabs[0].
        var current = tabs.First(tab => tab.Key == key);
        if (current.Kind == "matrix")
        {
            // The round tab, whose Group is null, uses every match with stage round_robin. A group
            // tab uses only matches whose GroupName equals the tab's group, whatever their stage.
            var pool = current.Group is null
                ? matches.Where(match => match.Stage == "round_robin").ToList()
                : matches.Where(match => match.GroupName == current.Group).ToList();
            // The round tab lists every tournament team, even one with no match. A group tab lists
            // only teams that appear on either side of a pool match. Both are ordered by seed, so
            // a group whose matches involve seeds 3, 1 and 5 gets rows in the order 1, 3, 5.
            var matrixTeams = current.Group is null
                ? tournament.Teams.OrderBy(team => team.Seed).ToList()
                : tournament.Teams.Where(team => pool.Any(match => match.Team1Id == team.Id || match.Team2Id == team.Id)).OrderBy(team => team.Seed).ToList();
            // Matrix and cards share the same pool and the same edit callback, so both views of a
            // match open the same editor.
            host.Children.Add(Matrix(tournament.Sport, matrixTeams, pool, names, edit));
            host.Children.Add(Cards(pool, names, edit, openBoard, locked, showSettings));
        }
        else
        {
            // The bracket receives the full match list and picks stages itself.
            host.Children.Add(Bracket(matches, names, edit, openBoard, locked, showSettings));
        }
    }

    /// <summary>
    /// Tab order is fixed. The round tab comes first, and only for round_robin format. Then comes
    /// one tab per group, sorted by name. Last comes at most one bracket tab.
    /// </summary>
    private static List<VolleyTab> BuildTabs(Tournament tournament, IReadOnlyList<Match> matches)
    {
        var tabs = new List<VolleyTab>();
        if (tournament.Format == "round_robin") tabs.Add(new VolleyTab("round", "Круговой этап", "matrix", null));
        // Distinct runs before the null check, so any number of group-stage matches without a
        // group name collapse into one null that is then skipped.
        foreach (string group in matches.Where(match => match.Stage == "group").Select(match => match.GroupName).Distinct().OrderBy(name => name))
            if (group is not null) tabs.Add(new VolleyTab("group:" + group, "Группа " + group, "matrix", group));

        // A tournament whose only bracket-like matches have the stage "places" does not get a
        // bracket tab from hasBracket alone.
        string[] bracketStages = ["playoff", "winners", "losers", "final", "reset"];
        bool hasBracket = matches.Any(match => bracketStages.Contains(match.Stage));
        // For elimination and group_playoff formats the tab appears even before any bracket match
        // exists, so Bracket can show its empty-state hint.
        if (tournament.Format is "single_elimination" or "double_elimination" || hasBracket || tournament.Format == "group_playoff")
        {
            string title = tournament.Format == "group_playoff" ? "Плейофф" : "Турнирная сетка";
            tabs.Add(new VolleyTab("bracket", title, "bracket", null));
        }
        return tabs;
    }


    /// <summary>
    /// The settings button is docked right and added before the tab bar. DockPanel lets its last
    /// child fill the remaining space, so this order keeps the button at the edge and the tabs on
    /// the left.
    /// </summary>
    private static UIElement HeaderBar(IReadOnlyList<VolleyTab> tabs, string selected, Action<string> choose, Action openSettings, bool showSettings)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        if (showSettings)
        {
            var settings = new Button { Content = "Настройки табло", Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8), FontWeight = FontWeights.Bold, Foreground = Ink, Background = Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            // The handler only invokes openSettings. It does not redraw the board.
            settings.Click += (_, _) => openSettings();
            settings.Template = OutlineTemplate();
            DockPanel.SetDock(settings, Dock.Right);
            dock.Children.Add(settings);
        }
        // Added last, so it takes whatever width the optional settings button leaves.
        dock.Children.Add(TabBar(tabs, selected, choose));
        return dock;
    }

    // Flat sports-bar navigation: every tab is one button inside a single pill.
    private static Border TabBar(IReadOnlyList<VolleyTab> tabs, string selected, Action<string> choose)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (VolleyTab tab in tabs)
        {
            // selected is the key Render already resolved against this list, so exactly one button
            // is drawn as active.
            bool active = tab.Key == selected;
            var button = new Button
            {
                Content = tab.Title, Margin = new Thickness(2), Padding = new Thickness(14, 8, 14, 8),
                FontWeight = FontWeights.Bold,
                Foreground = Brush(active ? "#0F172A" : "#64748B"),
                Background = active ? Brushes.White : Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
            };
            // foreach gives each iteration its own tab variable, so each button reports its own
            // key rather than the last one.
            button.Click += (_, _) => choose(tab.Key);
            // Without a border only background and padding are bound by the template, so
            // BorderThickness on the button has no visual effect.
            button.Template = FlatTemplate(8, withBorder: false);
            row.Children.Add(button);
        }
        // Left alignment makes the pill hug its buttons instead of stretching across the dock.
        return new Border { Background = Slate, CornerRadius = new CornerRadius(14), Padding = new Thickness(4), BorderBrush = Line, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Child = row };
    }

    /// <summary>
    /// Rows and opponent columns use the same teams order, so cell (i, i) is a team against itself.
    /// Points and place come from BracketBuilder.Standings keyed by TeamId. The totals columns come
    /// from Stats, computed only over this pool. Standings is expected to return a row for every
    /// team passed in, because each lookup below uses the indexer.
    /// </summary>
    private static UIElement Matrix(string sport, IReadOnlyList<Team> teams, IReadOnlyList<Match> matches,
        Dictionary<string, string> names, Action<Match, Dictionary<string, string>> edit)
    {
        // For volleyball this switches the totals column to sets plus balls and the ratio column
        // to two ratios. Other sports get a single total and a signed difference.
        bool sets = sport == "volleyball";
        var standings = BracketBuilder.Standings(sport, teams, matches).ToDictionary(row => row.TeamId);
        var stats = Stats(teams, matches);
        var grid = new Grid();
        // Seed, team, one column per opponent, then points, totals, ratio and place.
        int columns = 2 + teams.Count + 4;
        // Example with 4 teams: columns is 10. Index 0 is the seed (56), 1 the name (160), 2–5 the
        // opponents (64 each), 6 points (70), and 7–9 totals, ratio and place (96 each).
        for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(column == 0 ? 56 : column == 1 ? 160 : column == columns - 4 ? 70 : column >= columns - 3 ? 96 : 64) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Header(grid, 0, 0, "№"); Header(grid, 0, 1, "Команда");
        // Opponent headers number positions 1..N in the seed-sorted list. They are not the seeds
        // themselves, which appear in column 0.
        for (int index = 0; index < teams.Count; index++) Header(grid, 0, 2 + index, (index + 1).ToString());
        Header(grid, 0, columns - 4, "Очки");
        // The third-from-last column header depends on sport, matching the contents written to
        // that column per row.
        Header(grid, 0, columns - 3, sets ? "Мячи" : sport == "football" ? "Голы" : "Набрано");
        Header(grid, 0, columns - 2, sets ? "Соотн." : "Разница");
        Header(grid, 0, columns - 1, "Место");

        for (int row = 0; row < teams.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Team team = teams[row];
            // Grid row 0 is the header, so team row i sits on grid row i + 1.
            int line = row + 1;
            var summary = standings[team.Id];
            var sideStats = stats[team.Id];
            Cell(grid, line, 0, team.Seed.ToString(), Slate, Ink, false, null);
            var name = new TextBlock { Text = team.Name, FontWeight = FontWeights.SemiBold, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            var nameCell = Box(Slate, name);
            Grid.SetRow(nameCell, line); Grid.SetColumn(nameCell, 1); grid.Children.Add(nameCell);

            for (int column = 0; column < teams.Count; column++)
            {
                // The diagonal gets a sport icon instead of a score and never reacts to clicks.
                if (column == row) { Cell(grid, line, 2 + column, sport == "football" ? "⚽" : sport == "basketball" ? "🏀" : "🏐", Amber, Ink, false, null); continue; }
                Team opponent = teams[column];
                // Find accepts either orientation and returns the first match for the pair in list
                // order. If a pair played more than once, only that first match is shown.
                Match? match = Find(matches, team.Id, opponent.Id);
                // An unplayed pairing shows a dash. It is clickable only when a match for the pair
                // exists, so the editor opens only for real matches.
                if (match?.Score1 is null || match.Score2 is null)
                {
                    Cell(grid, line, 2 + column, "—", Amber, Brush("#92400E"), match is not null, match is not null ? (() => edit(match, names)) : null);
                    continue;
                }
                // Scores are read from the row team's side. If B was Team1 and won 3:1 against A,
                // row B shows 3:1 in green and row A shows 1:3 in red. Equal scores use the
                // neutral slate colours.
                int own = match.Team1Id == team.Id ? match.Score1.Value : match.Score2.Value;
                int opponentPoints = match.Team1Id == team.Id ? match.Score2.Value : match.Score1.Value;
                bool win = own > opponentPoints, draw = own == opponentPoints;
                Cell(grid, line, 2 + column, $"{own}:{opponentPoints}", draw ? Slate : win ? GreenSoft : RedSoft, draw ? Ink : win ? Green : RedInk, true, () => edit(match, names));
            }

            // Points and place come from Standings, not from Stats, so the ranking rules live in
            // BracketBuilder.
            Cell(grid, line, columns - 4, summary.Points.ToString(), GreenSoft, Green, false, null);
            // Volleyball shows sets on the first line and balls in parentheses on the second.
            // Other sports show the summed scores for and against.
            var setsText = new TextBlock { Text = sets ? $"{sideStats.SetsWon}:{sideStats.SetsLost}\n({sideStats.BallsWon}:{sideStats.BallsLost})" : $"{sideStats.SetsWon}:{sideStats.SetsLost}", TextAlignment = TextAlignment.Center, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center };
            var setsCell = Box(Brushes.White, setsText); Grid.SetRow(setsCell, line); Grid.SetColumn(setsCell, columns - 3); grid.Children.Add(setsCell);
            // For non-volleyball the format "+0;-0;0" turns 5 into "+5", -2 into "-2" and 0 into
            // "0".
            Cell(grid, line, columns - 2, sets ? Ratio(sideStats.SetsWon, sideStats.SetsLost) + "\n" + Ratio(sideStats.BallsWon, sideStats.BallsLost) : $"{sideStats.SetsWon - sideStats.SetsLost:+0;-0;0}", Slate, Ink, false, null);
            // Places 1, 2 and 3 each get their own ink. Any other place uses the normal text
            // colour.
            var placeBrush = summary.Place switch { 1 => Brush("#F59E0B"), 2 => Brush("#6B7280"), 3 => Brush("#B45309"), _ => Ink };
            Cell(grid, line, columns - 1, summary.Place.ToString(), Slate, placeBrush, false, null);
        }

        // Only horizontal scrolling is enabled, so a wide table scrolls sideways while its height
        // is left to the outer layout.
        var viewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        viewer.Content = new Border { BorderBrush = Green, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 4, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.White, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.08, Color = Color.FromRgb(22, 101, 52) }, Child = grid };
        return viewer;
    }

    /// <summary>
    /// Matches are grouped by RoundNumber in ascending order, one 360-px column per round with a
    /// 16-px spacer between columns, so round i lands in grid column 2i. Each column is headed by
    /// the RoundName of its lowest-numbered match. FitRoundColumns later resizes the round columns
    /// to the viewport.
    /// </summary>
    private static UIElement Cards(IReadOnlyList<Match> matches, Dictionary<string, string> names,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, bool locked, bool sets)
    {
        // GroupBy never yields an empty group, so ordered[0] always exists.
        var rounds = matches.GroupBy(match => match.RoundNumber).OrderBy(group => group.Key).ToList();
        var row = new Grid { Margin = new Thickness(0, 16, 0, 8) };
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int index = 0; index < rounds.Count; index++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            // Spacers only go between rounds: 3 rounds give 5 column definitions.
            if (index < rounds.Count - 1) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            var ordered = rounds[index].OrderBy(match => match.MatchNumber).ToList();
            var column = new StackPanel();
            column.Children.Add(new Border { Background = Chip, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10), Child = new TextBlock { Text = ordered[0].RoundName, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.ExtraBold, Foreground = Ink } });
            foreach (Match match in ordered)
            {
                // NaN width with Stretch discards any fixed width the card came with, so it fills
                // whatever width FitRoundColumns gives its column.
                var card = MatchCard(match, names, edit, openBoard, locked, sets); card.Width = double.NaN; card.HorizontalAlignment = HorizontalAlignment.Stretch; card.Margin = new Thickness(0, 0, 0, 12);
                column.Children.Add(card);
            }
            Grid.SetColumn(column, index * 2);
            row.Children.Add(column);
        }
        var viewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = row };
        // Columns split the real width of the viewport.
        Action fit = () => FitRoundColumns(viewer.ActualWidth, row, rounds.Count);
        // On Loaded the fit is queued through the dispatcher so it runs after layout has produced
        // a real ActualWidth. SizeChanged refits on every later resize.
        viewer.Loaded += (_, _) => viewer.Dispatcher.BeginInvoke(fit);
        viewer.SizeChanged += (_, _) => fit();
        return viewer;
    }

    /// <summary>Columns share the viewport evenly; below 280 px each they fall back to 320 px and the row scrolls.</summary>
    private static void FitRoundColumns(double available, Grid row, int count)
    {
        // A zero count, or a viewport under 100 px such as ActualWidth 0 before layout, leaves the
        // 360-px widths set when the columns were created.
        if (count == 0 || available < 100) return;
        const double gap = 16;
        // Example: 1000 px and 3 rounds gives an area of 968 and 322.67 px per column. With 4
        // rounds the area is 952 and 238 px per column, under 280, so each column becomes 320 and
        // the row scrolls.
        double area = available - (count - 1) * gap;
        bool tooWide = area / count < 280;
        double width = tooWide ? 320 : Math.Max(280, area / count);
        int index = 0;
        foreach (ColumnDefinition column in row.ColumnDefinitions)
        {
            // Even indices are round columns and odd ones are the 16-px spacers, which keep their
            // width.
            if (index % 2 == 0) column.Width = new GridLength(width);
            index++;
        }
    }

    // Browser-like bracket pane: rounds as columns, each under its round header.
    private static UIElement Bracket(IReadOnlyList<Match> matches, Dictionary<string, string> names,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, bool locked, bool sets)
    {
        // Double elimination: upper, lower and final sections stacked under their titles.
        if (matches.Any(match => match.Stage == "winners"))
            return WinnersBoard(matches, names, edit, openBoard, locked, sets);

        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Only this path passes emptyText, so an empty playoff shows the hint instead of a title
        // and an empty tree.
        scroller.Content = BracketColumns("Сетка", matches.Where(match => match.Stage == "playoff"),
            names, edit, openBoard, locked, sets, emptyText: "Плей-офф ещё не собран. Завершите матчи групп и нажмите «Собрать плей-офф».");
        return scroller;
    }

    /// <summary>
    /// The four sections are stacked in a fixed order. Because no emptyText is passed, a section
    /// with no remaining matches adds an empty panel with no title.
    /// </summary>
    private static UIElement WinnersBoard(IReadOnlyList<Match> matches, Dictionary<string, string> names,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, bool locked, bool sets)
    {
        var stack = new StackPanel();
        stack.Children.Add(BracketColumns("Верхняя сетка", matches.Where(match => match.Stage == "winners"), names, edit, openBoard, locked, sets));
        stack.Children.Add(BracketColumns("Нижняя сетка", matches.Where(match => match.Stage == "losers"), names, edit, openBoard, locked, sets));
        // Final and reset matches share one section and are split into columns by RoundNumber like
        // any other round.
        stack.Children.Add(BracketColumns("Финал", matches.Where(match => match.Stage is "final" or "reset"), names, edit, openBoard, locked, sets));
        stack.Children.Add(BracketColumns("Матчи за места", matches.Where(match => match.Stage == "places"), names, edit, openBoard, locked, sets));
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = stack };
        return scroller;
    }

    /// <summary>
    /// Filters the matches, groups them by RoundNumber, and lays out one 220-px column per round
    /// with 28-px gaps. Each column is a DockPanel with the round header on top and the body from
    /// SiteDialog.RoundBody filling the rest.
    /// </summary>
    private static UIElement BracketColumns(string title, IEnumerable<Match> source,
        Dictionary<string, string> names, Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard,
        bool locked, bool sets, string? emptyText = null)
    {
        var stack = new StackPanel();
        // A match that BracketBuilder.IsBye reports is dropped only when both team ids are null,
        // so a bye with a known team still shows. A reset match stays hidden until its Team1Id is
        // set.
        var rounds = source
            .Where(match => !BracketBuilder.IsBye(match) || match.Team1Id is not null || match.Team2Id is not null)
            .Where(match => match.Stage != "reset" || match.Team1Id is not null)
            .GroupBy(match => match.RoundNumber).OrderBy(group => group.Key).ToList();
        // When nothing survives the filters, only the optional hint is returned, without the
        // section title.
        if (rounds.Count == 0)
        {
            if (emptyText is not null) stack.Children.Add(new TextBlock { Text = emptyText, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#64748B"), Margin = new Thickness(0, 8, 0, 8) });
            return stack;
        }

        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(0, 8, 0, 8), Foreground = Ink });

        var tree = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        tree.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int index = 0; index < rounds.Count; index++)
        {
            tree.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            if (index < rounds.Count - 1) tree.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            // Ordering by MatchNumber fixes both the card order inside the column and which
            // RoundName the header shows.
            var ordered = rounds[index].OrderBy(match => match.MatchNumber).ToList();
            var items = ordered.Select(match => BracketCard(match, names, edit, openBoard, locked, sets)).Cast<UIElement>().ToList();
            var column = new DockPanel { LastChildFill = true };
            // Header box hugging its own text at the top.
            var round = new Border { Background = Chip, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10), Child = new TextBlock { Text = ordered.First().RoundName, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.ExtraBold, Foreground = Ink } };
            // The header must be docked to the top before the body is added. With LastChildFill
            // the body, added last, takes the remaining height.
            DockPanel.SetDock(round, Dock.Top);
            column.Children.Add(round);
            column.Children.Add(SiteDialog.RoundBody(items));
            // index * 2 skips the gap columns, matching the layout in Cards.
            Grid.SetColumn(column, index * 2);
            tree.Children.Add(column);
        }
        stack.Children.Add(tree);
        return stack;
    }

    /// <summary>
    /// A null teamId shows an italic placeholder: the bye label when bye is true, otherwise the
    /// waiting label. An id with no entry in names also shows the waiting label, but in normal
    /// style. The winner gets extra-bold text on a soft green background. Only a bottom border is
    /// drawn, so stacked rows share single dividers.
    /// </summary>
    private static Border PlayerRow(Dictionary<string, string> names, string? teamId, bool winner, string score, bool bye = false)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nameText = new TextBlock { Text = teamId is null ? (bye ? "Пропуск" : "Ожидается") : names.GetValueOrDefault(teamId, "Ожидается"), Margin = new Thickness(10, 8, 8, 8), FontStyle = teamId is null ? FontStyles.Italic : FontStyles.Normal, Foreground = teamId is null ? Brush("#94A3B8") : Ink, FontWeight = winner ? FontWeights.ExtraBold : FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var scoreText = new TextBlock { Text = score, Margin = new Thickness(0, 8, 10, 8), FontWeight = FontWeights.Bold, Foreground = Brush("#64748B") };
        Grid.SetColumn(scoreText, 1);
        row.Children.Add(nameText); row.Children.Add(scoreText);
        return new Border { Background = winner ? GreenSoft : Brushes.Transparent, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
    }

    /// <summary>
    /// Returns an empty string unless both scores and the team id are present. Any id other than
    /// Team1Id receives Score2.
    /// </summary>
    private static string ScoreOf(Match match, string? teamId) =>
        match.Score1 is null || match.Score2 is null || teamId is null ? "" : (teamId == match.Team1Id ? match.Score1.Value : match.Score2.Value).ToString();

    /// <summary>
    /// Uses the same fallback text as PlayerRow for a missing or unknown team, without the bye
    /// case.
    /// </summary>
    private static TextBlock TeamLabel(Dictionary<string, string> names, string? teamId) => new()
    {
        Text = teamId is null ? "Ожидается" : names.GetValueOrDefault(teamId, "Ожидается"),
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center
    };

    // Per-side sets and balls for the matrix totals.
    private sealed class SideStats { public int SetsWon { get; set; } public int SetsLost { get; set; } public int BallsWon { get; set; } public int BallsLost { get; set; } }

    /// <summary>
    /// Every team starts at zero, and a team that played nothing keeps zeros. A match is skipped if
    /// it lacks either score or either side, or involves a team outside the given list, so a group
    /// table ignores matches against outsiders. For non-volleyball sports SetsWon and SetsLost end
    /// up holding the summed scores.
    /// </summary>
    private static Dictionary<string, SideStats> Stats(IReadOnlyList<Team> teams, IReadOnlyList<Match> matches)
    {
        var sides = teams.ToDictionary(team => team.Id, _ => new SideStats());
        foreach (Match match in matches)
        {
            if (match.Score1 is null || match.Score2 is null || match.Team1Id is null || match.Team2Id is null || !sides.ContainsKey(match.Team1Id) || !sides.ContainsKey(match.Team2Id)) continue;
            // Both sides are mirrored. A 3:1 result adds 3 won and 1 lost to Team1, and 1 won and
            // 3 lost to Team2.
            sides[match.Team1Id].SetsWon += match.Score1.Value; sides[match.Team1Id].SetsLost += match.Score2.Value;
            sides[match.Team2Id].SetsWon += match.Score2.Value; sides[match.Team2Id].SetsLost += match.Score1.Value;
            IReadOnlyList<SetScore> parsed;
            try
            {
                parsed = VolleyballScore.Parse(match.SetsData);
            }
            catch (ArgumentException) { parsed = Array.Empty<SetScore>(); }
            // Home is credited to Team1 and Away to Team2, matching the orientation used for the
            // sets above.
            var balls = VolleyballScore.Balls(parsed);
            sides[match.Team1Id].BallsWon += balls.Home;
            sides[match.Team1Id].BallsLost += balls.Away;
            sides[match.Team2Id].BallsWon += balls.Away;
            sides[match.Team2Id].BallsLost += balls.Home;
        }
        return sides;
    }

    /// <summary>
    /// 7 won and 3 lost gives "2.33". With nothing lost the result is "∞" if anything was won, else
    /// "0.00". The format uses the current culture, so the decimal separator can be a comma.
    /// </summary>
    private static string Ratio(int won, int lost) => lost == 0 ? (won > 0 ? "∞" : "0.00") : ((double)won / lost).ToString("0.00");

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the predicate matches the pair in either order.
    /// </summary>
    private static Match? Find(IReadOnlyList<Match> matches, string left, string right) => matches.FirstOrDefault(match => match.Team1Id == left && match.Team2Id == right || match.Team1Id == right && match.Team2Id == left);

    private static void Header(Grid grid, int row, int column, string text) => Cell(grid, row, column, text, Green, Brushes.White, false, null);

    /// <summary>
    /// A click is wired only when clickable is true and click is non-null. MinHeight 52 keeps the
    /// rows even when a cell holds one line of text.
    /// </summary>
    private static void Cell(Grid grid, int row, int column, string text, Brush background, Brush foreground, bool clickable, Action? click)
    {
        var cell = Box(background, new TextBlock { Text = text, Foreground = foreground, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        cell.MinHeight = 52;
        if (clickable && click is not null) { cell.Cursor = System.Windows.Input.Cursors.Hand; cell.MouseLeftButtonUp += (_, _) => click(); }
        Grid.SetRow(cell, row); Grid.SetColumn(cell, column); grid.Children.Add(cell);
    }

    /// <summary>
    /// Every matrix cell gets its own 1-px border, giving the table its grid lines.
    /// </summary>
    private static Border Box(Brush background, UIElement child) => new() { Background = background, BorderBrush = Line, BorderThickness = new Thickness(1), Child = child };

    // A bare flat frame shows only its own background, never a focus rectangle.
    private static ControlTemplate OutlineTemplate()
    {
        // Background, border and padding come from the button through TemplateBinding, while the
        // corner radius is fixed at 12. The template defines no triggers, so the button's look
        // comes only from these properties.
        var frame = new FrameworkElementFactory(typeof(Border));
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        frame.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        frame.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        frame.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = frame };
    }

    /// <summary>
    /// Used with FlatTemplate without border, so only the dark fill and padding show. IsEnabled is
    /// left to the caller.
    /// </summary>
    private static Button ScoreButton(string text, bool enabled) => new()
    {
        Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 7, 12, 7),
        MinHeight = 34, Background = EditInk, Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold,
        Cursor = System.Windows.Input.Cursors.Hand, IsEnabled = enabled, Template = FlatTemplate(10)
    };

    /// <summary>
    /// withBorder is set here, so the light border brush and 1-px thickness given on the button are
    /// drawn by the template.
    /// </summary>
    private static Button BoardButton(bool enabled) => new()
    {
        Content = "Табло", Padding = new Thickness(12, 7, 12, 7), MinHeight = 34,
        Background = BoardSoft, Foreground = BoardInk, BorderBrush = Brush("#DBEAFE"), BorderThickness = new Thickness(1), FontWeight = FontWeights.Bold,
        Cursor = System.Windows.Input.Cursors.Hand, IsEnabled = enabled, Template = FlatTemplate(10, withBorder: true)
    };

    // Plain flat control: only its own background, no focus rectangle.
    private static ControlTemplate FlatTemplate(double radius = 8, bool withBorder = false)
    {
        // Each Binding targets the TemplatedParent, so the Border follows the button's current
        // Background and Padding. Border brush and thickness are bound only when withBorder is
        // true, and otherwise stay unset on the frame.
        var frame = new FrameworkElementFactory(typeof(Border));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        frame.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        if (withBorder)
        {
            frame.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            frame.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        }
        frame.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        frame.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = frame };
    }

    /// <summary>
    /// ColorConverter parses strings such as "#RRGGBB". A string it cannot parse throws a
    /// FormatException. Each call creates a new brush, so inline calls like those in TabBar
    /// allocate one brush per element.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
