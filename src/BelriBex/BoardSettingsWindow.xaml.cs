/*
 * Shows and edits a tournament's scoreboard settings, team names and hotkeys in a dialog, working
 * on a normalized clone of the stored settings so that nothing reaches the tournament until
 * Save_Click passes its checks. The constructor fills the controls and the team and hotkey lists.
 * Hotkey_Click puts one hotkey row into listening mode, and Window_PreviewKeyDown then captures
 * the next key press. It writes that key straight into the shared working hotkey set. When the
 * tournament is locked, every editing path is disabled and Save_Click returns at once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelriBex.Core;

namespace BelriBex;

/// <summary>
/// Настройки табло турнира: параметры партий, горячие клавиши и названия команд.
/// Изменения сохраняются в турнир по кнопке сохранения.
/// </summary>
public partial class BoardSettingsWindow : Window
{
    private readonly TournamentStore _store;
    private readonly string _tournamentId;
    private readonly bool _locked;
    /// <summary>
    /// Working hotkey set, taken from the cloned settings and changed on each accepted key press;
    /// Save_Click saves a clone of it.
    /// </summary>
    private readonly VolleyballBoardHotkeys _hotkeyValues;
    private readonly ObservableCollection<TeamDraft> _teams = new();
    private readonly ObservableCollection<HotkeyDraft> _hotkeys = new();
    /// <summary>
    /// The hotkey row waiting for a key press, or null when no row is listening; at most one row
    /// listens at a time.
    /// </summary>
    private HotkeyDraft? _listening;

    public BoardSettingsWindow(TournamentStore store, Tournament tournament, bool locked)
    {
        InitializeComponent();
        _store = store;
        _tournamentId = tournament.Id;
        _locked = locked;

        // Uses a clone so that changing hotkeys in this dialog leaves the tournament's own
        // settings object untouched if the dialog is cancelled.
        var current = VolleyballBoardSettings.Normalize(tournament.BoardSettings.Clone());
        _hotkeyValues = current.Hotkeys;

        BestOfBox.Items.Add(new ComboBoxItem { Content = "3", Tag = 3 });
        BestOfBox.Items.Add(new ComboBoxItem { Content = "5", Tag = 5 });
        // Any BestOf other than 3 selects 5; likewise any SubsRule other than 12 selects 6 and any
        // unknown NameOrder selects "number".
        BestOfBox.SelectedIndex = current.BestOf == 3 ? 0 : 1;
        SubsBox.Items.Add(new ComboBoxItem { Content = "6 замен", Tag = 6 });
        SubsBox.Items.Add(new ComboBoxItem { Content = "12 замен", Tag = 12 });
        SubsBox.SelectedIndex = current.SubsRule == 12 ? 1 : 0;
        NameOrderBox.Items.Add(new ComboBoxItem { Content = "Сначала номер", Tag = "number" });
        NameOrderBox.Items.Add(new ComboBoxItem { Content = "Сначала фамилия", Tag = "last" });
        NameOrderBox.Items.Add(new ComboBoxItem { Content = "Сначала имя", Tag = "first" });
        NameOrderBox.SelectedIndex = current.NameOrder == "last" ? 1 : current.NameOrder == "first" ? 2 : 0;
        AutoCloseBox.IsChecked = current.AutoClose;
        ShowLineupBox.IsChecked = current.ShowLineup;
        ShowTimerBox.IsChecked = current.ShowTimer;
        PointsLimitBox.IsChecked = current.PointsLimit;
        PointsToBox.Text = current.PointsTo.ToString();
        DecidingToBox.Text = current.DecidingTo.ToString();
        TimeoutBox.Text = current.TimeoutSec.ToString();
        BreakBox.Text = current.SetBreakSec.ToString();
        // Called once here because setting IsChecked above may come before the checkbox handler is
        // wired, so the points fields need their initial state.
        SyncPointsFields();

        ReloadHotkeys();
        foreach (var team in tournament.Teams.OrderBy(item => item.Seed))
        {
            // Seed is kept as text for display only; each row gets the lock flag so the bound name
            // field can be read-only.
            _teams.Add(new TeamDraft { Id = team.Id, Seed = team.Seed.ToString(), Name = team.Name, ReadOnly = locked });
        }
        TeamItems.ItemsSource = _teams;
        HotkeyItems.ItemsSource = _hotkeys;
        TeamsEmpty.Visibility = _teams.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        PreviewKeyDown += Window_PreviewKeyDown;

        // В заблокированном турнире настройки — только для чтения.
        if (locked)
        {
            // Hiding the save button is the only way to save from the UI; Save_Click also checks
            // the lock.
            SaveButton.Visibility = Visibility.Collapsed;
            AutoCloseBox.IsEnabled = false;
            BestOfBox.IsEnabled = false;
            SubsBox.IsEnabled = false;
            ShowLineupBox.IsEnabled = false;
            ShowTimerBox.IsEnabled = false;
            NameOrderBox.IsEnabled = false;
            PointsLimitBox.IsEnabled = false;
            PointsToBox.IsReadOnly = true;
            DecidingToBox.IsReadOnly = true;
            TimeoutBox.IsReadOnly = true;
            BreakBox.IsReadOnly = true;
        }
    }

    private void ReloadHotkeys()
    {
        _hotkeys.Clear();
        // Rebuilds the display rows from the working set; Enabled is false when locked, so hotkey
        // buttons cannot start listening.
        foreach (var (action, code) in _hotkeyValues.Rows())
        {
            _hotkeys.Add(new HotkeyDraft
            {
                Action = action,
                Label = VolleyballScoreboardWindow.KeyLabel(code),
                Enabled = !_locked
            });
        }
    }

    private void Hotkey_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the action name that identifies its row.
        if (_locked || sender is not Button button || button.Tag is not string action) return;
        _listening = _hotkeys.FirstOrDefault(item => item.Action == action);
        if (_listening is null) return;
        // Restores every label from its stored code, so a row left listening by an earlier click
        // stops showing the prompt.
        foreach (var item in _hotkeys)
        {
            var code = _hotkeyValues.Rows().First(row => row.Action == item.Action).Code;
            item.Label = VolleyballScoreboardWindow.KeyLabel(code);
        }
        _listening.Label = "Нажмите клавишу…";
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_listening is null) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F is
        // read as F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A bare modifier press is ignored and listening continues, so the user can hold modifiers
        // before pressing the real key.
        if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) return;
        if (key == Key.Escape)
        {
            // Escape cancels: the label goes back to the stored code and the working set is not
            // changed.
            _listening.Label = VolleyballScoreboardWindow.KeyLabel(_hotkeyValues.Rows().First(row => row.Action == _listening.Action).Code);
            _listening = null;
            e.Handled = true;
            return;
        }
        var code = VolleyballScoreboardWindow.KeyCode(key);
        // Looks for another action that already uses this code, comparing case-insensitively. With
        // no match, FirstOrDefault gives the default row, whose Action is null.
        var taken = _hotkeyValues.Rows().FirstOrDefault(row => row.Action != _listening.Action
                                                               && string.Equals(row.Code, code, StringComparison.OrdinalIgnoreCase));
        if (taken.Action is not null)
        {
            // On a conflict the row keeps listening, so the user can simply press a different key.
            ErrorText.Text = $"Клавиша «{VolleyballScoreboardWindow.KeyLabel(code)}» уже занята: {taken.Action}";
            ErrorText.Visibility = Visibility.Visible;
            e.Handled = true;
            return;
        }
        _hotkeyValues.Set(_listening.Action, code);
        _listening.Label = VolleyballScoreboardWindow.KeyLabel(code);
        _listening = null;
        ErrorText.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private void PointsLimit_Changed(object sender, RoutedEventArgs e) => SyncPointsFields();

    private void SyncPointsFields()
    {
        // Unchecked fields are dimmed even when locked; they are enabled only when the box is
        // checked and the tournament is unlocked.
        PointsFields.Opacity = PointsLimitBox.IsChecked == true ? 1 : 0.45;
        PointsFields.IsEnabled = PointsLimitBox.IsChecked == true && !_locked;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_locked) return;
        try
        {
            var draft = new VolleyballBoardSettings
            {
                AutoClose = AutoCloseBox.IsChecked == true,
                BestOf = BestOfBox.SelectedItem is ComboBoxItem bo && bo.Tag is int best ? best : 5,
                SubsRule = SubsBox.SelectedItem is ComboBoxItem bs && bs.Tag is int subs ? subs : 6,
                NameOrder = NameOrderBox.SelectedItem is ComboBoxItem bn && bn.Tag is string order ? order : "number",
                ShowLineup = ShowLineupBox.IsChecked == true,
                ShowTimer = ShowTimerBox.IsChecked == true,
                PointsLimit = PointsLimitBox.IsChecked == true,
                PointsTo = ParseInt(PointsToBox.Text, "Обычная партия"),
                DecidingTo = ParseInt(DecidingToBox.Text, "Решающая партия"),
                TimeoutSec = ParseInt(TimeoutBox.Text, "Тайм-аут"),
                SetBreakSec = ParseInt(BreakBox.Text, "Перерыв"),
                Hotkeys = _hotkeyValues.Clone()
            };
            draft.Validate();
            // Range checks run after Validate; for example, PointsTo 25 and DecidingTo 15 pass,
            // but 0 or 100 fails.
            if (draft.PointsTo < 1 || draft.PointsTo > 99 || draft.DecidingTo < 1 || draft.DecidingTo > 99)
                throw new ArgumentException("Очки партии — от 1 до 99");
            if (draft.TimeoutSec is < 5 or > 120) throw new ArgumentException("Тайм-аут — от 5 до 120 секунд");
            if (draft.SetBreakSec is < 30 or > 600) throw new ArgumentException("Перерыв — от 30 до 600 секунд");

            // Settings are saved before the renames; if RenameTeams throws an ArgumentException,
            // the settings are already stored while the dialog stays open.
            _store.SaveBoardSettings(_tournamentId, draft);
            if (_teams.Count > 0)
                _store.RenameTeams(_tournamentId, _teams.Select(team => (team.Id, team.Name)).ToList());
            // Setting DialogResult closes the dialog and reports success to the caller; this runs
            // only when every step above succeeds.
            DialogResult = true;
        }
        catch (ArgumentException ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Trims before parsing, so " 25 " gives 25, while empty text or "25.5" throws with the field's
    /// label.
    /// </summary>
    private static int ParseInt(string text, string label) =>
        int.TryParse(text.Trim(), out var value) ? value : throw new ArgumentException($"{label}: укажите целое число");

    /// <summary>
    /// Bindable row for one team; only Name raises change notifications, because it is the only
    /// editable value.
    /// </summary>
    private sealed class TeamDraft : INotifyPropertyChanged
    {
        private string _name = "";
        public required string Id { get; init; }
        public required string Seed { get; init; }
        public bool ReadOnly { get; init; }
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Bindable row for one hotkey; Label notifies so the button text updates when it switches to
    /// the prompt and back.
    /// </summary>
    private sealed class HotkeyDraft : INotifyPropertyChanged
    {
        private string _label = "";
        public required string Action { get; init; }
        public string Label
        {
            get => _label;
            set
            {
                if (_label == value) return;
                _label = value;
                OnPropertyChanged();
            }
        }
        public bool Enabled { get; init; } = true;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
