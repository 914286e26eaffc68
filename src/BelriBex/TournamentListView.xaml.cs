/*
 * Lists saved tournaments on an active tab and an archive tab, and shows a banner when a newer
 * program version is available. Bind must be called first: it keeps the store and navigator, fills
 * the version caption, loads the rows and starts a quiet update check. Reload turns each stored
 * tournament into a display row, and ApplyFilter shows the rows that belong to the selected tab.
 * The update check and the download share the _checking flag, so while one is running the other
 * returns at once. A release found by the check is kept for the download button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

public partial class TournamentListView
{
    /// <summary>
    /// Null until Bind runs; Reload and Delete_Click do nothing while it is null.
    /// </summary>
    private TournamentStore? _store;
    private IAppNavigator? _navigator;
    /// <summary>
    /// Rows for both tabs together, so switching tabs filters this list without reading the store
    /// again.
    /// </summary>
    private List<TournamentRow> _rows = new();
    /// <summary>
    /// True while the archive tab is selected.
    /// </summary>
    private bool _archive;
    /// <summary>
    /// Set only when a check finds a newer release; until then the download handler returns at
    /// once.
    /// </summary>
    private AppRelease? _release;
    /// <summary>
    /// Set when a check or download starts and cleared in finally, so a failure does not block
    /// later attempts.
    /// </summary>
    private bool _checking;

    public TournamentListView()
    {
        InitializeComponent();
        WheelRouting.Attach(PageScroll);
    }

    public void Bind(TournamentStore store, IAppNavigator navigator)
    {
        _store = store;
        _navigator = navigator;
        VersionText.Text = "Список и создание по всем видам спорта · версия " + AppUpdateService.CurrentText;
        Reload();
        // The task is not awaited. With quiet set, errors and the "latest version" result show no
        // message box; only a newer release becomes visible, as the banner.
        _ = CheckUpdate(true);
    }

    private void Reload()
    {
        if (_store == null) return;
        // A tournament counts as archived only when its status is exactly "archived"; any other
        // status puts it on the active tab. Athlete sports show a participant count, and other
        // sports show a team count.
        _rows = _store.List()
            .Select(tournament => new TournamentRow
            {
                Id = tournament.Id,
                Name = tournament.Name,
                Meta = $"{TournamentLabels.Sport(tournament.Sport)} · {TournamentLabels.Format(tournament.Sport, tournament.Format)} · {TournamentText.Date(tournament.Date)}",
                TeamsLabel = TournamentLabels.IsAthleteSport(tournament.Sport)
                    ? TournamentText.Participants(tournament.ParticipantCount)
                    : TournamentText.Teams(tournament.TeamCount),
                Archived = tournament.Status == "archived"
            })
            .ToList();
        ApplyFilter();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckUpdate(false);

    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_release == null || _checking) return;
        _checking = true;
        DownloadUpdateButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        UpdateNotes.Text = "Скачиваю установщик…";
        try
        {
            // Progress created here on the UI thread reports back on that thread, so it can set
            // the bar directly.
            var progress = new Progress<int>(value => UpdateProgress.Value = value);
            var path = await AppUpdateService.DownloadAsync(_release, progress);
            // A null path is turned into an exception so that the catch block shows its message in
            // the banner.
            if (path == null) throw new InvalidOperationException("Не удалось сохранить файл.");
            if (MessageBox.Show("Установщик скачан. Программа закроется, затем откроется установка. Турниры на этом компьютере останутся.",
                    "Физра — турниры", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                AppUpdateService.Install(path);
        }
        catch (Exception ex)
        {
            // HTTP failures get a fixed hint; any other exception, including the one above, shows
            // its own message.
            UpdateNotes.Text = ex is System.Net.Http.HttpRequestException
                ? "Не удалось скачать файл. Проверьте интернет и что в папке update лежит установщик."
                : ex.Message;
        }
        finally
        {
            _checking = false;
            // Re-enabled after success too, so the user can download again after cancelling the
            // install prompt.
            DownloadUpdateButton.IsEnabled = true;
        }
    }

    private async Task CheckUpdate(bool quiet)
    {
        if (_checking) return;
        _checking = true;
        try
        {
            var result = await AppUpdateService.CheckAsync();
            if (!result.Ok)
            {
                if (!quiet) MessageBox.Show(result.Error, "Физра — турниры", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Hides a banner left by an earlier check when no newer release is found now.
            if (!result.Newer || result.Release == null)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                if (!quiet) MessageBox.Show("У вас последняя версия " + AppUpdateService.CurrentText + ".", "Физра — турниры", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _release = result.Release;
            UpdateTitle.Text = "Вышла новая версия " + result.Release.Version;
            UpdateNotes.Text = result.Release.Notes ?? "Можно скачать установщик с сайта и поставить поверх текущей программы.";
            // Hides a progress bar left over from an earlier download.
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateBanner.Visibility = Visibility.Visible;
        }
        finally
        {
            _checking = false;
        }
    }

    private void Create_Click(object sender, RoutedEventArgs e) => _navigator?.ShowCreate();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the tournament id; a button without a string Tag is ignored.
        if (sender is Button { Tag: string id }) _navigator?.ShowTournament(id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_store == null || sender is not Button { Tag: string id }) return;
        var tournament = _store.Get(id);
        // If the tournament is already gone, the list is refreshed and no question is asked.
        if (tournament == null) { Reload(); return; }
        if (MessageBox.Show("Удалить турнир «" + tournament.Name + "»? Он исчезнет с этого компьютера.",
                "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _store.Delete(id);
        Reload();
    }

    private void ActiveTab_Click(object sender, MouseButtonEventArgs e) { _archive = false; ApplyFilter(); }
    private void ArchiveTab_Click(object sender, MouseButtonEventArgs e) { _archive = true; ApplyFilter(); }

    private void ApplyFilter()
    {
        var visible = _rows.Where(row => row.Archived == _archive).ToList();
        TournamentItems.ItemsSource = visible;
        EmptyText.Text = _archive ? "Архивных турниров нет." : "Пока нет турниров. Создайте первый — он останется на этом компьютере.";
        EmptyText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The active pane is always shown and the archive pane is always hidden, so both tabs use
        // the same item list.
        ActivePane.Visibility = Visibility.Visible;
        ArchivePane.Visibility = Visibility.Collapsed;
        PaintTab(ActiveTab, !_archive);
        PaintTab(ArchiveTab, _archive);
    }

    private static void PaintTab(Border tab, bool active)
    {
        // The selected tab gets green text and a green border; the other gets slate text and a
        // transparent border.
        var color = active ? Color.FromRgb(0x15, 0x80, 0x3d) : Color.FromRgb(0x64, 0x74, 0x8b);
        tab.BorderBrush = active ? new SolidColorBrush(color) : Brushes.Transparent;
        if (tab.Child is TextBlock text) text.Foreground = new SolidColorBrush(color);
    }
}
