/*
 * Runs a modal WPF scoreboard for one volleyball match and builds its whole interface in code. The
 * constructor loads a VolleyballBoardState from the match's stored board and sets data, then
 * applies the tournament's board settings. Buttons, hotkeys and small dialogs all change that one
 * state object through VolleyballBoardRules, mostly via Run, which repaints through Refresh and
 * opens a break countdown when a set has just finished. The left and right panels are screen
 * positions; VisualSide and PaintSide map them to team 1 (home) or 2 (away) through the Swapped
 * flag. Closing stores the board JSON, while SaveScore writes the finished score to the bracket
 * and makes Show return true; locked mode disables every editing path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using BelriBex.Core;

namespace BelriBex;

/// <summary>Табло для трансляции волейбольного матча.</summary>
internal sealed class VolleyballScoreboardWindow : Window
{
    private readonly TournamentStore _store;
    private readonly Match _match;
    private Team _home;
    private Team _away;
    /// <summary>
    /// The one mutable board model that every handler reads and changes. Closing stores it, and so
    /// does a successful SaveScore.
    /// </summary>
    private readonly VolleyballBoardState _state;
    /// <summary>
    /// When set, every control that edits the board is disabled, and each editing entry point
    /// returns early as well.
    /// </summary>
    private readonly bool _locked;
    /// <summary>
    /// Match stopwatch. Each tick adds one second to _state.ElapsedSeconds, so the elapsed time is
    /// saved along with the board.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// A second, separate one-second timer. It drives the timeout and set-break overlay without
    /// touching the match clock.
    /// </summary>
    private readonly DispatcherTimer _countdown;
    /// <summary>
    /// Set while code assigns _bestOf.SelectedIndex, so that BestOf_Changed can ignore selection
    /// changes that did not come from the user.
    /// </summary>
    private bool _refreshing;
    private bool _clockRunning;
    /// <summary>
    /// Becomes true after the first successful SaveScore and is never cleared again. Show returns
    /// this value.
    /// </summary>
    private bool _savedScore;
    private int _countdownLeft;
    /// <summary>
    /// The overlay caption of the running countdown. TickCountdown reuses it for the "... окончен"
    /// banner when time runs out.
    /// </summary>
    private string _countdownKind = "";
    private readonly ComboBox _bestOf;
    private readonly TextBlock _sets;
    private readonly TextBlock _label;
    private readonly TextBlock _history;
    private readonly TextBlock _banner;
    private readonly TextBlock _clock;
    private readonly Border _timeoutOverlay;
    private readonly TextBlock _timeoutLabel;
    private readonly TextBlock _timeoutSec;
    private readonly Button _clockToggle;
    private readonly SidePanel _left;
    private readonly SidePanel _right;
    private readonly Border _rostersHost;
    private readonly TextBlock _rosterCaption;
    private readonly StackPanel _rosterLeft;
    private readonly StackPanel _rosterRight;
    /// <summary>
    /// Assigned in BottomBar. Refresh shows or hides it according to _state.ShowTimer.
    /// </summary>
    private UIElement? _clockBox;

    private VolleyballScoreboardWindow(TournamentStore store, Tournament tournament, Match match, bool locked)
    {
        _store = store;
        _match = match;
        _locked = locked;
        // First throws if the tournament has no team with the match's id, so a window is never
        // built with a missing team.
        _home = tournament.Teams.First(team => team.Id == match.Team1Id);
        _away = tournament.Teams.First(team => team.Id == match.Team2Id);
        _state = VolleyballBoardRules.Load(match.BoardState, match.SetsData);
        VolleyballBoardRules.ApplySettings(_state, tournament.BoardSettings, true);

        Title = "Табло";
        Width = 1100;
        Height = 760;
        MinWidth = 900;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new LinearGradientBrush(
            Color.FromRgb(0x10, 0x23, 0x3d), Color.FromRgb(0x07, 0x11, 0x1f),
            new Point(0.5, 0), new Point(0.5, 1));
        FontFamily = new FontFamily("Segoe UI");

        // DispatcherTimer ticks on the UI thread, so the tick handlers can change _state and the
        // controls without marshalling.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => { _state.ElapsedSeconds++; PaintClock(); };
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => TickCountdown();
        _bestOf = new ComboBox { Width = 140, Margin = new Thickness(8, 0, 0, 0) };
        _sets = new TextBlock
        {
            FontSize = 28, FontWeight = FontWeights.Black,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center
        };
        _label = new TextBlock
        {
            Foreground = Brush("#CBD5E1"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        _history = new TextBlock
        {
            Foreground = Brush("#94A3B8"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        _banner = new TextBlock
        {
            Foreground = Brush("#FDE68A"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        _clock = new TextBlock
        {
            Text = "00:00", FontSize = 28, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center
        };

        // The slot number given to SidePanel only picks the colours of Points and Plus. PaintSide
        // decides on every Refresh which team the panel shows.
        _left = new SidePanel(1);
        _right = new SidePanel(2);
        _clockToggle = DarkButton("Старт", Brush("#1D4ED8"));

        _rostersHost = new Border();
        _rosterCaption = new TextBlock
        {
            Text = "Стартовый состав · партия 1",
            Foreground = Brush("#94A3B8"),
            FontSize = 12, FontWeight = FontWeights.ExtraBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        _rosterLeft = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        _rosterRight = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };

        _timeoutLabel = new TextBlock
        {
            Foreground = Brush("#94A3B8"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _timeoutSec = new TextBlock
        {
            FontSize = 72, FontWeight = FontWeights.Black,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center
        };
        Button closeOverlay = DarkButton("Закрыть", Brush("#334155"));
        closeOverlay.Margin = new Thickness(0, 12, 0, 0);
        closeOverlay.HorizontalAlignment = HorizontalAlignment.Center;
        closeOverlay.Click += (_, _) => StopCountdown();
        var overlayCard = new StackPanel();
        overlayCard.Children.Add(_timeoutLabel);
        overlayCard.Children.Add(_timeoutSec);
        overlayCard.Children.Add(closeOverlay);
        _timeoutOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(210, 0x0B, 0x12, 0x20)),
            Visibility = Visibility.Collapsed,
            Child = new Border
            {
                Background = Brush("#111827"),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(28),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Child = overlayCard
            }
        };

        // Six rows: top bar, set score, starting lineups, the two team panels (which take the
        // remaining height), the banner, and the bottom bar.
        var content = new Grid { Margin = new Thickness(18) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // topbar
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // score/label/history
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // caption + two rosters
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // sides
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // banner
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons

        content.Children.Add(TopBar());

        var score = new StackPanel { Margin = new Thickness(0, 12, 0, 4) };
        score.Children.Add(_sets);
        score.Children.Add(_label);
        score.Children.Add(_history);
        Grid.SetRow(score, 1);
        content.Children.Add(score);

        var rosters = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        rosters.ColumnDefinitions.Add(new ColumnDefinition());
        rosters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        rosters.ColumnDefinitions.Add(new ColumnDefinition());
        rosters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rosters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumnSpan(_rosterCaption, 3);
        rosters.Children.Add(_rosterCaption);
        _rosterLeft.HorizontalAlignment = HorizontalAlignment.Left;
        _rosterRight.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetRow(_rosterLeft, 1);
        Grid.SetRow(_rosterRight, 1);
        Grid.SetColumn(_rosterRight, 2);
        rosters.Children.Add(_rosterLeft);
        rosters.Children.Add(_rosterRight);
        _rostersHost.Child = rosters;
        // Caps the lineup tables so that the star-sized row of team panels below keeps most of the
        // height.
        _rostersHost.MaxHeight = 220;
        Grid.SetRow(_rostersHost, 2);
        content.Children.Add(_rostersHost);

        var rostersBox = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        rostersBox.ColumnDefinitions.Add(new ColumnDefinition());
        rostersBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        rostersBox.ColumnDefinitions.Add(new ColumnDefinition());
        rostersBox.Children.Add(_left.Root);
        rostersBox.Children.Add(_right.Root);
        Grid.SetColumn(_right.Root, 2);
        Grid.SetRow(rostersBox, 3);
        content.Children.Add(rostersBox);

        Grid.SetRow(_banner, 4);
        content.Children.Add(_banner);

        var buttons = BottomBar();
        Grid.SetRow(buttons, 5);
        content.Children.Add(buttons);
        // The overlay is added after the content so it draws on top. Its Border has a background,
        // which makes it take mouse clicks, so the board cannot be clicked while a countdown is
        // shown.
        var host = new Grid();
        host.Children.Add(content);
        host.Children.Add(_timeoutOverlay);
        Content = host;
        PreviewKeyDown += Window_PreviewKeyDown;

        _bestOf.Items.Add(new ComboBoxItem { Content = "до 3 партий", Tag = 3 });
        _bestOf.Items.Add(new ComboBoxItem { Content = "до 5 партий", Tag = 5 });
        // Index 0 is best-of-3 and index 1 is best-of-5. Any stored value other than 3 shows as
        // best-of-5. The selection is set before SelectionChanged is subscribed, so this first
        // assignment does not run BestOf_Changed.
        _bestOf.SelectedIndex = _state.BestOf == 3 ? 0 : 1;
        _bestOf.SelectionChanged += BestOf_Changed;
        Wire(_left);
        Wire(_right);
        // Stops both timers and stores the in-progress board unless the window is locked. The
        // bracket score changes only through SaveScore.
        Closing += (_, _) =>
        {
            _timer.Stop();
            _countdown.Stop();
            if (!_locked) _store.SaveBoard(_match.Id, VolleyballBoardRules.ToJson(_state));
        };
        // First paint from the loaded state. It needs the controls from TopBar and BottomBar to
        // exist already, so it runs at the end of the constructor.
        Refresh();
    }

    /// <summary>
    /// Blocks until the window closes. The caller gets true if the score was written to the bracket
    /// at least once during the session.
    /// </summary>
    public static bool Show(Window owner, TournamentStore store, Tournament tournament, Match match, bool locked)
    {
        var window = new VolleyballScoreboardWindow(store, tournament, match, locked) { Owner = owner };
        window.ShowDialog();
        return window._savedScore;
    }

    private UIElement TopBar()
    {
        // The close button docks left and the actions dock right. The title TextBlock is added
        // last, so it fills the centre through DockPanel's last-child fill.
        var bar = new DockPanel();
        Button close = DarkButton("Закрыть", Brush("#334155"));
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Left);
        bar.Children.Add(close);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Swapping only changes how the board is drawn, so it toggles the flag and repaints
        // without going through Run.
        actions.Children.Add(Action("Поменять стороны", () => { _state.Swapped = !_state.Swapped; Refresh(); }));
        actions.Children.Add(Action("Отменить тайм-аут", () => Run(() => VolleyballBoardRules.UndoTimeout(_state))));
        actions.Children.Add(Action("Отменить замену", () => Run(() => VolleyballBoardRules.UndoSub(_state))));
        actions.Children.Add(Action("Стартовый состав", OpenLineup));
        actions.Children.Add(_bestOf);
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);

        bar.Children.Add(new TextBlock
        {
            Text = "Табло", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
            FontSize = 16, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return bar;
    }

    private UIElement BottomBar()
    {
        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

        var clockBox = new StackPanel { Width = 180 };
        clockBox.Children.Add(_clock);
        var clockRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Start and pause are shared with the timer hotkey through ToggleTimer, which keeps the
        // button caption and _clockRunning in step.
        _clockToggle.Click += (_, _) => ToggleTimer();
        Button clockReset = DarkButton("Сброс", Brush("#334155"));
        clockReset.Margin = new Thickness(8, 0, 0, 0);
        // Stops and clears the stopwatch and sets the toggle caption back to "Старт", so the next
        // press starts counting from 00:00.
        clockReset.Click += (_, _) =>
        {
            _clockRunning = false;
            _timer.Stop();
            _clockToggle.Content = "Старт";
            _state.ElapsedSeconds = 0;
            PaintClock();
        };
        clockRow.Children.Add(_clockToggle);
        clockRow.Children.Add(clockReset);
        clockBox.Children.Add(clockRow);
        DockPanel.SetDock(clockBox, Dock.Left);
        _clockBox = clockBox;
        bar.Children.Add(clockBox);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(Action("Новая партия", () => Run(() => VolleyballBoardRules.NewSet(_state))));
        Button save = DarkButton("Сохранить", Brush("#15803D"));
        save.Margin = new Thickness(8, 0, 0, 0);
        save.Click += (_, _) => SaveScore();
        actions.Children.Add(save);
        Button reset = DarkButton("Сброс матча", Brush("#991B1B"));
        reset.Margin = new Thickness(8, 0, 0, 0);
        // Resets only the board state after confirmation. The stopwatch is stopped as well, and
        // the banner reminds the user that the bracket score changes only after saving.
        reset.Click += (_, _) =>
        {
            if (_locked) return;
            if (MessageBox.Show(this, "Сбросить матч на табло?", "Физра — турниры", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _timer.Stop();
                _clockRunning = false;
                _clockToggle.Content = "Старт";
                VolleyballBoardRules.Reset(_state);
                Banner("Табло сброшено. Счёт в сетке изменится после «Сохранить».");
                Refresh();
            }
        };
        actions.Children.Add(reset);
        bar.Children.Add(actions);
        // Locked mode disables every control that writes to the board or to the store; the close
        // button stays enabled.
        if (_locked)
        {
            _clockToggle.IsEnabled = false;
            clockReset.IsEnabled = false;
            save.IsEnabled = false;
            reset.IsEnabled = false;
            _bestOf.IsEnabled = false;
        }
        return bar;
    }

    /// <summary>
    /// VisualSide is called inside each handler at click time, not at wiring time, so after a swap
    /// the same physical panel acts for the other team.
    /// </summary>
    private void Wire(SidePanel side)
    {
        // Setting the server calls the rules directly and repaints, without going through Run, so
        // the banner is not cleared and no break check happens.
        side.Serve.Click += (_, _) => { if (_locked) return; VolleyballBoardRules.SetServer(_state, VisualSide(side)); Refresh(); };
        side.Plus.Click += (_, _) => Run(() => VolleyballBoardRules.AddPoint(_state, VisualSide(side)));
        side.Minus.Click += (_, _) => Run(() => VolleyballBoardRules.RemovePoint(_state, VisualSide(side)));
        side.Timeout.Click += (_, _) => TriggerTimeout(side);
        side.Sub.Click += (_, _) => Substitute(VisualSide(side));
        if (_locked) { side.Serve.IsEnabled = false; side.Plus.IsEnabled = false; side.Minus.IsEnabled = false; side.Timeout.IsEnabled = false; side.Sub.IsEnabled = false; }
    }

    /// <summary>
    /// Maps a screen panel to a team side. Without a swap, the left panel gives 1 and the right
    /// panel gives 2. With Swapped set, the left panel gives 2 and the right panel gives 1.
    /// </summary>
    private int VisualSide(SidePanel panel) => (_state.Swapped ? panel == _left : panel != _left) ? 2 : 1;

    /// <summary>
    /// The common path for board changes. It does nothing when locked. It runs the rule, clears the
    /// banner and repaints, and an ArgumentException from a rule becomes the banner text instead of
    /// an error dialog.
    /// </summary>
    private void Run(Action action)
    {
        if (_locked) return;
        try
        {
            // The finished-set count is taken before the action so that a newly completed set can
            // be detected. Example: the count goes from 1 to 2 after AddPoint in a best-of-5
            // match; the match is not over, so the "Перерыв" countdown of SetBreakSec starts.
            int before = _state.Finished.Count;
            action();
            Banner("");
            Refresh();
            // Между партиями — перерыв по настройке. После последней партии матча перерыв не нужен.
            if (_state.Finished.Count > before && !VolleyballBoardRules.MatchOver(_state))
                StartCountdown("Перерыв", _state.SetBreakSec);
        }
        catch (ArgumentException error)
        {
            Banner(error.Message);
        }
    }

    private void StartCountdown(string label, int seconds)
    {
        // Zero or a negative setting turns the overlay off, so no countdown is shown.
        if (seconds <= 0) return;
        _countdownKind = label; _countdownLeft = seconds;
        _timeoutLabel.Text = label;
        _timeoutSec.Text = seconds.ToString();
        _timeoutOverlay.Visibility = Visibility.Visible;
        // Stopping before starting restarts the tick interval, so a new countdown replaces a
        // running one and gets a full first second.
        _countdown.Stop(); _countdown.Start();
    }

    /// <summary>
    /// Example with 30 seconds: the overlay shows 30, then 29 down to 1. The thirtieth tick reaches
    /// 0, closes the overlay and posts "&lt;label&gt; окончен".
    /// </summary>
    private void TickCountdown()
    {
        _countdownLeft--;
        if (_countdownLeft <= 0)
        {
            StopCountdown();
            Banner(_countdownKind + " окончен");
            return;
        }
        _timeoutSec.Text = _countdownLeft.ToString();
    }

    /// <summary>
    /// Closing the overlay early, with its button or Escape, posts no banner.
    /// </summary>
    private void StopCountdown()
    {
        _countdown.Stop();
        _timeoutOverlay.Visibility = Visibility.Collapsed;
    }

    private void BestOf_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes made under _refreshing and items whose Tag is not an int.
        if (_refreshing || _bestOf.SelectedItem is not ComboBoxItem item || item.Tag is not int best) return;
        try
        {
            VolleyballBoardRules.UseBestOf(_state, best);
            Banner("");
            Refresh();
        }
        catch (ArgumentException error)
        {
            Banner(error.Message);
            // When the rules reject the new length, the combo goes back to the state's current
            // value. The guard keeps this reset from calling the handler again.
            _refreshing = true;
            _bestOf.SelectedIndex = _state.BestOf == 3 ? 0 : 1;
            _refreshing = false;
        }
    }

    /// <summary>
    /// The order matters: the completed sets are read, the match must be over, and the sets are
    /// validated before anything is stored. The value passed to Validate and SaveVolleyball comes
    /// from WinsNeeded, not directly from BestOf.
    /// </summary>
    private void SaveScore()
    {
        if (_locked) return;
        try
        {
            IReadOnlyList<SetScore> sets = VolleyballBoardRules.CompletedSets(_state);
            if (!VolleyballBoardRules.MatchOver(_state)) throw new ArgumentException("Матч ещё не закончен");
            int best = VolleyballBoardRules.WinsNeeded(_state);
            VolleyballScore.Validate(sets, best);
            _store.SaveVolleyball(_match.Id, VolleyballScore.Format(sets), best);
            // The board is stored right after the bracket score, so both agree. _savedScore is set
            // only after both calls return.
            _store.SaveBoard(_match.Id, VolleyballBoardRules.ToJson(_state));
            _savedScore = true;
            Banner("Счёт записан в сетку");
        }
        catch (ArgumentException error)
        {
            Banner(error.Message);
        }
    }

    /// <summary>
    /// First asks which team, then requires at least six roster players, because the lineup dialog
    /// needs six zone picks.
    /// </summary>
    private void OpenLineup()
    {
        if (_locked) return;
        int? side = AskSide();
        if (side == null) return;
        Team team = side == 1 ? _home : _away;
        if (team.Roster.Players.Count < 6)
        {
            Banner("В составе «" + team.Name + "» меньше 6 игроков. Откройте «Составы».");
            return;
        }
        List<string> current = side == 1 ? _state.HomeLineup : _state.AwayLineup;
        // The dialog starts from the current lineup. A cancelled dialog leaves the state
        // untouched, and the accepted list still goes through Run, so a rule error shows in the
        // banner.
        IReadOnlyList<string>? picked = AskLineup(team, current);
        if (picked == null) return;
        Run(() => VolleyballBoardRules.SetLineup(_state, side.Value, picked));
    }

    /// <summary>
    /// Players are picked only when the team has a full six-player lineup. Otherwise the
    /// substitution is counted with null numbers.
    /// </summary>
    private void Substitute(int side)
    {
        if (_locked) return;
        Team team = side == 1 ? _home : _away;
        List<string> lineup = side == 1 ? _state.HomeLineup : _state.AwayLineup;
        if (lineup.Count == 6)
        {
            var chosen = AskSub(team, lineup);
            if (chosen == null) return;
            Run(() => VolleyballBoardRules.Substitute(_state, side, chosen.Value.Court, chosen.Value.Bench));
            return;
        }
        // Состав не задан: замена считается без выбора игроков.
        Run(() => VolleyballBoardRules.Substitute(_state, side, null, null));
    }

    /// <summary>
    /// Returns 1 for home, 2 for away, or null if the dialog is closed without pressing a team
    /// button.
    /// </summary>
    private int? AskSide()
    {
        Window dialog = Dialog("Стартовый состав", 360, 180);
        Button home = DarkButton(_home.Name, Brush("#1D4ED8"));
        Button away = DarkButton(_away.Name, Brush("#B45309"));
        home.Margin = new Thickness(0, 16, 8, 0);
        away.Margin = new Thickness(8, 16, 0, 0);
        int? chosen = null;
        home.Click += (_, _) => { chosen = 1; dialog.DialogResult = true; };
        away.Click += (_, _) => { chosen = 2; dialog.DialogResult = true; };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(home);
        row.Children.Add(away);
        DialogBody(dialog).Children.Add(row);
        dialog.ShowDialog();
        return chosen;
    }

    /// <summary>
    /// Builds six combo boxes for zones 1 to 6. Each lists the whole roster with the player's
    /// number as the Tag. The current lineup preselects an entry by case-insensitive number match.
    /// </summary>
    private IReadOnlyList<string>? AskLineup(Team team, IReadOnlyList<string> current)
    {
        Window dialog = Dialog($"Стартовый состав · {team.Name}", 460, 640);
        var boxes = new ComboBox[6];
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        for (int index = 0; index < 6; index++)
        {
            var box = new ComboBox { Margin = new Thickness(0, 0, 0, 8), MinHeight = 42 };
            foreach (RosterPlayer player in team.Roster.Players)
                box.Items.Add(new ComboBoxItem { Content = PlayerLabel(player), Tag = player.Number });
            if (index < current.Count)
                box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
                    string.Equals(item.Tag as string, current[index], StringComparison.OrdinalIgnoreCase));
            boxes[index] = box;
            panel.Children.Add(new TextBlock { Text = $"Зона {index + 1}", Foreground = Brush("#64748B") });
            panel.Children.Add(box);
        }
        var save = new Button { Content = "Сохранить", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        IReadOnlyList<string>? result = null;
        save.Click += (_, _) =>
        {
            // An unselected box gives an empty number, so the lineup list always has six entries
            // and validation decides whether they are acceptable.
            List<string> numbers = boxes.Select(box => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "").ToList();
            try
            {
                // Validates against a new VolleyballBoardState, so a bad lineup never reaches the
                // real state. On error the dialog stays open for correction.
                VolleyballBoardRules.SetLineup(new VolleyballBoardState(), 1, numbers);
                result = numbers;
                dialog.DialogResult = true;
            }
            catch (ArgumentException error)
            {
                MessageBox.Show(dialog, error.Message, "Физра — турниры", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        panel.Children.Add(save);
        DialogBody(dialog).Children.Add(panel);
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>Замена: кого выводят с площадки и кого выпускают на его место.</summary>
    private (string Court, string Bench)? AskSub(Team team, IReadOnlyList<string> lineup)
    {
        Window dialog = Dialog($"Замена · {team.Name}", 520, 360);
        var court = new ListBox { Height = 180, Margin = new Thickness(0, 8, 8, 0) };
        var bench = new ListBox { Height = 180, Margin = new Thickness(8, 8, 0, 0) };
        foreach (string number in lineup)
            court.Items.Add(new Pick(number, PlayerText(team, number)));
        foreach (RosterPlayer player in team.Roster.Players)
            if (!lineup.Any(number => string.Equals(number, player.Number, StringComparison.OrdinalIgnoreCase)))
                bench.Items.Add(new Pick(player.Number, PlayerLabel(player)));

        // With no DisplayMemberPath set, the ListBox displays each Pick through its ToString,
        // which returns the label.
        court.DisplayMemberPath = null;
        var table = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.Children.Add(court);
        Grid.SetColumn(bench, 1);
        table.Children.Add(bench);

        (string Court, string Bench)? result = null;
        var button = new Button { Content = "Заменить", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        button.Click += (_, _) =>
        {
            if (court.SelectedItem is not Pick off || bench.SelectedItem is not Pick on)
            {
                MessageBox.Show(dialog, "Выберите, кого меняют и кто выходит.", "Физра — турниры", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            result = (off.Number, on.Number);
            dialog.DialogResult = true;
        };
        StackPanel body = DialogBody(dialog);
        body.Children.Add(new TextBlock { Text = "На площадке слева, запасные справа.", Foreground = Brush("#64748B"), Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(table);
        body.Children.Add(button);
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Builds a dialog shell from the SiteDialog helpers and puts a scrollable body inside it. The
    /// body is stored in Tag so callers can fill it through DialogBody.
    /// </summary>
    private Window Dialog(string title, double width, double height)
    {
        Window window = SiteDialog.Shell(this, title, width >= 600, false);
        window.MinWidth = window.Width = width;
        window.Height = height;
        window.SizeToContent = SizeToContent.Manual;
        Border card = SiteDialog.Card();
        DockPanel frame = new();
        frame.Children.Add(SiteDialog.Head(title));
        StackPanel body = new() { Margin = new Thickness(18) };
        frame.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        card.Child = frame;
        window.Content = SiteDialog.Shade(card);
        SiteDialog.WireEscape(window);
        window.Tag = body;
        return window;
    }

    /// <summary>
    /// The cast expects a window created by Dialog, whose Tag holds the body panel.
    /// </summary>
    private static StackPanel DialogBody(Window dialog) => (StackPanel)dialog.Tag;

    /// <summary>
    /// Repaints everything from _state. Every change path calls it, so any control text changed
    /// elsewhere is overwritten here. Example history: two finished sets show as "25:20   23:25".
    /// </summary>
    private void Refresh()
    {
        (int home, int away) = VolleyballScore.Count(_state.Finished);
        _sets.Text = $"{home} : {away}";
        _label.Text = VolleyballBoardRules.SetLabel(_state);
        _history.Text = _state.Finished.Count == 0 ? "" : string.Join("   ", _state.Finished.Select(set => $"{set.Home}:{set.Away}"));
        PaintClock();
        PaintSide(_left, 1);
        PaintSide(_right, 2);
        if (_clockBox != null) _clockBox.Visibility = _state.ShowTimer ? Visibility.Visible : Visibility.Collapsed;
        _rostersHost.Visibility = _state.ShowLineup ? Visibility.Visible : Visibility.Collapsed;
        // The caption shows the set in progress, one past the finished count. After two finished
        // sets it reads "партия 3".
        _rosterCaption.Text = $"Стартовый состав · партия {_state.Finished.Count + 1}";
        // With Swapped set, the left table shows the away lineup, which matches the team panels
        // below it.
        PaintRoster(_rosterLeft, _state.Swapped ? 2 : 1);
        PaintRoster(_rosterRight, _state.Swapped ? 1 : 2);
        _refreshing = true;
        _bestOf.SelectedIndex = _state.BestOf == 3 ? 0 : 1;
        _refreshing = false;
        // In locked mode this runs on every repaint, so the read-only notice stays in place of any
        // other banner.
        if (_locked) Banner("Турнир в архиве. Табло только для просмотра.");
    }

    /// <summary>Таблица стартового состава команды: зона, номер и игрок.</summary>
    private void PaintRoster(StackPanel host, int side)
    {
        // The table is rebuilt from scratch each time. It always has six zone rows, with "·" for
        // an empty number and "—" for a number not on the roster.
        host.Children.Clear();
        Team team = side == 1 ? _home : _away;
        List<string> lineup = side == 1 ? _state.HomeLineup : _state.AwayLineup;
        Grid table = new();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddRosterCell(table, 0, 0, "Зона", header: true);
        AddRosterCell(table, 0, 1, "№", header: true);
        AddRosterCell(table, 0, 2, "Игрок", header: true);
        for (int zone = 0; zone < 6; zone++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            string number = zone < lineup.Count ? lineup[zone] : "";
            RosterPlayer? player = team.Roster.Players.FirstOrDefault(item => string.Equals(item.Number, number, StringComparison.OrdinalIgnoreCase));
            // Zone 1 (index 0) of the serving team is highlighted as the server.
            bool serving = _state.Server == side && zone == 0;
            bool captain = player?.Captain == true;
            AddRosterCell(table, zone + 1, 0, (zone + 1).ToString(), serving, captain);
            AddRosterCell(table, zone + 1, 1, string.IsNullOrWhiteSpace(number) ? "·" : number, serving, captain);
            AddRosterCell(table, zone + 1, 2, player == null ? "—" : PlayerName(player), serving, captain);
        }
        host.Children.Add(table);
    }

    private static void AddRosterCell(Grid table, int row, int column, string text,
        bool serving = false, bool captain = false, bool header = false)
    {
        // Highlight precedence: header, then serving, then captain, then plain. A serving captain
        // gets the serving colours.
        Brush background = header ? Brush("#1F2937") : serving
            ? new SolidColorBrush(Color.FromArgb(46, 250, 204, 21))
            : captain ? new SolidColorBrush(Color.FromArgb(40, 56, 189, 248))
            : Brushes.Transparent;
        Brush foreground = header ? Brush("#94A3B8") : serving ? Brush("#FEF3C7") : captain ? Brush("#E0F2FE") : Brush("#E2E8F0");
        Border cell = new() { Background = background, BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1) };
        cell.Padding = new Thickness(column == 2 ? 8 : 4, 3, column == 2 ? 8 : 4, 3);
        cell.Child = new TextBlock
        {
            Text = text, Foreground = foreground, FontSize = header ? 11 : 12,
            FontWeight = FontWeights.Bold, HorizontalAlignment = column == 2 ? HorizontalAlignment.Left : HorizontalAlignment.Center
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        table.Children.Add(cell);
    }

    /// <summary>Фамилия и имя как в табло, капитан помечен буквой «К».</summary>
    private string PlayerName(RosterPlayer player)
    {
        // Empty name parts are dropped, so a player with only a last name gets no stray space.
        string name = string.Join(" ", new[] { player.LastName, player.FirstName }.Where(part => part.Length > 0));
        return player.Captain ? name + " К" : name;
    }

    private void PaintSide(SidePanel panel, int visualSlot)
    {
        // Same mapping as VisualSide. Slot 1 shows team 2 when Swapped is set.
        int side = visualSlot == 1 ? (_state.Swapped ? 2 : 1) : (_state.Swapped ? 1 : 2);
        Team team = side == 1 ? _home : _away;
        int points = side == 1 ? _state.HomePoints : _state.AwayPoints;
        int timeouts = side == 1 ? _state.HomeTimeouts : _state.AwayTimeouts;
        int subs = side == 1 ? _state.HomeSubs : _state.AwaySubs;
        panel.Name.Text = team.Name;
        panel.Points.Text = points.ToString();
        panel.Serve.Content = _state.Server == side ? "Подача" : "Приём";
        panel.Serve.Background = _state.Server == side ? Brush("#FACC15") : Brushes.Transparent;
        panel.Serve.Foreground = _state.Server == side ? Brush("#422006") : Brush("#64748B");
        panel.Timeout.Content = $"Тайм-аут {timeouts}";
        panel.Sub.Content = $"Замена {subs}";
        panel.Root.BorderBrush = _state.Server == side ? new SolidColorBrush(Color.FromArgb(180, 250, 204, 21)) : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
        panel.Root.Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255));
        // The +1 colour follows the team, while the Points colour set in SidePanel stays with the
        // screen slot. After a swap the two colours on one panel come from different teams.
        panel.Plus.Background = Brush(side == 1 ? "#0284C7" : "#EA580C");
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Hotkeys are ignored when locked, while typing in a text field, and while the countdown
        // overlay is up. In that case Escape only closes the overlay.
        if (_locked || e.OriginalSource is TextBox or PasswordBox ||
            _timeoutOverlay.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape && _timeoutOverlay.Visibility == Visibility.Visible)
            {
                StopCountdown();
                e.Handled = true;
            }
            return;
        }
        // Alt combinations and F10 arrive as Key.System, so the real key is read from SystemKey.
        string? code = e.Key == Key.System ? KeyCode(e.SystemKey) : KeyCode(e.Key);
        VolleyballBoardHotkeys keys = _state.Hotkeys;
        // Checks run in a fixed order and the first match wins. If two actions share a key, only
        // the earlier one runs. This is a preview event on the window, so it runs before the
        // focused control handles the key.
        if (MatchKey(code, keys.PlusLeft)) { Run(() => VolleyballBoardRules.AddPoint(_state, VisualSide(_left))); e.Handled = true; return; }
        if (MatchKey(code, keys.MinusLeft)) { Run(() => VolleyballBoardRules.RemovePoint(_state, VisualSide(_left))); e.Handled = true; return; }
        if (MatchKey(code, keys.TimeoutLeft)) { TriggerTimeout(_left); e.Handled = true; return; }
        if (MatchKey(code, keys.SubLeft)) { Substitute(VisualSide(_left)); e.Handled = true; return; }
        if (MatchKey(code, keys.ServeLeft)) { VolleyballBoardRules.SetServer(_state, VisualSide(_left)); Refresh(); e.Handled = true; return; }
        if (MatchKey(code, keys.PlusRight)) { Run(() => VolleyballBoardRules.AddPoint(_state, VisualSide(_right))); e.Handled = true; return; }
        if (MatchKey(code, keys.MinusRight)) { Run(() => VolleyballBoardRules.RemovePoint(_state, VisualSide(_right))); e.Handled = true; return; }
        if (MatchKey(code, keys.TimeoutRight)) { TriggerTimeout(_right); e.Handled = true; return; }
        if (MatchKey(code, keys.SubRight)) { Substitute(VisualSide(_right)); e.Handled = true; return; }
        if (MatchKey(code, keys.ServeRight)) { VolleyballBoardRules.SetServer(_state, VisualSide(_right)); Refresh(); e.Handled = true; return; }
        if (MatchKey(code, keys.Swap)) { _state.Swapped = !_state.Swapped; Refresh(); e.Handled = true; return; }
        if (MatchKey(code, keys.NewSet)) { Run(() => VolleyballBoardRules.NewSet(_state)); e.Handled = true; return; }
        if (MatchKey(code, keys.Timer)) { ToggleTimer(); e.Handled = true; return; }
        if (MatchKey(code, keys.Save)) { SaveScore(); e.Handled = true; return; }
        if (MatchKey(code, keys.UndoTimeout)) { Run(() => VolleyballBoardRules.UndoTimeout(_state)); e.Handled = true; return; }
        if (MatchKey(code, keys.UndoSub)) { Run(() => VolleyballBoardRules.UndoSub(_state)); e.Handled = true; return; }
        // Escape closes the window only when no hotkey is assigned to it.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    private void TriggerTimeout(SidePanel panel)
    {
        // The countdown starts inside Run, after Timeout succeeds. If the rule throws, the error
        // becomes the banner and no overlay appears.
        Run(() =>
        {
            int side = VisualSide(panel);
            VolleyballBoardRules.Timeout(_state, side);
            string team = side == 1 ? _home.Name : _away.Name;
            StartCountdown("Тайм-аут · " + team, _state.TimeoutSec);
        });
    }

    /// <summary>Старт и пауза секундомера на главных кнопках табло.</summary>
    private void ToggleTimer()
    {
        // Does nothing while the clock is hidden by settings or the window is locked.
        if (!_state.ShowTimer || _locked) return;
        _clockRunning = !_clockRunning;
        _clockToggle.Content = _clockRunning ? "Пауза" : "Старт";
        if (_clockRunning) _timer.Start();
        else _timer.Stop();
    }

    /// <summary>
    /// Hotkey codes are compared case-insensitively.
    /// </summary>
    private static bool MatchKey(string? pressed, string assigned) =>
        string.Equals(pressed, assigned, StringComparison.OrdinalIgnoreCase);

    /// <summary>Код клавиши, одинаковый и для привязки, и для сравнения с нажатиями.</summary>
    public static string KeyCode(Key key) => key switch
    {
        Key.Space => "Space",
        Key.Enter => "Enter",
        Key.Escape => "Escape",
        Key.Left => "Left",
        Key.Right => "Right",
        Key.Up => "Up",
        Key.Down => "Down",
        _ => key.ToString()
    };

    /// <summary>Подпись клавиши для кнопок на табло.</summary>
    public static string KeyLabel(string code) => code switch
    {
        "Space" => "Пробел",
        "Enter" => "Enter",
        "Escape" => "Esc",
        "D1" => "1",
        "D2" => "2",
        "D3" => "3",
        "D4" => "4",
        "D5" => "5",
        "D6" => "6",
        "D7" => "7",
        "D8" => "8",
        "D9" => "9",
        "D0" => "0",
        _ => code
    };

    private void PaintClock()
    {
        // Negative values are clamped to 0. Example: 125 seconds shows "02:05". Minutes do not
        // wrap, so 3600 shows "60:00".
        int seconds = Math.Max(0, _state.ElapsedSeconds);
        _clock.Text = $"{seconds / 60:00}:{seconds % 60:00}";
    }

    private void Banner(string text) => _banner.Text = text;

    /// <summary>
    /// A top or bottom bar button. Locked mode disables it as soon as it is created.
    /// </summary>
    private Button Action(string text, Action action)
    {
        Button button = DarkButton(text, Brush("#1E293B"));
        button.Margin = new Thickness(8, 0, 0, 0);
        button.Click += (_, _) => action();
        if (_locked) button.IsEnabled = false;
        return button;
    }

    private static Button DarkButton(string text, Brush background)
    {
        // The custom template is a rounded Border bound to the button's Background and Padding.
        // The default button chrome and its hover visuals are not used.
        var template = new FrameworkElementFactory(typeof(Border));
        template.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        template.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        template.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(content);
        return new Button
        {
            Content = text, Background = background, Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold, Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = template }
        };
    }

    /// <summary>
    /// Falls back to the bare number when the lineup holds a number that is not on the roster.
    /// </summary>
    private string PlayerText(Team team, string number)
    {
        RosterPlayer? player = team.Roster.Players.FirstOrDefault(item =>
            string.Equals(item.Number, number, StringComparison.OrdinalIgnoreCase));
        return player == null ? number : PlayerLabel(player);
    }

    private string PlayerLabel(RosterPlayer player)
    {
        string name = string.Join(" ", new[] { player.LastName, player.FirstName }.Where(part => part.Length > 0));
        // Example for player 7, Ivanov Ivan: "first" gives "Ivan Ivanov 7", "last" gives "Ivanov
        // Ivan 7", and any other setting gives "7  Ivanov Ivan", with two spaces.
        string text = _state.NameOrder switch
        {
            "first" => string.Join(" ", new[] { player.FirstName, player.LastName, player.Number }.Where(part => part.Length > 0)),
            "last" => string.Join(" ", new[] { player.LastName, player.FirstName, player.Number }.Where(part => part.Length > 0)),
            _ => player.Number.Length == 0 ? name : player.Number + "  " + name
        };
        return text;
    }

    /// <summary>
    /// Parses the hex colour and returns a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// A list item that keeps the player number for the result and shows its label through
    /// ToString.
    /// </summary>
    private sealed record Pick(string Number, string Title)
    {
        public override string ToString() => Title;
    }

    /// <summary>Панель одной команды: крупный счёт и большие кнопки, как на настоящем табло.</summary>
    private sealed class SidePanel
    {
        /// <summary>
        /// The outer card. PaintSide restyles its border and background on every Refresh; the
        /// border shows the serving highlight.
        /// </summary>
        public Border Root { get; }
        public TextBlock Name { get; } = new()
        {
            FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        };
        public TextBlock Points { get; } = new()
        {
            FontSize = 168, FontWeight = FontWeights.ExtraBold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8)
        };
        public Button Serve { get; }
        public Button Plus { get; }
        public Button Minus { get; }
        public Button Timeout { get; }
        public Button Sub { get; }

        public SidePanel(int slot)
        {
            // The captions "Приём", "Тайм-аут 2" and "Замена 6" are placeholders that PaintSide
            // overwrites from the state on the first Refresh.
            Serve = DarkButton("Приём", Brushes.Transparent);
            Plus = DarkButton("+1", Brush(slot == 1 ? "#0284C7" : "#EA580C"));
            Minus = DarkButton("−1", new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)));
            Timeout = DarkButton("Тайм-аут 2", new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)));
            Sub = DarkButton("Замена 6", new SolidColorBrush(Color.FromArgb(40, 250, 204, 21)));
            Sub.Foreground = Brush("#FDE68A");
            Plus.FontSize = 22;
            Plus.Padding = new Thickness(22, 10, 22, 10);
            Minus.Foreground = Brush("#E2E8F0");

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Name);
            Serve.Margin = new Thickness(0, 16, 0, 0);
            Serve.HorizontalAlignment = HorizontalAlignment.Stretch;
            Serve.Foreground = Brush("#64748B");
            stack.Children.Add(Serve);
            stack.Children.Add(Points);
            var scoreRow = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            scoreRow.ColumnDefinitions.Add(new ColumnDefinition());
            scoreRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            scoreRow.ColumnDefinitions.Add(new ColumnDefinition());
            Minus.HorizontalAlignment = HorizontalAlignment.Stretch;
            Plus.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(Plus, 2);
            scoreRow.Children.Add(Minus);
            scoreRow.Children.Add(Plus);
            stack.Children.Add(scoreRow);
            var controls = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            controls.ColumnDefinitions.Add(new ColumnDefinition());
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            controls.ColumnDefinitions.Add(new ColumnDefinition());
            Timeout.HorizontalAlignment = HorizontalAlignment.Stretch;
            Sub.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(Sub, 2);
            controls.Children.Add(Timeout);
            controls.Children.Add(Sub);
            stack.Children.Add(controls);

            // The points colour is chosen only from the slot and never changes afterwards.
            Points.Foreground = Brush(slot == 1 ? "#7DD3FC" : "#FDBA74");
            Root = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(16, 16, 16, 14),
                Child = stack
            };
        }
    }
}
