/*
 * Builds the header and body of the national multi-event screen from the current store and
 * tournament. Render clears and rebuilds everything, switching between protocol and registration
 * mode. RenderRegistration fills the body with the entry card, category tabs, team filter, draw
 * buttons, draw-mode controls and the athlete table. Each tab click, filter change or toggle
 * writes a field or a store setting and redraws, so the screen always reflects stored data. The
 * _rendering flag spans each rebuild, and event handlers return early while it is set.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelriBex;

public partial class NationalMultiView : UserControl
{
    private void Render()
    {
        // Returns without touching the current controls when either the store or the tournament is
        // missing, so the previous content stays on screen.
        if (_store is null || _tournament is null) return;
        // Raised before any control is built. The team filter and per-event checkbox handlers
        // check this flag, so events raised during a rebuild cause no nested Render or store
        // write.
        _rendering = true;
        ErrorText.Visibility = Visibility.Collapsed;
        ScreenBar.Children.Clear();

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Protocol mode offers only a way back. Registration mode offers the three setup dialogs
        // and the switch into the protocol.
        if (_protocol)
        {
            actions.Children.Add(Action("Назад к регистрации", () => { _protocol = false; Render(); }));
        }
        else
        {
            actions.Children.Add(Action("Виды программы", OpenDisciplinesModal, margin: new Thickness(0, 0, 8, 0)));
            actions.Children.Add(Action("Категории и команды", OpenCatalogModal, margin: new Thickness(0, 0, 8, 0)));
            actions.Children.Add(Action("Настройки", OpenCompetitionSettings, margin: new Thickness(0, 0, 8, 0)));
            actions.Children.Add(Action("Открыть протокол", () => { _protocol = true; Render(); }, false, false, true));
        }
        // The "athletics" and "jumps" sports get their own wording. Any other Sport value,
        // including null, falls to the national multi-event texts.
        var title = _tournament.Sport switch
        {
            "athletics" => _protocol ? "Лёгкая атлетика — протокол" : "Лёгкая атлетика — регистрация",
            "jumps" => _protocol ? "Прыжковые виды — протокол" : "Прыжковые виды — регистрация",
            _ => _protocol ? "Национальное многоборье — протокол" : "Национальное многоборье — регистрация",
        };
        var sub = _tournament.Sport switch
        {
            "athletics" => _protocol
                ? "Результаты по дистанциям и прыжкам. Личный зачёт — сумма мест по видам категории."
                : "Беговые и прыжковые виды. Задайте дистанции, категории и команды, затем зарегистрируйте участников.",
            "jumps" => _protocol
                ? "Результаты по прыжковым видам. Личный зачёт — сумма мест по видам категории."
                : "Ыстанга, кылыы и куобах. Задайте виды, категории и команды, затем зарегистрируйте участников.",
            _ => _protocol
                ? "Результаты по видам: время, дистанция, количество или место. Личный зачёт — сумма мест по видам категории."
                : "Создайте соревнование, задайте виды, категории и команды, затем зарегистрируйте участников. Итог — личный и командный зачёт.",
        };
        ScreenBar.Children.Add(MasWrestlingChrome.Screen(title, sub, actions));

        Body.Children.Clear();
        // The finally clears the flag even if a body renderer throws. Without it, every later
        // filter and checkbox event would be ignored.
        try
        {
            if (_protocol) RenderProtocol(); else RenderRegistration();
        }
        finally
        {
            _rendering = false;
        }
    }

    private void RenderRegistration()
    {
        // The null-forgiving operators rely on Render having checked both fields before calling
        // this method.
        var store = _store!;
        var tournament = _tournament!;
        var categories = store.NmCategories(tournament.Id);
        var teams = store.NmTeams(tournament.Id);
        var disciplines = store.NmDisciplines(tournament.Id);
        var people = store.NmParticipants(tournament.Id);
        // A filter that points at a category or team no longer in the store is reset to "" (all).
        // For example, after the selected category is deleted, "Все категории" becomes the active
        // tab instead of the list showing nothing.
        if (categories.All(item => item.Id != _categoryFilter)) _categoryFilter = "";
        if (teams.All(item => item.Id != _teamFilter)) _teamFilter = "";
        // Filters narrow only the athlete list, category first and then team. Both together keep
        // athletes matching both. The unfiltered people list is still passed to the draw actions
        // and the table.
        var athletes = DistinctAthletes(people);
        if (_categoryFilter != "") athletes = athletes.Where(item => item.CategoryId == _categoryFilter).ToList();
        if (_teamFilter != "") athletes = athletes.Where(item => item.TeamId == _teamFilter).ToList();

        var intro = new StackPanel();
        if (!_archived)
        {
            var actions = new WrapPanel();
            actions.Children.Add(Action("+ Участник", OpenAddParticipant, primary: true, margin: new Thickness(0, 0, 8, 8)));
            actions.Children.Add(Action("Массово добавить", OpenBulkParticipants, margin: new Thickness(0, 0, 8, 8)));
            intro.Children.Add(actions);
        }
        else
        {
            intro.Children.Add(Muted("Турнир в архиве — заявки только для просмотра."));
        }
        // The stat shows the count after filtering, not the tournament total.
        Body.Children.Add(Card("Заявка участника", intro,
            "ФИО, команда, категория и виды программы",
            MasWrestlingChrome.Stat(athletes.Count)));

        var categoryTabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        categoryTabs.Children.Add(Tab("Все категории", _categoryFilter == "", () => { _categoryFilter = ""; Render(); }));
        foreach (var category in categories)
        {
            // Each tab's lambda captures its own id, so clicking a tab selects that category.
            var id = category.Id;
            categoryTabs.Children.Add(Tab(category.Name, _categoryFilter == id, () => { _categoryFilter = id; Render(); }));
        }

        var settings = store.NmSettings(tournament.Id);
        var registryContent = new StackPanel();
        if (!string.IsNullOrWhiteSpace(settings.Venue) || !string.IsNullOrWhiteSpace(settings.PublicInfo))
        {
            // Only non-blank parts are joined. A venue with a blank PublicInfo gives just the
            // venue, with no separator.
            var infoLine = string.Join(" · ", new[] { settings.Venue, settings.PublicInfo }.Where(item => !string.IsNullOrWhiteSpace(item)));
            registryContent.Children.Add(new TextBlock
            {
                Text = infoLine,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("#475569"),
                Margin = new Thickness(0, 0, 0, 10),
            });
        }
        registryContent.Children.Add(categoryTabs);

        var teamBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        teamBar.Children.Add(new TextBlock
        {
            Text = "Команда:",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#64748B"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 8),
        });
        var teamFilter = new ComboBox { MinHeight = 36, MinWidth = 220, Margin = new Thickness(0, 0, 16, 8) };
        teamFilter.Items.Add(new ComboBoxItem { Content = "Все команды", Tag = "" });
        foreach (var team in teams)
            teamFilter.Items.Add(new ComboBoxItem { Content = team.Name, Tag = team.Id });
        // Index 0 is the "Все команды" item, so each team sits one position later. FindIndex
        // returns -1 when the filter is empty, and -1 + 1 gives 0. The team at list index 2 gives
        // index 3.
        teamFilter.SelectedIndex = Math.Max(0, teams.ToList().FindIndex(item => item.Id == _teamFilter) + 1);
        teamFilter.SelectionChanged += (_, _) =>
        {
            if (_rendering) return;
            if (teamFilter.SelectedItem is ComboBoxItem selected)
            {
                // The all-teams item carries an empty Tag, which clears the filter.
                _teamFilter = selected.Tag as string ?? "";
                Render();
            }
        };
        teamBar.Children.Add(teamFilter);

        // The scope and per-event flag are read once per render. The draw buttons' lambdas capture
        // these values together with this render's people and filtered athletes, so a draw works
        // on exactly the rows currently shown.
        var drawScope = store.NmDrawScope(tournament.Id);
        var drawPerEvent = store.NmDrawPerEvent(tournament.Id);
        if (!_archived)
            teamBar.Children.Add(Action("Рандом жеребьёвки", () => RandomDraw(people, athletes, drawScope, drawPerEvent), margin: new Thickness(0, 0, 8, 8)));
        // This button forces perEvent to true whatever the stored setting is.
        if (!_archived)
            teamBar.Children.Add(Action("Жеребьёвка по всем видам", () => RandomDraw(people, athletes, drawScope, perEvent: true), margin: new Thickness(0, 0, 8, 8)));
        if (!_archived)
            teamBar.Children.Add(Action("Жеребьёвка по школам", () => SchoolDraw(people, athletes, drawScope, drawPerEvent), margin: new Thickness(0, 0, 8, 8)));
        if (!_archived)
            teamBar.Children.Add(Action("Очистить жеребьёвку", () => ClearDraw(people, athletes), danger: true, margin: new Thickness(0, 0, 8, 8)));
        registryContent.Children.Add(teamBar);

        var drawRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        drawRow.Children.Add(new TextBlock { Text = "Режим жеребьёвки", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 8) });
        // Only "unified" and "per_category" are matched. A stored value that is neither leaves
        // both choices unselected.
        drawRow.Children.Add(NmDrawScopeChoice("Единый — одна нумерация на всех", drawScope == "unified", "unified"));
        drawRow.Children.Add(NmDrawScopeChoice("По категориям — в каждой свои 1, 2, 3…", drawScope == "per_category", "per_category"));

        var perEventBox = new CheckBox
        {
            Content = "Отдельно по каждому виду",
            IsChecked = drawPerEvent,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 8),
            IsEnabled = !_archived,
            ToolTip = "В каждом виде свои номера жеребьёвки (кнопка «по всем видам» включает это сразу)",
        };
        // In archive mode no handlers are attached and the box is disabled, so the setting stays
        // read-only. Each change is written to the store through Run and then refreshed.
        if (!_archived)
        {
            perEventBox.Checked += (_, _) =>
            {
                if (_rendering) return;
                Run(() => { store.NmSetDrawPerEvent(tournament.Id, true); Refresh(); });
            };
            perEventBox.Unchecked += (_, _) =>
            {
                if (_rendering) return;
                Run(() => { store.NmSetDrawPerEvent(tournament.Id, false); Refresh(); });
            };
        }
        drawRow.Children.Add(perEventBox);
        registryContent.Children.Add(drawRow);
        // The table gets the filtered athletes plus the full people, discipline, team and category
        // lists.
        registryContent.Children.Add(AthleteTable(athletes, people, disciplines, teams, categories));
        Body.Children.Add(Card("Участники", registryContent, null, null));
    }
}
