/*
 * Registers athletes, edits their discipline entries and assigns draw numbers for the current
 * tournament in this view. An athlete is held as several participant entries, one per discipline,
 * which share a name, team and category; draw numbers are stored per entry as a map from entry id
 * to number. Each dialog builds its controls, returns with no change if cancelled, then does its
 * work inside Run: it writes through _store for _tournament and calls Refresh. Bad input is thrown
 * as ArgumentException inside Run.
 */
using System.Windows;
using System.Windows.Controls;
using BelriBex.Core;

namespace BelriBex;

public partial class NationalMultiView
{
    /// <summary>
    /// Returns a number only when the entries agree on exactly one positive draw number; nulls and
    /// values ≤ 0 are ignored. For example, 3, 3 and null give 3; 3 and 5 give null; an empty list
    /// or all nulls give null.
    /// </summary>
    private static int? AthleteDrawNo(IReadOnlyList<NmParticipant> entries) =>
        entries.Select(item => item.DrawNo).Where(item => item.HasValue && item.Value > 0).Distinct().ToList() is { Count: 1 } numbers
            ? numbers[0]
            : null;

    private void SaveAthleteDraw(IReadOnlyList<NmParticipant> entries, string text) =>
        Run(() =>
        {
            // Blank text clears the number; anything else must parse as a whole number of at least
            // 1.
            int? draw = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (!int.TryParse(text.Trim(), out var number) || number < 1)
                    throw new ArgumentException("Номер жеребьёвки — целое число ≥ 1 или пусто");
                draw = number;
            }
            // Skips the store call when nothing would change. An empty entry list also returns
            // here, because All is true for an empty sequence.
            if (entries.All(item => item.DrawNo == draw)) return;
            // Every entry of the athlete gets the same number. ToDictionary would throw if two
            // entries shared an Id.
            var numbers = entries.ToDictionary(item => item.Id, _ => draw);
            _store.NmSetDrawNumbers(_tournament!.Id, numbers);
            Refresh();
        });

    private void OpenAddParticipant()
    {
        // Registration needs at least one discipline to choose from.
        if (_store.NmDisciplines(_tournament!.Id).Count == 0) { ShowError("Сначала добавьте виды программы."); return; }
        var fio = Field(); var teamPick = TeamCategoryCombo(true); var catPick = TeamCategoryCombo(false); var discHost = new StackPanel();
        var panel = new StackPanel { MinWidth = 460 };
        panel.Children.Add(Label("ФИО")); panel.Children.Add(fio);
        // Two star columns with a fixed 12-unit gap between them. Team sits in column 0 by
        // default, and category is moved to column 2.
        var pair = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var teamCol = new StackPanel(); teamCol.Children.Add(Label("Команда")); teamCol.Children.Add(teamPick);
        var catCol = new StackPanel(); Grid.SetColumn(catCol, 2); catCol.Children.Add(Label("Категория")); catCol.Children.Add(catPick);
        pair.Children.Add(teamCol); pair.Children.Add(catCol);
        panel.Children.Add(pair);
        panel.Children.Add(Label("Виды программы"));
        panel.Children.Add(discHost);

        // Maps discipline id to its checkbox. FillDisciplineChecks rebuilds it whenever the
        // category changes, so the read after the dialog sees the boxes for the category selected
        // when it closed.
        var checks = new Dictionary<string, CheckBox>();
        catPick.SelectionChanged += (_, _) => FillDisciplineChecks(discHost, checks, SelectedId(catPick), null);
        FillDisciplineChecks(discHost, checks, SelectedId(catPick), null);

        if (!Modal("Новый участник", panel, "Зарегистрировать", cancel: true)) return;
        Run(() =>
        {
            var selected = checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToList();
            // The team and category ids are resolved only after the dialog is confirmed, just
            // before the store call.
            EnsureTeamCategoryPicks(teamPick, catPick, out var teamId, out var categoryId);
            // One entry is registered per checked discipline id; an empty list is passed as is.
            _store.NmRegisterAthlete(_tournament!.Id, fio.Text, teamId, categoryId, selected);
            Refresh();
        });
    }

    private void OpenBulkParticipants()
    {
        if (_store.NmDisciplines(_tournament!.Id).Count == 0) { ShowError("Сначала добавьте виды программы."); return; }
        // Multi-line box for pasted names. The raw text goes to NmBulkRegister unparsed, so
        // splitting by line happens in the store.
        var bulk = new TextBox { Style = Need("FieldBox"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontWeight = FontWeights.SemiBold };
        var teamPick = TeamCategoryCombo(true); var catPick = TeamCategoryCombo(false); var discHost = new StackPanel();
        var panel = new StackPanel { MinWidth = 520 };
        var pair = new Grid();
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var teamCol = new StackPanel(); teamCol.Children.Add(Label("Команда")); teamCol.Children.Add(teamPick);
        var catCol = new StackPanel(); Grid.SetColumn(catCol, 2); catCol.Children.Add(Label("Категория")); catCol.Children.Add(catPick);
        pair.Children.Add(teamCol); pair.Children.Add(catCol);
        panel.Children.Add(pair);
        panel.Children.Add(new TextBlock { Text = "Быстро вставить ФИО (по одному в строке)", Foreground = Brush("#64748B"), Margin = new Thickness(0, 12, 0, 6) });
        panel.Children.Add(bulk);
        panel.Children.Add(new TextBlock { Text = "Виды для всех в списке (по выбранной категории)", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 6) });
        panel.Children.Add(discHost);
        var checks = new Dictionary<string, CheckBox>();
        catPick.SelectionChanged += (_, _) => FillDisciplineChecks(discHost, checks, SelectedId(catPick), null);
        FillDisciplineChecks(discHost, checks, SelectedId(catPick), null);

        // The extra positional true is passed on to Modal unchanged; its meaning lies in Modal.
        if (!Modal("Массово добавить", panel, "Зарегистрировать список", cancel: true, true)) return;
        Run(() =>
        {
            // The same checked disciplines, team and category apply to every name in the pasted
            // list.
            var selected = checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToList();
            EnsureTeamCategoryPicks(teamPick, catPick, out var teamId, out var categoryId);
            _store.NmBulkRegister(_tournament!.Id, bulk.Text, teamId, categoryId, selected);
            Refresh();
        });
    }

    private void EditAthlete(NmAthleteRow athlete, IReadOnlyList<NmParticipant> people, IReadOnlyList<NmDiscipline> disciplines, IReadOnlyList<NmTeam> teams, IReadOnlyList<NmCategory> categories)
    {
        // An athlete's entries are those with the same name under a case-insensitive
        // current-culture comparison and exactly the same team and category ids.
        var entries = people.Where(person => string.Equals(person.Fio, athlete.Fio, StringComparison.CurrentCultureIgnoreCase) &&
                                             person.TeamId == athlete.TeamId && person.CategoryId == athlete.CategoryId).ToList();
        // The disciplines the athlete is entered in now, used both to pre-check boxes and to diff
        // against the new choice.
        var selected = entries.Select(item => item.DisciplineId).ToHashSet();

        var panel = new StackPanel { MinWidth = 460 };
        panel.Children.Add(Muted("ФИО: " + athlete.Fio));
        panel.Children.Add(Muted($"Команда: {athlete.TeamName} · {athlete.CategoryName}"));
        panel.Children.Add(new TextBlock { Text = "Виды программы", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 6) });
        var discHost = new StackPanel();
        panel.Children.Add(discHost);
        var checks = new Dictionary<string, CheckBox>();
        FillDisciplineChecks(discHost, checks, athlete.CategoryId, selected);

        if (!Modal("Изменить участника", panel, "Сохранить", cancel: true)) return;
        Run(() =>
        {
            // Applies the difference. For example, if the athlete was in A and B and now has B and
            // C checked, the A entry is removed, C is registered, and B is left untouched with its
            // draw number.
            var next = checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToHashSet();
            foreach (var person in entries.Where(item => !next.Contains(item.DisciplineId)))
                _store.NmRemoveParticipant(_tournament!.Id, person.Id);
            var added = next.Where(id => !selected.Contains(id)).ToList();
            if (added.Count > 0)
                _store.NmRegisterAthlete(_tournament!.Id, athlete.Fio, athlete.TeamId, athlete.CategoryId, added);
            Refresh();
            // Fired after Refresh so listeners see the updated store.
            _changed?.Invoke();
        });
    }

    private UIElement NmDrawScopeChoice(string caption, bool selected, string scope)
    {
        // All scope buttons share one GroupName, so checking one unchecks the others. They are
        // disabled in an archived tournament.
        var item = new RadioButton
        {
            Content = caption, IsChecked = selected, IsEnabled = !_archived,
            GroupName = "nm-draw-scope", Margin = new Thickness(0, 0, 16, 8),
            VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold
        };
        // The handler is attached after IsChecked is set in the initializer, so creating a
        // pre-selected button does not fire it.
        item.Checked += (_, _) =>
        {
            // Ignores Checked events raised while the view is rendering, or when there is no store
            // or tournament.
            if (_rendering || _store is null || _tournament is null) return;
            Run(() => { _store.NmSetDrawScope(_tournament.Id, scope); Refresh(); });
        };
        return item;
    }

    private void RandomDraw(IReadOnlyList<NmParticipant> people, IReadOnlyList<NmAthleteRow> athletes, string drawScope, bool perEvent)
    {
        if (athletes.Count == 0) { ShowError("Нет участников для жеребьёвки"); return; }
        // Picks one of four messages based on per-event mode and scope. In the unified
        // per-category case, the wording depends on whether a category filter is set, since an
        // empty filter means several categories are numbered at once.
        var confirm = perEvent
            ? (drawScope == "per_category"
                ? "Провести случайную жеребьёвку отдельно в каждом виде (внутри вида — свои 1, 2, 3… в каждой категории)?"
                : "Провести случайную жеребьёвку отдельно в каждом виде (внутри вида — сквозные номера 1, 2, 3…)?")
            : (drawScope == "per_category"
                ? _categoryFilter == "" ? "Случайно назначить номера отдельно в каждой категории (в каждой свои 1, 2, 3…)?" : $"Случайно назначить номера 1…{athletes.Count} в выбранной категории?"
                : $"Случайно назначить единые номера жеребьёвки 1…{athletes.Count} текущему списку (один номер во все виды участника)?");
        if (!Confirm(confirm)) return;
        Run(() =>
        {
            var numbers = perEvent
                ? BuildPerEventRandomDraw(people, athletes, drawScope)
                : BuildUnifiedRandomDraw(people, athletes, drawScope);
            // An empty map means none of the listed athletes has a discipline entry.
            if (numbers.Count == 0) throw new ArgumentException("Нет заявок по видам у выбранных участников");
            _store.NmSetDrawNumbers(_tournament!.Id, numbers);
            // A per-event draw also switches the tournament into per-event mode if it is not in
            // that mode yet.
            if (perEvent && !_store.NmDrawPerEvent(_tournament!.Id))
                _store.NmSetDrawPerEvent(_tournament!.Id, true);
            Refresh();
        });
    }

    private Dictionary<string, int?> BuildUnifiedRandomDraw(IReadOnlyList<NmParticipant> people, IReadOnlyList<NmAthleteRow> athletes, string drawScope)
    {
        var numbers = new Dictionary<string, int?>();
        // Per-category scope numbers each category from 1 on its own; any other scope numbers the
        // whole list as one group.
        var groups = drawScope == "per_category"
            ? athletes.GroupBy(item => item.CategoryId).Select(group => group.AsEnumerable())
            : new[] { athletes.AsEnumerable() };
        foreach (var group in groups)
        {
            var next = 1;
            // Shuffles by sorting on random keys. For example, if the order comes out B, A, C, all
            // of B's entries get 1, A's get 2 and C's get 3.
            foreach (var athlete in group.OrderBy(_ => Random.Shared.Next()))
            {
                foreach (var entry in AthleteEntries(people, athlete))
                    numbers[entry.Id] = next;
                // The counter advances for every athlete, including one with no entries, who then
                // takes a number that no entry carries.
                next++;
            }
        }
        return numbers;
    }

    private Dictionary<string, int?> BuildPerEventRandomDraw(IReadOnlyList<NmParticipant> people, IReadOnlyList<NmAthleteRow> athletes, string drawScope)
    {
        // Keeps only the entries of the athletes passed in, so a filtered list is drawn alone.
        var subset = FilterPeople(people, athletes);
        var numbers = new Dictionary<string, int?>();
        // Each discipline gets its own 1, 2, 3… sequence, so an athlete entered in two disciplines
        // can get different numbers in each.
        foreach (var byDiscipline in subset.GroupBy(item => item.DisciplineId))
        {
            var groups = drawScope == "per_category"
                ? byDiscipline.GroupBy(item => item.CategoryId).Select(group => group.AsEnumerable())
                : new[] { byDiscipline.AsEnumerable() };
            foreach (var group in groups)
            {
                var next = 1;
                foreach (var item in group.OrderBy(_ => Random.Shared.Next()))
                {
                    numbers[item.Id] = next;
                    next++;
                }
            }
        }
        return numbers;
    }

    private void SchoolDraw(IReadOnlyList<NmParticipant> people, IReadOnlyList<NmAthleteRow> athletes, string drawScope, bool perEvent)
    {
        if (athletes.Count == 0) { ShowError("Нет участников для жеребьёвки"); return; }
        // Teams are grouped by name ignoring case, keeping the first spelling and its athlete
        // count. They are sorted with the Russian comparer, which fixes both the row order and the
        // order the 1, 2, 3… button uses.
        var teams = athletes.GroupBy(item => item.TeamName, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => (Name: group.First().TeamName, Count: group.Count())).OrderBy(item => item.Name, Comparer<string>.Create((a, b) => Russian.Compare(a, b))).ToList();

        // Keyed with the same case-insensitive comparer as the grouping, so each team name maps to
        // one box.
        var inputs = new Dictionary<string, TextBox>(StringComparer.CurrentCultureIgnoreCase);
        var rows = new StackPanel();
        foreach (var team in teams)
        {
            var box = NumberBox();
            inputs[team.Name] = box;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = team.Name, FontWeight = FontWeights.Bold });
            text.Children.Add(new TextBlock { Text = team.Count + " уч.", Foreground = Brush("#64748B") });
            var num = new StackPanel { Orientation = Orientation.Horizontal };
            num.Children.Add(new TextBlock { Text = "Порядок", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) });
            num.Children.Add(box);
            Grid.SetColumn(num, 1);
            row.Children.Add(text);
            row.Children.Add(num);
            rows.Children.Add(row);
        }

        var panel = new StackPanel { Width = 480, Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = perEvent
            ? "Укажите порядок школ. В режиме «по видам» тот же порядок применяется отдельно в каждом виде."
            : "Укажите порядок школ (1, 2, 3…). Номера раздаются участникам внутри школы, затем следующей.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        // Fills the boxes 1 to n in the displayed alphabetical order, overwriting anything typed.
        panel.Children.Add(Action("Порядок 1, 2, 3…", () =>
        {
            var order = 1;
            foreach (var team in teams) { inputs[team.Name].Text = order.ToString(); order++; }
        }));
        panel.Children.Add(rows);

        if (!Modal("Жеребьёвка по школам", panel, "Назначить", cancel: true)) return;
        Run(() =>
        {
            var order = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // Бросаем при первой же некорректной школе — это единственное
            // проявление ошибки в массовом присвоении (нет per-row инлайн-валидации).
            foreach (var (name, box) in inputs)
            {
                // A blank box leaves that school out of the order instead of raising an error.
                if (string.IsNullOrWhiteSpace(box.Text)) continue;
                if (!int.TryParse(box.Text.Trim(), out var place) || place < 1)
                    throw new ArgumentException("У «" + name + "» укажите целое место ≥ 1");
                // Places are not checked for uniqueness here; two schools may be given the same
                // place.
                order[name] = place;
            }
            // At least one school must have a place.
            if (order.Count == 0) throw new ArgumentException("Укажите порядок хотя бы для одной школы");
            var numbers = perEvent
                ? BuildPerEventSchoolDraw(people, athletes, order, drawScope)
                : BuildUnifiedSchoolDraw(people, athletes, order, drawScope);
            // Unlike RandomDraw, this path does not reject an empty map and does not switch on
            // per-event mode.
            _store.NmSetDrawNumbers(_tournament!.Id, numbers);
            Refresh();
        });
    }
}
