/*
 * Builds the bracket section for one category of the national multi-event view. It lets the user
 * pick the bout system and switch between bracket and manual placing, and it offers build, rebuild
 * and clear actions. It then draws the standings, the bout columns per stage, the bye cards and
 * the bout cards. Data comes from _store as a MasBracketView: NmBracketBody hands it to
 * NmStandings and AddNmBoutSection, which creates NmBoutCard and NmByeCard for each stage. Each
 * store change here runs inside Run and is followed by Refresh, so the view is rebuilt from stored
 * data. Most actions depend on _archived and on a non-empty _categoryFilter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

public partial class NationalMultiView : UserControl
{
    private TournamentStore? _store;
    private Action? _changed;
    private Tournament? _tournament;
    /// <summary>
    /// When true, the system buttons are disabled, and the build and rebuild toolbar and the result
    /// buttons are not created.
    /// </summary>
    private bool _archived;
    private bool _rendering;
    private bool _protocol;

    /// <summary>
    /// Returns true when the participant already appears in a bout of the same group at a higher
    /// stage, which hides that bye card. A null id returns false, so the card is kept. Example: a
    /// bye for p7 at group A stage 1 is hidden once a stage 2 bout in A has P1Id or P2Id equal to
    /// p7.
    /// </summary>
    private static bool NmByeAlreadyInLaterBout(MasBracketView bracket, string group, int stage, string? participantId) =>
        participantId != null && bracket.Bouts.Any(bout => bout.Group == group && bout.Stage > stage && (bout.P1Id == participantId || bout.P2Id == participantId));

    /// <summary>
    /// Key into _preferNmBracket; for example, discipline "d1" and category "c2" give "d1|c2".
    /// </summary>
    private string PreferKey(string disciplineId, string categoryId) => disciplineId + "|" + categoryId;

    // Режим размещения по категории: сохранённый в БД, иначе выбор до начала, иначе ручной.
    private string NmPlaceMode(MasBracketView? bracket, string disciplineId, string categoryId)
    {
        // A stored bracket's Active flag always takes precedence. The in-memory preference is read
        // only when no bracket exists, and a missing key reads as false, which gives "manual".
        if (bracket is { Active: true })
        {
            return "bracket";
        }
        if (bracket is { Active: false })
        {
            return "manual";
        }
        return _preferNmBracket.GetValueOrDefault(PreferKey(disciplineId, categoryId)) ? "bracket" : "manual";
    }

    // Переключатель режима в панели «Система поединков».
    private UIElement NmSystemChoice(string caption, bool active, string system)
    {
        // The active choice gets a blue fill, a 2px border and bold text; the others get a 1px
        // grey border.
        Button button = new()
        {
            Content = caption,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 6),
            Background = active ? Brush("#EFF6FF") : Brushes.White,
            BorderBrush = active ? Brush("#2563EB") : Brush("#E2E8F0"),
            BorderThickness = new Thickness(active ? 2 : 1),
            FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            IsEnabled = !_archived
        };
        // Archive state, store and tournament are checked again at click time, because these
        // fields can change after the button is built.
        button.Click += (_, _) =>
        {
            if (_archived || _store == null || _tournament == null)
            {
                return;
            }
            Run(() =>
            {
                // The system is set by tournament id alone. NmBracketBody uses it only for
                // categories without a bracket, because a built bracket reports its own System.
                _store.NmSetBoutSystem(_tournament.Id, system);
                Refresh();
            });
        };
        return button;
    }

    private void SetNmMode(string disciplineId, bool bracket)
    {
        // A category must be selected, because both the stored flag and the preference are keyed
        // by _categoryFilter.
        if (_categoryFilter == "" || _store == null || _tournament == null)
        {
            return;
        }
        MasBracketView? current = _store.NmBracket(_tournament.Id, disciplineId, _categoryFilter);
        // Requesting the mode that is already active does nothing and skips Refresh.
        if (current != null && current.Active == bracket)
        {
            return;
        }
        // Only turning an existing bracket back on asks for confirmation, since bout results then
        // replace manual places. Switching to manual, or only recording a preference, asks
        // nothing.
        if (current != null && bracket && !Confirm("Вернуть сетку схваток? Места в категории заполнятся по результатам схваток, ручные изменения мест будут заменены."))
        {
            return;
        }
        Run(() =>
        {
            // With a stored bracket the flag is persisted. Otherwise only the session preference
            // is set, and NmPlaceMode reads it until a bracket is built.
            if (current != null)
            {
                _store.NmSetBracketActive(_tournament.Id, disciplineId, _categoryFilter, bracket);
            }
            else
            {
                _preferNmBracket[PreferKey(disciplineId, _categoryFilter)] = bracket;
            }
            Refresh();
        });
    }

    private void ClearNmBracket(string disciplineId, string mode)
    {
        if (_categoryFilter == "")
        {
            return;
        }
        // The warning differs by mode: in bracket mode the places are cleared as well, while in
        // manual mode hand-entered places are kept.
        if (!Confirm(mode == "bracket"
            ? "Очистить сетку? Сетка и все результаты схваток в этой категории будут удалены, места очистятся."
            : "Очистить сетку? Сетка и все результаты схваток в этой категории будут удалены. Места, введённые вручную, останутся."))
        {
            return;
        }
        Run(() =>
        {
            // Unlike SetNmMode, this step does not check _store and _tournament for null before
            // using them.
            _store!.NmClearBracket(_tournament!.Id, disciplineId, _categoryFilter);
            Refresh();
        });
    }

    private UIElement NmBracketBody(string disciplineId, MasBracketView? bracket, IReadOnlyList<NmParticipant> people)
    {
        StackPanel panel = new();
        // A built bracket keeps its own system; only a category without a bracket follows the
        // tournament's current system.
        string system = bracket?.System ?? _store!.NmBoutSystem(_tournament!.Id);
        bool isRoundRobin = system == "round_robin";
        panel.Children.Add(new TextBlock
        {
            Text = isRoundRobin
                ? "Каждый встречается с каждым. Место — по числу побед, когда сыграны все схватки."
                : "До двух поражений: проигравший в группе А уходит в группу В, проигравший в группе В выбывает. Пары по жеребьёвке: 1–2, 3–4…",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#334155"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        // The rebuild hint appears only when editing is allowed; archived tournaments see just the
        // notice.
        if (bracket != null && bracket.Stale)
        {
            panel.Children.Add(MasWrestlingChrome.Warn(_archived
                ? "Состав категории изменился после построения сетки."
                : "Состав категории изменился после построения сетки. Нажмите «Перестроить», чтобы включить всех участников (результаты схваток будут сброшены)."));
        }
        // Without a bracket, the checks run in order: fewer than two people gives a notice, an
        // archived tournament gives a notice, and otherwise a build button is shown.
        if (bracket == null)
        {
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
                panel.Children.Add(Muted($"Участников в категории: {people.Count}. Порядок пар берётся из номеров жеребьёвки."));
                panel.Children.Add(Action(isRoundRobin ? "Построить круг" : "Построить сетку", () => Run(() =>
                {
                    // The last argument is false for the first build; the rebuild button passes
                    // true.
                    _store!.NmBuildBracket(_tournament!.Id, disciplineId, _categoryFilter, false);
                    Refresh();
                }), true, false, false, new Thickness(0, 8, 0, 0)));
            }
            return panel;
        }
        if (!_archived)
        {
            WrapPanel toolbar = new() { Margin = new Thickness(0, 0, 0, 8) };
            toolbar.Children.Add(Action("Перестроить", () =>
            {
                if (!Confirm("Перестроить сетку? Результаты схваток в этой категории будут сброшены."))
                {
                    return;
                }
                Run(() =>
                {
                    _store!.NmBuildBracket(_tournament!.Id, disciplineId, _categoryFilter, true);
                    Refresh();
                });
            }, false, false, false, new Thickness(0, 0, 8, 8)));
            panel.Children.Add(toolbar);
        }
        panel.Children.Add(MasWrestlingChrome.Legend());
        panel.Children.Add(Muted("Введите счёт — победитель определится по нему. Без счёта (например, при неявке) отметьте победителя вручную."));
        panel.Children.Add(NmStandings(bracket));
        StackPanel diagram = new() { Margin = new Thickness(0, 8, 0, 0) };
        // Round robin draws a single "R" section. Any other system draws groups A and B, and a
        // group with no bouts is skipped.
        if (bracket.System == "round_robin")
        {
            AddNmBoutSection(diagram, disciplineId, bracket, "R", "КРУГ · каждый с каждым");
        }
        else
        {
            AddNmBoutSection(diagram, disciplineId, bracket, "A", "ГРУППА А · верхняя сетка");
            AddNmBoutSection(diagram, disciplineId, bracket, "B", "ГРУППА В · нижняя сетка");
        }
        // Columns have a fixed width, so a bracket with many stages scrolls sideways instead of
        // shrinking.
        panel.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = diagram
        });
        return panel;
    }

    private UIElement NmStandings(MasBracketView bracket)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 12, 0, 4) };
        if (bracket.System == "round_robin")
        {
            panel.Children.Add(new TextBlock
            {
                Text = bracket.Complete ? "Таблица результатов" : "Таблица результатов (место — после всех схваток круга)",
                FontWeight = FontWeights.Black,
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // Сыграл всё — по итоговому месту, в начале круга — по посеву.
            WrapPanel board = new();
            // A complete round robin sorts by place, with an unplaced person given int.MaxValue so
            // they go last. An unfinished one sorts by seed. Wins, highest first, and then seed
            // break ties. Before completion the seed key is the primary sort, so wins only decide
            // the order where seeds are equal.
            foreach (MasBracketPerson person in bracket.People.OrderBy(person => bracket.Complete ? (person.Place ?? int.MaxValue) : person.Seed).ThenByDescending(person => person.Wins).ThenBy(person => person.Seed))
            {
                board.Children.Add(MasWrestlingChrome.Standing(person.Place, person.Fio, person.Team));
            }
            panel.Children.Add(board);
            return panel;
        }
        // Итоговые места двойного выбывания определяются по ходу сетки.
        panel.Children.Add(new TextBlock
        {
            Text = bracket.Complete ? "Итоговые места" : "Итоговые места (определяются по ходу сетки)",
            FontWeight = FontWeights.Black,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8)
        });
        WrapPanel places = new();
        // Double elimination sorts by place, with unplaced people last, and breaks ties by seed.
        foreach (MasBracketPerson person in bracket.People.OrderBy(item => item.Place ?? int.MaxValue).ThenBy(item => item.Seed))
        {
            places.Children.Add(MasWrestlingChrome.Standing(person.Place, person.Fio, person.Team));
        }
        panel.Children.Add(places);
        return panel;
    }

    private void AddNmBoutSection(StackPanel panel, string disciplineId, MasBracketView bracket, string group, string title)
    {
        // If the group has no bouts, no label or grid is added for it.
        List<MasResolvedBout> bouts = bracket.Bouts.Where(item => item.Group == group).ToList();
        if (bouts.Count == 0)
        {
            return;
        }
        StackPanel left = new() { Margin = new Thickness(0, 8, 0, 14) };
        left.Children.Add(MasWrestlingChrome.SectionLabel(title, group != "B"));
        // Stages are distinct and sorted, and each one becomes a 220-wide column with 28-wide
        // spacer columns between them. For 3 stages the grid columns are 220, 28, 220, 28, 220,
        // and the stages sit in columns 0, 2 and 4, as set by SetColumn(column * 2).
        List<int> stages = bouts.Select(item => item.Stage).Distinct().OrderBy(item => item).ToList();
        Grid grid = new();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int column = 0; column < stages.Count; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            if (column < stages.Count - 1)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            }
            int stage = stages[column];
            // Последний раунд группы — финал.
            bool isLast = column == stages.Count - 1;
            List<MasResolvedBout> round = bouts.Where(item => item.Stage == stage).ToList();
            // Round-robin stages are titled "Тур N". In groups A and B the last stage is titled as
            // the group's final and the others as "Раунд N".
            string stageTitle = group == "R"
                ? $"Тур {stage}"
                : isLast ? (group == "A" ? "Финал группы А" : "Финал группы В") : $"Раунд {stage}";
            List<UIElement> items = [];
            foreach (MasResolvedBout bout in round)
            {
                items.Add(NmBoutCard(disciplineId, bracket, bout, isLast));
            }
            // Схватку не с кем провести — участник проходит сам, не выбыв из турнира.
            bool nextIsFinal = !isLast && column == stages.Count - 2;
            foreach (MasResolvedBye bye in bracket.Byes.Where(item => item.Group == group && item.Stage == stage))
            {
                if (NmByeAlreadyInLaterBout(bracket, group, stage, bye.ParticipantId))
                {
                    continue;
                }
                items.Add(NmByeCard(bracket, bye, nextIsFinal));
            }
            DockPanel columnPanel = new() { LastChildFill = true };
            // round is never empty, because stages come from these same bouts; the first bout's
            // Tour becomes the column subtitle.
            Border roundTitle = MasWrestlingChrome.RoundTitle(stageTitle, round[0].Tour.ToString(), group != "B");
            DockPanel.SetDock(roundTitle, Dock.Top);
            columnPanel.Children.Add(roundTitle);
            columnPanel.Children.Add(SiteDialog.RoundBody(items));
            Grid.SetColumn(columnPanel, column * 2);
            grid.Children.Add(columnPanel);
        }
        left.Children.Add(grid);
        panel.Children.Add(left);
    }

    // Карточка схватки: номер, две строки участников, футер с исходом и кнопка результата.
    private UIElement NmBoutCard(string disciplineId, MasBracketView bracket, MasResolvedBout bout, bool lastOfGroup)
    {
        StackPanel card = new();
        card.Children.Add(MasWrestlingChrome.MatchNum("Схватка #" + bout.No));
        string? rematch = NmRematchNote(bracket, bout);
        if (rematch != null)
        {
            card.Children.Add(MasWrestlingChrome.Rematch(rematch));
        }
        card.Children.Add(NmPlayerLine(bracket, bout, true));
        card.Children.Add(NmPlayerLine(bracket, bout, false));
        card.Children.Add(MasWrestlingChrome.Foot(NmMatchFoot(bout, lastOfGroup)));
        // The result button appears only for ready or done bouts whose two participants are both
        // known, and never when archived.
        if ((bout.Status == "ready" || bout.Status == "done") && !_archived && bout.P1Id != null && bout.P2Id != null)
        {
            card.Children.Add(MasWrestlingChrome.ResultButton(bout.Status == "done" ? "Изменить результат" : "Ввести результат", () => OpenNmBout(disciplineId, bracket, bout)));
        }
        // The shell is marked done or waiting from Status; the bye flag is always false here.
        return MasWrestlingChrome.MatchShell(bout.Status == "done", false, bout.Status == "waiting", card);
    }

    // Бай: карточка «BYE · нет соперника» с участником, который проходит дальше без схватки.
    private static UIElement NmByeCard(MasBracketView bracket, MasResolvedBye bye, bool nextIsFinal)
    {
        // If the participant id is null or not found in People, the row is drawn as empty and
        // shows bye.Source in place of a name.
        MasBracketPerson? person = bye.ParticipantId == null ? null : bracket.People.FirstOrDefault(item => item.Id == bye.ParticipantId);
        string note = bye.Group == "R"
            ? "В этом туре нет соперника"
            : nextIsFinal ? "Выходит в финал без схватки" : "Проходит в следующий раунд без схватки";
        StackPanel card = new();
        card.Children.Add(MasWrestlingChrome.MatchNum("BYE · нет соперника"));
        // Одна строка: победная полоска, место и имя; вторая — «Нет соперника».
        card.Children.Add(MasWrestlingChrome.PlayerRow(true, person == null ? "empty" : "winner", person == null ? null : person.Seed + ".", person?.Fio ?? bye.Source, person?.Team, "bye", false));
        card.Children.Add(MasWrestlingChrome.PlayerRow(false, "empty", null, "Нет соперника", null, null, false));
        card.Children.Add(MasWrestlingChrome.Foot(note));
        return MasWrestlingChrome.MatchShell(false, true, false, card);
    }

    // Строка участника: полоска, место, фамилия, команда, исход.
    private static UIElement NmPlayerLine(MasBracketView bracket, MasResolvedBout bout, bool left)
    {
        string? participantId = left ? bout.P1Id : bout.P2Id;
        MasBracketPerson? person = participantId == null ? null : bracket.People.FirstOrDefault(item => item.Id == participantId);
        // won and lost are set only for done bouts. lost also needs a known winner, so a done bout
        // without a WinnerId shows both rows as "plain".
        bool won = person != null && bout.Status == "done" && bout.WinnerId == participantId;
        bool lost = person != null && bout.Status == "done" && bout.WinnerId != null && bout.WinnerId != participantId;
        string role = person == null ? "empty" : won ? "winner" : lost ? "loser" : "plain";
        string? outcome = null;
        bool noShowLoser = false;
        if (bout.Status == "done" && bout.Score != null)
        {
            // Score is split on ':'. For "5:3" the left row shows "5" and the right row "3"; for
            // "5" with no colon the right row shows an empty string.
            string[] parts = bout.Score.Split(':');
            outcome = left ? parts[0] : parts.Length > 1 ? parts[1] : "";
        }
        else if (bout.Status == "done" && bout.NoShow && lost)
        {
            outcome = "неявка";
            noShowLoser = true;
        }
        else if (bout.Status == "done" && bout.NoShow && won) outcome = "поб.";
        // Without a known participant, the name falls back to that side's source text.
        return MasWrestlingChrome.PlayerRow(left, role, person == null ? null : person.Seed + ".", person?.Fio ?? (left ? bout.P1Source : bout.P2Source), person?.Team, outcome, noShowLoser);
    }

    // Повторная встреча — помета с номерами прошлых схваток этой пары, сыгранных или нет.
    private static string? NmRematchNote(MasBracketView bracket, MasResolvedBout bout)
    {
        // Round-robin bouts and bouts with an unfilled side get no rematch note.
        if (bout.Group == "R" || bout.P1Id == null || bout.P2Id == null)
        {
            return null;
        }
        // Earlier means the same pair in group A or B with a lower tour, or the same tour with a
        // lower bout number. The bout itself is excluded by No.
        List<MasResolvedBout> earlier = bracket.Bouts.Where(other =>
            other.No != bout.No && other.Group != "R" && NmSamePair(other, bout) &&
            (other.Tour < bout.Tour || other.Tour == bout.Tour && other.No < bout.No)).ToList();
        if (earlier.Count == 0)
        {
            return null;
        }
        // If any earlier meeting is done the note reads "Уже встречались", otherwise "Повторная
        // пара". Earlier bouts #3 and #7 produce "… · схватка #3, схватка #7".
        return (earlier.Any(item => item.Status == "done") ? "Уже встречались" : "Повторная пара") + " · " + string.Join(", ", earlier.Select(item => "схватка #" + item.No));
    }

    /// <summary>
    /// Side order does not matter, so (a, b) matches (b, a). All four ids must be set, otherwise
    /// the result is false.
    /// </summary>
    private static bool NmSamePair(MasResolvedBout left, MasResolvedBout right) =>
        left.P1Id != null && left.P2Id != null && right.P1Id != null && right.P2Id != null
        && new HashSet<string> { left.P1Id, left.P2Id }.SetEquals([right.P1Id, right.P2Id]);

    // Подсказка схватки: куда уйдёт проигравший и что значит победа.
    private static string NmMatchFoot(MasResolvedBout bout, bool lastOfGroup)
    {
        // Groups are checked in order R, then A; any other group is treated as group B.
        if (bout.Group == "R")
        {
            return "Победа идёт в зачёт круга";
        }
        if (bout.Group == "A")
        {
            return lastOfGroup ? "Победитель — 1 место · проигравший — 2 место" : "Проигравший уходит в группу В";
        }
        // A missing PlaceFrom drops the place text. For a non-final group B bout with PlaceFrom 5,
        // the result is "Проигравший выбывает · место 5".
        string place = bout.PlaceFrom == null ? "" : bout.PlaceFrom.Value.ToString();
        return lastOfGroup ? "Победитель — 3 место" + (place.Length == 0 ? "" : " · проигравший — место " + place)
            : "Проигравший выбывает" + (place.Length == 0 ? "" : " · место " + place);
    }

    // Что за схватка: «финал группы А», «группа В, раунд 2» или «круг, тур 3».
    private static string NmMatchWhere(MasBracketView bracket, MasResolvedBout bout)
    {
        if (bout.Group == "R")
        {
            return "круг, тур " + bout.Stage;
        }
        // A bout counts as a final when its stage equals the highest stage in its group.
        // DefaultIfEmpty keeps Max from throwing when the group has no bouts.
        bool isFinal = bracket.Bouts.Where(item => item.Group == bout.Group).Select(item => item.Stage).DefaultIfEmpty(bout.Stage).Max() == bout.Stage;
        if (bout.Group == "A" && isFinal)
        {
            return "финал группы А";
        }
        if (bout.Group == "B" && isFinal)
        {
            return "финал группы В";
        }
        // Any group other than A is labelled as group В here.
        return (bout.Group == "A" ? "группа А" : "группа В") + ", раунд " + bout.Stage;
    }
}
