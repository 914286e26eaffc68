/*
 * Builds WPF FlowDocuments that print a tournament's standings, per-match protocols and results
 * for two other competition types, then sends a finished document to a printer. Each public
 * builder reads tournament, match or participant data and stacks blocks made by the shared helpers
 * at the bottom (Title, Heading, Paragraph, Cell, Row, Grid). A caller builds a document with one
 * of them and passes it to Print with a job name. Print then sizes the document to the printable
 * area of the chosen printer and hands its paginator to the dialog. The class is static and keeps
 * no state between calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

internal static class DocumentPrint
{
    /// <summary>
    /// Does nothing if the user cancels the dialog. Otherwise it writes page size, padding, column
    /// width and font onto the document it is given, so that document keeps the printer's layout
    /// after the call.
    /// </summary>
    public static void Print(FlowDocument document, string jobName)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        // WPF units are 1/96 inch, so 36 is a 0.375-inch margin on each side. The two side margins
        // total 72, which is why the column width below subtracts 72 and the text runs as one
        // column filling the page. For a printable width of 793.7 the column width is 721.7, and
        // it never drops below 200.
        document.PagePadding = new Thickness(36);
        document.ColumnWidth = Math.Max(200, dialog.PrintableAreaWidth - 72);
        document.FontFamily = new FontFamily("Segoe UI");
        document.FontSize = 12;
        // The cast reaches the document's paginator, which splits the flow content into pages of
        // the PageWidth by PageHeight set above.
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, jobName);
    }

    /// <summary>
    /// The result has a header, then either group tables or one round-robin table, then each
    /// knockout stage that has matches.
    /// </summary>
    public static FlowDocument Standings(Tournament tournament, IReadOnlyList<Match> matches)
    {
        var document = new FlowDocument();
        document.Blocks.Add(Title(tournament.Name));
        document.Blocks.Add(Paragraph($"{TournamentLabels.Sport(tournament.Sport)} · {TournamentLabels.Format(tournament.Sport, tournament.Format)} · {TournamentText.Date(tournament.Date)}"));
        if (!string.IsNullOrWhiteSpace(tournament.Description))
            document.Blocks.Add(Paragraph(tournament.Description));

        // Group names come only from group-stage matches that carry a name. They are de-duplicated
        // and sorted, so each group gets one section.
        var groups = matches.Where(match => match.Stage == "group" && match.GroupName != null)
            .Select(match => match.GroupName!)
            .Distinct()
            .OrderBy(name => name)
            .ToList();
        if (groups.Count > 0)
        {
            foreach (var group in groups)
            {
                // A group's pool takes every match with that group name, whatever its stage.
                var pool = matches.Where(match => match.GroupName == group).ToList();
                // Only teams that play in at least one pool match are ranked in the group, and
                // they keep the tournament's team order.
                var teams = tournament.Teams.Where(team => pool.Any(match => match.Team1Id == team.Id || match.Team2Id == team.Id)).ToList();
                document.Blocks.Add(Heading("Группа " + group));
                AddStandings(document, tournament.Sport, teams, pool);
                AddMatches(document, pool, tournament);
            }
        }
        else if (matches.Any(match => match.Stage == "round_robin"))
        {
            var pool = matches.Where(match => match.Stage == "round_robin").ToList();
            document.Blocks.Add(Heading("Круговой этап"));
            AddStandings(document, tournament.Sport, tournament.Teams, pool);
            AddMatches(document, pool, tournament);
        }

        // Each stage adds its heading only when it has matches. "final" and "reset" matches are
        // printed together under one heading.
        AddStage(document, "Сетка", matches.Where(match => match.Stage == "playoff"), tournament);
        AddStage(document, "Верхняя сетка", matches.Where(match => match.Stage == "winners"), tournament);
        AddStage(document, "Нижняя сетка", matches.Where(match => match.Stage == "losers"), tournament);
        AddStage(document, "Финал", matches.Where(match => match.Stage is "final" or "reset"), tournament);
        AddStage(document, "Матчи за места", matches.Where(match => match.Stage == "places"), tournament);
        return document;
    }

    /// <summary>
    /// Builds one protocol section per match, in list order. An empty list gives an empty document.
    /// </summary>
    public static FlowDocument Protocols(Tournament tournament, IReadOnlyList<Match> matches)
    {
        var document = new FlowDocument();
        var first = true;
        foreach (var match in matches)
        {
            // Every section except the first starts a new page, so each protocol begins on its own
            // sheet.
            var section = new Section { BreakPageBefore = !first };
            first = false;
            section.Blocks.Add(Title("ПРОТОКОЛ"));
            section.Blocks.Add(Paragraph(tournament.Name));
            section.Blocks.Add(Paragraph($"{match.RoundName} · {TournamentText.Date(tournament.Date)}"));

            // Either team can be null when no team has the match's id. The roster table then
            // leaves that side blank.
            var home = tournament.Teams.FirstOrDefault(team => team.Id == match.Team1Id);
            var away = tournament.Teams.FirstOrDefault(team => team.Id == match.Team2Id);
            section.Blocks.Add(RosterTable(home, away));
            section.Blocks.Add(EventsTable(match));
            section.Blocks.Add(SetsTable(match));

            // The winner line is empty when no team matches WinnerId. The score is empty while
            // Score1 is null.
            var winner = tournament.Teams.FirstOrDefault(team => team.Id == match.WinnerId)?.Name ?? "";
            var score = match.Score1 is null ? "" : $"{match.Score1}:{match.Score2}";
            section.Blocks.Add(Paragraph($"Финальный счёт: {score}"));
            section.Blocks.Add(Paragraph($"Команда-победительница: {winner}"));
            section.Blocks.Add(Paragraph("Главный судья: ______________________________"));
            section.Blocks.Add(Paragraph("Представитель А: ____________    Представитель Б: ____________"));
            document.Blocks.Add(section);
        }

        return document;
    }

    /// <summary>
    /// Matches are sorted by round, then by match number. An empty stage adds nothing at all, not
    /// even its heading.
    /// </summary>
    private static void AddStage(FlowDocument document, string title, IEnumerable<Match> source, Tournament tournament)
    {
        var matches = source.OrderBy(match => match.RoundNumber).ThenBy(match => match.MatchNumber).ToList();
        if (matches.Count == 0) return;
        document.Blocks.Add(Heading(title));
        AddMatches(document, matches, tournament);
    }

    private static void AddStandings(FlowDocument document, string sport, IReadOnlyList<Team> teams, IReadOnlyList<Match> matches)
    {
        // The format "+0;-0;0" always shows the sign of the difference: 3 prints "+3", -2 prints
        // "-2", zero prints "0".
        foreach (var row in BracketBuilder.Standings(sport, teams, matches))
            document.Blocks.Add(Paragraph($"{row.Place}. {row.Name} — {row.Points} очк., разница {row.Difference:+0;-0;0}"));
    }

    private static void AddMatches(FlowDocument document, IReadOnlyList<Match> matches, Tournament tournament)
    {
        // A bold round line is added each time the round name changes along the sorted list.
        // Because round starts as null, the first match gets a round line unless its RoundName is
        // itself null.
        string? round = null;
        foreach (var match in matches.OrderBy(item => item.RoundNumber).ThenBy(item => item.MatchNumber))
        {
            if (match.RoundName != round)
            {
                round = match.RoundName;
                document.Blocks.Add(Paragraph(round, true));
            }
            var a = Name(tournament, match.Team1Id);
            var b = Name(tournament, match.Team2Id);
            var score = match.Score1 is null ? "—" : $"{match.Score1}:{match.Score2}";
            // Set scores are shown in brackets with semicolons turned into spaces, so
            // "25:20;23:25" becomes "  (25:20 23:25)".
            var sets = string.IsNullOrWhiteSpace(match.SetsData) ? "" : "  (" + match.SetsData.Replace(';', ' ') + ")";
            document.Blocks.Add(Paragraph($"{a}  {score}  {b}{sets}"));
        }
    }

    /// <summary>
    /// Lays out four columns, number and name for team A, then number and name for team B, with a
    /// title row where each team spans two columns.
    /// </summary>
    private static Table RosterTable(Team? home, Team? away)
    {
        var table = Grid(4);
        var body = new TableRowGroup();
        body.Rows.Add(Row(Cell("Команда А  " + home?.Name, 2, bold: true),
                          Cell("Команда Б  " + away?.Name, 2, bold: true)));
        body.Rows.Add(Row(Cell("№", bold: true), Cell("Фамилия, имя", bold: true),
                          Cell("№", bold: true), Cell("Фамилия, имя", bold: true)));

        var rosterHome = home?.Roster.Players ?? new List<RosterPlayer>();
        var rosterAway = away?.Roster.Players ?? new List<RosterPlayer>();
        // The table has at least 12 player rows, so there are blank lines to fill in by hand, and
        // at most 20. With 8 and 15 players it has 15 rows; with 25 players only the first 20 are
        // printed.
        var rows = Math.Max(12, Math.Max(rosterHome.Count, rosterAway.Count));
        rows = Math.Min(rows, 20);
        for (var i = 0; i < rows; i++)
        {
            var left = At(rosterHome, i);
            var right = At(rosterAway, i);
            body.Rows.Add(Row(Cell(PlayerNumber(left)), Cell(PlayerName(left)),
                              Cell(PlayerNumber(right)), Cell(PlayerName(right))));
        }

        // The coach row is blank on a side whose team is null.
        body.Rows.Add(Row(Cell("Тренер", bold: true), Cell(home?.Roster.Coach.FullName ?? ""),
                          Cell("Тренер", bold: true), Cell(away?.Roster.Coach.FullName ?? "")));
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Prints one line per set listing timeouts and substitutions taken from the saved board state.
    /// </summary>
    private static Table EventsTable(Match match)
    {
        var state = VolleyballBoardRules.Load(match.BoardState, match.SetsData);
        var table = Grid(1);
        var body = new TableRowGroup();
        body.Rows.Add(Row(Cell("Тайм-ауты и замены", bold: true)));
        // The board state is loaded before this check, but when the match has no board state only
        // a note is printed.
        if (match.BoardState is null)
        {
            body.Rows.Add(Row(Cell("Табло по этому матчу не открывали.")));
        }
        else
        {
            // The number of set lines is the largest of three counts: finished sets, the highest
            // set index seen in calls plus one, and, when there are no calls but points are on the
            // board, finished sets plus one for the set in progress. It is at least 1. With 2
            // finished sets and a call in set index 2, three lines are printed.
            var setCount = state.Finished.Count;
            if (state.Calls.Count > 0)
                setCount = Math.Max(setCount, state.Calls.Max(call => call.SetIndex) + 1);
            else if (state.HomePoints + state.AwayPoints > 0)
                setCount = Math.Max(setCount, state.Finished.Count + 1);
            setCount = Math.Max(setCount, 1);
            for (var set = 0; set < setCount; set++)
                body.Rows.Add(Row(Cell(EventLine(state, set))));
        }
        table.RowGroups.Add(body);
        return table;
    }

    private static string EventLine(VolleyballBoardState state, int setIndex)
    {
        // Lists the calls of one side and kind in this set, joined by commas. A substitution
        // prints as "out>in (home:away)" and a timeout as the score "home:away". When there are
        // none it returns "—".
        string Mark(int side, string kind) =>
            string.Join(", ",
                state.Calls.Where(call => call.SetIndex == setIndex && call.Side == side && call.Kind == kind)
                    .Select(call => kind == "sub"
                        ? $"{call.OutNumber}>{call.InNumber} ({call.Home}:{call.Away})"
                        : $"{call.Home}:{call.Away}")) is { Length: > 0 } line
            ? line
            : "—";

        // Side 1 is printed as team A and side 2 as team B.
        return $"Партия {setIndex + 1}. Тайм-ауты А: {Mark(1, "timeout")}; Б: {Mark(2, "timeout")}. Замены А: {Mark(1, "sub")}; Б: {Mark(2, "sub")}.";
    }

    /// <summary>
    /// Lays out one column per parsed set, with a header row spanning them all, a row of set
    /// numbers and a row of scores.
    /// </summary>
    private static Table SetsTable(Match match)
    {
        var sets = string.IsNullOrWhiteSpace(match.SetsData)
            ? Array.Empty<SetScore>()
            : VolleyballScore.Parse(match.SetsData);
        // At least one column is kept, so a match without set data still gets a table with its
        // header and one blank row.
        var table = Grid(Math.Max(sets.Count, 1));
        var body = new TableRowGroup();
        body.Rows.Add(Row(Cell("Счёт по партиям", Math.Max(sets.Count, 1), bold: true)));
        if (sets.Count == 0)
        {
            body.Rows.Add(Row(Cell("")));
        }
        else
        {
            var numbers = new TableRow();
            var scores = new TableRow();
            for (var index = 0; index < sets.Count; index++)
            {
                numbers.Cells.Add(Cell($"{index + 1}", 1, bold: true));
                scores.Cells.Add(Cell($"{sets[index].Home}:{sets[index].Away}"));
            }
            body.Rows.Add(numbers);
            body.Rows.Add(scores);
        }
        table.RowGroups.Add(body);
        return table;
    }

    private static Table Grid(int columns)
    {
        // Zero cell spacing lets the cell borders meet, so the table prints as a single grid.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 8) };
        for (var i = 0; i < columns; i++)
            table.Columns.Add(new TableColumn());
        return table;
    }

    // -------------------------------------------------------------------
    // МАК: участники категории с жеребьёвкой и итоговым местом.
    // -------------------------------------------------------------------
    public static FlowDocument MasProtocol(Tournament tournament, IReadOnlyList<MasCategory> categories,
        IReadOnlyList<MasParticipant> participants)
    {
        // Prints a header and then one table per category, giving each participant's draw number,
        // team and place.
        var document = new FlowDocument();
        document.Blocks.Add(Title(tournament.Name));
        document.Blocks.Add(Paragraph($"{TournamentLabels.Sport(tournament.Sport)} · {TournamentLabels.Format(tournament.Sport, tournament.Format)} · {TournamentText.Date(tournament.Date)}"));
        if (!string.IsNullOrWhiteSpace(tournament.Description))
            document.Blocks.Add(Paragraph(tournament.Description));

        // With no categories the document holds only the header and a note.
        if (categories.Count == 0)
        {
            document.Blocks.Add(Paragraph("Категорий пока нет."));
            return document;
        }

        foreach (var category in categories)
        {
            document.Blocks.Add(Heading("Категория: " + category.Name));
            // Participants with a draw number come first, ordered by that number. Those without
            // one sort last, then by name using the current culture.
            var people = participants.Where(person => person.CategoryId == category.Id)
                .OrderBy(person => person.DrawNo ?? int.MaxValue)
                .ThenBy(person => person.Fio, StringComparer.CurrentCulture)
                .ToList();

            // Column widths are fixed in WPF units (1/96 inch), matching the five cells of each
            // row.
            var table = new Table { CellSpacing = 0 };
            table.Columns.Add(new TableColumn { Width = new GridLength(50) });   // №
            table.Columns.Add(new TableColumn { Width = new GridLength(70) });   // жеребьёвка
            table.Columns.Add(new TableColumn { Width = new GridLength(220) });  // ФИО
            table.Columns.Add(new TableColumn { Width = new GridLength(160) });  // команда
            table.Columns.Add(new TableColumn { Width = new GridLength(60) });   // место
            var group = new TableRowGroup();
            group.Rows.Add(Row(Cell("№ п/п", bold: true), Cell("№ жереб.", bold: true),
                               Cell("ФИО", bold: true), Cell("Команда", bold: true),
                               Cell("Место", bold: true)));
            // An empty category still prints its table, with one row spanning all five columns.
            if (people.Count == 0)
                group.Rows.Add(Row(Cell("Участников нет", 5)));
            for (var index = 0; index < people.Count; index++)
            {
                var person = people[index];
                group.Rows.Add(Row(
                    Cell((index + 1).ToString()),
                    Cell(person.DrawNo?.ToString() ?? ""),
                    Cell(person.Fio),
                    Cell(person.TeamName),
                    Cell(person.Place?.ToString() ?? "")));
            }
            table.RowGroups.Add(group);
            document.Blocks.Add(table);
        }

        return document;
    }

    // -------------------------------------------------------------------
    // НМ: результаты по дисциплинам + сводный протокол.
    // -------------------------------------------------------------------
    public static FlowDocument NmProtocol(Tournament tournament, IReadOnlyList<NmDiscipline> disciplines,
        IReadOnlyList<NmParticipant> participants,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> placesByDiscipline,
        IReadOnlyList<NmOverallAthlete> overall)
    {
        // Prints a results table for each discipline, followed by an overall individual table
        // taken from the precomputed overall list.
        var document = new FlowDocument();
        document.Blocks.Add(Title(tournament.Name));
        document.Blocks.Add(Paragraph($"{TournamentLabels.Sport(tournament.Sport)} · {TournamentLabels.Format(tournament.Sport, tournament.Format)} · {TournamentText.Date(tournament.Date)}"));
        if (!string.IsNullOrWhiteSpace(tournament.Description))
            document.Blocks.Add(Paragraph(tournament.Description));

        foreach (var discipline in disciplines)
        {
            document.Blocks.Add(Heading(discipline.Name + " · " + NationalMultiScoring.ModeLabel(discipline.ScoreMode)));
            // A discipline missing from the places map gets an empty map, so all its participants
            // are printed without a place.
            placesByDiscipline.TryGetValue(discipline.Id, out var places);
            places ??= new Dictionary<string, int>();

            // Placed participants come first, ordered by place. Unplaced ones sort last, then by
            // name using the current culture.
            var entries = participants.Where(person => person.DisciplineId == discipline.Id)
                .OrderBy(person => places.GetValueOrDefault(person.Id, int.MaxValue))
                .ThenBy(person => person.Fio, StringComparer.CurrentCulture)
                .ToList();

            var table = new Table { CellSpacing = 0 };
            table.Columns.Add(new TableColumn { Width = new GridLength(40) });   // №
            table.Columns.Add(new TableColumn { Width = new GridLength(200) });  // ФИО
            table.Columns.Add(new TableColumn { Width = new GridLength(140) });  // команда
            table.Columns.Add(new TableColumn { Width = new GridLength(120) });  // категория
            table.Columns.Add(new TableColumn { Width = new GridLength(80) });   // результат
            table.Columns.Add(new TableColumn { Width = new GridLength(50) });   // место
            var group = new TableRowGroup();
            group.Rows.Add(Row(Cell("№", bold: true), Cell("ФИО", bold: true), Cell("Команда", bold: true),
                               Cell("Категория", bold: true), Cell("Рез.", bold: true), Cell("Место", bold: true)));
            if (entries.Count == 0)
                group.Rows.Add(Row(Cell("Участников нет", 6)));
            for (var index = 0; index < entries.Count; index++)
            {
                var person = entries[index];
                // TryGetValue leaves place at 0 for an unplaced participant, and the place cell
                // below is left blank when the value is not positive.
                places.TryGetValue(person.Id, out var place);
                group.Rows.Add(Row(
                    Cell((index + 1).ToString()),
                    Cell(person.Fio),
                    Cell(person.TeamName),
                    Cell(person.CategoryName),
                    Cell(NationalMultiScoring.Best(discipline.ScoreMode, person.Attempts) ?? ""),
                    Cell(place > 0 ? place.ToString() : "")));
            }
            table.RowGroups.Add(group);
            document.Blocks.Add(table);
        }

        document.Blocks.Add(Heading("Личный зачёт"));
        var totals = new Table { CellSpacing = 0 };
        totals.Columns.Add(new TableColumn { Width = new GridLength(50) });   // №
        totals.Columns.Add(new TableColumn { Width = new GridLength(200) });  // ФИО
        totals.Columns.Add(new TableColumn { Width = new GridLength(140) });  // команда
        totals.Columns.Add(new TableColumn { Width = new GridLength(120) });  // категория
        totals.Columns.Add(new TableColumn { Width = new GridLength(60) });   // сумма
        var totalBody = new TableRowGroup();
        totalBody.Rows.Add(Row(Cell("Место", bold: true), Cell("ФИО", bold: true), Cell("Команда", bold: true),
                               Cell("Категория", bold: true), Cell("Сумма", bold: true)));
        // Overall rows are printed in the order given, and a missing place or sum prints as a
        // blank cell.
        foreach (var athlete in overall)
        {
            totalBody.Rows.Add(Row(
                Cell(athlete.Place?.ToString() ?? ""),
                Cell(athlete.Fio),
                Cell(athlete.TeamName),
                Cell(athlete.CategoryName),
                Cell(athlete.Sum?.ToString() ?? "")));
        }
        // An empty overall list gives a single row spanning all five columns.
        if (overall.Count == 0)
            totalBody.Rows.Add(Row(Cell("Нет данных", 5)));
        totals.RowGroups.Add(totalBody);
        document.Blocks.Add(totals);
        return document;
    }

    private static TableRow Row(params TableCell[] cells)
    {
        var row = new TableRow();
        foreach (var cell in cells)
            row.Cells.Add(cell);
        return row;
    }

    private static TableCell Cell(string text, int span = 1, bool bold = false)
    {
        // A null text becomes an empty paragraph. The bold flag and the margin are set on the
        // paragraph, while the border and padding belong to the cell.
        var paragraph = Paragraph(text ?? "");
        paragraph.Margin = new Thickness(4, 2, 4, 2);
        if (bold)
            paragraph.FontWeight = FontWeights.Bold;
        return new TableCell(paragraph)
        {
            ColumnSpan = span,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(2),
        };
    }

    /// <summary>
    /// These three helpers differ only in size, weight and margin. Title is 18 bold, Heading is 14
    /// bold with extra space above, and Paragraph uses the document's font with an optional bold.
    /// </summary>
    private static Paragraph Title(string text) =>
        new(new Run(text)) { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
    private static Paragraph Heading(string text) =>
        new(new Run(text)) { FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) };
    private static Paragraph Paragraph(string text, bool bold = false) =>
        new(new Run(text)) { Margin = new Thickness(0, 1, 0, 1), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
    /// <summary>
    /// Returns "—" when the id is null or matches no team, so match lines always show something for
    /// each side.
    /// </summary>
    private static string Name(Tournament tournament, string? teamId) => tournament.Teams.FirstOrDefault(team => team.Id == teamId)?.Name ?? "—";

    /// <summary>
    /// Returns null past the end of the list, so the shorter roster prints blank cells on its side.
    /// </summary>
    private static RosterPlayer? At(IReadOnlyList<RosterPlayer> players, int index) =>
        index < players.Count ? players[index] : null;
    /// <summary>
    /// A captain's number gets the suffix " К", for example "7 К".
    /// </summary>
    private static string PlayerNumber(RosterPlayer? player) =>
        player is null ? "" : player.Captain ? player.Number + " К" : player.Number;
    /// <summary>
    /// Prints last name then first name, dropping empty parts so there is no stray space.
    /// </summary>
    private static string PlayerName(RosterPlayer? player) =>
        player is null ? "" : string.Join(" ", new[] { player.LastName, player.FirstName }.Where(part => part.Length > 0));
}
