/*
 * Builds the editable list of a tournament's program disciplines into a panel, sorts participants
 * for display, and routes mouse-wheel scrolling to an outer scroll viewer. RenderDisciplines
 * defines a local render that rebuilds the whole panel from the store, and every button handler
 * changes the store inside Run and then calls render again, so the screen is always redrawn from
 * stored data rather than patched. When _archived is set, only the read-only list is drawn.
 * WheelRouting scrolls an outer ScrollViewer by hand unless a nested viewer under the pointer can
 * still move in the wheel's direction.
 */
using BelriBex.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelriBex;

public partial class NationalMultiView : UserControl
{
    void RenderDisciplines(StackPanel root)
    {
        // Both are captured once for every closure below; the `!` means a tournament must already
        // be loaded before this method is called.
        var store = _store;
        var tournament = _tournament!;

        // Local so that handlers can call it again after each change. Clearing first keeps
        // repeated calls from stacking duplicate rows.
        void render()
        {
            root.Children.Clear();
            var disciplines = store.NmDisciplines(tournament.Id);
            root.Children.Add(new TextBlock { Text = "Ниже — виды программы соревнования. У каждого вида свой протокол и формат результата (время / метры / количество / место).", Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            root.Children.Add(Label("Состав видов в этом соревновании"));
            root.Children.Add(new TextBlock { Text = "Удаление вида удаляет заявки участников в этом виде.", Foreground = Brush("#64748B"), Margin = new Thickness(0, 0, 0, 8) });
            if (disciplines.Count == 0)
                root.Children.Add(Muted("Видов пока нет — добавьте свой или из шаблонов."));

            for (int index = 0; index < disciplines.Count; index++)
            {
                var item = disciplines[index];
                // Each discipline gets a row with a star-width column for its text and an Auto
                // column for its buttons.
                var row = new Border { BorderBrush = Brush("#E5E7EB"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 10, 0, 10) };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel();
                info.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
                // The attempt count is appended only in "distance" mode, e.g. AttemptsCount 3 adds
                // " · попыток: 3".
                info.Children.Add(new TextBlock { Text = NationalMultiScoring.ModeLabel(item.ScoreMode) + (item.ScoreMode == "distance" ? $" · попыток: {item.AttemptsCount}" : ""), Foreground = Brush("#64748B"), FontSize = 12 });
                grid.Children.Add(info);
                if (!_archived)
                {
                    var buttons = new WrapPanel();
                    buttons.Children.Add(Action("↑", () => Run(() =>
                    {
                        // The up arrow passes -1 and the down arrow passes +1. The store applies
                        // the move and render redraws the new order.
                        store.NmMoveDiscipline(tournament.Id, item.Id, -1);
                        render();
                    }), false, false, false, new Thickness(0, 0, 4, 0)));
                    buttons.Children.Add(Action("↓", () => Run(() =>
                    {
                        store.NmMoveDiscipline(tournament.Id, item.Id, 1);
                        render();
                    }), false, false, false, new Thickness(0, 0, 6, 0)));
                    buttons.Children.Add(Action("Изменить", () =>
                    {
                        var name = Field(item.Name);
                        var modePick = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 0, 0, 8) };
                        foreach (var mode in NationalMultiScoring.ScoreModes)
                            modePick.Items.Add(new ComboBoxItem { Content = mode.Label, Tag = mode.Id });
                        // FindIndex returns -1 when the stored mode is not in ScoreModes, and
                        // Math.Max turns that into 0, so the first mode is preselected instead of
                        // leaving the picker empty.
                        modePick.SelectedIndex = Math.Max(0, NationalMultiScoring.ScoreModes.ToList().FindIndex(mode => mode.Id == item.ScoreMode));
                        var attempts = Field(item.AttemptsCount.ToString());
                        var panel = new StackPanel { MinWidth = 400 };
                        panel.Children.Add(Label("Название")); panel.Children.Add(name);
                        panel.Children.Add(Label("Тип ввода результата")); panel.Children.Add(modePick);
                        panel.Children.Add(Label("Попыток (для дистанции 1–5)")); panel.Children.Add(attempts);
                        // A false result from Modal means the dialog was not confirmed, and
                        // nothing is saved.
                        if (!Modal("Редактировать вид программы", panel, "Сохранить", true, false)) return;
                        Run(() =>
                        {
                            // Text that does not parse becomes 1 ("abc" → 1). A number that parses
                            // is passed on as is ("7" → 7); the 1–5 range appears only in the
                            // label.
                            var count = int.TryParse(attempts.Text.Trim(), out var parsed) ? parsed : 1;
                            store.NmUpdateDiscipline(tournament.Id, item.Id, name.Text, SelectedId(modePick), count);
                            render();
                        });
                    }, false, false, false, new Thickness(0, 0, 6, 0)));
                    buttons.Children.Add(Action("Удалить", () =>
                    {
                        // Deletion asks first because the store also removes participants' entries
                        // in this discipline.
                        if (!Confirm($"Удалить вид «{item.Name}»? Заявки участников в этом виде будут удалены.")) return;
                        Run(() =>
                        {
                            store.NmRemoveDiscipline(tournament.Id, item.Id);
                            render();
                        });
                    }, false, danger: true));
                    Grid.SetColumn(buttons, 1);
                    grid.Children.Add(buttons);
                }
                row.Child = grid;
                root.Children.Add(row);
            }

            if (!_archived)
            {
                var addBox = new Border { BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1), Background = Brush("#F8FAFC"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 0) };
                var addPanel = new StackPanel();
                addPanel.Children.Add(Label("Добавить свой вид программы"));
                addPanel.Children.Add(new TextBlock { Text = "Укажите название и тип ввода результата — от этого зависят ячейки в протоколе.", Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
                var discName = Field("");
                var modePick = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 0, 0, 8) };
                foreach (var mode in NationalMultiScoring.ScoreModes)
                    modePick.Items.Add(new ComboBoxItem { Content = mode.Label, Tag = mode.Id });
                modePick.SelectedIndex = 0;
                addPanel.Children.Add(Label("Название")); addPanel.Children.Add(discName);
                addPanel.Children.Add(Label("Тип ввода")); addPanel.Children.Add(modePick);
                addPanel.Children.Add(Action("Добавить", () => Run(() =>
                {
                    // A custom discipline always starts with 3 attempts whatever mode is picked.
                    // The name text is passed without trimming.
                    store.NmAddDiscipline(tournament.Id, discName.Text, SelectedId(modePick), 3);
                    render();
                }), true, false, false, new Thickness(0, 8, 0, 0)));
                addBox.Child = addPanel;
                root.Children.Add(addBox);

                root.Children.Add(new TextBlock { Text = "Шаблоны видов", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 8) });
                var templates = new WrapPanel();
                // Names are compared case-insensitively under the current culture, so a preset
                // differing only in letter case counts as already added.
                var existing = disciplines.Select(discipline => discipline.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
                // The preset list follows the tournament's sport. Any other value, including a
                // null tournament or sport, falls back to the national multi-sport presets.
                IReadOnlyList<(string Name, string Mode, int Attempts)> presets = _tournament?.Sport switch
                {
                    "athletics" => AthleticsScoring.DisciplinePresets,
                    "jumps" => AthleticsScoring.JumpPresets,
                    _ => NationalMultiScoring.DisciplinePresets
                };
                foreach (var preset in presets)
                {
                    // Computed at render time, so after a preset is added the redraw relabels its
                    // button as already added, and later clicks on it return without doing
                    // anything.
                    var added = existing.Contains(preset.Name);
                    templates.Children.Add(Action(added ? "Уже добавлено: " + ShortName(preset.Name) : "Добавить: " + ShortName(preset.Name), () =>
                    {
                        if (added) return;
                        Run(() =>
                        {
                            store.NmAddDiscipline(tournament.Id, preset.Name, preset.Mode, preset.Attempts);
                            render();
                        });
                    }, false, false, false, new Thickness(0, 0, 8, 8)));
                }
                root.Children.Add(templates);
            }
        }

        render();
    }

    /// <summary>
    /// Returns a sorted copy and leaves the input untouched. _sortKey picks the primary key, with
    /// draw number as the default. A missing place or draw number counts as int.MaxValue, so
    /// ascending (1 vs missing) puts those participants last, and descending puts them first.
    /// </summary>
    List<NmParticipant> SortedParticipants(IEnumerable<NmParticipant> participants, IReadOnlyDictionary<string, int> places)
    {
        // Flips only the primary comparison, so reversing the direction reverses the key but not
        // the tie-breakers.
        int dir(int compare) => _sortAsc ? compare : -compare;

        var result = participants.ToList();
        result.Sort((left, right) =>
        {
            var compare = _sortKey switch
            {
                "fio" => Russian.Compare(left.Fio, right.Fio),
                "team" => Russian.Compare(left.TeamName, right.TeamName),
                "category" => Russian.Compare(left.CategoryName, right.CategoryName),
                "place" => places.GetValueOrDefault(left.Id, int.MaxValue).CompareTo(places.GetValueOrDefault(right.Id, int.MaxValue)),
                _ => (left.DrawNo ?? int.MaxValue).CompareTo(right.DrawNo ?? int.MaxValue)
            };
            // Ties fall back to name and then to ordinal Id, giving a stable order even for equal
            // keys or duplicate names.
            if (compare != 0) return dir(compare);
            var byName = Russian.Compare(left.Fio, right.Fio);
            return byName != 0 ? byName : string.CompareOrdinal(left.Id, right.Id);
        });
        return result;
    }
}

internal static class WheelRouting
{
    public static void Attach(ScrollViewer viewer)
    {
        // Handled in the tunnelling Preview event, so the outer viewer decides before inner
        // controls see the wheel.
        viewer.PreviewMouseWheel += (_, args) =>
        {
            // Skip events that are already handled and outer viewers with nothing to scroll.
            if (args.Handled || viewer.ScrollableHeight <= 0) return;
            // When a nested viewer can still move, the event is left alone so that viewer scrolls
            // itself.
            if (InnerCanScroll(args.OriginalSource as DependencyObject, viewer, args.Delta)) return;
            var lines = SystemParameters.WheelScrollLines;
            // A negative WheelScrollLines setting is treated as a whole-viewport step. Otherwise
            // each line is 16 px per 120 units of delta, e.g. 3 lines and delta 120 give 48 px.
            // Positive delta (wheel up) lowers the offset.
            var step = lines < 0 ? viewer.ViewportHeight * Math.Sign(args.Delta) : lines * 16d * (args.Delta / 120d);
            var target = viewer.VerticalOffset - step;
            // The target is clamped to [0, ScrollableHeight].
            if (target < 0) target = 0;
            if (target > viewer.ScrollableHeight) target = viewer.ScrollableHeight;
            // At an edge the change is under 0.1 px, and the event is left unhandled so other
            // handlers still receive it.
            if (Math.Abs(target - viewer.VerticalOffset) < 0.1) return;
            viewer.ScrollToVerticalOffset(target);
            // Marking the event handled keeps inner controls from also scrolling on the same wheel
            // tick.
            args.Handled = true;
        };
    }

    /// <summary>
    /// Walks up from the element under the pointer to the outer viewer. The first nested viewer
    /// with room in the wheel's direction returns true (upward needs offset above 0, downward needs
    /// offset below ScrollableHeight). A nested viewer already at that edge is passed over, so
    /// scrolling continues in the outer viewer.
    /// </summary>
    static bool InnerCanScroll(DependencyObject? source, ScrollViewer outer, int delta)
    {
        for (; source is not null && source != outer; source = Parent(source))
        {
            if (source is ScrollViewer inner && inner.ScrollableHeight > 0)
            {
                if (delta > 0 && inner.VerticalOffset > 0) return true;
                if (delta < 0 && inner.VerticalOffset < inner.ScrollableHeight) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// VisualTreeHelper accepts only visuals, so content elements such as text runs use their
    /// Parent, and anything else falls back to the logical tree.
    /// </summary>
    static DependencyObject? Parent(DependencyObject node)
    {
        if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(node);
        if (node is FrameworkContentElement content)
            return content.Parent;
        return LogicalTreeHelper.GetParent(node);
    }
}
