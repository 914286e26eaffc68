/*
 * Builds the WPF tables for a multi-discipline tournament view: per-category athlete standings,
 * per-category team standings with an optional combined total, and the registration list of
 * athletes with draw numbers and edit and delete actions. Each builder fills a Grid with a header
 * row and one row per record through AddCell, then wraps it with MasWrestlingChrome.Table. The
 * static factories below supply cell and header styling. The builders read the shared fields
 * _store, _tournament and _archived, and a sort header click changes _sortKey and _sortAsc and
 * then calls Render to rebuild the view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelriBex.Core;
namespace BelriBex;

public partial class NationalMultiView : UserControl
{
    /// <summary>
    /// Makes one table per distinct CategoryName. Each table has place, name and team columns, one
    /// 44-pixel column per discipline and a sum column. With 3 disciplines the grid has 7 columns
    /// and a MinWidth of 520 + 3 × 44 = 652.
    /// </summary>
    UIElement OverallAthletes(IReadOnlyList<NmOverallAthlete> rows, IReadOnlyList<NmDiscipline> disciplines)
    {
        var box = new StackPanel();
        foreach (var category in rows.Select(item => item.CategoryName).Distinct())
        {
            box.Children.Add(MasWrestlingChrome.CategoryBand(category));
            var grid = new Grid { MinWidth = 520 + disciplines.Count * 44 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 120 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90, MaxWidth = 180 });
            // The loop variable is discarded because only the count of disciplines matters here:
            // one fixed-width column is added per discipline.
            foreach (var _ in disciplines) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            AddCell(grid, 0, 0, CompactTh("Место"));
            AddCell(grid, 0, 1, CompactTh("ФИО"));
            AddCell(grid, 0, 2, CompactTh("Команда"));
            for (var d = 0; d < disciplines.Count; d++)
            {
                var code = disciplines[d].Name;
                // The header shows the short DiscCode form, and the full discipline name is kept
                // as its tooltip.
                AddCell(grid, 0, 3 + d, CompactTh(DiscCode(code), code));
            }
            AddCell(grid, 0, 3 + disciplines.Count, CompactTh("Σ"));
            var row = 1;
            foreach (var item in rows.Where(item => item.CategoryName == category))
            {
                // A null place becomes 0, which PlaceBadge renders as an empty badge with no medal
                // colouring.
                AddCell(grid, row, 0, PlaceBadge(item.Place ?? 0));
                AddCell(grid, row, 1, ProtoCell(item.Fio, bold: true));
                AddCell(grid, row, 2, ProtoCell(item.TeamName));
                for (var d = 0; d < disciplines.Count; d++)
                {
                    // When the athlete has no entry for this discipline, place keeps its default
                    // value and the cell shows "—".
                    item.DisciplinePlaces.TryGetValue(disciplines[d].Id, out var place);
                    AddCell(grid, row, 3 + d, ProtoCell(place?.ToString() ?? "—", center: true));
                }
                AddCell(grid, row, 3 + disciplines.Count, ProtoCell(item.Sum?.ToString() ?? "—", bold: true, center: true));
                row++;
            }
            // The column count 4 + N is the three leading columns, N discipline columns and the
            // sum column, so it must change if columns are added.
            MasWrestlingChrome.PaintHeader(grid, 4 + disciplines.Count);
            // The table goes inside a horizontal scroller because the discipline columns can make
            // it wider than the view.
            box.Children.Add(ScrollTable(MasWrestlingChrome.Table(grid)));
        }
        // Empty input yields no categories and no children, so the placeholder message is shown
        // instead of an empty panel.
        return box.Children.Count is 0 ? Muted("Нет данных для зачёта.") : box;
    }

    /// <summary>
    /// Makes one team table per category, then optionally a combined table that sums each team's
    /// points across categories.
    /// </summary>
    UIElement OverallTeams(IReadOnlyList<NmOverallTeam> rows)
    {
        var box = new StackPanel();
        // Both _store and _tournament must already be set, because this line dereferences them
        // without a null check.
        var settings = _store!.NmSettings(_tournament!.Id);
        foreach (var category in rows.Select(item => item.CategoryName).Distinct())
        {
            var first = rows.First(item => item.CategoryName == category);
            // A per-category scoring count overrides the general TeamScoringCount. The category id
            // comes from the first row with that category name.
            var count = settings.TeamScoringCounts.TryGetValue(first.CategoryId, out var c) ? c : settings.TeamScoringCount;
            box.Children.Add(MasWrestlingChrome.CategoryBand($"{category} · зачёт {count}"));
            var grid = new Grid { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 160 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            AddCell(grid, 0, 0, CompactTh("Место"));
            AddCell(grid, 0, 1, CompactTh("Команда"));
            AddCell(grid, 0, 2, CompactTh("Очки"));
            AddCell(grid, 0, 3, CompactTh("Зачёт"));
            var row = 1;
            foreach (var item in rows.Where(item => item.CategoryName == category))
            {
                AddCell(grid, row, 0, PlaceBadge(item.Place ?? 0));
                AddCell(grid, row, 1, ProtoCell(item.TeamName, bold: true));
                AddCell(grid, row, 2, ProtoCell(item.Points?.ToString() ?? "—", center: true));
                AddCell(grid, row, 3, ProtoCell(item.ScoredCount.ToString(), center: true));
                row++;
            }
            MasWrestlingChrome.PaintHeader(grid, 4);
            box.Children.Add(MasWrestlingChrome.Table(grid));
        }
        // The combined table appears only when the team scope setting is "combined" and the rows
        // span more than one category, since one category would only repeat the table above.
        if (_store?.NmSettings(_tournament.Id).TeamScope == "combined" && rows.Select(item => item.CategoryName).Distinct().Count() > 1)
        {
            box.Children.Add(MasWrestlingChrome.CategoryBand("Итог"));
            // Rows are grouped by team name. A team's total is the sum of its points only if every
            // one of its rows has points, otherwise the total is null. Null totals sort last
            // through int.MaxValue, and ties are ordered by name with the Russian comparer.
            var combined = rows.GroupBy(item => item.TeamName)
                .Select(group => (Team: group.Key,
                    Total: group.All(item => item.Points is not null)
                        ? (int?)group.Sum(item => item.Points!.Value)
                        : null))
                .OrderBy(item => item.Total ?? int.MaxValue)
                .ThenBy(item => item.Team, Comparer<string>.Create(
                    (left, right) => Russian.Compare(left, right)))
                .ToList();
            var grid = new Grid { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 160 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            AddCell(grid, 0, 0, CompactTh("Место"));
            AddCell(grid, 0, 1, CompactTh("Команда"));
            AddCell(grid, 0, 2, CompactTh("Очки"));
            // The place counter advances only for teams with a total. For totals 40, 40 and null
            // the places are 1, 2 and a blank badge, so equal totals still get different places.
            var place = 1;
            var row = 1;
            foreach (var item in combined)
            {
                AddCell(grid, row, 0, PlaceBadge(item.Total is null ? 0 : place++));
                AddCell(grid, row, 1, ProtoCell(item.Team, bold: true));
                AddCell(grid, row, 2, ProtoCell(item.Total?.ToString() ?? "—", center: true));
                row++;
            }
            MasWrestlingChrome.PaintHeader(grid, 3);
            box.Children.Add(MasWrestlingChrome.Table(grid));
        }
        return box.Children.Count is 0 ? Muted("Нет данных для зачёта.") : box;
    }

    /// <summary>
    /// Vertical scrolling is disabled so that only the horizontal axis scrolls here and vertical
    /// scrolling is left to the surrounding layout. The bottom margin separates consecutive
    /// category tables.
    /// </summary>
    static ScrollViewer ScrollTable(UIElement table) => new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Margin = new Thickness(0, 0, 0, 12),
        Content = table
    };

    /// <summary>
    /// Restyles a Field text box for compact result entry and makes it read-only when the
    /// tournament is archived.
    /// </summary>
    TextBox ResultField(string text)
    {
        var box = Field(text);
        box.FontSize = 13;
        box.HorizontalContentAlignment = HorizontalAlignment.Center;
        box.MinHeight = 32;
        box.Margin = new Thickness(2, 4, 2, 4);
        box.Padding = new Thickness(4, 2, 4, 2);
        box.IsReadOnly = _archived;
        return box;
    }

    /// <summary>
    /// A place of zero or less is passed to the medal helpers as null, meaning no medal colours.
    /// The same box is returned so it can be passed straight to AddCell.
    /// </summary>
    static UIElement MedalField(TextBox box, int place)
    {
        box.Background = MasWrestlingChrome.MedalBrush(place <= 0 ? null : place);
        box.Foreground = MasWrestlingChrome.MedalInk(place <= 0 ? null : place);
        box.FontWeight = FontWeights.Black;
        return box;
    }

    /// <summary>
    /// A place of zero or less shows empty text. Callers use this for missing or unranked places.
    /// </summary>
    static TextBlock PlaceBadge(int place) => new()
    {
        Text = place > 0 ? place.ToString() : "",
        FontWeight = FontWeights.Black,
        FontSize = 13,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Background = MasWrestlingChrome.MedalBrush(place <= 0 ? null : place),
        Foreground = MasWrestlingChrome.MedalInk(place <= 0 ? null : place),
        Margin = new Thickness(4, 4, 4, 4),
        Padding = new Thickness(4, 6, 4, 6)
    };

    /// <summary>
    /// Text never wraps and is cut with an ellipsis. A tooltip is added only when the text is
    /// longer than 28 characters, as a rough test for text that may be cut off.
    /// </summary>
    static TextBlock ProtoCell(string text, bool bold = false, bool center = false) => new()
    {
        Text = text,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontSize = 13,
        Margin = new Thickness(6, 8, 6, 8),
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        ToolTip = text.Length > 28 ? text : null
    };

    /// <summary>
    /// Header text is shown in upper case. The optional tip is used for abbreviated headers such as
    /// discipline codes.
    /// </summary>
    static TextBlock CompactTh(string text, string? tip = null) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Foreground = Brush("#64748B"),
        Margin = new Thickness(6, 10, 6, 10),
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        ToolTip = tip
    };

    /// <summary>
    /// The active sort key shows ▲ or ▼ and is drawn in blue. Clicking the same key flips the
    /// direction, and clicking another key selects it in ascending order. Render then rebuilds the
    /// view, so the button is recreated with the new arrow.
    /// </summary>
    UIElement CompactSortTh(string label, string key)
    {
        var arrow = _sortKey == key ? (_sortAsc ? " ▲" : " ▼") : "";
        var button = new Button
        {
            Content = $"{label}{arrow}".ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = _sortKey == key ? Brush("#1D4ED8") : Brush("#64748B"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 8, 4, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = $"Сортировать: {label}"
        };
        button.Click += (_, _) =>
        {
            if (_sortKey == key) _sortAsc = !_sortAsc;
            else { _sortKey = key; _sortAsc = true; }
            Render();
        };
        return button;
    }

    /// <summary>
    /// Names of up to four characters are returned as they are. Longer names split on spaces,
    /// hyphens, em dashes or parentheses give the upper-case initials of the first two words, for
    /// example "Бег на лыжах" gives "БН".
    /// </summary>
    static string DiscCode(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length <= 4) return trimmed;
        var parts = trimmed.Split([' ', '-', '—', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            var initials = new string(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])).ToArray());
            return initials.Length >= 2 ? initials : trimmed[..Math.Min(4, trimmed.Length)];
        }
        // A single long word is cut to its first four characters, so "Стрельба" gives "Стре".
        return trimmed[..4];
    }

    /// <summary>
    /// Lists registered athletes sorted by draw number, with athletes that have no draw number last
    /// and ties ordered by name with the Russian comparer. Each row has an editable draw field and,
    /// unless the tournament is archived, edit and delete actions.
    /// </summary>
    UIElement AthleteTable(IReadOnlyList<NmAthleteRow> athletes, IReadOnlyList<NmParticipant> people, IReadOnlyList<NmDiscipline> disciplines, IReadOnlyList<NmTeam> teams, IReadOnlyList<NmCategory> categories)
    {
        if (athletes.Count == 0) return Muted("Участников пока нет.");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 140 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star), MinWidth = 100 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star), MinWidth = 100 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 120 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        AddCell(grid, 0, 0, RegTh("Жер.", center: true));
        AddCell(grid, 0, 1, RegTh("ФИО"));
        AddCell(grid, 0, 2, RegTh("Команда"));
        AddCell(grid, 0, 3, RegTh("Категория"));
        AddCell(grid, 0, 4, RegTh("Виды"));
        AddCell(grid, 0, 5, RegTh("Действия", center: true));
        MasWrestlingChrome.PaintHeader(grid, 6);
        var ordered = athletes
            .Select(athlete =>
            {
                // The entries are the participant records for this athlete, and the draw number
                // shown in the row is derived from them.
                var entries = AthleteEntries(people, athlete);
                return (Athlete: athlete, Entries: entries, Draw: AthleteDrawNo(entries));
            })
            .OrderBy(item => item.Draw ?? int.MaxValue)
            .ThenBy(item => item.Athlete.Fio, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
            .ToList();
        var row = 1;
        foreach (var (athlete, entries, draw) in ordered)
        {
            var disciplineNames = string.Join(", ", entries.Select(entry => entry.DisciplineName));
            // The text shown at build time is kept so that a save happens only when the user
            // actually changes the draw number.
            var shown = draw?.ToString() ?? "";
            var drawField = NumberBox(shown);
            drawField.IsReadOnly = _archived;
            drawField.Margin = new Thickness(4, 4, 4, 4);
            drawField.LostFocus += (_, _) =>
            {
                // No save happens while _rendering is set or when the text is unchanged, so a
                // rebuild does not trigger a write back.
                if (_rendering || drawField.Text == shown) return;
                SaveAthleteDraw(entries, drawField.Text);
            };
            AddCell(grid, row, 0, drawField);
            AddCell(grid, row, 1, Cell(athlete.Fio, bold: true));
            AddCell(grid, row, 2, Cell(athlete.TeamName));
            AddCell(grid, row, 3, Cell(athlete.CategoryName));
            AddCell(grid, row, 4, Cell(disciplineNames));
            // When the tournament is archived the actions cell is left empty, so the row has no
            // edit or delete controls.
            if (!_archived)
            {
                var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                actions.Children.Add(Action("Изменить", () => EditAthlete(athlete, people, disciplines, teams, categories),
                    margin: new Thickness(4, 4, 4, 4)));
                actions.Children.Add(Action("Удалить", () =>
                {
                    // Deletion asks for confirmation first and removes the athlete by name, team
                    // and category, then refreshes the view and raises _changed so other listeners
                    // can update.
                    if (Confirm($"Удалить участника «{athlete.Fio}» из всех видов?"))
                        Run(() =>
                        {
                            _store!.NmRemoveAthlete(_tournament!.Id, athlete.Fio, athlete.TeamId, athlete.CategoryId);
                            Refresh();
                            _changed?.Invoke();
                        });
                }, false, true, false, margin: new Thickness(4, 4, 8, 4)));
                AddCell(grid, row, 5, actions);
            }
            row++;
        }
        return MasWrestlingChrome.Table(grid);
    }

    /// <summary>
    /// Registration headers are larger and more padded than the compact headers, and can be
    /// left-aligned or centred.
    /// </summary>
    static TextBlock RegTh(string text, bool center = false) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 12,
        FontWeight = FontWeights.Bold,
        Foreground = Brush("#475569"),
        Margin = new Thickness(10, 12, 10, 12),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left
    };

    /// <summary>
    /// A participant matches when the name is equal ignoring case under the current culture and the
    /// team and category ids are equal.
    /// </summary>
    static List<NmParticipant> AthleteEntries(IReadOnlyList<NmParticipant> people, NmAthleteRow athlete)
        => people.Where(person =>
                string.Equals(person.Fio, athlete.Fio, StringComparison.CurrentCultureIgnoreCase)
                && person.TeamId == athlete.TeamId
                && person.CategoryId == athlete.CategoryId)
            .ToList();
}
