/*
 * Builds and handles two code-built WPF dialogs for a multi-discipline competition view: one edits
 * the result of a single bracket bout, the other edits competition-wide settings. In the bout
 * dialog, OpenNmBout lays out rows with NmPickRow and NmScoreBox. Its Save button hands the typed
 * score and picked winner to SaveNmBout, which validates them, works out the winner and writes
 * through _store. The settings dialog reads the current NmSettings, shows them as controls that
 * become read-only when the tournament is archived, and converts them back with ReadChoice and
 * ReadBox. Both dialogs use _store from Bind and _tournament from Show, and they call Refresh
 * after a successful write.
 */
using System.Windows.Controls;
using System.Windows;
using BelriBex.Core;

namespace BelriBex;

public partial class NationalMultiView
{
    /// <summary>
    /// Opens a modal editor for one bout. The Save button closes the window only when SaveNmBout
    /// accepts the input. The reset button appears only for finished bouts.
    /// </summary>
    void OpenNmBout(string disciplineId, MasBracketView bracket, MasResolvedBout bout)
    {
        // A null score becomes ":", which splits into two empty strings, so both boxes start
        // blank. "3:1" fills them with "3" and "1". The length checks cover a stored score without
        // a colon, so "5" leaves the right box empty.
        var score = (bout.Score ?? ":").Split(':');
        var leftScore = NmScoreBox(score.Length > 0 ? score[0] : "");
        var rightScore = NmScoreBox(score.Length > 1 ? score[1] : "");
        // Both radios share the group "nm-bout", so checking one unchecks the other. Each starts
        // checked when the bout's current winner is that participant.
        var leftPick = new RadioButton { GroupName = "nm-bout", IsChecked = bout.WinnerId == bout.P1Id, VerticalAlignment = VerticalAlignment.Center };
        var rightPick = new RadioButton { GroupName = "nm-bout", IsChecked = bout.WinnerId == bout.P2Id, VerticalAlignment = VerticalAlignment.Center };
        var noShow = new CheckBox { Content = "Неявка проигравшего (отметьте победителя — неявка будет у второго)", IsChecked = bout.NoShow, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
        // SaveNmBout writes its validation messages into this block, so they appear in the
        // still-open dialog instead of closing it.
        var error = new TextBlock { Foreground = Brush("#B91C1C"), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var body = new StackPanel { MinWidth = 360 };
        body.Children.Add(new TextBlock
        {
            Text = "Введите счёт — победитель определится по нему. Без счёта (например, при неявке) отметьте победителя вручную.",
            Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        body.Children.Add(NmPickRow(bracket, bout.P1Id, leftPick, leftScore, red: true));
        body.Children.Add(NmPickRow(bracket, bout.P2Id, rightPick, rightScore, red: false));
        body.Children.Add(noShow);
        body.Children.Add(error);
        var title = "Схватка #" + bout.No + " · " + NmMatchWhere(bracket, bout);
        // Declared before the buttons because their click handlers capture it. It is assigned by
        // SiteDialog.Present below, before ShowDialog lets any click run.
        Window? window = null;
        var buttons = new Border { BorderBrush = Brush("#E5E7EB"), BorderThickness = new Thickness(0, 1, 0, 0), Background = Brush("#F8FAFC"), Padding = new Thickness(16), Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right } };
        var actions = (StackPanel)buttons.Child;
        if (bout.Status == "done")
        {
            actions.Children.Add(Action("Сбросить результат", () =>
            {
                // The clear-and-refresh work runs inside Run. The dialog closes after Run returns.
                Run(() =>
                {
                    _store.NmClearBout(_tournament.Id, disciplineId, _categoryFilter, bout.No);
                    Refresh();
                });
                window!.DialogResult = true;
            }, false, true, false, new Thickness(0, 0, 8, 0)));
        }

        actions.Children.Add(Action("Отмена", () => window!.DialogResult = false, false, false, false, new Thickness(0, 0, 8, 0)));
        actions.Children.Add(Action("Сохранить", () =>
        {
            // Only the checked state of the radios is passed on. When both score boxes hold
            // numbers, the score decides the winner and the radios are ignored.
            if (SaveNmBout(disciplineId, bout, leftScore.Text, rightScore.Text, leftPick.IsChecked == true, rightPick.IsChecked == true, noShow.IsChecked == true, error))
            {
                window!.DialogResult = true;
            }
        }, true, false, false, default));
        DockPanel.SetDock(buttons, Dock.Bottom);
        // Owned by the window that hosts this view, so the dialog is modal to it.
        window = SiteDialog.Present(Window.GetWindow(this), title, body, buttons);
        window.ShowDialog();
    }

    /// <summary>
    /// Builds one participant row with three columns: radio, name and a 72-pixel score box. A null
    /// id, or an id not found in bracket.People, shows "—". Otherwise it shows seed and name, for
    /// example "3. " followed by the Fio value. Red text marks the first participant and blue the
    /// second.
    /// </summary>
    static UIElement NmPickRow(MasBracketView bracket, string? id, RadioButton pick, TextBox score, bool red)
    {
        var p = id == null ? null : bracket.People.FirstOrDefault(item => item.Id == id);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        Grid.SetColumn(pick, 0);
        grid.Children.Add(pick);
        var name = new TextBlock { Text = p == null ? "—" : p.Seed + ". " + p.Fio, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), Foreground = red ? Brush("#B91C1C") : Brush("#1D4ED8") };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        Grid.SetColumn(score, 2);
        grid.Children.Add(score);
        return grid;
    }

    /// <summary>
    /// Large, centred, very bold text box that holds one side's score.
    /// </summary>
    static TextBox NmScoreBox(string text) => new()
    {
        Text = text, MinHeight = 36, FontSize = 16, FontWeight = FontWeights.Black,
        HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Returns true only after the store accepts the save. Every rejection puts a message in error
    /// and returns false so the dialog stays open. A score takes precedence: "3" and "1" give score
    /// "3:1" and winner P1Id. "2" and "2" are rejected as a draw. Filling only one box, or typing a
    /// non-number, is rejected. With both boxes empty, the winner comes from the radios and score
    /// stays null.
    /// </summary>
    bool SaveNmBout(string disciplineId, MasResolvedBout bout, string leftText, string rightText, bool leftWins, bool rightWins, bool noShow, TextBlock error)
    {
        var left = leftText.Trim();
        var right = rightText.Trim();
        string? score = null;
        string? winner;
        if (left.Length > 0 || right.Length > 0)
        {
            // Short-circuit evaluation means l and r are assigned whenever this check fails, so
            // the code below can use them.
            if (left.Length == 0 || right.Length == 0 || !int.TryParse(left, out var l) || !int.TryParse(right, out var r))
            {
                error.Text = "Счёт: укажите оба числа или оставьте пустым";
                return false;
            }

            if (l == r)
            {
                error.Text = "Ничьей быть не может: у победителя должно быть больше очков";
                return false;
            }

            // The score is rebuilt from the parsed integers, so padded input such as " 03" and "1"
            // is stored as "3:1".
            score = l + ":" + r;
            // If the side with more points has a null id, winner ends up null and the check below
            // rejects the save.
            winner = l > r ? bout.P1Id : bout.P2Id;
        }
        else
        {
            winner = leftWins ? bout.P1Id : rightWins ? bout.P2Id : null;
        }

        if (winner == null)
        {
            error.Text = "Введите счёт или отметьте победителя";
            return false;
        }

        // Clears an earlier message before trying the store, so a message left on screen always
        // comes from the latest attempt.
        error.Text = "";
        try
        {
            _store.NmSaveBout(_tournament.Id, disciplineId, _categoryFilter, bout.No, winner, score, noShow);
            Refresh();
            return true;
        }
        catch (ArgumentException caught)
        {
            error.Text = caught.Message;
            return false;
        }
    }

    /// <summary>
    /// Shows the settings form through Modal and saves only when Modal returns true and the
    /// tournament is not archived. For an archived tournament every input is disabled or read-only
    /// and the button reads "Закрыть".
    /// </summary>
    void OpenCompetitionSettings()
    {
        var settings = _store.NmSettings(_tournament.Id);
        var categories = _store.NmCategories(_tournament.Id);
        // Jump attempts appear for both sports. The running-final controls appear only for
        // athletics.
        var athleticsComp = _tournament.Sport == "athletics";
        var jumpsComp = _tournament.Sport == "jumps";
        var panel = new StackPanel { MinWidth = 520 };
        panel.Children.Add(Muted("Дата, место, зачёт и параметры протокола"));
        var date = new DatePicker { SelectedDate = _tournament.Date.ToDateTime(TimeOnly.MinValue), Margin = new Thickness(0, 8, 0, 8), IsEnabled = !_archived };
        var venue = Field(settings.Venue ?? ""); venue.IsReadOnly = _archived;
        panel.Children.Add(Label("Дата")); panel.Children.Add(date);
        panel.Children.Add(Label("Место")); panel.Children.Add(venue);
        // These stay null when their sport section is not shown. At save, null means the
        // previously stored value is kept.
        ComboBox? jumps = null;
        CheckBox? finalEnabled = null;
        TextBox? finalists = null;
        if (athleticsComp || jumpsComp)
        {
            // Offers 1 to 5 attempts. The stored value preselects the matching item.
            jumps = Choice(Enumerable.Range(1, 5).Select(item => (item.ToString(), item.ToString())), settings.JumpAttempts.ToString());
            jumps.IsEnabled = !_archived;
            panel.Children.Add(Label("Попытки для прыжков")); panel.Children.Add(jumps);
            panel.Children.Add(Muted(athleticsComp ? "Для бега всегда один результат забега. Здесь — число попыток только для прыжков." : "Число попыток в протоколе для прыжковых видов."));
        }

        if (athleticsComp)
        {
            finalEnabled = new CheckBox { Content = "После забега — финал для лучших", IsChecked = settings.RunningFinal, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4), IsEnabled = !_archived };
            finalists = Field(settings.Finalists.ToString()); finalists.Width = 72; finalists.HorizontalAlignment = HorizontalAlignment.Left; finalists.IsReadOnly = _archived;
            panel.Children.Add(finalEnabled); panel.Children.Add(Label("Финалистов")); panel.Children.Add(finalists);
            panel.Children.Add(Muted("Места этих участников считаются по колонке «Финал», остальные — по забегу."));
        }

        var disciplineCount = _store.NmDisciplines(_tournament.Id).Count;
        // Offers 0 to the larger of the discipline count and 12, and 0 is labelled "Все". With 5
        // disciplines the list runs 0–12. With 15 it runs 0–15.
        var limitItems =Enumerable.Range(0, Math.Max(disciplineCount, 12) + 1)
            .Select(item => (item.ToString(), item == 0 ? "Все" : item.ToString()));
        var maxEntry = Choice(limitItems, settings.MaxEntryDisciplines.ToString());
        maxEntry.IsEnabled = !_archived;
        var take = Field(settings.TeamScoringCount.ToString());
        take.Width = 72; take.HorizontalAlignment = HorizontalAlignment.Left; take.IsReadOnly = _archived;
        var penaltyN = Field(settings.PenaltyN.ToString());
        penaltyN.Width = 72;
        penaltyN.HorizontalAlignment = HorizontalAlignment.Left; penaltyN.IsReadOnly = _archived;
        panel.Children.Add(Label("Видов на участника")); panel.Children.Add(maxEntry);
        panel.Children.Add(Muted("«Все» или лимит: больше отмеченных видов при регистрации добавить нельзя."));
        panel.Children.Add(Label("В командный зачёт")); panel.Children.Add(take);
        panel.Children.Add(Muted("Общее число: сколько лучших участников команды идут в зачёт по каждому виду. У группы ниже можно поставить своё число, пустое поле берёт это общее. Например, у первой группы 2, у второй 1."));
        panel.Children.Add(Label("Штраф за незакрытый зачёт"));
        // At save, "field" is chosen when neither "off" nor "fixed" is checked. So a stored mode
        // matching none of the three radios is saved as "field".
        var penaltyOff = PenaltyChoice("Отключено — пустой слот без очков", settings.PenaltyMode == "off", "off");
        var penaltyFixed = PenaltyChoice("Фиксированные очки N за каждый недостающий зачёт", settings.PenaltyMode == "fixed", "fixed");
        var penaltyField = PenaltyChoice("Участников в виде + N за каждый недостающий зачёт", settings.PenaltyMode == "field", "field");
        panel.Children.Add(penaltyOff); panel.Children.Add(penaltyFixed); panel.Children.Add(penaltyField);
        panel.Children.Add(Label("N (штраф)")); panel.Children.Add(penaltyN);
        panel.Children.Add(Label("Сводка категорий"));
        // Any scope other than "separate", including an empty value, preselects "combined".
        var combined = ScopeChoice("Все вместе — блоки по категориям и общий итог", settings.TeamScope != "separate", "combined");
        var separate = ScopeChoice("По отдельности — только блоки по категориям", settings.TeamScope == "separate", "separate");
        panel.Children.Add(combined); panel.Children.Add(separate);
        panel.Children.Add(Label("Категории командного зачёта"));
        // Maps category id to its per-category count box, read back at save.
        var countBoxes = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        // An empty TeamCategoryIds list means every category, so "Все" starts checked in that
        // case.
        var allCategories = new CheckBox { Content = "Все", IsChecked = settings.TeamCategoryIds.Count == 0, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4), IsEnabled = !_archived };
        var categoryBoxes = new List<CheckBox>();
        var categoryRows = new List<UIElement>();
        if (categories.Count == 0) categoryRows.Add(Muted("Сначала добавьте категории (группы)."));
        foreach (var category in categories)
        {
            // Tag holds the category id, which is read back at save to build the chosen list.
            var box = new CheckBox { Content = category.Name, Tag = category.Id, IsChecked = settings.TeamCategoryIds.Count == 0 || settings.TeamCategoryIds.Contains(category.Id), VerticalAlignment = VerticalAlignment.Center, IsEnabled = !_archived };
            // Blank when the category has no count of its own. The tooltip shows the general count
            // that a blank box falls back to.
            var countBox = NumberBox(settings.TeamScoringCounts.TryGetValue(category.Id, out var count) ? count.ToString() : "");
            countBox.ToolTip = "Пусто — общее число " + settings.TeamScoringCount;
            countBox.IsReadOnly = _archived;
            countBoxes[category.Id] = countBox;
            var grid = new Grid { Margin = new Thickness(12, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(box);
            var label = new TextBlock { Text = "зачёт", VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("#64748B"), Margin = new Thickness(8, 0, 6, 0) };
            Grid.SetColumn(label, 1); Grid.SetColumn(countBox, 2);
            grid.Children.Add(label); grid.Children.Add(countBox);
            categoryBoxes.Add(box); categoryRows.Add(grid);
        }
        // Guards against re-entry. Ticking "Все" checks every box, and each box's Checked handler
        // would otherwise try to set "Все" again while it is still updating.
        var syncing = false;
        allCategories.Checked += (_, _) => { if (syncing) return; syncing = true; foreach (var box in categoryBoxes) box.IsChecked = true; syncing = false; };
        allCategories.Unchecked += (_, _) => { if (syncing) return; syncing = true; foreach (var box in categoryBoxes) box.IsChecked = false; syncing = false; };
        foreach (var box in categoryBoxes)
        {
            box.Checked += (_, _) => { if (syncing || box.IsChecked != true || categoryBoxes.Any(item => item.IsChecked != true)) return; syncing = true; allCategories.IsChecked = true; syncing = false; };
            box.Unchecked += (_, _) => { if (syncing || box.IsChecked != false || allCategories.IsChecked != true) return; syncing = true; allCategories.IsChecked = false; syncing = false; };
        }
        // "Все" appears only when categories exist. With no categories, a hint row is shown
        // instead.
        if (categories.Count > 0) panel.Children.Add(allCategories);
        foreach (var row in categoryRows) panel.Children.Add(row);
        var categoryError = new TextBlock { Foreground = Brush("#B91C1C"), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(categoryError);
        var info = Field(settings.PublicInfo ?? ""); info.AcceptsReturn = true; info.TextWrapping = TextWrapping.Wrap; info.MinHeight = 64; info.IsReadOnly = _archived;
        panel.Children.Add(Label("Ещё")); panel.Children.Add(info);
        // Пустой список значит «все категории»: без единой галки настройки не сохраняются.
        bool CategoriesPicked()
        {
            // Passed to Modal as the validator. It accepts the form when archived, when there are
            // no categories, or when at least one box is ticked. Otherwise it shows a message and
            // returns false.
            categoryError.Text = _archived || categoryBoxes.Count == 0 || categoryBoxes.Any(box => box.IsChecked == true) ? "" : "Отметьте хотя бы одну категорию командного зачёта";
            return categoryError.Text.Length == 0;
        }
        if (!Modal("Настройки соревнования", panel, _archived ? "Закрыть" : "Сохранить сведения", !_archived, true, CategoriesPicked)) return;
        if (_archived) return;
        Run(() =>
        {
            // Collects the ids of the ticked categories from their Tag values.
            var chosen = categoryBoxes.Where(box => box.IsChecked == true).Select(box => (string)box.Tag!).ToArray();
            // With no date picked, the current tournament date is kept. Ticking every category
            // saves an empty list, meaning all. ReadBox clamps and falls back: finalists 1–99 with
            // the old value, scoring count 0–99 with 0, N 0–999 with 1. Per-category counts keep
            // only parseable boxes, clamped to 0–99, and a resulting 0 is dropped. So "3" stays 3,
            // "150" becomes 99, and "0" or "abc" fall back to the general count.
            _store.NmSaveSettings(_tournament.Id, DateOnly.FromDateTime(date.SelectedDate ?? _tournament.Date.ToDateTime(TimeOnly.MinValue)), new NmCompetitionSettings
            {
                Venue = venue.Text, JumpAttempts = jumps is null ? settings.JumpAttempts : ReadChoice(jumps, 3),
                RunningFinal = finalEnabled?.IsChecked == true, Finalists = finalists is null ? settings.Finalists : ReadBox(finalists, settings.Finalists, 1, 99),
                MaxEntryDisciplines = ReadChoice(maxEntry, 0), TeamCategoryIds = chosen.Length == categories.Count ? [] : chosen.ToList(), TeamScoringCount = ReadBox(take, 0, 0, 99),
                PenaltyMode = penaltyOff.IsChecked == true ? "off" : penaltyFixed.IsChecked == true ? "fixed" : "field", PenaltyN = ReadBox(penaltyN, 1, 0, 999),
                TeamScope = separate.IsChecked == true ? "separate" : "combined",
                TeamScoringCounts = countBoxes.Where(item => int.TryParse(item.Value.Text.Trim(), out _)).ToDictionary(item => item.Key, item => ReadBox(item.Value, 0, 0, 99)).Where(item => item.Value > 0).ToDictionary(item => item.Key, item => item.Value),
                PublicInfo = info.Text
            });
            Refresh();
        });
    }

    /// <summary>
    /// Disabled for archived tournaments. _archived is read when the radio is built.
    /// </summary>
    RadioButton PenaltyChoice(string caption, bool selected, string mode) => new()
    {
        Content = caption, GroupName = "nm-penalty", Tag = mode, IsChecked = selected, Margin = new Thickness(0, 2, 0, 2), IsEnabled = !_archived
    };

    /// <summary>
    /// Same layout as PenaltyChoice, but in the "nm-scope" group, so exactly one scope radio can be
    /// checked.
    /// </summary>
    RadioButton ScopeChoice(string caption, bool selected, string mode) => new()
    {
        Content = caption, GroupName = "nm-scope", Tag = mode, IsChecked = selected, Margin = new Thickness(0, 2, 0, 2), IsEnabled = !_archived
    };

    /// <summary>
    /// Wraps Combo and adds a bottom margin, so settings combos line up with the text fields.
    /// </summary>
    static ComboBox Choice(IEnumerable<(string Value, string Title)> items, string? selected)
    {
        var combo = Combo(items, selected);
        combo.Margin = new Thickness(0, 0, 0, 8);
        return combo;
    }

    /// <summary>
    /// Returns the integer in the selected ComboBoxItem's string Tag. No selection, a different
    /// item type or a non-numeric Tag returns fallback.
    /// </summary>
    static int ReadChoice(ComboBox box, int fallback) =>
        box.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag as string, out var value) ? value : fallback;

    /// <summary>
    /// Parses the trimmed text and clamps it to min–max, so "150" with 0–99 gives 99. Unparseable
    /// or empty text returns fallback as is, without clamping.
    /// </summary>
    static int ReadBox(TextBox box, int fallback, int min, int max) =>
        int.TryParse(box.Text.Trim(), out var value) ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// The current category filter, which bout saves and clears pass to the store along with the
    /// tournament id.
    /// </summary>
    string _categoryFilter = "";
    string _teamFilter = "";
    string _protocolPanel = "";
    string _sortKey = "default";
    bool _sortAsc = true;
    /// <summary>
    /// Keyed with ordinal comparison, so ids that differ only in case are separate entries.
    /// </summary>
    readonly Dictionary<string, bool> _preferNmBracket = new(StringComparer.Ordinal);

    public NationalMultiView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the data store and change callback that the dialogs and refreshes in this view rely
    /// on.
    /// </summary>
    public void Bind(TournamentStore store, Action changed)
    {
        _store = store;
        _changed = changed;
    }

    /// <summary>
    /// Remembers the tournament and, from its status, whether it is archived, then re-renders with
    /// that state.
    /// </summary>
    public void Show(Tournament tournament)
    {
        _tournament = tournament;
        _archived = tournament.Status == "archived";
        Render();
    }
}
