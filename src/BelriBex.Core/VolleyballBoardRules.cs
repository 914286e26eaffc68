/*
 * Keeps a volleyball scoreboard state and changes it only through these static rules: points,
 * serve, timeouts, substitutions, lineups, set closing and resets. Each action first checks
 * whether the match or the current set is already decided. There are two such checks:
 * FinishedMatch counts only closed sets, while MatchOver also counts a current set that has been
 * won but not yet closed. Timeouts and substitutions are logged in Calls, tagged with the index of
 * the set they happened in, so the undo methods can find them. ToJson and Load round-trip the
 * state with one shared set of JSON options.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelriBex.Core;

/// <summary>
/// Правила табло в мини-турнире: партии, розыгрыш, замены и тайм-ауты.
/// </summary>
public static class VolleyballBoardRules
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Best of 3 needs 2 set wins; any other value is treated as best of 5 and needs 3.
    /// </summary>
    public static int WinsNeeded(VolleyballBoardState state)
        => state.BestOf == 3 ? 2 : 3;

    /// <summary>
    /// Only closed sets count: best of 5 at 2:2 gives needed = 2 on both sides, so the fifth set is
    /// deciding. A closed set with equal points counts for neither side.
    /// </summary>
    public static bool Deciding(VolleyballBoardState state)
    {
        var (home, away) = VolleyballScore.Count(state.Finished);
        var needed = WinsNeeded(state) - 1;
        return home == needed && away == needed;
    }

    /// <summary>
    /// With no point limit this returns 0; CurrentSetWinner checks the limit itself before using
    /// it.
    /// </summary>
    public static int Target(VolleyballBoardState state)
    {
        if (!state.PointsLimit)
            return 0;
        return Deciding(state) ? state.DecidingTo : state.PointsTo;
    }

    /// <summary>
    /// Returns 1 for home, 2 for away and 0 while undecided; a side needs the target and a
    /// two-point lead. For example, with a target of 25, the score 25:24 gives 0 and 27:25 gives 1.
    /// Without a point limit it is always 0, so such sets end only through NewSet.
    /// </summary>
    public static int CurrentSetWinner(VolleyballBoardState state)
    {
        if (!state.PointsLimit)
            return 0;
        var target = Target(state);
        if (state.HomePoints >= target && state.HomePoints - state.AwayPoints >= 2)
            return 1;
        if (state.AwayPoints >= target && state.AwayPoints - state.HomePoints >= 2)
            return 2;
        return 0;
    }

    public static void ApplySettings(
        VolleyballBoardState state,
        VolleyballBoardSettings settings,
        bool rulesIfFresh)
    {
        // Works on a normalized clone, so the caller's settings object is left unchanged.
        settings = VolleyballBoardSettings.Normalize(settings.Clone());
        state.AutoClose = settings.AutoClose;
        state.TimeoutSec = settings.TimeoutSec;
        state.SetBreakSec = settings.SetBreakSec;
        state.NameOrder = settings.NameOrder;
        state.ShowLineup = settings.ShowLineup;
        state.ShowTimer = settings.ShowTimer;
        state.Hotkeys = settings.Hotkeys.Clone();
        // Display settings always apply. The scoring rules are replaced only when asked and before
        // any point or set exists, so a running match keeps its format.
        if (!rulesIfFresh
            || state.Finished.Count > 0
            || state.HomePoints > 0
            || state.AwayPoints > 0)
        {
            return;
        }

        state.BestOf = settings.BestOf;
        state.PointsLimit = settings.PointsLimit;
        state.PointsTo = settings.PointsTo;
        state.DecidingTo = settings.DecidingTo;
        state.SubsRule = settings.SubsRule;
        // Both substitution counters restart at the new allowance.
        state.HomeSubs = settings.SubsRule;
        state.AwaySubs = settings.SubsRule;
    }

    /// <summary>
    /// Closed sets plus the current one if it is already won; the state itself is not modified.
    /// </summary>
    public static IReadOnlyList<SetScore> CompletedSets(VolleyballBoardState state)
    {
        var all = state.Finished.ToList();
        if (CurrentSetWinner(state) != 0)
            all.Add(new SetScore(state.HomePoints, state.AwayPoints));
        return all;
    }

    public static bool MatchOver(VolleyballBoardState state)
    {
        // Unlike FinishedMatch, this also counts a won but unclosed set, so the label reads "match
        // over" as soon as the last rally is won.
        var (home, away) = VolleyballScore.Count(CompletedSets(state));
        var needed = WinsNeeded(state);
        return home >= needed || away >= needed;
    }

    public static string SetLabel(VolleyballBoardState state)
    {
        if (MatchOver(state))
            return "Матч окончен";
        var number = state.Finished.Count + 1;
        if (state.PointsLimit && CurrentSetWinner(state) != 0)
            return $"Партия {number} окончена";
        return state.PointsLimit
            ? $"Партия {number} · до {Target(state)}"
            : $"Партия {number} · без лимита";
    }

    /// <summary>
    /// The scoring side takes the serve, and the set may then close itself through TryAutoClose.
    /// </summary>
    public static void AddPoint(VolleyballBoardState state, int side)
    {
        EnsurePlaying(state);
        if (CurrentSetWinner(state) != 0)
            throw new ArgumentException("Партия закончена. Начните новую партию.");
        if (side == 1)
        {
            if (state.HomePoints >= 99)
                throw new ArgumentException("В партии не больше 99 очков");
            state.HomePoints++;
        }
        else
        {
            if (state.AwayPoints >= 99)
                throw new ArgumentException("В партии не больше 99 очков");
            state.AwayPoints++;
        }
        state.Server = side;
        TryAutoClose(state);
    }

    /// <summary>
    /// Only a finished match blocks this, so a won but unclosed set can be reopened by taking a
    /// point back. The server is not restored.
    /// </summary>
    public static void RemovePoint(VolleyballBoardState state, int side)
    {
        EnsureSide(side);
        if (FinishedMatch(state))
            throw new ArgumentException("Матч окончен");
        if (side == 1)
        {
            if (state.HomePoints == 0)
                throw new ArgumentException("Снимать нечего");
            state.HomePoints--;
            return;
        }
        if (state.AwayPoints == 0)
            throw new ArgumentException("Снимать нечего");
        state.AwayPoints--;
    }

    public static void SetServer(VolleyballBoardState state, int side)
    {
        EnsureSide(side);
        // When the set or match is decided, the request is ignored instead of throwing.
        if (FinishedMatch(state) || CurrentSetWinner(state) != 0)
            return;
        state.Server = side;
    }

    public static void Timeout(VolleyballBoardState state, int side)
    {
        EnsurePlaying(state);
        if (CurrentSetWinner(state) != 0)
            throw new ArgumentException("Партия закончена");
        if (side == 1)
        {
            if (state.HomeTimeouts <= 0)
                throw new ArgumentException("Тайм-ауты закончились");
            state.HomeTimeouts--;
        }
        else
        {
            if (state.AwayTimeouts <= 0)
                throw new ArgumentException("Тайм-ауты закончились");
            state.AwayTimeouts--;
        }
        // The call records the set index and the score at that moment; UndoTimeout finds it by
        // that set index.
        state.Calls.Add(Call(state, "timeout", side, null, null));
    }

    public static void Substitute(
        VolleyballBoardState state,
        int side,
        string? outNumber = null,
        string? inNumber = null)
    {
        EnsurePlaying(state);
        EnsureSide(side);
        if (CurrentSetWinner(state) != 0)
            throw new ArgumentException("Партия закончена");
        // With both numbers empty, only the counter is spent and the call is logged without
        // players. If only one number is given, the call fails.
        var leaving = (outNumber ?? "").Trim();
        var entering = (inNumber ?? "").Trim();
        var lineup = Lineup(state, side);
        var position = -1;
        if (leaving.Length > 0 || entering.Length > 0)
        {
            if (leaving.Length == 0 || entering.Length == 0)
                throw new ArgumentException("Выберите, кого меняют и кто выходит");
            if (lineup.Count == 0)
                throw new ArgumentException("Сначала укажите стартовый состав");
            // Numbers are compared case-insensitively. The leaving player must be on court and the
            // entering one must not be.
            position = lineup.FindIndex(number => string.Equals(
                number,
                leaving,
                StringComparison.OrdinalIgnoreCase));
            if (position < 0)
                throw new ArgumentException("Этого номера нет на площадке");
            if (lineup.Any(number => string.Equals(
                number,
                entering,
                StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Этот номер уже на площадке");
            }
        }
        if (side == 1)
        {
            if (state.HomeSubs <= 0)
                throw new ArgumentException("Замены закончились");
            state.HomeSubs--;
        }
        else
        {
            if (state.AwaySubs <= 0)
                throw new ArgumentException("Замены закончились");
            state.AwaySubs--;
        }
        // Состав меняется только после того, как замена засчитана.
        if (position >= 0)
            lineup[position] = entering;
        state.Calls.Add(Call(
            state,
            "sub",
            side,
            leaving.Length == 0 ? null : leaving,
            entering.Length == 0 ? null : entering));
    }

    public static void UndoTimeout(VolleyballBoardState state)
        => Undo(state, "timeout");

    public static void UndoSub(VolleyballBoardState state)
    {
        // Only the most recent substitution of the current set can be undone.
        var call = LastCurrent(state, "sub")
            ?? throw new ArgumentException("В этой партии замен не было");
        var lineup = Lineup(state, call.Side);
        // The leaving number is put back only if the entering player is still found on court; the
        // counter and the log entry are restored either way.
        if (call.InNumber is not null && call.OutNumber is not null)
        {
            var position = lineup.FindIndex(number => string.Equals(
                number,
                call.InNumber,
                StringComparison.OrdinalIgnoreCase));
            if (position >= 0)
                lineup[position] = call.OutNumber;
        }
        if (call.Side == 1)
            state.HomeSubs++;
        else
            state.AwaySubs++;
        state.Calls.Remove(call);
    }

    public static void SetLineup(
        VolleyballBoardState state,
        int side,
        IReadOnlyList<string> numbers)
    {
        EnsureSide(side);
        // Exactly six non-empty, trimmed numbers with no case-insensitive duplicates are required.
        // The existing list is refilled in place rather than replaced.
        var normalized = numbers.Select(number => number.Trim()).ToList();
        if (normalized.Count != 6 || normalized.Any(number => number.Length == 0))
            throw new ArgumentException("На площадке 6 игроков");
        if (normalized.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 6)
            throw new ArgumentException("Номера на площадке не должны повторяться");
        var lineup = Lineup(state, side);
        lineup.Clear();
        lineup.AddRange(normalized);
    }

    public static void NewSet(VolleyballBoardState state)
    {
        if (FinishedMatch(state))
            throw new ArgumentException("Матч окончен");
        // With a limit, the set needs a rule winner. Without one, any non-tied score can be
        // closed, for example 12:10.
        if (state.PointsLimit)
        {
            if (CurrentSetWinner(state) == 0)
                throw new ArgumentException("Партия ещё не закончена");
        }
        else if (state.HomePoints == state.AwayPoints)
        {
            throw new ArgumentException("В партии нужна победа одной команды");
        }
        state.Finished.Add(new SetScore(state.HomePoints, state.AwayPoints));
        state.HomePoints = 0;
        state.AwayPoints = 0;
        // Each new set restores two timeouts per side and the full substitution allowance.
        state.HomeTimeouts = 2;
        state.AwayTimeouts = 2;
        state.HomeSubs = state.SubsRule;
        state.AwaySubs = state.SubsRule;
        // The serve switches side: if home served last, away starts the next set.
        state.Server = state.Server == 1 ? 2 : 1;
    }

    public static void UseBestOf(VolleyballBoardState state, int bestOf)
    {
        if (bestOf is not (3 or 5))
            throw new ArgumentException("Матч до 3 или до 5 партий");
        // The format is fixed once any point has been scored or any set has been closed.
        if (state.Finished.Count > 0 || state.HomePoints > 0 || state.AwayPoints > 0)
            throw new ArgumentException("Формат нельзя сменить после начала партии");
        state.BestOf = bestOf;
    }

    public static void Reset(VolleyballBoardState state)
    {
        // Rules and display settings are saved first and written back after the play data is
        // cleared, so a reset only wipes the match.
        var bestOf = state.BestOf;
        var pointsLimit = state.PointsLimit;
        var pointsTo = state.PointsTo;
        var decidingTo = state.DecidingTo;
        var subsRule = state.SubsRule;
        var autoClose = state.AutoClose;
        var timeoutSec = state.TimeoutSec;
        var setBreakSec = state.SetBreakSec;
        var nameOrder = state.NameOrder;
        var showLineup = state.ShowLineup;
        var showTimer = state.ShowTimer;
        var hotkeys = state.Hotkeys.Clone();
        state.HomePoints = 0;
        state.AwayPoints = 0;
        state.Server = 1;
        state.HomeTimeouts = 2;
        state.AwayTimeouts = 2;
        // Substitution counters are restored from the saved rule.
        state.HomeSubs = subsRule;
        state.AwaySubs = subsRule;
        state.Swapped = false;
        state.ElapsedSeconds = 0;
        state.Finished.Clear();
        state.HomeLineup.Clear();
        state.AwayLineup.Clear();
        state.Calls.Clear();
        state.BestOf = bestOf;
        state.PointsLimit = pointsLimit;
        state.PointsTo = pointsTo;
        state.DecidingTo = decidingTo;
        state.SubsRule = subsRule;
        state.AutoClose = autoClose;
        state.TimeoutSec = timeoutSec;
        state.SetBreakSec = setBreakSec;
        state.NameOrder = nameOrder;
        state.ShowLineup = showLineup;
        state.ShowTimer = showTimer;
        state.Hotkeys = hotkeys;
    }

    private static void TryAutoClose(VolleyballBoardState state)
    {
        // The set that wins the match is left open, so MatchOver still sees it and the final score
        // stays on the board. Without a point limit there is never a winner, so nothing closes
        // automatically.
        if (!state.AutoClose || CurrentSetWinner(state) == 0 || MatchOver(state))
            return;
        NewSet(state);
    }

    public static string ToJson(VolleyballBoardState state)
        => JsonSerializer.Serialize(state, Options);

    /// <summary>
    /// A usable boardJson wins and is repaired. Malformed JSON is silently ignored and the state is
    /// rebuilt from setsData instead.
    /// </summary>
    public static VolleyballBoardState Load(string? boardJson, string? setsData)
    {
        if (!string.IsNullOrWhiteSpace(boardJson))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<VolleyballBoardState>(boardJson, Options);
                if (loaded is not null)
                {
                    Repair(loaded);
                    return loaded;
                }
            }
            catch (JsonException)
            {
            }
        }

        var old = new VolleyballBoardState();
        if (!string.IsNullOrWhiteSpace(setsData))
        {
            // Parse can throw on a badly formed set string; that exception is not caught here.
            old.Finished.AddRange(VolleyballScore.Parse(setsData));
            var (home, away) = VolleyballScore.Count(old.Finished);
            // Best of 3 is inferred when one side has exactly 2 wins, nobody has 3, and at most 3
            // sets exist. For example, "25:18;25:20" gives 2:0, so BestOf becomes 3.
            if ((home == 2 || away == 2)
                && home < 3
                && away < 3
                && old.Finished.Count <= 3)
            {
                old.BestOf = 3;
            }
        }
        return old;
    }

    /// <summary>
    /// Restores a timeout counter and drops the matching call. The kind only selects which call to
    /// find and which message to show.
    /// </summary>
    private static void Undo(VolleyballBoardState state, string kind)
    {
        var call = LastCurrent(state, kind)
            ?? throw new ArgumentException(
                kind == "timeout" ? "В этой партии тайм-аутов не было" : "В этой партии замен не было");
        if (call.Side == 1)
            state.HomeTimeouts++;
        else
            state.AwayTimeouts++;
        state.Calls.Remove(call);
    }

    private static BoardCall? LastCurrent(VolleyballBoardState state, string kind)
    {
        // Scans from the end, so the latest matching call of the current set, whose index equals
        // the number of closed sets, is returned.
        for (var index = state.Calls.Count - 1; index >= 0; index--)
        {
            var call = state.Calls[index];
            if (call.Kind == kind && call.SetIndex == state.Finished.Count)
                return call;
        }
        return null;
    }

    /// <summary>
    /// The set index and score are taken at the moment of the call, before any later change.
    /// </summary>
    private static BoardCall Call(
        VolleyballBoardState state,
        string kind,
        int side,
        string? outNumber,
        string? inNumber) => new()
        {
            Kind = kind,
            Side = side,
            SetIndex = state.Finished.Count,
            Home = state.HomePoints,
            Away = state.AwayPoints,
            OutNumber = outNumber,
            InNumber = inNumber
        };

    /// <summary>
    /// Returns the live list held by the state, so changes to it change the board.
    /// </summary>
    private static List<string> Lineup(VolleyballBoardState state, int side)
    {
        EnsureSide(side);
        return side == 1 ? state.HomeLineup : state.AwayLineup;
    }

    private static void EnsurePlaying(VolleyballBoardState state)
    {
        if (FinishedMatch(state))
            throw new ArgumentException("Матч окончен");
    }

    /// <summary>
    /// Counts only closed sets; a won current set does not finish the match here.
    /// </summary>
    private static bool FinishedMatch(VolleyballBoardState state)
    {
        var (home, away) = VolleyballScore.Count(state.Finished);
        var needed = WinsNeeded(state);
        return home >= needed || away >= needed;
    }

    private static void EnsureSide(int side)
    {
        if (side is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(side));
    }

    /// <summary>
    /// Fills missing lists and pulls values outside their ranges back to defaults, for example a
    /// BestOf of 4 becomes 5 and PointsTo 0 becomes 25. Any substitution rule other than 12 becomes
    /// 6.
    /// </summary>
    private static void Repair(VolleyballBoardState state)
    {
        state.Finished ??= new List<SetScore>();
        state.HomeLineup ??= new List<string>();
        state.AwayLineup ??= new List<string>();
        state.Calls ??= new List<BoardCall>();
        if (state.BestOf is not (3 or 5)) state.BestOf = 5;
        if (state.Server is not (1 or 2)) state.Server = 1;
        if (state.PointsTo is < 1 or > 99) state.PointsTo = 25;
        if (state.DecidingTo is < 1 or > 99) state.DecidingTo = 15;
        state.SubsRule = state.SubsRule == 12 ? 12 : 6;
        if (state.TimeoutSec is < 5 or > 120) state.TimeoutSec = 30;
        if (state.SetBreakSec is < 30 or > 600) state.SetBreakSec = 120;
        state.NameOrder = state.NameOrder is "first" or "last"
            ? state.NameOrder
            : "number";
        state.Hotkeys = VolleyballBoardHotkeys.Normalize(state.Hotkeys);
    }
}
