/*
 * Builds the screens and helpers for a tournament's national multi-event view. It assigns school
 * draw numbers, either one number per athlete or one per event entry, and optionally restarts the
 * numbering in each category. It runs the catalog dialogs for teams, categories and each
 * category's disciplines. It also saves attempts and sorts rows. Every store write goes through
 * Run, so an ArgumentException from the store shows in ErrorText instead of escaping. After a
 * change, Refresh reloads the tournament so the view shows the stored state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

public partial class NationalMultiView : UserControl
{
    /// <summary>
    /// Gives every entry of one athlete the same draw number, so an athlete keeps one number across
    /// all events. Athletes whose team is missing from order get no number at all. Sorting is by
    /// the team's order value, then team name, then Fio. Numbering restarts at 1 in each group.
    /// Example: teams A (order 1) and B (order 2) with athletes A1, B1 and B2 number as A1=1, B1=2,
    /// B2=3.
    /// </summary>
    private Dictionary<string, int?> BuildUnifiedSchoolDraw(
        IReadOnlyList<NmParticipant> people,
        IReadOnlyList<NmAthleteRow> athletes,
        IReadOnlyDictionary<string, int> order,
        string drawScope)
    {
        Dictionary<string, int?> drawNumbers = new Dictionary<string, int?>();
        // Only the exact string "per_category" splits athletes into groups by CategoryId. Any
        // other scope numbers the whole list as a single group.
        IEnumerable<IEnumerable<NmAthleteRow>> athleteGroups = drawScope == "per_category"
            ? from item in (IEnumerable<NmAthleteRow>)athletes
              group item by item.CategoryId into categoryGroup
              select categoryGroup.AsEnumerable()
            : [athletes];
        foreach (IEnumerable<NmAthleteRow> athleteGroup in athleteGroups)
        {
            List<NmAthleteRow> list = athleteGroup
                .Where(item => order.ContainsKey(item.TeamName))
                .OrderBy(item => order[item.TeamName])
                .ThenBy(item => item.TeamName, Comparer<string>.Create((string a, string b) => Russian.Compare(a, b)))
                .ThenBy(item => item.Fio, Comparer<string>.Create((string a, string b) => Russian.Compare(a, b)))
                .ToList();
            int drawNumber = 1;
            foreach (NmAthleteRow athlete in list)
            {
                // Each entry that AthleteEntries yields for this athlete gets the current number.
                // The counter then advances once per athlete, not once per entry.
                foreach (NmParticipant entry in AthleteEntries(people, athlete))
                {
                    // The indexer overwrites any earlier number, so an id met twice keeps the last
                    // number written.
                    drawNumbers[entry.Id] = drawNumber;
                }
                drawNumber++;
            }
        }
        return drawNumbers;
    }

    /// <summary>
    /// Numbers event entries separately within each discipline, so the same athlete can get
    /// different numbers in different events. The result covers only people matching the given
    /// athletes. It uses the same team-order, team-name and Fio sort as the unified draw, and
    /// entries of teams missing from order are dropped.
    /// </summary>
    private Dictionary<string, int?> BuildPerEventSchoolDraw(
        IReadOnlyList<NmParticipant> people,
        IReadOnlyList<NmAthleteRow> athletes,
        IReadOnlyDictionary<string, int> order,
        string drawScope)
    {
        List<NmParticipant> sourcePeople = FilterPeople(people, athletes);
        Dictionary<string, int?> drawNumbers = new Dictionary<string, int?>();
        // Grouping by DisciplineId first makes numbering restart at 1 for every discipline. With
        // "per_category" it also restarts within each category.
        foreach (IGrouping<string, NmParticipant> byDiscipline in from item in sourcePeople
                                                                   group item by item.DisciplineId)
        {
            IEnumerable<IEnumerable<NmParticipant>> scopedGroups;
            if (drawScope == "per_category")
            {
                scopedGroups = from item in byDiscipline
                               group item by item.CategoryId into categoryGroup
                               select categoryGroup.AsEnumerable();
            }
            else
            {
                scopedGroups = [byDiscipline];
            }
            foreach (IEnumerable<NmParticipant> scopedGroup in scopedGroups)
            {
                List<NmParticipant> list = scopedGroup
                    .Where(item => order.ContainsKey(item.TeamName))
                    .OrderBy(item => order[item.TeamName])
                    .ThenBy(item => item.TeamName, Comparer<string>.Create((string a, string b) => Russian.Compare(a, b)))
                    .ThenBy(item => item.Fio, Comparer<string>.Create((string a, string b) => Russian.Compare(a, b)))
                    .ToList();
                int drawNumber = 1;
                foreach (NmParticipant participant in list)
                {
                    drawNumbers[participant.Id] = drawNumber;
                    drawNumber++;
                }
            }
        }
        return drawNumbers;
    }

    /// <summary>
    /// Clears draw numbers only for people matching the current athlete list, and only after the
    /// user confirms. Each id is mapped to null, so the store receives every participant in scope
    /// with no number.
    /// </summary>
    private void ClearDraw(IReadOnlyList<NmParticipant> people, IReadOnlyList<NmAthleteRow> athletes)
    {
        List<NmParticipant> scope = FilterPeople(people, athletes);
        if (scope.Count == 0)
        {
            ShowError("Нет участников для очистки жеребьёвки");
            return;
        }
        if (!Confirm("Очистить номера жеребьёвки у текущего списка?"))
        {
            return;
        }
        Run(delegate
        {
            Dictionary<string, int?> empty = scope.ToDictionary((NmParticipant item) => item.Id, (NmParticipant _) => (int?)null);
            _store.NmSetDrawNumbers(_tournament.Id, empty);
            Refresh();
        });
    }

    /// <summary>
    /// Keeps the people whose Fio, team and category key matches one of the athletes. Keys are
    /// compared ordinally through a hash set, so a difference in case means no match.
    /// </summary>
    private List<NmParticipant> FilterPeople(IReadOnlyList<NmParticipant> people, IReadOnlyList<NmAthleteRow> athletes)
    {
        HashSet<string> keys = athletes.Select((NmAthleteRow item) => 
            NationalMultiScoring.AthleteKey(item.Fio, item.TeamName, item.CategoryName)).ToHashSet(StringComparer.Ordinal);
        return people.Where((NmParticipant person) => 
            keys.Contains(NationalMultiScoring.AthleteKey(person.Fio, person.TeamName, person.CategoryName))).ToList();
    }

    /// <summary>
    /// Rebuilds the discipline checkboxes for a category and records them by discipline id in
    /// checks, so the caller can read the choice back. A null selected checks every box, while a
    /// non-null set checks only the ids it contains. When no discipline is allowed, a muted hint
    /// replaces the list. The hint asks for a category when none is chosen and otherwise says the
    /// category has none available.
    /// </summary>
    private void FillDisciplineChecks(
        StackPanel host,
        Dictionary<string, CheckBox> checks,
        string categoryId,
        HashSet<string>? selected)
    {
        host.Children.Clear();
        checks.Clear();
        IReadOnlyList<NmDiscipline> allowed = AllowedDisciplines(categoryId);
        if (allowed.Count == 0)
        {
            host.Children.Add(Muted(string.IsNullOrEmpty(categoryId) ? "Сначала выберите категорию." : "Для этой категории нет доступных видов."));
            return;
        }
        foreach (NmDiscipline item in allowed)
        {
            CheckBox check = new CheckBox
            {
                Content = $"{item.Name} · {NationalMultiScoring.ModeLabel(item.ScoreMode)}",
                IsChecked = selected == null || selected.Contains(item.Id),
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };
            checks[item.Id] = check;
            host.Children.Add(check);
        }
    }

    /// <summary>
    /// An empty category id allows nothing. A null id list from the store means the category has no
    /// restriction and gets every discipline. Otherwise only disciplines whose id is in that list
    /// are returned, in the store's discipline order.
    /// </summary>
    private IReadOnlyList<NmDiscipline> AllowedDisciplines(string categoryId)
    {
        IReadOnlyList<NmDiscipline> disciplines = _store.NmDisciplines(_tournament.Id);
        if (string.IsNullOrEmpty(categoryId))
        {
            return Array.Empty<NmDiscipline>();
        }
        IReadOnlyList<string> categoryDisciplineIds = _store.NmCategoryDisciplineIds(_tournament.Id, categoryId);
        if (categoryDisciplineIds == null)
        {
            return disciplines;
        }
        IReadOnlyList<NmDiscipline> list = (from item in disciplines
                                            where categoryDisciplineIds.Contains(item.Id)
                                            select item).ToList();
        return list;
    }

    /// <summary>
    /// Builds a team or category picker whose last row is the "__ADD__" sentinel. Choosing the
    /// sentinel asks for a name and adds the record. The list is then reloaded and the new id
    /// selected.
    /// </summary>
    private ComboBox TeamCategoryCombo(bool teams)
    {
        var box = new ComboBox();
        box.MinHeight = 36;
        box.Margin = new Thickness(0, 0, 0, 8);
        box.SelectionChanged += (_, _) =>
        {
            // Any selection other than the sentinel, including the change caused by reloading
            // items, leaves the handler without doing anything.
            if (SelectedId(box) != "__ADD__")
            {
                return;
            }
            string? name = AskName(teams ? "Новая команда" : "Новая категория", "Название");
            if (name == null)
            {
                // On cancel the picker falls back to the first real row. It becomes -1 when the
                // sentinel is the only row, so the add prompt does not stay selected.
                box.SelectedIndex = box.Items.Count > 1 ? 0 : -1;
                return;
            }
            try
            {
                string id = teams
                    ? _store.NmAddTeam(_tournament.Id, name).Id
                    : _store.NmAddCategory(_tournament.Id, name).Id;
                // Rows() reads the store again, so the reload includes the record that was just
                // added.
                Refresh();
                Items(box, Rows());
                Select(box, id);
            }
            catch (ArgumentException ex)
            {
                ShowError(ex.Message);
                box.SelectedIndex = box.Items.Count > 1 ? 0 : -1;
            }
        };
        Items(box, Rows());
        return box;

        // Produces the current teams or categories as id and name pairs, followed by the "+ New…"
        // sentinel row.
        IEnumerable<(string Id, string Label)> Rows() =>
            (teams
                ? _store.NmTeams(_tournament.Id).Select(item => (item.Id, item.Name))
                : _store.NmCategories(_tournament.Id).Select(item => (item.Id, item.Name)))
            .Append(("__ADD__", teams ? "+ Новая команда…" : "+ Новая категория…"));
    }

    /// <summary>Выбор команды или категории: ComboBoxItem с id в Tag, SelectedValue — этот id.</summary>
    private static void Items(ComboBox box, IEnumerable<(string Id, string Label)> rows)
    {
        box.SelectedValuePath = "Tag";
        box.Items.Clear();
        foreach (var (id, label) in rows)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        // «+ Новая…» последней строкой не выбирается сама, иначе окно ввода открылось бы без спроса.
        box.SelectedIndex = box.Items.Count > 1 ? 0 : -1;
    }

    /// <summary>Список каталога (команды, категории, виды): сами записи, показывается их Name.</summary>
    private static void Items(ItemCollection items, IEnumerable<object> values)
    {
        items.Clear();
        foreach (var value in values) items.Add(value);
    }

    /// <summary>
    /// This works because Items sets SelectedValuePath to Tag. Setting SelectedValue to an id
    /// selects the row whose Tag equals that id.
    /// </summary>
    private static void Select(ComboBox box, string id) =>
        box.SelectedValue = id;

    /// <summary>
    /// Remembers which catalog tab is open: true for categories, false for teams. Because it is a
    /// field, the last tab stays chosen the next time the catalog opens.
    /// </summary>
    private bool NmCategoryMode;

    /// <summary>
    /// Returns the trimmed new name, or null when the dialog is cancelled.
    /// </summary>
    private string? RenameModal(string title, string current)
    {
        TextBox box = Field(current);
        StackPanel body = new StackPanel { MinWidth = 360.0 };
        body.Children.Add(Label("Название"));
        body.Children.Add(box);
        return Modal(title, body, "Сохранить", cancel: true) ? box.Text.Trim() : null;
    }

    /// <summary>
    /// Reads both picker ids and throws ArgumentException when either is empty or still the
    /// "__ADD__" sentinel. Callers inside Run therefore show the message in ErrorText.
    /// </summary>
    private void EnsureTeamCategoryPicks(
        ComboBox teamPick,
        ComboBox catPick,
        out string teamId,
        out string categoryId)
    {
        teamId = SelectedId(teamPick);
        categoryId = SelectedId(catPick);
        if (string.IsNullOrEmpty(teamId) || teamId == "__ADD__")
        {
            throw new ArgumentException("Выберите команду");
        }
        if (string.IsNullOrEmpty(categoryId) || categoryId == "__ADD__")
        {
            throw new ArgumentException("Выберите категорию");
        }
    }

    /// <summary>
    /// Returns the trimmed entered text, or null when the user cancels.
    /// </summary>
    private string? AskName(string title, string label)
    {
        TextBox box = Field();
        StackPanel body = new StackPanel
        {
            MinWidth = 360.0
        };
        body.Children.Add(Label(label));
        body.Children.Add(box);
        return Modal(title, body, "Добавить", cancel: true) ? box.Text.Trim() : null;
    }

    /// <summary>
    /// Opens a blocking catalog dialog with tabs for teams and categories. After it closes, the
    /// view is refreshed and _changed is raised.
    /// </summary>
    private void OpenCatalogModal()
    {
        if (_store == null || _tournament == null)
        {
            return;
        }
        // Store and tournament are copied into locals, so the button closures below keep using
        // them while the dialog is open.
        TournamentStore store = _store;
        Tournament tournament = _tournament;
        StackPanel root = new StackPanel
        {
            MinWidth = 900.0
        };
        // Rebuilds the whole dialog content from the store. Tab switches and every successful edit
        // call it, so the list always shows stored data.
        void Rebuild()
        {
            root.Children.Clear();
            StackPanel tabs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
            };
            Button teamsTab = Tab("Команды", !NmCategoryMode, delegate
            {
                NmCategoryMode = false;
                Rebuild();
            });
            tabs.Children.Add(teamsTab);
            Button catsTab = Tab("Категории", NmCategoryMode, delegate
            {
                NmCategoryMode = true;
                Rebuild();
            });
            tabs.Children.Add(catsTab);
            root.Children.Add(tabs);
            Grid split = new Grid
            {
                MinHeight = 420.0
            };
            split.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.2, GridUnitType.Star)
            });
            split.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0.8, GridUnitType.Star)
            });
            ListBox list = new ListBox
            {
                Margin = new Thickness(0.0, 4.0, 14.0, 0.0),
                Style = Need("PathListBox")
            };
            Grid.SetColumn(list, 0);
            split.Children.Add(list);
            StackPanel actions = new StackPanel();
            Grid.SetColumn(actions, 1);
            split.Children.Add(actions);
            root.Children.Add(split);
            if (NmCategoryMode)
            {
                Items(list.Items, store.NmCategories(tournament.Id));
                actions.Children.Add(Action("Виды для категории", delegate
                {
                    int index = list.SelectedIndex;
                    // Each action first checks that the list has a valid selection of the expected
                    // type. Without one, clicking the button does nothing.
                    if (index >= 0 && index < list.Items.Count && list.Items[index] is NmCategory nmCategory)
                    {
                        OpenCategoryDisciplines(nmCategory, Rebuild);
                    }
                }, primary: true, danger: false, good: false, margin: new Thickness(0.0, 0.0, 0.0, 8.0)));
                actions.Children.Add(Action("Переименовать", delegate
                {
                    int index = list.SelectedIndex;
                    if (index >= 0 && index < list.Items.Count && list.Items[index] is NmCategory nmCategory)
                    {
                        string? text = RenameModal("Переименовать категорию", nmCategory.Name);
                        if (text != null)
                        {
                            // Rename and delete run inside Run, so a store ArgumentException
                            // appears in ErrorText and the dialog is not rebuilt.
                            Run(delegate
                            {
                                store.NmRenameCategory(tournament.Id, nmCategory.Id, text);
                                Rebuild();
                            });
                        }
                    }
                }, margin: new Thickness(0.0, 0.0, 0.0, 8.0)));
                actions.Children.Add(Action("Удалить", delegate
                {
                    int index = list.SelectedIndex;
                    if (index >= 0 && index < list.Items.Count && list.Items[index] is NmCategory nmCategory)
                    {
                        if (!Confirm("Удалить категорию?"))
                        {
                            return;
                        }
                        Run(delegate
                        {
                            store.NmRemoveCategory(tournament.Id, nmCategory.Id);
                            Rebuild();
                        });
                    }
                }, danger: true, good: false, margin: new Thickness(0.0, 0.0, 0.0, 8.0)));
            }
            else
            {
                Items(list.Items, store.NmTeams(tournament.Id));
                actions.Children.Add(Action("Добавить", delegate
                {
                    string? text = AskName("Новая команда", "Название");
                    if (text != null)
                    {
                        Run(delegate
                        {
                            store.NmAddTeam(tournament.Id, text);
                            Rebuild();
                        });
                    }
                }, primary: true, danger: false, good: false, margin: new Thickness(0.0, 0.0, 0.0, 8.0)));
                actions.Children.Add(Action("Переименовать", delegate
                {
                    int index = list.SelectedIndex;
                    if (index >= 0 && index < list.Items.Count && list.Items[index] is NmTeam item)
                    {
                        string? text = RenameModal("Переименовать команду", item.Name);
                        if (text != null)
                        {
                            Run(delegate
                            {
                                store.NmRenameTeam(tournament.Id, item.Id, text);
                                Rebuild();
                            });
                        }
                    }
                }, margin: new Thickness(0.0, 0.0, 0.0, 8.0)));
                actions.Children.Add(Action("Удалить", delegate
                {
                    int index = list.SelectedIndex;
                    if (index >= 0 && index < list.Items.Count && list.Items[index] is NmTeam item)
                    {
                        if (!Confirm("Удалить команду?"))
                        {
                            return;
                        }
                        Run(delegate
                        {
                            store.NmRemoveTeam(tournament.Id, item.Id);
                            Rebuild();
                        });
                    }
                }, danger: true, good: false, margin: new Thickness(0.0, 0.0, 0.0, 8.0)));
                // The teams tab replaces the PathListBox style set at construction with
                // TeamListBox.
                list.Style = Need("TeamListBox");
            }
            // After every rebuild the first row is selected again, so the actions always have a
            // target when the list is not empty.
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        }
        Rebuild();
        // Modal blocks until the dialog is closed, so Refresh and _changed run only afterwards.
        Modal("Категории и команды", root, "Закрыть", cancel: false, wide: true);
        Refresh();
        _changed?.Invoke();
    }

    /// <summary>
    /// Edits which disciplines a category allows. A null id list from the store opens the dialog in
    /// "all disciplines" mode. On save, the checked ids and the all flag are stored together, and
    /// the catalog dialog is rebuilt.
    /// </summary>
    private void OpenCategoryDisciplines(NmCategory category, Action rebuildCatalog)
    {
        TournamentStore store = _store;
        Tournament tournament = _tournament;
        IReadOnlyList<NmDiscipline> allDisciplines = store.NmDisciplines(tournament.Id);
        IReadOnlyList<string>? selected = store.NmCategoryDisciplineIds(tournament.Id, category.Id);
        bool selectAll = selected == null;
        StackPanel root = new StackPanel
        {
            MinWidth = 420.0
        };
        root.Children.Add(new TextBlock
        {
            Text = category.Name,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        });
        CheckBox allBox = new CheckBox
        {
            Content = "Все виды программы",
            IsChecked = selectAll,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
        };
        root.Children.Add(allBox);
        Dictionary<string, CheckBox> checks = new Dictionary<string, CheckBox>();
        foreach (NmDiscipline discipline in allDisciplines)
        {
            CheckBox check = new CheckBox
            {
                Content = discipline.Name + " · " + NationalMultiScoring.ModeLabel(discipline.ScoreMode),
                IsChecked = selectAll || (selected?.Contains(discipline.Id) ?? false),
                IsEnabled = !selectAll,
                Opacity = selectAll ? 0.55 : 1.0,
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };
            checks[discipline.Id] = check;
            root.Children.Add(check);
        }
        allBox.Checked += delegate
        {
            foreach (CheckBox value in checks.Values)
            {
                value.IsChecked = true;
                value.IsEnabled = false;
                value.Opacity = 0.55;
            }
        };
        // Unchecking "all" only enables the boxes and keeps their checked state, so they all start
        // out still checked.
        allBox.Unchecked += delegate
        {
            foreach (CheckBox value in checks.Values)
            {
                value.IsEnabled = true;
                value.Opacity = 1.0;
            }
        };
        if (Modal("Виды для категории", root, "Сохранить", cancel: true))
        {
            Run(delegate
            {
                // The ids are read when Save is pressed. In "all" mode this is every discipline,
                // because every box is checked.
                List<string> disciplineIds = (from item in checks
                                              where item.Value.IsChecked == true
                                              select item.Key).ToList();
                store.NmSetCategoryDisciplines(tournament.Id, category.Id, allBox.IsChecked ?? false, disciplineIds);
                rebuildCatalog();
            });
        }
    }

    /// <summary>
    /// RenderDisciplines fills the dialog body. After the blocking dialog closes, the view is
    /// refreshed and _changed is raised.
    /// </summary>
    private void OpenDisciplinesModal()
    {
        if (_store == null || _tournament == null)
        {
            return;
        }
        StackPanel root = new StackPanel
        {
            MinWidth = 640.0
        };
        RenderDisciplines(root);
        Modal("Виды программы", root, "Закрыть", cancel: false, wide: true);
        Refresh();
        _changed?.Invoke();
    }

    /// <summary>
    /// Writes attempts only when at least one of the first five normalized field values differs
    /// ordinally from the stored value. Slots past the end of either list count as null, and values
    /// beyond the fifth slot are not compared. Example: three fields whose normalized values equal
    /// three stored attempts compare equal in slots 0–2, and null equals null in slots 3 and 4, so
    /// nothing is written.
    /// </summary>
    private void SaveAttempts(NmParticipant person, IReadOnlyList<TextBox> fields)
    {
        Run(delegate
        {
            List<string?> attempts = fields.Select((TextBox item) => item.Text).ToList();
            bool unchanged = true;
            for (int i = 0; i < 5; i++)
            {
                string? a = i < attempts.Count ? NationalMultiScoring.NormalizeAttempt(attempts[i]) : null;
                string? b = i < person.Attempts.Count ? person.Attempts[i] : null;
                if (!string.Equals(a, b, StringComparison.Ordinal))
                {
                    unchanged = false;
                    break;
                }
            }
            if (!unchanged)
            {
                // The raw field texts are passed to the store, not the normalized values used in
                // the comparison.
                _store.NmSetAttempts(_tournament.Id, person.Id, attempts);
                Refresh();
            }
        });
    }

    /// <summary>
    /// Sorts copies of the rows by the combined "team|category" string, then by place ascending,
    /// then by Fio. Every participant id must be a key in places, because the indexer throws
    /// KeyNotFoundException for a missing one.
    /// </summary>
    private List<NmParticipant> SortDisciplineRows(IReadOnlyList<NmParticipant> people, IReadOnlyDictionary<string, int> places, string mode)
    {
        List<NmParticipant> list = people.ToList();
        list.Sort(delegate (NmParticipant a, NmParticipant b)
        {
            string keyA = a.TeamName + "|" + a.CategoryName;
            string keyB = b.TeamName + "|" + b.CategoryName;
            int byGroup = Russian.Compare(keyA, keyB);
            if (byGroup != 0)
            {
                return byGroup;
            }
            int placeA = places[a.Id];
            int placeB = places[b.Id];
            if (placeA != placeB)
            {
                return placeA.CompareTo(placeB);
            }
            return Russian.Compare(a.Fio, b.Fio);
        });
        return list;
    }

    /// <summary>
    /// Clicking the header of the current sort column reverses the direction. Clicking a different
    /// column sorts it ascending, and either way the view is redrawn.
    /// </summary>
    private UIElement SortTh(string label, string key)
    {
        return MasWrestlingChrome.SortableTh(label, _sortKey == key, _sortAsc, delegate
        {
            if (_sortKey == key)
            {
                _sortAsc = !_sortAsc;
            }
            else
            {
                _sortKey = key;
                _sortAsc = true;
            }
            Render();
        });
    }

    /// <summary>
    /// Produces one row per athlete key. The row takes the ids and names from the first participant
    /// in each group, in input order.
    /// </summary>
    private static List<NmAthleteRow> DistinctAthletes(IReadOnlyList<NmParticipant> people)
    {
        return people.GroupBy((NmParticipant person) => 
            NationalMultiScoring.AthleteKey(person.Fio, person.TeamName, person.CategoryName)).Select(group =>
            {
                NmParticipant first = group.First();
                return new NmAthleteRow(first.Fio, first.TeamId, first.TeamName, first.CategoryId, first.CategoryName);
            }).ToList();
    }

    /// <summary>
    /// Reloads the tournament from the store by id and shows it. If the tournament no longer
    /// exists, the view stays as it is.
    /// </summary>
    private void Refresh()
    {
        if (_store == null || _tournament == null)
        {
            return;
        }
        Tournament? tournament = _store.Get(_tournament.Id);
        if (tournament != null)
        {
            Show(tournament);
        }
    }

    /// <summary>
    /// Hides the error text when the action succeeds, and shows the message when it throws
    /// ArgumentException. Other exception types are not caught.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
            ErrorText.Visibility = Visibility.Collapsed;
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

    /// <summary>
    /// Returns true only for the Yes button. Closing the box or choosing No counts as false.
    /// </summary>
    private static bool Confirm(string message)
    {
        return MessageBox.Show(message, "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private Button Tab(string caption, bool active, Action click)
    {
        Button button = new Button();
        button.Content = caption;
        button.Style = Need(active ? "PrimaryButton" : "GhostButton");
        button.Margin = new Thickness(0.0, 0.0, 8.0, 8.0);
        button.Click += delegate
        {
            click();
        };
        return button;
    }

    /// <summary>
    /// Style precedence is good, then primary, then danger, then ghost. Example: primary and danger
    /// both true gives PrimaryButton.
    /// </summary>
    private Button Action(
        string caption,
        Action click,
        bool primary = false,
        bool danger = false,
        bool good = false,
        Thickness margin = default(Thickness))
    {
        Button button = new Button();
        button.Content = caption;
        button.Style = Need(good ? "GoodButton" : (primary ? "PrimaryButton" : (danger ? "DangerButton" : "GhostButton")));
        button.Margin = margin;
        button.Click += delegate
        {
            click();
        };
        return button;
    }

    private static Border Card(string title, UIElement body, string? note = null, UIElement? aside = null)
    {
        return MasWrestlingChrome.Panel(title, body, note, aside);
    }

    /// <summary>
    /// Shows the shared dialog over the application's main window. The optional valid check is
    /// passed on to it unchanged.
    /// </summary>
    private static bool Modal(string title, UIElement body, string accept, bool cancel = true, bool wide = false, Func<bool>? valid = null)
    {
        Window owner = Application.Current!.MainWindow;
        return SiteDialog.Show(owner, title, body, accept, cancel, wide, valid);
    }

    /// <summary>
    /// Builds a compact field, 44 px wide and limited to 4 characters, on top of the base Field
    /// styling.
    /// </summary>
    private TextBox NumberBox(string text = "")
    {
        TextBox box = Field(text);
        box.Width = 44.0;
        box.MinWidth = 44.0;
        box.MaxWidth = 44.0;
        box.MinHeight = 30.0;
        box.MaxLength = 4;
        box.Padding = new Thickness(2.0, 2.0, 2.0, 2.0);
        box.FontSize = 14.0;
        box.FontWeight = FontWeights.Black;
        box.HorizontalAlignment = HorizontalAlignment.Center;
        box.HorizontalContentAlignment = HorizontalAlignment.Center;
        return box;
    }

    /// <summary>
    /// Applies the FieldBox style first, then sets font, size, weight and colour directly on the
    /// box, which override the style's values.
    /// </summary>
    private static TextBox Field(string text = "")
    {
        TextBox box = new TextBox();
        box.Style = Need("FieldBox");
        box.Text = text;
        box.FontFamily = new FontFamily("Segoe UI");
        box.FontSize = 15.0;
        box.FontWeight = FontWeights.SemiBold;
        box.Foreground = Brush("#0F172A");
        return box;
    }
}
