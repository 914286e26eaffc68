/*
 * Shows one tournament's mas-wrestling event on two screens, registration and protocol, and
 * rebuilds the whole visual tree from the store after every change. The host calls Bind first and
 * then Show. Show records the tournament, and Render clears ScreenBar and Body and fills them
 * through RenderRegistration or RenderProtocol, with _rendering set so that events raised during
 * the rebuild do not write back. User actions go through Run, which calls a store method and shows
 * any ArgumentException in ErrorText; the action then calls Refresh, which reloads the tournament
 * and renders again. Filters, sort keys, the chosen protocol category and the unsaved bracket
 * preference live in fields, so they survive each rebuild.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

/// <summary>
/// Вид «Мас-рестлинг». Регистрация участников (категория, команда),
/// жеребьёвка и протокол: место вводится цифрой вручную или
/// заполняется по сетке схваток.
/// </summary>
public partial class MasWrestlingView : UserControl
{
    /// <summary>
    /// Culture-aware comparer used by SortParticipants, so Cyrillic names, teams and categories
    /// sort alphabetically rather than by character code.
    /// </summary>
    private static readonly CompareInfo Russian = CultureInfo.GetCultureInfo("ru-RU").CompareInfo;

    /// <summary>
    /// Set by Bind. Until both _store and _tournament are non-null, Render and Refresh return
    /// without doing anything.
    /// </summary>
    private TournamentStore? _store;
    /// <summary>
    /// Invoked only after the bout system changes in SystemChoice. Every other change reloads this
    /// view itself through Refresh.
    /// </summary>
    private Action? _changed;
    /// <summary>
    /// The tournament last passed to Show. Refresh replaces it with a fresh copy from the store
    /// after each mutation.
    /// </summary>
    private Tournament? _tournament;
    /// <summary>
    /// Recomputed on every Show. When true, add, edit, delete, draw and bracket controls are either
    /// left out or made read-only.
    /// </summary>
    private bool _archived;
    /// <summary>
    /// True only while Render runs. The SelectionChanged, Checked and LostFocus handlers check it,
    /// so events fired while controls are built or torn down do not save or start a nested render.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Selects which screen Render builds: false for registration, true for protocol.
    /// </summary>
    private bool _protocol;
    /// <summary>
    /// Category id for the registration tabs, where "" means every category. RenderRegistration
    /// resets it to "" when the id no longer exists, for example after the category is deleted in
    /// the catalog dialog.
    /// </summary>
    private string _categoryFilter = "";
    /// <summary>
    /// Team id from the registration team picker, where "" means all teams. It is reset the same
    /// way as the category filter when the team disappears.
    /// </summary>
    private string _teamFilter = "";
    /// <summary>
    /// An id that no longer matches any category is also replaced by the first category on the next
    /// protocol render, while "" is kept as chosen.
    /// </summary>
    private string _protocolCategory = null!; // пока не выбрана — первая категория; "" — все категории
    /// <summary>
    /// Sort key for the protocol tables: "draw", "fio", "team" or "place". Any other value,
    /// including "default", sorts by draw number in SortParticipants.
    /// </summary>
    private string _protocolSortKey = "default";
    /// <summary>
    /// Direction for _protocolSortKey. ToggleProtocolSort flips it when the same header is clicked
    /// again and resets it to ascending when a new key is chosen.
    /// </summary>
    private bool _protocolSortAsc = true;
    /// <summary>
    /// Sort key for the registration table. It can also be "category", which is swapped for
    /// "default" inside category bands because the grouping already separates categories.
    /// </summary>
    private string _regSortKey = "default";
    private bool _regSortAsc = true;
    /// <summary>
    /// Per-category choice between manual places and the bracket, for categories that have no
    /// bracket built yet. PlaceMode reads it only when the store returns no bracket, and it is kept
    /// in memory only, never sent to the store.
    /// </summary>
    private readonly Dictionary<string, bool> _preferBracket = new();

    public MasWrestlingView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Must be called before Show, since Render, Refresh and every action dereference _store.
    /// </summary>
    public void Bind(TournamentStore store, Action changed)
    {
        _store = store;
        _changed = changed;
    }

    /// <summary>
    /// Entry point both for the host and for Refresh. It re-reads the archived status each time, so
    /// archiving a tournament takes effect on the next reload.
    /// </summary>
    public void Show(Tournament tournament)
    {
        _tournament = tournament;
        _archived = tournament.Status == "archived";
        Render();
    }

    /// <summary>
    /// Rebuilds both the header bar and the body from scratch. Nothing is patched in place, so
    /// every handler captures data from the render that created it.
    /// </summary>
    private void Render()
    {
        if (_store is null || _tournament is null)
        {
            return;
        }
        // Must be set before the old controls are cleared, because removing focused fields can
        // raise LostFocus, and those handlers must not save during the rebuild.
        _rendering = true;
        // Hides any previous error on every render, so a message from ShowError lasts only until
        // the next successful action or screen switch.
        ErrorText.Visibility = Visibility.Collapsed;
        ScreenBar.Children.Clear();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The protocol screen offers only a way back. The registration screen offers the catalog
        // dialog and the switch to the protocol.
        if (_protocol)
        {
            actions.Children.Add(Action(
                "Назад к регистрации", () => { _protocol = false; Render(); }));
        }
        else
        {
            actions.Children.Add(Action(
                "Категории и команды", OpenCatalog,
                margin: new Thickness(0, 0, 8, 0)));
            actions.Children.Add(Action(
                "Открыть протокол", () => { _protocol = true; Render(); }, good: true));
        }
        ScreenBar.Children.Add(MasWrestlingChrome.Screen(
            _protocol ? "Мас-рестлинг — протокол" : "Мас-рестлинг — регистрация",
            _protocol
                ? "Ввод: место цифрами 1, 2, 3… (как в протоколе вида). Меньше — лучше. Для схваток можно выбрать категорию и переключить «Места в этом виде» на сетку схваток — места заполнятся автоматически."
                : "Создайте соревнование, задайте категории и команды, затем зарегистрируйте участников. Схватки и места — в протоколе.",
            actions));
        Body.Children.Clear();
        // The finally clause clears _rendering even when building throws; otherwise every later
        // selection or focus event would be ignored for good.
        try
        {
            if (_protocol)
            {
                RenderProtocol();
            }
            else
            {
                RenderRegistration();
            }
        }
        finally
        {
            _rendering = false;
        }
    }

    /// <summary>
    /// Builds the registration screen: a card with add buttons or an archive note, then the
    /// participants card with the team filter, draw buttons, draw-scope radios, category tabs and
    /// the participant table. All lists are reloaded from the store on each call.
    /// </summary>
    private void RenderRegistration()
    {
        var store = _store!;
        var tournament = _tournament!;
        var categories = store.MasCategories(tournament.Id);
        var teams = store.MasTeams(tournament.Id);
        var people = store.MasParticipants(tournament.Id);
        // Drops a stale category filter before it is used for the tabs or for VisiblePeople. An
        // unknown id would otherwise hide every participant.
        if (categories.All(item => item.Id != _categoryFilter))
        {
            _categoryFilter = "";
        }
        if (teams.All(item => item.Id != _teamFilter))
        {
            _teamFilter = "";
        }

        var form = new StackPanel();
        if (!_archived)
        {
            var bar = new WrapPanel();
            bar.Children.Add(Action(
                "+ Участник", OpenAddParticipant, primary: true,
                margin: new Thickness(0, 0, 8, 8)));
            bar.Children.Add(Action(
                "Массово добавить", OpenBulkParticipants,
                margin: new Thickness(0, 0, 8, 8)));
            form.Children.Add(bar);
        }
        else
        {
            form.Children.Add(Muted("Турнир в архиве — заявки только для просмотра."));
        }
        // The header card's aside shows the total number of registered participants, not the
        // number after filtering.
        Body.Children.Add(Card(
            "Заявка участника",
            form,
            "ФИО, команда (организация), категория (возрастная группа)",
            MasWrestlingChrome.Stat(people.Count)));

        // Read once per render. It is both shown as the checked radio and passed to the draw
        // buttons, so a draw uses the scope the user sees.
        var drawScope = store.MasDrawScope(tournament.Id);
        var drawArea = new StackPanel();
        // Participants left after both the category and the team filter. This list is captured by
        // the three draw buttons, so random draw, school draw and clearing all act only on people
        // currently shown.
        var visible = VisiblePeople(people, categories);

        var teamFilter = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        teamFilter.Children.Add(new TextBlock
        {
            Text = "Команда:",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#64748B"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 8),
        });
        var teamPicker = new ComboBox
        {
            MinHeight = 36,
            MinWidth = 220,
            Margin = new Thickness(0, 0, 16, 8),
        };
        // Item 0 stands for "all teams" with an empty Tag. Team items follow in store order, so
        // each team sits one index after its position in teams.
        teamPicker.Items.Add(new ComboBoxItem { Content = "Все команды", Tag = "" });
        foreach (var team in teams)
        {
            teamPicker.Items.Add(new ComboBoxItem { Content = team.Name, Tag = team.Id });
        }
        // Picks the current filter by shifting the team index by one. For example, a filter on the
        // third team gives FindIndex 2 and selects item 3, while an empty filter gives FindIndex
        // -1 and selects item 0.
        teamPicker.SelectedIndex = Math.Max(
            0, teams.ToList().FindIndex(item => item.Id == _teamFilter) + 1);
        // Stores the chosen Tag as the new filter and renders again. Selections made while
        // _rendering is set are ignored.
        teamPicker.SelectionChanged += (_, _) =>
        {
            if (_rendering || teamPicker.SelectedItem is not ComboBoxItem item)
            {
                return;
            }
            // A missing or non-string Tag falls back to "", which means no team filter.
            _teamFilter = item.Tag as string ?? "";
            Render();
        };
        teamFilter.Children.Add(teamPicker);
        if (!_archived)
        {
            // Draw tools are offered only for tournaments that are not archived, because each of
            // them writes draw numbers to the store.
            teamFilter.Children.Add(Action(
                "Рандом жеребьёвки", () => RandomDraw(visible, categories, drawScope),
                margin: new Thickness(0, 0, 8, 8)));
            teamFilter.Children.Add(Action(
                "Жеребьёвка по школам", () => SchoolDraw(visible, categories, drawScope),
                margin: new Thickness(0, 0, 8, 8)));
            teamFilter.Children.Add(Action(
                "Очистить жеребьёвку", () => ClearDraw(visible), danger: true,
                margin: new Thickness(0, 0, 8, 8)));
        }
        drawArea.Children.Add(teamFilter);

        var mode = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        mode.Children.Add(new TextBlock
        {
            Text = "Режим жеребьёвки",
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 8),
        });
        // The two scope radios share one group. Checking one persists the scope through
        // ScopeChoice, and the other is unchecked automatically.
        mode.Children.Add(ScopeChoice(
            "Единый — одна нумерация на всех (номера не повторяются между категориями)",
            drawScope == "unified", "unified"));
        mode.Children.Add(ScopeChoice(
            "По категориям — в каждой категории свои 1, 2, 3…",
            drawScope == "per_category", "per_category"));
        drawArea.Children.Add(mode);

        var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The "all" tab uses the primary style when the category filter is empty. Each category
        // tab is highlighted when its id matches the filter.
        tabs.Children.Add(TabButton(
            "Все категории", _categoryFilter == "", () =>
            {
                _categoryFilter = "";
                Render();
            }));
        foreach (var category in categories)
        {
            // Copies the id into a local, so each tab's click lambda sets its own category rather
            // than the loop variable.
            var id = category.Id;
            tabs.Children.Add(TabButton(category.Name, _categoryFilter == id, () =>
            {
                _categoryFilter = id;
                Render();
            }));
        }
        drawArea.Children.Add(tabs);
        drawArea.Children.Add(new TextBlock
        {
            Text = "Участники",
            FontSize = 12,
            FontWeight = FontWeights.ExtraBold,
            Foreground = Brush("#334155"),
            Margin = new Thickness(0, 4, 0, 8),
        });
        // Uses the filtered list, while teams and categories are the full lists, so the edit
        // dialog can move a person to any team or category.
        drawArea.Children.Add(ParticipantTable(visible, teams, categories));

        Body.Children.Add(Card("Участники", drawArea));
    }

    /// <summary>
    /// Builds the protocol screen: a header card with the event chips, the category picker, the
    /// bout-system radios and the place-mode switch; then the bracket card when one category is in
    /// bracket mode; then the places table for the chosen categories.
    /// </summary>
    private void RenderProtocol()
    {
        var store = _store!;
        var tournament = _tournament!;
        var categories = store.MasCategories(tournament.Id);
        foreach (var category in categories)
        {
            store.MasBracket(tournament.Id, category.Id);
        }
        var people = store.MasParticipants(tournament.Id);
        // && binds tighter than ||, so this resets the selection when nothing was chosen yet, or
        // when a non-empty id no longer exists. It becomes the first category, or "" when there
        // are none. An explicit "" (all categories) is kept.
        if (_protocolCategory is null || _protocolCategory != "" && categories.All(item => item.Id != _protocolCategory))
        {
            _protocolCategory = categories.Count == 0 ? "" : categories[0].Id;
        }
        // A bracket is looked up only for a single category. With "all categories" it is null, and
        // because SetMode is offered only for one category, PlaceMode then returns "manual".
        var bracket = string.IsNullOrEmpty(_protocolCategory)
            ? null
            : store.MasBracket(tournament.Id, _protocolCategory);
        // "bracket" or "manual". It drives the format chip, the segment state, the mode note,
        // whether the bracket card is shown, and which warning ClearBracket asks.
        var mode = PlaceMode(bracket);

        var head = new StackPanel();
        var chips = new WrapPanel();
        chips.Children.Add(MasWrestlingChrome.Chip("Соревнование:", tournament.Name));
        chips.Children.Add(MasWrestlingChrome.Chip("Дата:", tournament.Date.ToString("dd.MM.yyyy")));
        chips.Children.Add(MasWrestlingChrome.Chip(
            "Формат:",
            ProtocolFormatLabel(mode, tournament.Format, string.IsNullOrEmpty(_protocolCategory))));
        head.Children.Add(chips);
        head.Children.Add(Label("Категория"));
        var pick = new ComboBox
        {
            MinHeight = 36,
            Margin = new Thickness(0, 0, 0, 8),
        };
        pick.Items.Add(new ComboBoxItem { Content = "Все категории", Tag = "" });
        foreach (var category in categories)
        {
            pick.Items.Add(new ComboBoxItem { Content = category.Name, Tag = category.Id });
        }
        // Item 0 is "all categories", so a specific category sits at its list index plus one.
        pick.SelectedIndex = string.IsNullOrEmpty(_protocolCategory)
            ? 0
            : categories.ToList().FindIndex(item => item.Id == _protocolCategory) + 1;
        // The new choice is stored and the whole screen re-rendered, which also reloads the
        // bracket for that category.
        pick.SelectionChanged += (_, _) =>
        {
            if (_rendering || pick.SelectedItem is not ComboBoxItem item)
            {
                return;
            }
            _protocolCategory = item.Tag as string ?? "";
            Render();
        };
        head.Children.Add(pick);
        head.Children.Add(new TextBlock
        {
            Text = "Система схваток",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 8, 0, 6),
        });
        // Double elimination is shown as selected for any tournament format other than
        // round_robin. Round robin is selected only for that exact value.
        head.Children.Add(SystemChoice(
            "До двух поражений, группы А и В",
            tournament.Format != "round_robin", "double_ab"));
        head.Children.Add(SystemChoice(
            "Круговая — каждый с каждым, место по числу побед",
            tournament.Format == "round_robin", "round_robin"));
        head.Children.Add(new TextBlock
        {
            Text = "Для видов с результатом «место». Уже построенная сетка сменится только после «Перестроить».",
            Foreground = Brush("#64748B"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8),
        });
        // The place-mode switch belongs to one category, because each category has its own bracket
        // and its own Active flag.
        if (!string.IsNullOrEmpty(_protocolCategory))
        {
            var places = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            places.Children.Add(new TextBlock
            {
                Text = "Места в этом виде:",
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 8),
            });
            // The segment's first action switches to manual places (SetMode(false)) and the second
            // to the bracket (SetMode(true)).
            places.Children.Add(MasWrestlingChrome.Segment(
                "Вручную", "Сетка схваток", mode == "manual",
                () => SetMode(false), () => SetMode(true)));
            // Clearing is offered only when a bracket already exists and the tournament is
            // editable, and it works in either mode.
            if (bracket is not null && !_archived)
            {
                places.Children.Add(Action(
                    "Очистить сетку", () => ClearBracket(mode), danger: true,
                    margin: new Thickness(8, 0, 0, 0)));
            }
            head.Children.Add(places);
            head.Children.Add(new TextBlock
            {
                Text = ModeNote(mode, bracket),
                Foreground = Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
        else
        {
            head.Children.Add(new TextBlock
            {
                Text = "Выберите категорию, чтобы выбрать способ: сетка строится отдельно для каждой категории.",
                Foreground = Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        Body.Children.Add(Card("Протокол", head));

        // The bracket card appears only in bracket mode. In manual mode an existing bracket stays
        // stored but hidden, as ModeNote says.
        if (mode == "bracket" && !string.IsNullOrEmpty(_protocolCategory))
        {
            Body.Children.Add(Card(
                "Сетка схваток",
                BracketBody(bracket, people.Where(person => person.CategoryId == _protocolCategory).ToList())));
        }
        // In "all categories" mode the table lists every category. Otherwise it shows just the
        // chosen one, found by id.
        IReadOnlyList<MasCategory> shown = string.IsNullOrEmpty(_protocolCategory)
            ? categories
            : categories.Where(item => item.Id == _protocolCategory).ToList();
        Body.Children.Add(Card("Таблица", ProtocolTable(shown, people)));
    }

    /// <summary>
    /// Builds the bracket card for the chosen category. With no bracket yet it explains why none
    /// exists or offers to build one. With a bracket it shows the rebuild button, the legend, the
    /// standings and the bout columns, inside a horizontal scroller.
    /// </summary>
    private UIElement BracketBody(MasBracketView? bracket, IReadOnlyList<MasParticipant> people)
    {
        var panel = new StackPanel();
        // An existing bracket keeps its own System, even after the tournament format is switched.
        // The tournament format decides the wording only before a bracket is built.
        var roundRobin = (_tournament!.Format == "round_robin" && bracket is null)
            || bracket?.System == "round_robin";
        panel.Children.Add(new TextBlock
        {
            Text = roundRobin
                ? "Каждый встречается с каждым. Место — по числу побед, когда сыграны все схватки: больше побед — выше, одинаковое число побед — одно место."
                : "До двух поражений: проигравший в группе А уходит в группу В, проигравший в группе В выбывает. Пары по жеребьёвке: 1–2, 3–4… Финал группы А: победитель — 1 место, проигравший — 2 место. Победитель группы В — 3 место.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#334155"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        // Stale marks a bracket built before the category's membership changed. The rebuild hint
        // is shown only when rebuilding is possible, that is, when the tournament is not archived.
        if (bracket is not null && bracket.Stale)
        {
            panel.Children.Add(MasWrestlingChrome.Warn(_archived
                ? "Состав категории изменился после построения сетки."
                : "Состав категории изменился после построения сетки. Нажмите «Перестроить», чтобы включить всех участников (результаты схваток будут сброшены)."));
        }
        if (bracket is null)
        {
            // At least two participants are needed; with zero or one, neither build button nor
            // hint is offered.
            if (people.Count < 2)
            {
                panel.Children.Add(Muted("Для сетки нужно минимум 2 участника в категории."));
            }
            else if (_archived)
            {
                panel.Children.Add(Muted("Сетка ещё не построена."));
            }
            else
            {
                panel.Children.Add(Muted(
                    $"Участников в категории: {people.Count}. Порядок пар берётся из номеров жеребьёвки."));
                panel.Children.Add(Action(
                    roundRobin ? "Построить круг" : "Построить сетку",
                    () => Run(() =>
                    {
                        // false asks for a first build. The rebuild path below passes true only
                        // after the user confirms that bout results will be lost.
                        _store!.MasBuildBracket(_tournament.Id, _protocolCategory, false);
                        Refresh();
                    }),
                    primary: true,
                    margin: new Thickness(0, 8, 0, 0)));
            }
            return panel;
        }

        if (!_archived)
        {
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(Action(
                "Перестроить",
                () =>
                {
                    if (!Confirm("Перестроить сетку? Результаты схваток в этой категории будут сброшены."))
                    {
                        return;
                    }
                    Run(() =>
                    {
                        _store!.MasBuildBracket(_tournament.Id, _protocolCategory, true);
                        Refresh();
                    });
                },
                margin: new Thickness(0, 0, 8, 8)));
            panel.Children.Add(bar);
        }
        panel.Children.Add(MasWrestlingChrome.Legend());
        panel.Children.Add(Muted("Введите счёт — победитель определится по нему. Без счёта (например, при неявке) отметьте победителя вручную."));
        panel.Children.Add(Standings(bracket));
        var sections = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Round-robin bouts live in group "R". Double elimination uses group "A" for the upper
        // bracket and "B" for the lower one.
        if (bracket.System == "round_robin")
        {
            AddBoutSection(sections, bracket, "R", "КРУГ · каждый с каждым");
        }
        else
        {
            AddBoutSection(sections, bracket, "A", "ГРУППА А · верхняя сетка");
            AddBoutSection(sections, bracket, "B", "ГРУППА В · нижняя сетка");
        }
        // Each stage column is 220 pixels wide, so large brackets grow sideways. Horizontal
        // scrolling keeps them reachable, and vertical scrolling is left to the outer page.
        panel.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = sections,
        });
        return panel;
    }

    /// <summary>
    /// Builds the result block above the bouts. For round robin it is a table of place, wins,
    /// losses and bout count. For double elimination it is a row of place tiles ordered by place.
    /// </summary>
    private UIElement Standings(MasBracketView bracket)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 4) };
        if (bracket.System == "round_robin")
        {
            var title = new TextBlock
            {
                FontWeight = FontWeights.Black,
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 8),
            };
            title.Inlines.Add(new Run("Таблица результатов"));
            if (!bracket.Complete)
            {
                title.Inlines.Add(new Run(" (место — после всех схваток круга)")
                {
                    Foreground = Brush("#94A3B8"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                });
            }
            panel.Children.Add(title);

            // Sorts a copy, so the bracket's own People order stays unchanged.
            var rows = bracket.People.ToList();
            rows.Sort((left, right) =>
            {
                // Until every bout is complete, no places count, and rows stay in draw (seed)
                // order.
                if (!bracket.Complete)
                {
                    return left.Seed.CompareTo(right.Seed);
                }
                // A missing place becomes int.MaxValue, so placed people come first. Ties on place
                // are ordered by more wins, then fewer losses, then seed. For example, two people
                // sharing 2nd place with 3 and 2 wins appear in that order.
                var byPlace = left.Place.GetValueOrDefault(int.MaxValue)
                    .CompareTo(right.Place.GetValueOrDefault(int.MaxValue));
                if (byPlace != 0)
                {
                    return byPlace;
                }
                var byWins = right.Wins.CompareTo(left.Wins);
                if (byWins != 0)
                {
                    return byWins;
                }
                var byLosses = Losses(bracket, left.Id).CompareTo(Losses(bracket, right.Id));
                return byLosses != 0 ? byLosses : left.Seed.CompareTo(right.Seed);
            });

            var grid = new Grid();
            // A width of 0 marks the star columns for name and team, which share the leftover
            // space equally. The other numbers are fixed pixel widths.
            foreach (var width in new double[] { 72, 0, 0, 90, 110, 90 })
            {
                grid.ColumnDefinitions.Add(width != 0
                    ? new ColumnDefinition { Width = new GridLength(width) }
                    : new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            var headers = new[] { "Место", "Участник", "Команда", "Победы", "Поражения", "Схватки" };
            for (var column = 0; column < headers.Length; column++)
            {
                AddCell(grid, 0, column, MasWrestlingChrome.Th(headers[column]));
            }
            var row = 1;
            foreach (var person in rows)
            {
                // Losses are counted from the bouts, while wins come from the bracket person. The
                // bout column is their sum, so it counts only finished bouts that have a winner.
                var losses = Losses(bracket, person.Id);
                AddCell(grid, row, 0, MedalCell(person.Place));
                AddCell(grid, row, 1, CellText(person.Fio, bold: true));
                AddCell(grid, row, 2, CellText(person.Team));
                AddCell(grid, row, 3, CellText(person.Wins.ToString(), center: true));
                AddCell(grid, row, 4, CellText(losses.ToString(), center: true));
                AddCell(grid, row, 5, CellText((person.Wins + losses).ToString(), center: true));
                row++;
            }
            // Called after all cells are added, with the column count, so the header row can be
            // styled across the table.
            MasWrestlingChrome.PaintHeader(grid, headers.Length);
            panel.Children.Add(MasWrestlingChrome.Table(grid));
            return panel;
        }

        var header = new TextBlock
        {
            FontWeight = FontWeights.Black,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8),
        };
        header.Inlines.Add(new Run("Итоговые места"));
        if (!bracket.Complete)
        {
            header.Inlines.Add(new Run(" (определяются по ходу сетки)")
            {
                Foreground = Brush("#94A3B8"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
            });
        }
        panel.Children.Add(header);
        var standings = new WrapPanel();
        // Places come first, and people still without a place (int.MaxValue) go last. Ties keep
        // seed order.
        foreach (var person in bracket.People
            .OrderBy(item => item.Place.GetValueOrDefault(int.MaxValue))
            .ThenBy(item => item.Seed))
        {
            standings.Children.Add(MasWrestlingChrome.Standing(person.Place, person.Fio, person.Team));
        }
        panel.Children.Add(standings);
        return panel;
    }

    /// <summary>
    /// Counts finished bouts with a recorded winner where the participant took part and someone
    /// else won. Bouts still waiting, or done without a winner, do not count. For example, three
    /// finished bouts with one win give 2.
    /// </summary>
    private static int Losses(MasBracketView bracket, string id)
    {
        return bracket.Bouts.Count(item =>
            item.Status == "done"
            && item.WinnerId != null
            && (item.P1Id == id || item.P2Id == id)
            && item.WinnerId != id);
    }

    /// <summary>
    /// Adds one group's bouts as columns, one column per stage, in ascending stage order. A group
    /// with no bouts adds nothing, which is why a round-robin bracket shows no A or B section.
    /// </summary>
    private void AddBoutSection(StackPanel panel, MasBracketView bracket, string group, string title)
    {
        var bouts = bracket.Bouts.Where(item => item.Group == group).ToList();
        if (bouts.Count == 0)
        {
            return;
        }
        var section = new StackPanel { Margin = new Thickness(0, 8, 0, 14) };
        section.Children.Add(MasWrestlingChrome.SectionLabel(title, group != "B"));
        // Stage numbers need not be contiguous. Only stages that actually contain bouts of this
        // group get a column.
        var stages = bouts.Select(item => item.Stage).Distinct().OrderBy(item => item).ToList();
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Each stage gets a 220-pixel column and a 28-pixel gap, except after the last stage. With
        // three stages the columns are 220, 28, 220, 28, 220, and the stages land in grid columns
        // 0, 2 and 4 (index * 2).
        for (var index = 0; index < stages.Count; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            if (index < stages.Count - 1)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            }
            var stage = stages[index];
            var last = index == stages.Count - 1;
            var stageBouts = bouts.Where(item => item.Stage == stage).ToList();
            // In round robin every stage is called a tour. In groups A and B the last stage is
            // that group's final, and the earlier stages are numbered rounds.
            var roundTitle = group == "R"
                ? $"Тур {stage}"
                : last
                    ? group == "A" ? "Финал группы А" : "Финал группы В"
                    : $"Раунд {stage}";
            var cards = new List<UIElement>();
            foreach (var bout in stageBouts)
            {
                cards.Add(BoutCard(bracket, bout, last));
            }
            // True only for the stage just before the final, so its bye cards say the participant
            // goes straight to the final.
            var nextIsFinal = !last && index == stages.Count - 2;
            // A bye card is shown only while its participant does not yet appear in any later bout
            // of the same group. Once the advancement shows up in a later stage, the card is
            // dropped to avoid showing the person twice.
            foreach (var bye in bracket.Byes.Where(item => item.Group == group && item.Stage == stage))
            {
                if (!ByeAlreadyInLaterBout(bracket, group, stage, bye.ParticipantId))
                {
                    cards.Add(ByeCard(bracket, bye, nextIsFinal));
                }
            }
            var column = new DockPanel { LastChildFill = true };
            // stageBouts cannot be empty, because every stage came from this group's bouts. Its
            // first bout supplies the tour number shown in the header.
            var header = MasWrestlingChrome.RoundTitle(roundTitle, stageBouts[0].Tour.ToString(), group != "B");
            DockPanel.SetDock(header, Dock.Top);
            column.Children.Add(header);
            column.Children.Add(SiteDialog.RoundBody(cards));
            Grid.SetColumn(column, index * 2);
            grid.Children.Add(column);
        }
        section.Children.Add(grid);
        panel.Children.Add(section);
    }

    /// <summary>
    /// Builds one bout card: number, rematch note, both player lines, a footer about what the
    /// result means, and a result button when the bout can be entered.
    /// </summary>
    private UIElement BoutCard(MasBracketView bracket, MasResolvedBout bout, bool lastOfGroup)
    {
        var panel = new StackPanel();
        panel.Children.Add(MasWrestlingChrome.MatchNum("Схватка #" + bout.No));
        var rematch = RematchNote(bracket, bout);
        if (rematch != null)
        {
            panel.Children.Add(MasWrestlingChrome.Rematch(rematch));
        }
        panel.Children.Add(PlayerLine(bracket, bout, true));
        panel.Children.Add(PlayerLine(bracket, bout, false));
        panel.Children.Add(MasWrestlingChrome.Foot(MatchFoot(bout, lastOfGroup)));
        // Results can be entered only for bouts that are ready or already done, that have both
        // participants known, and that belong to a tournament that is not archived.
        var playable = bout.Status is "ready" or "done";
        if (playable && !_archived && bout.P1Id != null && bout.P2Id != null)
        {
            panel.Children.Add(MasWrestlingChrome.ResultButton(
                bout.Status == "done" ? "Изменить результат" : "Ввести результат",
                () => OpenBout(bracket, bout)));
        }
        return MasWrestlingChrome.MatchShell(bout.Status == "done", false, bout.Status == "waiting", panel);
    }

    /// <summary>
    /// Tells whether the bye's participant already appears in a later stage of the same group. A
    /// bye without a participant id yields false, so its card keeps showing the source text.
    /// </summary>
    private static bool ByeAlreadyInLaterBout(MasBracketView bracket, string group, int stage, string? participantId)
    {
        if (participantId == null)
        {
            return false;
        }
        return bracket.Bouts.Any(bout =>
            bout.Group == group
            && bout.Stage > stage
            && (bout.P1Id == participantId || bout.P2Id == participantId));
    }

    /// <summary>
    /// Builds a card for a participant who advances without a bout. The footer text depends on
    /// whether this is a round-robin tour, a step into the final, or a step into the next round.
    /// </summary>
    private UIElement ByeCard(MasBracketView bracket, MasResolvedBye bye, bool nextIsFinal)
    {
        // When no participant is resolved, the row shows bye.Source instead of a name and uses the
        // empty style.
        var person = bye.ParticipantId == null
            ? null
            : bracket.People.FirstOrDefault(item => item.Id == bye.ParticipantId);
        var foot = bye.Group == "R"
            ? "В этом туре нет соперника"
            : nextIsFinal
                ? "Выходит в финал без схватки"
                : "Проходит в следующий раунд без схватки";
        var panel = new StackPanel();
        panel.Children.Add(MasWrestlingChrome.MatchNum("BYE · нет соперника"));
        panel.Children.Add(MasWrestlingChrome.PlayerRow(
            true,
            person is null ? "empty" : "winner",
            person is null ? null : person.Seed + ".",
            person?.Fio ?? bye.Source,
            person?.Team,
            "bye",
            false));
        panel.Children.Add(MasWrestlingChrome.PlayerRow(false, "empty", null, "Нет соперника", null, null, false));
        panel.Children.Add(MasWrestlingChrome.Foot(foot));
        return MasWrestlingChrome.MatchShell(false, true, false, panel);
    }

    /// <summary>
    /// Builds one side of a bout card. The state is "empty" with no person, "winner" or "loser"
    /// once the bout is done with a winner, and "plain" otherwise. The score or no-show marker is
    /// shown only for done bouts.
    /// </summary>
    private static UIElement PlayerLine(MasBracketView bracket, MasResolvedBout bout, bool left)
    {
        var id = left ? bout.P1Id : bout.P2Id;
        var person = id == null ? null : bracket.People.FirstOrDefault(item => item.Id == id);
        var winner = person is not null && bout.Status == "done" && bout.WinnerId == id;
        var loser = person is not null && bout.Status == "done" && bout.WinnerId != null && bout.WinnerId != id;
        var state = person is null ? "empty" : winner ? "winner" : loser ? "loser" : "plain";
        string? score = null;
        var noShow = false;
        // A stored score is split on ':'. For example, "3:1" shows 3 on the left and 1 on the
        // right; a score without a colon leaves the right side blank.
        if (bout.Status == "done" && bout.Score != null)
        {
            var parts = bout.Score.Split(':');
            score = left ? parts[0] : parts.Length > 1 ? parts[1] : "";
        }
        else if (bout.Status == "done" && bout.NoShow && loser)
        {
            score = "неявка";
            noShow = true;
        }
        else if (bout.Status == "done" && bout.NoShow && winner)
        {
            score = "поб.";
        }
        return MasWrestlingChrome.PlayerRow(
            left,
            state,
            person is null ? null : person.Seed + ".",
            person?.Fio ?? (left ? bout.P1Source : bout.P2Source),
            person?.Team,
            score,
            noShow);
    }

    /// <summary>
    /// Notes that the same two people met in an earlier non-round-robin bout: one with a lower
    /// tour, or the same tour and a lower number. For example, bout #9 repeating the pair from
    /// finished bout #3 reads "Уже встречались · схватка #3". If none of the earlier meetings is
    /// done, the text reads "Повторная пара".
    /// </summary>
    private static string? RematchNote(MasBracketView bracket, MasResolvedBout bout)
    {
        if (bout.Group == "R" || bout.P1Id == null || bout.P2Id == null)
        {
            return null;
        }
        var earlier = bracket.Bouts.Where(other =>
            other.No != bout.No
            && other.Group != "R"
            && SamePair(other, bout)
            && (other.Tour < bout.Tour || (other.Tour == bout.Tour && other.No < bout.No))).ToList();
        if (earlier.Count == 0)
        {
            return null;
        }
        return (earlier.Any(item => item.Status == "done") ? "Уже встречались" : "Повторная пара")
            + " · " + string.Join(", ", earlier.Select(item => "схватка #" + item.No));
    }

    /// <summary>
    /// True only when both bouts have both participants and the two pairs match in either order, so
    /// A–B equals B–A. Any unknown slot gives false.
    /// </summary>
    private static bool SamePair(MasResolvedBout left, MasResolvedBout right)
    {
        if (left.P1Id != null && left.P2Id != null && right.P1Id != null && right.P2Id != null)
        {
            return new HashSet<string> { left.P1Id, left.P2Id }.SetEquals(new[] { right.P1Id, right.P2Id });
        }
        return false;
    }

    /// <summary>
    /// Explains what the bout decides. In group A the final gives 1st and 2nd place, and earlier
    /// bouts send the loser to group B. In group B the loser is out, with PlaceFrom appended when
    /// known; for example, PlaceFrom 5 gives "Проигравший выбывает · место 5". B's final gives 3rd
    /// place.
    /// </summary>
    private static string MatchFoot(MasResolvedBout bout, bool lastOfGroup)
    {
        if (bout.Group == "R")
        {
            return "Победа идёт в зачёт круга";
        }
        if (bout.Group == "A")
        {
            return lastOfGroup
                ? "Победитель — 1 место · проигравший — 2 место"
                : "Проигравший уходит в группу В";
        }
        var place = bout.PlaceFrom?.ToString() ?? "";
        if (!lastOfGroup)
        {
            return "Проигравший выбывает" + (place.Length == 0 ? "" : " · место " + place);
        }
        return "Победитель — 3 место" + (place.Length == 0 ? "" : " · проигравший — место " + place);
    }

    /// <summary>
    /// Describes where the bout sits, for the dialog title. A bout is the final when its stage
    /// equals the highest stage in its group. DefaultIfEmpty keeps Max from throwing on an empty
    /// sequence.
    /// </summary>
    private static string MatchWhere(MasBracketView bracket, MasResolvedBout bout)
    {
        if (bout.Group == "R")
        {
            return "круг, тур " + bout.Stage;
        }
        var final = bracket.Bouts
            .Where(item => item.Group == bout.Group)
            .Select(item => item.Stage)
            .DefaultIfEmpty(bout.Stage)
            .Max() == bout.Stage;
        if (bout.Group == "A" && final)
        {
            return "финал группы А";
        }
        if (bout.Group == "B" && final)
        {
            return "финал группы В";
        }
        return (bout.Group == "A" ? "группа А" : "группа В") + ", раунд " + bout.Stage;
    }

    /// <summary>
    /// Opens a modal dialog to enter, change or reset one bout's result. The dialog closes only
    /// when Save succeeds, Cancel is pressed or the result is reset; validation errors stay in the
    /// dialog's own error line.
    /// </summary>
    private void OpenBout(MasBracketView bracket, MasResolvedBout bout)
    {
        // A missing score becomes ":", which splits into two empty strings, so both boxes start
        // blank.
        var parts = (bout.Score ?? ":").Split(':');
        var leftScore = ScoreBox(parts.Length != 0 ? parts[0] : "");
        var rightScore = ScoreBox(parts.Length > 1 ? parts[1] : "");
        // Both radio buttons share one group name, so choosing one winner clears the other. Each
        // starts checked when it matches the stored winner.
        var leftPick = new RadioButton
        {
            GroupName = "mw-bout",
            IsChecked = bout.WinnerId == bout.P1Id,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var rightPick = new RadioButton
        {
            GroupName = "mw-bout",
            IsChecked = bout.WinnerId == bout.P2Id,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var noShow = new CheckBox
        {
            Content = "Неявка проигравшего (отметьте победителя — неявка будет у второго)",
            IsChecked = bout.NoShow,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4),
        };
        var error = new TextBlock
        {
            Foreground = Brush("#B91C1C"),
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var body = new StackPanel { MinWidth = 360 };
        body.Children.Add(new TextBlock
        {
            Text = "Введите счёт — победитель определится по нему. Без счёта (например, при неявке) отметьте победителя вручную.",
            Foreground = Brush("#64748B"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
        body.Children.Add(PickRow(bracket, bout.P1Id, leftPick, leftScore, true));
        body.Children.Add(PickRow(bracket, bout.P2Id, rightPick, rightScore, false));
        body.Children.Add(noShow);
        body.Children.Add(error);
        var title = "Схватка #" + bout.No + " · " + MatchWhere(bracket, bout);

        // Declared before the buttons, because their click lambdas close the dialog through it. It
        // is assigned by Present before ShowDialog, so it is set by the time any button can be
        // clicked.
        Window? window = null;
        var footer = new Border
        {
            BorderBrush = Brush("#E5E7EB"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brush("#F8FAFC"),
            Padding = new Thickness(16),
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Reset is offered only for finished bouts. It clears the result through the store and
        // then closes the dialog.
        if (bout.Status == "done")
        {
            buttons.Children.Add(Action(
                "Сбросить результат",
                () =>
                {
                    Run(() =>
                    {
                        _store!.MasClearBout(_tournament!.Id, _protocolCategory, bout.No);
                        Refresh();
                    });
                    // Setting DialogResult on a window shown with ShowDialog closes it and returns
                    // that value.
                    window!.DialogResult = true;
                },
                danger: true,
                margin: new Thickness(0, 0, 8, 0)));
        }
        buttons.Children.Add(Action(
            "Отмена", () => window!.DialogResult = false,
            margin: new Thickness(0, 0, 8, 0)));
        buttons.Children.Add(Action(
            "Сохранить",
            () =>
            {
                // SaveBout writes its own validation or store message into the error line and
                // returns false, which leaves the dialog open for correction.
                if (SaveBout(
                        bout, leftScore.Text, rightScore.Text,
                        leftPick.IsChecked.GetValueOrDefault(),
                        rightPick.IsChecked.GetValueOrDefault(),
                        noShow.IsChecked.GetValueOrDefault(),
                        error))
                {
                    window!.DialogResult = true;
                }
            },
            primary: true));
        footer.Child = buttons;
        DockPanel.SetDock(footer, Dock.Bottom);
        // The dialog is owned by the window that contains this control.
        window = SiteDialog.Present(Window.GetWindow(this), title, body, footer, false);
        window.ShowDialog();
    }

    /// <summary>
    /// Lays out one selectable side of the bout dialog: radio, seed and name, and score box, inside
    /// a border that is highlighted while its radio is checked.
    /// </summary>
    private UIElement PickRow(MasBracketView bracket, string? id, RadioButton pick, TextBox score, bool red)
    {
        var person = id == null ? null : bracket.People.FirstOrDefault(item => item.Id == id);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pick.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(pick);
        var name = new TextBlock
        {
            Text = person is null ? "Участник" : person.Seed + ". " + person.Fio,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        Grid.SetColumn(score, 2);
        grid.Children.Add(score);
        var border = new Border
        {
            BorderBrush = Brush("#E5E7EB"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = Brushes.White,
            Child = new Border
            {
                BorderBrush = Brush(red ? "#DC2626" : "#2563EB"),
                BorderThickness = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(8, 0, 0, 0),
                Child = grid,
            },
        };
        // The Checked and Unchecked handlers restyle the border whenever the winner choice
        // changes, including when the other radio in the group takes the check.
        pick.Checked += (_, _) =>
        {
            border.BorderBrush = Brush("#22C55E");
            border.Background = Brush("#F0FDF4");
        };
        pick.Unchecked += (_, _) =>
        {
            border.BorderBrush = Brush("#E5E7EB");
            border.Background = Brushes.White;
        };
        // IsChecked was set before these handlers were attached, so the initial highlight for a
        // stored winner has to be applied here by hand.
        if (pick.IsChecked.GetValueOrDefault())
        {
            border.BorderBrush = Brush("#22C55E");
            border.Background = Brush("#F0FDF4");
        }
        return border;
    }

    /// <summary>
    /// A narrow, bold, centred text box for one side's points, based on the shared field style.
    /// </summary>
    private static TextBox ScoreBox(string text)
    {
        var box = Field(text);
        box.Width = 52;
        box.FontWeight = FontWeights.ExtraBold;
        box.HorizontalContentAlignment = HorizontalAlignment.Center;
        box.Margin = new Thickness(8, 0, 0, 0);
        return box;
    }

    private static TextBlock CellText(string text, bool bold = false, bool center = false)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(10),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Place badge whose colours come from the place. A missing place shows a dash.
    /// </summary>
    private static Border MedalCell(int? place)
    {
        return new Border
        {
            Background = MasWrestlingChrome.MedalBrush(place),
            CornerRadius = new CornerRadius(8),
            Width = 28,
            Height = 28,
            Margin = new Thickness(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = place?.ToString() ?? "—",
                FontWeight = FontWeights.Black,
                Foreground = MasWrestlingChrome.MedalInk(place),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// Builds one place table per category: running row number, draw number, name, team and an
    /// editable place. When the category's bracket is active, places are read-only because they
    /// come from the bout results.
    /// </summary>
    private UIElement ProtocolTable(IReadOnlyList<MasCategory> categories, IReadOnlyList<MasParticipant> people)
    {
        var panel = new StackPanel();
        foreach (var category in categories)
        {
            var bracket = _store!.MasBracket(_tournament!.Id, category.Id);
            // Only an active bracket locks the places. A bracket kept in manual mode leaves them
            // editable.
            var locked = bracket is not null && bracket.Active;
            panel.Children.Add(MasWrestlingChrome.CategoryBand("Категория: " + category.Name));
            var rows = SortParticipants(
                people.Where(person => person.CategoryId == category.Id),
                _protocolSortKey, _protocolSortAsc);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            AddProtocolHeader(grid);
            var row = 1;
            foreach (var person in rows)
            {
                // The first column is the row's position in the sorted list, not any stored value,
                // so it restarts at 1 in each category.
                AddCell(grid, row, 0, CellText(row.ToString(), center: true));
                AddCell(grid, row, 1, CellText(person.DrawNo?.ToString() ?? "", center: true));
                AddCell(grid, row, 2, CellText(person.Fio, bold: true));
                AddCell(grid, row, 3, CellText(person.TeamName));
                // Empty when no place is stored. Blank input clears the place in SavePlace.
                var place = Field(person.Place?.ToString() ?? "");
                place.IsReadOnly = locked || _archived;
                place.FontWeight = FontWeights.Black;
                place.HorizontalContentAlignment = HorizontalAlignment.Center;
                place.Background = MasWrestlingChrome.MedalBrush(person.Place);
                place.Foreground = MasWrestlingChrome.MedalInk(person.Place);
                place.Margin = new Thickness(8, 6, 8, 6);
                // Saves when the field loses focus. Focus losses during a rebuild are ignored, and
                // SavePlace itself skips the store when the value is unchanged.
                place.LostFocus += (_, _) =>
                {
                    if (_rendering)
                    {
                        return;
                    }
                    SavePlace(person, place.Text);
                };
                AddCell(grid, row, 4, place);
                row++;
            }
            // A category with no participants shows a note instead of an empty table, but its band
            // is still shown.
            if (rows.Count == 0)
            {
                panel.Children.Add(Muted("Участников нет"));
            }
            else
            {
                MasWrestlingChrome.PaintHeader(grid, 5);
                panel.Children.Add(MasWrestlingChrome.Table(grid));
            }
        }
        return panel;
    }

    /// <summary>
    /// Header row for the place table. Every column except the row number can be sorted.
    /// </summary>
    private void AddProtocolHeader(Grid grid)
    {
        AddCell(grid, 0, 0, MasWrestlingChrome.Th("№ п/п"));
        AddCell(grid, 0, 1, ProtocolSortTh("№ жереб.", "draw"));
        AddCell(grid, 0, 2, ProtocolSortTh("ФИО", "fio"));
        AddCell(grid, 0, 3, ProtocolSortTh("Команда", "team"));
        AddCell(grid, 0, 4, ProtocolSortTh("Место", "place"));
    }

    private UIElement ProtocolSortTh(string label, string key)
    {
        return MasWrestlingChrome.SortableTh(
            label, _protocolSortKey == key, _protocolSortAsc, () => ToggleProtocolSort(key));
    }

    /// <summary>
    /// Clicking the active column flips its direction. Clicking another column selects it in
    /// ascending order. For example, clicking "ФИО" twice gives names from Я to А.
    /// </summary>
    private void ToggleProtocolSort(string key)
    {
        if (_protocolSortKey == key)
        {
            _protocolSortAsc = !_protocolSortAsc;
        }
        else
        {
            _protocolSortKey = key;
            _protocolSortAsc = true;
        }
        Render();
    }

    /// <summary>
    /// Builds the registration table: a sortable header followed by participant rows. When the draw
    /// scope is per category and every category is shown, the rows are grouped under category
    /// bands; otherwise they form one flat list.
    /// </summary>
    private UIElement ParticipantTable(
        IReadOnlyList<MasParticipant> people,
        IReadOnlyList<MasTeam> teams,
        IReadOnlyList<MasCategory> categories)
    {
        var panel = new StackPanel();
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddCell(header, 0, 0, RegSortTh("Жер.", "draw"));
        AddCell(header, 0, 1, RegSortTh("ФИО", "fio"));
        AddCell(header, 0, 2, RegSortTh("Команда", "team"));
        AddCell(header, 0, 3, RegSortTh("Категория", "category"));
        AddCell(header, 0, 4, MasWrestlingChrome.Th("Действия"));
        MasWrestlingChrome.PaintHeader(header, 5);
        panel.Children.Add(header);
        // Within per-category bands, the category sort key would compare equal names, so it is
        // replaced by "default", which sorts by draw number. Categories without visible
        // participants get no band.
        if (_store!.MasDrawScope(_tournament!.Id) == "per_category" && _categoryFilter == "")
        {
            foreach (var category in categories)
            {
                var rows = SortParticipants(
                    people.Where(person => person.CategoryId == category.Id),
                    _regSortKey == "category" ? "default" : _regSortKey,
                    _regSortAsc);
                if (rows.Count == 0)
                {
                    continue;
                }
                panel.Children.Add(MasWrestlingChrome.CategoryBand("Категория: " + category.Name));
                foreach (var person in rows)
                {
                    panel.Children.Add(ParticipantRow(person, teams, categories));
                }
            }
        }
        else
        {
            foreach (var person in SortParticipants(people, _regSortKey, _regSortAsc))
            {
                panel.Children.Add(ParticipantRow(person, teams, categories));
            }
        }
        // Child 0 is always the header, so a count of one means no participant rows were added.
        if (panel.Children.Count == 1) // только шапка
        {
            return Muted("Участников пока нет.");
        }
        return MasWrestlingChrome.Table(panel);
    }

    /// <summary>
    /// One registration row. The draw number can be edited in place and is saved on focus loss.
    /// Edit opens the participant dialog, and delete goes straight to the store.
    /// </summary>
    private UIElement ParticipantRow(
        MasParticipant person,
        IReadOnlyList<MasTeam> teams,
        IReadOnlyList<MasCategory> categories)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Empty when no draw number is set. SaveDraw treats blank text as clearing the number.
        var draw = Field(person.DrawNo?.ToString() ?? "");
        draw.IsReadOnly = _archived;
        draw.Width = 72;
        draw.FontWeight = FontWeights.Black;
        draw.HorizontalContentAlignment = HorizontalAlignment.Center;
        draw.Margin = new Thickness(8, 6, 8, 6);
        draw.LostFocus += (_, _) =>
        {
            if (_rendering)
            {
                return;
            }
            SaveDraw(person, draw.Text);
        };
        AddCell(grid, 0, 0, draw);
        AddCell(grid, 0, 1, CellText(person.Fio, bold: true));
        AddCell(grid, 0, 2, Text(person.TeamName));
        AddCell(grid, 0, 3, Text(person.CategoryName));
        if (!_archived)
        {
            var actions = new WrapPanel();
            actions.Children.Add(Action(
                "Изменить", () => EditPerson(person, teams, categories),
                margin: new Thickness(0, 0, 8, 0)));
            actions.Children.Add(Action(
                "Удалить",
                () => Run(() =>
                {
                    _store!.MasRemoveParticipant(person.Id);
                    Refresh();
                }),
                danger: true));
            AddCell(grid, 0, 4, actions);
        }
        return new Border
        {
            BorderBrush = Brush("#EEF2F7"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
    }

    /// <summary>
    /// Opens the catalog dialog for categories and teams. The local Fill rebuilds both columns from
    /// the store after each add, rename or delete, and Refresh runs after the dialog closes, so the
    /// registration screen shows the edited lists.
    /// </summary>
    private void OpenCatalog()
    {
        var store = _store!;
        var tournament = _tournament!;
        var body = new Grid { MinHeight = 320 };
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        // Fill clears and rebuilds the body on each call, so the lists captured by the edit and
        // delete lambdas always match the cards the user sees.
        void Fill()
        {
            body.Children.Clear();
            var categories = store.MasCategories(tournament.Id);
            var teams = store.MasTeams(tournament.Id);

            var categoryBox = Field("");
            var categoryPanel = new StackPanel();
            categoryPanel.Children.Add(Label("Категория (возрастная группа)"));
            categoryPanel.Children.Add(categoryBox);
            if (!_archived)
            {
                categoryPanel.Children.Add(Action(
                    "Добавить",
                    () => Run(() =>
                    {
                        // Whatever the store makes of blank or duplicate names, any
                        // ArgumentException is shown through Run, and Fill then leaves the lists
                        // unchanged.
                        store.MasAddCategory(tournament.Id, categoryBox.Text);
                        Fill();
                    }),
                    primary: true,
                    margin: new Thickness(0, 8, 0, 0)));
            }
            categoryPanel.Children.Add(NameList(
                categories.Select(item => item.Name).ToList(),
                categories.Select(item => item.Id).ToList(),
                id =>
                {
                    // Looked up by id in the list from this Fill pass. The id comes from the same
                    // list, so Single finds exactly one entry.
                    var category = categories.Single(item => item.Id == id);
                    var name = Field(category.Name);
                    var form = new StackPanel { MinWidth = 360 };
                    form.Children.Add(Label("Название"));
                    form.Children.Add(name);
                    if (!Modal("Изменить категорию", form, "Сохранить"))
                    {
                        return;
                    }
                    Run(() =>
                    {
                        store.MasRenameCategory(tournament.Id, id, name.Text);
                        Fill();
                    });
                },
                id =>
                {
                    var category = categories.Single(item => item.Id == id);
                    if (!Confirm("Удалить категорию «" + category.Name + "»? Участники этой категории будут удалены."))
                    {
                        return;
                    }
                    Run(() =>
                    {
                        store.MasRemoveCategory(tournament.Id, id);
                        Fill();
                    });
                }));
            body.Children.Add(categoryPanel);

            var teamBox = Field("");
            var teamPanel = new StackPanel();
            // The team column sits in grid column 2, after the 16-pixel gap in column 1.
            Grid.SetColumn(teamPanel, 2);
            teamPanel.Children.Add(Label("Команда (организация)"));
            teamPanel.Children.Add(teamBox);
            if (!_archived)
            {
                teamPanel.Children.Add(Action(
                    "Добавить",
                    () => Run(() =>
                    {
                        store.MasAddTeam(tournament.Id, teamBox.Text);
                        Fill();
                    }),
                    primary: true,
                    margin: new Thickness(0, 8, 0, 0)));
            }
            teamPanel.Children.Add(NameList(
                teams.Select(item => item.Name).ToList(),
                teams.Select(item => item.Id).ToList(),
                id =>
                {
                    var team = teams.Single(item => item.Id == id);
                    var name = Field(team.Name);
                    var form = new StackPanel { MinWidth = 360 };
                    form.Children.Add(Label("Название"));
                    form.Children.Add(name);
                    if (!Modal("Изменить команду", form, "Сохранить"))
                    {
                        return;
                    }
                    Run(() =>
                    {
                        store.MasRenameTeam(tournament.Id, id, name.Text);
                        Fill();
                    });
                },
                id =>
                {
                    var team = teams.Single(item => item.Id == id);
                    if (!Confirm("Удалить команду «" + team.Name + "»? Участники этой команды будут удалены."))
                    {
                        return;
                    }
                    Run(() =>
                    {
                        store.MasRemoveTeam(tournament.Id, id);
                        Fill();
                    });
                }));
            body.Children.Add(teamPanel);
        }

        Fill();
        Modal("Категории и команды", body, "Закрыть", cancel: false, wide: true);
        // Runs after the modal closes, whatever the outcome, so changes made inside the catalog
        // show up on the main screen.
        Refresh();
    }

    /// <summary>
    /// Dialog for registering one participant. Both pickers start on a placeholder item whose Tag
    /// is "", so an untouched picker sends an empty id to the store.
    /// </summary>
    private void OpenAddParticipant()
    {
        var teams = _store!.MasTeams(_tournament!.Id);
        var categories = _store.MasCategories(_tournament.Id);
        var fio = Field("");
        var teamPick = Picker(teams.Select(item => (item.Id, item.Name)).ToList(), "Команда");
        var categoryPick = Picker(categories.Select(item => (item.Id, item.Name)).ToList(), "Категория");
        var form = new StackPanel { MinWidth = 420 };
        form.Children.Add(Label("ФИО"));
        form.Children.Add(fio);
        var pickers = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        pickers.ColumnDefinitions.Add(new ColumnDefinition());
        pickers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pickers.ColumnDefinitions.Add(new ColumnDefinition());
        var teamColumn = new StackPanel();
        teamColumn.Children.Add(Label("Команда"));
        teamColumn.Children.Add(teamPick);
        var categoryColumn = new StackPanel();
        Grid.SetColumn(categoryColumn, 2);
        categoryColumn.Children.Add(Label("Категория"));
        categoryColumn.Children.Add(categoryPick);
        pickers.Children.Add(teamColumn);
        pickers.Children.Add(categoryColumn);
        form.Children.Add(pickers);
        // Modal returns false when the dialog is cancelled, and then nothing is saved.
        if (!Modal("Новый участник", form, "Зарегистрировать"))
        {
            return;
        }
        Run(() =>
        {
            _store.MasAddParticipant(_tournament.Id, fio.Text, Selected(teamPick), Selected(categoryPick));
            Refresh();
        });
    }

    /// <summary>
    /// Dialog for registering many names at once under one team and category chosen for the whole
    /// list.
    /// </summary>
    private void OpenBulkParticipants()
    {
        var teams = _store!.MasTeams(_tournament!.Id);
        var categories = _store.MasCategories(_tournament.Id);
        var teamPick = Picker(teams.Select(item => (item.Id, item.Name)).ToList(), "Команда");
        var categoryPick = Picker(categories.Select(item => (item.Id, item.Name)).ToList(), "Категория");
        var bulk = new TextBox
        {
            Style = Need("FieldBox"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var form = new StackPanel { MinWidth = 460 };
        var pickers = new Grid();
        pickers.ColumnDefinitions.Add(new ColumnDefinition());
        pickers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pickers.ColumnDefinitions.Add(new ColumnDefinition());
        var teamColumn = new StackPanel();
        teamColumn.Children.Add(Label("Команда"));
        teamColumn.Children.Add(teamPick);
        var categoryColumn = new StackPanel();
        Grid.SetColumn(categoryColumn, 2);
        categoryColumn.Children.Add(Label("Категория"));
        categoryColumn.Children.Add(categoryPick);
        pickers.Children.Add(teamColumn);
        pickers.Children.Add(categoryColumn);
        form.Children.Add(pickers);
        form.Children.Add(new TextBlock
        {
            Text = "Быстро вставить ФИО (по одному в строке)",
            Foreground = Brush("#64748B"),
            Margin = new Thickness(0, 12, 0, 6),
        });
        form.Children.Add(bulk);
        if (!Modal("Массово добавить", form, "Зарегистрировать список"))
        {
            return;
        }
        Run(() =>
        {
            // Splits on CRLF or LF, trims each line and drops blank ones. For example,
            // "Иванов\r\n\r\n Петров " yields two names.
            var names = bulk.Text
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
            _store.MasAddParticipants(_tournament.Id, Selected(teamPick), Selected(categoryPick), names);
            Refresh();
        });
    }

    /// <summary>
    /// Dialog for editing a participant's name, team and category. The pickers have no placeholder,
    /// and Select preselects the current ids; if an id is not in the list, the first entry stays
    /// selected.
    /// </summary>
    private void EditPerson(
        MasParticipant person,
        IReadOnlyList<MasTeam> teams,
        IReadOnlyList<MasCategory> categories)
    {
        var fio = Field(person.Fio);
        var teamPick = Picker(teams.Select(item => (item.Id, item.Name)).ToList(), "");
        var categoryPick = Picker(categories.Select(item => (item.Id, item.Name)).ToList(), "");
        Select(teamPick, person.TeamId);
        Select(categoryPick, person.CategoryId);
        var form = new StackPanel { MinWidth = 420 };
        form.Children.Add(Label("ФИО"));
        form.Children.Add(fio);
        form.Children.Add(Label("Команда"));
        form.Children.Add(teamPick);
        form.Children.Add(Label("Категория"));
        form.Children.Add(categoryPick);
        if (!Modal("Изменить участника", form, "Сохранить"))
        {
            return;
        }
        Run(() =>
        {
            _store!.MasUpdateParticipant(person.Id, fio.Text, Selected(teamPick), Selected(categoryPick));
            Refresh();
        });
    }

    /// <summary>
    /// Assigns random draw numbers to the participants currently shown, after a confirmation whose
    /// wording depends on the scope and on whether one category is filtered. The numbers are
    /// produced by the draw helper with the shared random source and saved in one store call.
    /// </summary>
    private void RandomDraw(
        IReadOnlyList<MasParticipant> people,
        IReadOnlyList<MasCategory> categories,
        string scope)
    {
        // An empty list shows an error instead of asking the question.
        if (people.Count == 0)
        {
            ShowError("Нет участников для жеребьёвки");
            return;
        }
        var perCategory = scope == "per_category";
        var categoryName = categories.FirstOrDefault(item => item.Id == _categoryFilter)?.Name;
        var question = perCategory
            ? _categoryFilter == ""
                ? "Случайно назначить номера отдельно в каждой категории (в каждой свои 1, 2, 3…)?"
                : $"Случайно назначить номера 1…{people.Count} в категории «{categoryName}»?"
            : $"Случайно назначить единые номера жеребьёвки 1…{people.Count} текущему списку?";
        if (!Confirm(question))
        {
            return;
        }
        Run(() =>
        {
            var numbers = MasWrestlingDraw.RandomNumbers(people, categories, perCategory, Random.Shared);
            _store!.MasSetDrawNumbers(_tournament!.Id, numbers);
            Refresh();
        });
    }

    /// <summary>
    /// Assigns draw numbers by school order. AskSchools collects the order for each team, and the
    /// draw helper turns it into numbers that are saved in one store call. A cancelled or invalid
    /// school dialog returns null and changes nothing.
    /// </summary>
    private void SchoolDraw(
        IReadOnlyList<MasParticipant> people,
        IReadOnlyList<MasCategory> categories,
        string scope)
    {
        if (people.Count == 0)
        {
            ShowError("Нет участников для жеребьёвки");
            return;
        }
        var perCategory = scope == "per_category";
        var order = AskSchools(people, categories, perCategory);
        if (order == null)
        {
            return;
        }
        Run(() =>
        {
            var numbers = MasWrestlingDraw.SchoolNumbers(people, categories, perCategory, order);
            _store!.MasSetDrawNumbers(_tournament!.Id, numbers);
            Refresh();
        });
    }

    /// <summary>
    /// Clears the draw numbers of the participants currently shown by sending a null number for
    /// each id.
    /// </summary>
    private void ClearDraw(IReadOnlyList<MasParticipant> people)
    {
        if (people.Count == 0)
        {
            ShowError("Нет участников для очистки");
            return;
        }
        if (!Confirm("Очистить номера жеребьёвки у текущего списка?"))
        {
            return;
        }
        Run(() =>
        {
            _store!.MasSetDrawNumbers(
                _tournament!.Id,
                people.ToDictionary(person => person.Id, _ => (int?)null));
            Refresh();
        });
    }

    /// <summary>
    /// Saves a draw number typed into the registration table. Blank text clears it, text such as "
    /// 7 " becomes 7, and zero, negative or non-numeric text shows an error without saving. An
    /// unchanged value skips the store, which avoids rerendering on every focus loss.
    /// </summary>
    private void SaveDraw(MasParticipant person, string text)
    {
        int? number = null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            if (!int.TryParse(text.Trim(), out var value) || value <= 0)
            {
                ShowError("draw_no должен быть положительным числом или пустым");
                return;
            }
            number = value;
        }
        if (number == person.DrawNo)
        {
            return;
        }
        Run(() =>
        {
            _store!.MasSetDrawNumbers(
                _tournament!.Id,
                new Dictionary<string, int?> { [person.Id] = number });
            Refresh();
        });
    }

    /// <summary>
    /// Saves a manually typed place, with the same rules as draw numbers: blank clears, only
    /// positive integers are accepted, and an unchanged value is not sent.
    /// </summary>
    private void SavePlace(MasParticipant person, string text)
    {
        int? place = null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            if (!int.TryParse(text.Trim(), out var value) || value <= 0)
            {
                ShowError("Место должно быть положительным числом");
                return;
            }
            place = value;
        }
        if (place == person.Place)
        {
            return;
        }
        Run(() =>
        {
            _store!.MasSetPlace(person.Id, place);
            Refresh();
        });
    }

    /// <summary>
    /// Checks the dialog input and saves one bout. A score, when present, needs both numbers and
    /// decides the winner. Without a score, the radio choice decides. It returns true only after
    /// the store accepts the result.
    /// </summary>
    private bool SaveBout(
        MasResolvedBout bout,
        string leftText,
        string rightText,
        bool leftWins,
        bool rightWins,
        bool noShow,
        TextBlock error)
    {
        var left = leftText.Trim();
        var right = rightText.Trim();
        string? score = null;
        string? winner;
        // If either box has text, both must hold integers. For example, "5" and "3" store "5:3"
        // with the first participant as winner, while "5" and "" is rejected.
        if (left.Length > 0 || right.Length > 0)
        {
            if (left.Length == 0 || right.Length == 0
                || !int.TryParse(left, out var leftPoints)
                || !int.TryParse(right, out var rightPoints))
            {
                error.Text = "Счёт: укажите оба числа или оставьте пустым";
                return false;
            }
            // Equal points are rejected, because the winner must be derived from the higher score.
            if (leftPoints == rightPoints)
            {
                error.Text = "Ничьей быть не может: у победителя должно быть больше очков";
                return false;
            }
            score = leftPoints + ":" + rightPoints;
            winner = leftPoints > rightPoints ? bout.P1Id : bout.P2Id;
        }
        else
        {
            // With no score, the checked radio picks the winner. With neither checked, winner
            // stays null and the message below asks for a score or a winner.
            winner = leftWins ? bout.P1Id : rightWins ? bout.P2Id : null;
        }
        if (winner == null)
        {
            error.Text = "Введите счёт или отметьте победителя";
            return false;
        }
        error.Text = "";
        try
        {
            // noShow is passed as ticked, alongside the winner and score. A store
            // ArgumentException is shown in the dialog rather than in the screen's error line.
            _store!.MasSaveBout(_tournament!.Id, _protocolCategory, bout.No, winner, score, noShow);
            Refresh();
            return true;
        }
        catch (ArgumentException exception)
        {
            error.Text = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Switches the chosen category between manual places and the bracket. With an existing bracket
    /// it sets the bracket's Active flag in the store; without one it only records the preference
    /// in _preferBracket.
    /// </summary>
    private void SetMode(bool bracket)
    {
        var current = _store!.MasBracket(_tournament!.Id, _protocolCategory);
        // Choosing the mode that is already active does nothing.
        if (current is not null && current.Active == bracket)
        {
            return;
        }
        // Only a switch back to the bracket asks first, because the bracket results then replace
        // the manually entered places.
        if (current is not null && bracket
            && !Confirm("Вернуть сетку схваток? Места в категории заполнятся по результатам схваток, ручные изменения мест будут заменены."))
        {
            return;
        }
        Run(() =>
        {
            if (current is not null)
            {
                _store.MasSetBracketActive(_tournament.Id, _protocolCategory, bracket);
            }
            else
            {
                _preferBracket[_protocolCategory] = bracket;
            }
            Refresh();
        });
    }

    /// <summary>
    /// Deletes the chosen category's bracket after a confirmation. The wording depends on the mode:
    /// in bracket mode the places are cleared as well, in manual mode the typed places stay.
    /// </summary>
    private void ClearBracket(string mode)
    {
        if (!Confirm(mode == "bracket"
                ? "Очистить сетку? Сетка и все результаты схваток в этой категории будут удалены, места очистятся."
                : "Очистить сетку? Сетка и все результаты схваток в этой категории будут удалены. Места, введённые вручную, останутся."))
        {
            return;
        }
        Run(() =>
        {
            _store!.MasClearBracket(_tournament!.Id, _protocolCategory);
            Refresh();
        });
    }

    /// <summary>
    /// Returns "bracket" or "manual" for the chosen category. An existing bracket's Active flag
    /// decides; otherwise the in-memory preference does, and it is false (manual) when never set.
    /// </summary>
    private string PlaceMode(MasBracketView? bracket)
    {
        if (bracket is not null)
        {
            return bracket.Active ? "bracket" : "manual";
        }
        return _preferBracket.GetValueOrDefault(_protocolCategory) ? "bracket" : "manual";
    }

    /// <summary>
    /// Text for the format chip. With all categories it only explains the choice. For one category
    /// it depends on the mode and on the tournament's bout system.
    /// </summary>
    private static string ProtocolFormatLabel(string mode, string system, bool allCategories)
    {
        if (allCategories)
        {
            return "место 1, 2, 3… — вручную или по сетке (выберите категорию)";
        }
        if (mode == "bracket")
        {
            return system == "round_robin"
                ? "места по круговой системе схваток"
                : "места по турнирной сетке (группы А и В)";
        }
        return "место цифрами 1, 2, 3… (вручную)";
    }

    /// <summary>
    /// Explains where places come from under the current mode, and whether a bracket exists to
    /// return to or still has to be built.
    /// </summary>
    private static string ModeNote(string mode, MasBracketView? bracket)
    {
        if (mode == "manual")
        {
            return bracket is null
                ? "Места вводятся в таблице ниже."
                : "Места вводятся в таблице ниже. Сетка с результатами схваток сохранена — её можно вернуть.";
        }
        return bracket is null
            ? "Постройте сетку — места заполнятся по результатам схваток."
            : "Места заполняются по результатам схваток, ручной ввод закрыт.";
    }

    /// <summary>
    /// Applies both registration filters together. An empty filter lets everyone through, so with
    /// both empty the full list comes back.
    /// </summary>
    private List<MasParticipant> VisiblePeople(
        IReadOnlyList<MasParticipant> people,
        IReadOnlyList<MasCategory> categories)
    {
        return people
            .Where(person =>
                (_categoryFilter == "" || person.CategoryId == _categoryFilter)
                && (_teamFilter == "" || person.TeamId == _teamFilter))
            .ToList();
    }

    private UIElement RegSortTh(string label, string key)
    {
        return MasWrestlingChrome.SortableTh(
            label, _regSortKey == key, _regSortAsc, () => ToggleRegSort(key));
    }

    /// <summary>
    /// Same toggle rule as the protocol sort: clicking the same header flips the direction, and a
    /// new header starts ascending.
    /// </summary>
    private void ToggleRegSort(string key)
    {
        if (_regSortKey == key)
        {
            _regSortAsc = !_regSortAsc;
        }
        else
        {
            _regSortKey = key;
            _regSortAsc = true;
        }
        Render();
    }

    /// <summary>
    /// Sorts a copy by the chosen key. Missing places and draw numbers count as int.MaxValue, so
    /// they come last when ascending and first when descending. Ties fall back to name in ascending
    /// order whatever the direction, and then to the ordinal id, so the order is fully determined.
    /// </summary>
    private static List<MasParticipant> SortParticipants(
        IEnumerable<MasParticipant> people, string key, bool ascending)
    {
        var list = people.ToList();
        list.Sort((left, right) =>
        {
            var compare = key switch
            {
                "fio" => Russian.Compare(left.Fio, right.Fio),
                "team" => Russian.Compare(left.TeamName, right.TeamName),
                "category" => Russian.Compare(left.CategoryName, right.CategoryName),
                "place" => left.Place.GetValueOrDefault(int.MaxValue)
                    .CompareTo(right.Place.GetValueOrDefault(int.MaxValue)),
                _ => left.DrawNo.GetValueOrDefault(int.MaxValue)
                    .CompareTo(right.DrawNo.GetValueOrDefault(int.MaxValue)),
            };
            if (compare != 0)
            {
                // Only the primary key is reversed. For example, descending by draw puts 5 before
                // 3, but two people without a number still stay in name order.
                return ascending ? compare : -compare;
            }
            compare = Russian.Compare(left.Fio, right.Fio);
            if (compare != 0)
            {
                return compare;
            }
            return string.CompareOrdinal(left.Id, right.Id);
        });
        return list;
    }

    /// <summary>
    /// One draw-scope radio button. Checking it saves the scope for the tournament and reloads the
    /// view. It is disabled for archived tournaments.
    /// </summary>
    private UIElement ScopeChoice(string caption, bool selected, string scope)
    {
        var choice = new RadioButton
        {
            Content = caption,
            GroupName = "mw-draw-scope",
            IsChecked = selected,
            IsEnabled = !_archived,
            MaxWidth = 420,
            Margin = new Thickness(0, 0, 16, 8),
        };
        // Ignored during rendering, when IsChecked is set as the controls are built, and when the
        // control is not yet bound.
        choice.Checked += (_, _) =>
        {
            if (_rendering || _store is null || _tournament is null)
            {
                return;
            }
            Run(() =>
            {
                _store.MasSetDrawScope(_tournament.Id, scope);
                Refresh();
            });
        };
        return choice;
    }

    /// <summary>
    /// One bout-system radio button. With no GroupName, WPF groups it with its sibling in the same
    /// panel, so the two options are exclusive.
    /// </summary>
    private UIElement SystemChoice(string caption, bool selected, string system)
    {
        var choice = new RadioButton
        {
            Content = caption,
            IsChecked = selected,
            IsEnabled = !_archived,
            Margin = new Thickness(0, 2, 0, 2),
        };
        choice.Checked += (_, _) =>
        {
            // Skips the save when the chosen system already matches. Double elimination counts as
            // matching any format other than round_robin, so checking it then writes nothing.
            if (_rendering
                || _tournament is null
                || _tournament.Format == system
                || (system == "double_ab" && _tournament.Format != "round_robin"))
            {
                return;
            }
            Run(() =>
            {
                _store!.MasSetBoutSystem(_tournament.Id, system);
                // After the system changes, the owner is notified through _changed instead of this
                // view calling Refresh itself.
                _changed?.Invoke();
            });
        };
        return choice;
    }

    /// <summary>
    /// Shows one order box per team and returns team name → order when the user accepts. It returns
    /// null when the dialog is cancelled or any filled box is not an integer. Blank boxes are left
    /// out of the result.
    /// </summary>
    private Dictionary<string, int>? AskSchools(
        IReadOnlyList<MasParticipant> people,
        IReadOnlyList<MasCategory> categories,
        bool perCategory)
    {
        // Teams are grouped by name ignoring case, so "АСОШ" and "асош" count as one school. The
        // first spelling met is shown, and the list is sorted alphabetically.
        var teams = people
            .GroupBy(person => person.TeamName, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => (Name: group.First().TeamName, Count: group.Count()))
            .OrderBy(item => item.Name, StringComparer.CurrentCulture)
            .ToList();
        // Keys ignore case the same way as the grouping, so a team name from any participant
        // spelling finds its box.
        var inputs = new Dictionary<string, TextBox>(StringComparer.CurrentCultureIgnoreCase);
        var preview = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brush("#334155"),
        };
        var rows = new StackPanel();
        foreach (var team in teams)
        {
            var input = Field("");
            input.Width = 88;
            inputs[team.Name] = input;
            // Every keystroke recomputes the preview, so the ranges of numbers are visible before
            // the draw is saved.
            input.TextChanged += (_, _) =>
                UpdateSchoolPreview(preview, inputs, people, categories, perCategory);
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = team.Name, FontWeight = FontWeights.Bold });
            info.Children.Add(new TextBlock
            {
                Text = team.Count + " уч.",
                Foreground = Brush("#64748B"),
            });
            row.Children.Add(info);
            var order = new StackPanel { Orientation = Orientation.Horizontal };
            order.Children.Add(new TextBlock
            {
                Text = "Жеребьёвка школы",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
            });
            order.Children.Add(input);
            Grid.SetColumn(order, 1);
            row.Children.Add(order);
            rows.Children.Add(row);
        }
        var intro = perCategory
            ? "Режим «по категориям»: порядок школ один, а номера участников считаются отдельно в каждой категории."
            : "Режим «единый»: одна сквозная нумерация по порядку школ.";
        var body = new StackPanel { Margin = new Thickness(16), Width = 520 };
        body.Children.Add(new TextBlock
        {
            Text = intro + " Укажите место школы в жеребьёвке (1, 2, 3…). Пример: №1 АСОШ 8 уч. → 1–8, №2 НСОШ2 5 уч. → 9–13.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
        // Fills the boxes with 1, 2, 3… in the alphabetical order of the list. Each change raises
        // TextChanged and so updates the preview.
        body.Children.Add(Action("Порядок 1, 2, 3…", () =>
        {
            var next = 1;
            foreach (var team in teams)
            {
                inputs[team.Name].Text = next.ToString();
                next++;
            }
        }));
        body.Children.Add(rows);
        body.Children.Add(preview);
        if (!Dialog("Жеребьёвка по школам", body, "Назначить"))
        {
            return null;
        }
        var result = new Dictionary<string, int>();
        foreach (var pair in inputs)
        {
            if (string.IsNullOrWhiteSpace(pair.Value.Text))
            {
                continue;
            }
            // Accepts any integer here, including zero or negative values; SchoolNumbers receives
            // them as typed.
            if (!int.TryParse(pair.Value.Text.Trim(), out var place))
            {
                ShowError("У «" + pair.Key + "» укажите целое место в жеребьёвке ≥ 1");
                return null;
            }
            result[pair.Key] = place;
        }
        return result;
    }

    /// <summary>
    /// Rebuilds the live preview from the boxes. Parse errors, and any ArgumentException from the
    /// draw helper, are shown in place of the preview instead of being raised. With every box empty
    /// the preview is cleared.
    /// </summary>
    private static void UpdateSchoolPreview(
        TextBlock preview,
        Dictionary<string, TextBox> inputs,
        IReadOnlyList<MasParticipant> people,
        IReadOnlyList<MasCategory> categories,
        bool perCategory)
    {
        try
        {
            var order = new Dictionary<string, int>();
            foreach (var pair in inputs)
            {
                if (string.IsNullOrWhiteSpace(pair.Value.Text))
                {
                    continue;
                }
                if (!int.TryParse(pair.Value.Text.Trim(), out var place))
                {
                    throw new ArgumentException("У «" + pair.Key + "» укажите целое место в жеребьёвке ≥ 1");
                }
                order[pair.Key] = place;
            }
            if (order.Count == 0)
            {
                preview.Text = "";
                return;
            }
            var ranges = MasWrestlingDraw.SchoolPreview(people, categories, perCategory, order);
            // One line per range. For example, a first school with eight participants reads "№1
            // АСОШ (8 уч.) → жеребьёвка 1–8". In per-category mode each line starts with the
            // category name.
            preview.Text = string.Join("\n", ranges.Select(range =>
            {
                var prefix = range.Category == null ? "" : range.Category + ": ";
                return $"{prefix}№{range.Order} {range.Team} ({range.Count} уч.) → жеребьёвка {range.From}–{range.To}";
            }));
        }
        catch (ArgumentException exception)
        {
            preview.Text = exception.Message;
        }
    }

    /// <summary>
    /// Renders the catalog lists. names and ids are parallel lists matched by index, and the edit
    /// and remove callbacks receive the id. Action buttons are left out for archived tournaments.
    /// </summary>
    private UIElement NameList(
        IReadOnlyList<string> names,
        IReadOnlyList<string> ids,
        Action<string> edit,
        Action<string> remove)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        if (names.Count == 0)
        {
            panel.Children.Add(Muted("Пока пусто."));
            return panel;
        }
        for (var index = 0; index < names.Count; index++)
        {
            var id = ids[index];
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush("#E5E7EB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock
            {
                Text = names[index],
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#0F172A"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0),
            });
            if (!_archived)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                actions.Children.Add(Action(
                    "Изменить", () => edit(id),
                    margin: new Thickness(0, 0, 8, 0)));
                actions.Children.Add(Action("Удалить", () => remove(id), danger: true));
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);
            }
            card.Child = grid;
            panel.Children.Add(card);
        }
        return panel;
    }

    /// <summary>
    /// Reloads the tournament by id and renders it again. If the store no longer has it, the
    /// current screen is left as it is.
    /// </summary>
    private void Refresh()
    {
        if (_store is null || _tournament is null)
        {
            return;
        }
        var tournament = _store.Get(_tournament.Id);
        if (tournament is null)
        {
            return;
        }
        Show(tournament);
    }

    /// <summary>
    /// Runs a store action. On success it hides the error line; an ArgumentException becomes the
    /// visible error message. Other exception types are not caught here.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (ArgumentException exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Shows the message in the screen's error line until the next render or successful action
    /// hides it.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Yes/No question box. Only Yes counts as consent; closing the box counts as No.
    /// </summary>
    private static bool Confirm(string message)
    {
        return MessageBox.Show(message, "Физра — турниры", MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Modal dialog with a cancel button at normal width, used for the school draw.
    /// </summary>
    private static bool Dialog(string title, UIElement body, string accept)
    {
        return Modal(title, body, accept, true, false);
    }

    /// <summary>
    /// Modal dialog owned by the application's main window. It returns true when the user accepts.
    /// </summary>
    private static bool Modal(string title, UIElement body, string accept, bool cancel = true, bool wide = false)
    {
        return SiteDialog.Show(Application.Current.MainWindow, title, body, accept, cancel, wide, null);
    }

    /// <summary>
    /// Category tab button. The active tab uses the primary style and the others use the ghost
    /// style.
    /// </summary>
    private Button TabButton(string caption, bool active, Action click)
    {
        var button = new Button
        {
            Content = caption,
            Style = Need(active ? "PrimaryButton" : "GhostButton"),
            Margin = new Thickness(0, 0, 8, 8),
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Builds a button with a style chosen by flag priority: good, then primary, then danger,
    /// otherwise ghost. With no margin given it uses the default, an empty Thickness.
    /// </summary>
    private Button Action(
        string caption,
        Action click,
        bool primary = false,
        bool danger = false,
        bool good = false,
        Thickness margin = default)
    {
        var button = new Button
        {
            Content = caption,
            Style = Need(good ? "GoodButton" : primary ? "PrimaryButton" : danger ? "DangerButton" : "GhostButton"),
            Margin = margin,
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Border Card(string title, UIElement body, string? note = null, UIElement? aside = null)
    {
        return MasWrestlingChrome.Panel(title, body, note, aside);
    }

    /// <summary>
    /// Text box with the shared field style and the view's font settings. The text defaults to
    /// empty.
    /// </summary>
    private static TextBox Field(string text = "")
    {
        return new TextBox
        {
            Style = Need("FieldBox"),
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#0F172A"),
        };
    }

    private static TextBlock Label(string text)
    {
        return new TextBlock
        {
            Text = text,
            Style = Need("FieldLabel"),
            FontFamily = new FontFamily("Segoe UI"),
        };
    }

    private static TextBlock Text(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#0F172A"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0),
        };
    }

    private static TextBlock Muted(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = Brush("#64748B"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
    }

    /// <summary>
    /// Combo box of id/name pairs. A non-empty placeholder becomes item 0 with an empty Tag. Index
    /// 0 is always selected, so without a placeholder the first real item starts selected.
    /// </summary>
    private static ComboBox Picker(IReadOnlyList<(string Id, string Name)> items, string placeholder)
    {
        var box = new ComboBox
        {
            MinHeight = 42,
            Margin = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
        };
        if (placeholder.Length > 0)
        {
            box.Items.Add(new ComboBoxItem { Content = placeholder, Tag = "" });
        }
        foreach (var item in items)
        {
            box.Items.Add(new ComboBoxItem { Content = item.Name, Tag = item.Id });
        }
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Returns the selected item's Tag when it is a string, otherwise "". Placeholder items
    /// therefore also give "".
    /// </summary>
    private static string Selected(ComboBox box)
    {
        return box.SelectedItem is ComboBoxItem { Tag: string id } ? id : "";
    }

    /// <summary>
    /// Selects the first item whose Tag equals the id. With no match the current selection stays.
    /// </summary>
    private static void Select(ComboBox box, string id)
    {
        for (var index = 0; index < box.Items.Count; index++)
        {
            if (box.Items[index] is ComboBoxItem item && item.Tag as string == id)
            {
                box.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Adds auto-height rows until the requested row exists, so callers can place cells row by row
    /// without declaring rows first.
    /// </summary>
    private static void AddCell(Grid grid, int row, int column, UIElement element)
    {
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Looks up a style from the application resources. WPF's FindResource throws when the key is
    /// missing.
    /// </summary>
    private static Style Need(string key)
    {
        return (Style)Application.Current.FindResource(key);
    }

    /// <summary>
    /// Builds a brush from a colour string in the form that ColorConverter accepts.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
