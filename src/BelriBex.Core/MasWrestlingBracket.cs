/*
 * Builds and scores wrestling brackets for a numbered draw in two formats: a round robin, or a
 * two-group elimination where group A is the main knockout and group B collects those knocked out
 * of A before its final. Build returns a plan whose bout sides are references (a draw number, or
 * the winner or loser of an earlier bout by number), so the plan holds no participant ids. Resolve
 * maps the draw order onto those references and walks the planned bouts in number order, matching
 * each to a stored result by group, stage and unordered pair. From those matches it derives bout
 * statuses, byes, places and win counts. Results feed forward only through the winner and loser
 * maps built during that walk.
 */
namespace BelriBex.Core;

public static class MasWrestlingBracket
{
    /// <summary>
    /// Any system string other than "round_robin" gets the double-group plan.
    /// </summary>
    public static MasPlan Build(string system, int count) =>
        system == "round_robin" ? RoundRobin(count) : DoubleAb(count);

    public static MasResolved Resolve(
        MasPlan plan,
        IReadOnlyList<string> order,
        IReadOnlyList<MasStoredBout> bouts)
    {
        return plan.Kind == "round_robin"
            ? ResolveRoundRobin(plan, order, bouts)
            : ResolveDouble(plan, order, bouts);
    }

    /// <summary>
    /// Kind 's' gives a draw-number label, 'W' a winner-of-bout label, and every other kind,
    /// including 'L', a loser-of-bout label.
    /// </summary>
    public static string SourceLabel(MasRef reference) => reference.Kind switch
    {
        's' => "Жребий №" + reference.Number,
        'W' => "Победитель #" + reference.Number,
        _ => "Проигравший #" + reference.Number
    };

    /// <summary>
    /// A blank score is accepted as-is; otherwise the score must parse and its larger side must
    /// belong to the winner. A winner id matching neither wrestler skips the direction check.
    /// </summary>
    public static void ValidateScore(string? score, string? winnerId, string firstId, string secondId)
    {
        if (string.IsNullOrWhiteSpace(score)) return;
        if (!TrySplit(score.Trim(), out var left, out var right))
            throw new ArgumentException("Счёт — в формате 2:1");
        // Left is the first wrestler's points, so "2:1" with the second wrestler as winner is
        // rejected, and so is any tie.
        if (winnerId == firstId && left <= right || winnerId == secondId && right <= left)
            throw new ArgumentException("Счёт не совпадает с победителем");
    }

    /// <summary>
    /// Each pass of the loop is one tour: a group A round, then a group B round over the
    /// accumulated losers. Example with 4 entrants: bouts 1 and 2 in A, then B bout 3 between their
    /// losers. Next, A final bout 4, and B stops with one entrant left, so bout 3 gets PlaceFrom 4
    /// and its winner ends third.
    /// </summary>
    private static MasPlan DoubleAb(int count)
    {
        var bouts = new List<MasBoutPlan>();
        var byes = new List<MasByePlan>();
        var draw = new List<MasRef>();
        for (var number = 1; number <= count; number++) draw.Add(new MasRef('s', number));
        var losers = new List<MasRef>();
        var seriesStage = 0;
        var groupBStage = 0;
        var stage = 0;
        var finalA = 0;
        var passes = new List<List<int>>();
        // Runs until both queues are down to at most one reference each.
        for (var guard = 1; draw.Count > 1 || losers.Count > 1; guard++)
        {
            // Ceiling on the number of tours; exceeding it throws.
            if (guard > Math.Max(8, count * count)) throw new InvalidOperationException("Сетка схваток не сошлась");
            stage++;
            if (draw.Count > 1)
            {
                seriesStage++;
                // The two-entrant A round is the final; its loser is not sent to group B but takes
                // second place when resolved.
                var final = draw.Count == 2;
                var passed = new List<int>();
                draw = Play(bouts, byes, draw, "A", seriesStage, stage, passed);
                if (final) finalA = passed[0];
                else foreach (var number in passed) losers.Add(new MasRef('L', number));
            }
            if (losers.Count > 1)
            {
                groupBStage++;
                var passed = new List<int>();
                losers = Play(bouts, byes, losers, "B", groupBStage, stage, passed);
                // Group B bouts are collected round by round so that places can be handed out in
                // the order they were played.
                passes.Add(passed);
            }
        }
        // Earlier B eliminations get worse places: the first B bout's loser gets place count, the
        // next count-1, and so on.
        var place = count;
        foreach (var pass in passes)
            foreach (var number in pass)
            {
                bouts[number - 1].PlaceFrom = place;
                place--;
            }
        return new MasPlan
        {
            Kind = "double_ab",
            Bouts = bouts,
            Byes = byes,
            FinalA = finalA,
            GroupBWinner = losers.Count > 0 ? losers[0] : null
        };
    }

    /// <summary>
    /// Pairs queue entries 0-1, 2-3, and so on. Bout numbers are global and 1-based across both
    /// groups, so later references always point to lower-numbered bouts. Stage is the round within
    /// the group; tour is the shared tour counter.
    /// </summary>
    private static List<MasRef> Play(
        List<MasBoutPlan> bouts,
        List<MasByePlan> byes,
        List<MasRef> queue,
        string group,
        int stage,
        int tour,
        List<int> ids)
    {
        var winners = new List<MasRef>();
        var entrants = queue.Count;
        for (var i = 0; i + 1 < entrants; i += 2)
        {
            var number = bouts.Count + 1;
            bouts.Add(new MasBoutPlan
            {
                No = number,
                Group = group,
                Stage = stage,
                Tour = tour,
                Left = queue[i],
                Right = queue[i + 1]
            });
            ids.Add(number);
            winners.Add(new MasRef('W', number));
        }
        // With an odd count the last entry gets a bye and goes to the front of the next queue.
        // Example: [a, b, c] yields bout a-b and returns [c, winner of that bout].
        if (entrants % 2 == 1)
        {
            byes.Add(new MasByePlan { Group = group, Stage = stage, Tour = tour, Ref = queue[^1] });
            winners.Insert(0, queue[^1]);
        }
        return winners;
    }

    /// <summary>
    /// Circle method: slot 1 stays fixed while the others rotate one step each round. With 4
    /// entrants: round 1 is 1-4 and 2-3, round 2 is 1-3 and 4-2, round 3 is 1-2 and 3-4.
    /// </summary>
    private static MasPlan RoundRobin(int count)
    {
        var bouts = new List<MasBoutPlan>();
        var byes = new List<MasByePlan>();
        if (count < 2) return new MasPlan { Kind = "round_robin", Bouts = bouts, Byes = byes };
        var slots = new List<int>();
        for (var number = 1; number <= count; number++) slots.Add(number);
        // Slot 0 is a phantom; whoever is paired with it sits the round out.
        if (count % 2 == 1) slots.Add(0);
        var size = slots.Count;
        var rounds = size - 1;
        var half = size / 2;
        for (var round = 0; round < rounds; round++)
        {
            var stage = round + 1;
            var bye = 0;
            for (var pair = 0; pair < half; pair++)
            {
                var left = slots[pair];
                var right = slots[size - 1 - pair];
                if (left == 0)
                {
                    bye = right;
                    continue;
                }
                if (right == 0)
                {
                    bye = left;
                    continue;
                }
                bouts.Add(new MasBoutPlan
                {
                    No = bouts.Count + 1,
                    Group = "R",
                    Stage = stage,
                    Tour = stage,
                    Left = new MasRef('s', left),
                    Right = new MasRef('s', right)
                });
            }
            if (bye != 0)
                byes.Add(new MasByePlan { Group = "R", Stage = stage, Tour = stage, Ref = new MasRef('s', bye) });
            // Rotation: the last of the non-fixed slots moves to just behind slot 1, e.g.
            // [1,2,3,4] becomes [1,4,2,3].
            var first = slots[0];
            var rest = slots.Skip(1).ToList();
            var last = rest[^1];
            rest.RemoveAt(rest.Count - 1);
            rest.Insert(0, last);
            slots = [first, .. rest];
        }
        return new MasPlan { Kind = "round_robin", Bouts = bouts, Byes = byes };
    }

    private static MasResolved ResolveDouble(
        MasPlan plan,
        IReadOnlyList<string> order,
        IReadOnlyList<MasStoredBout> bouts)
    {
        var stored = Index(bouts);
        var wins = new Dictionary<int, string>();
        var losses = new Dictionary<int, string>();
        var used = new List<string>();
        var resolved = new List<MasResolvedBout>();
        // Plan order is also dependency order, so winner and loser references always find earlier
        // bouts already resolved.
        foreach (var bout in plan.Bouts)
        {
            var first = Person(bout.Left, order, wins, losses);
            var second = Person(bout.Right, order, wins, losses);
            var row = Row(bout, first, second);
            // A stored result only applies when both sides are known and a stored bout has the
            // same group, stage and pair in either seat order.
            if (row.Status == "ready" && first is not null && second is not null && stored.TryGetValue(Key(bout.Group, bout.Stage, first, second), out var value))
            {
                // A stored winner that is neither wrestler leaves the bout ready and feeds nothing
                // forward.
                if (value.WinnerId == first || value.WinnerId == second)
                {
                    var score = AlignScore(value, first);
                    row = row with { Status = "done", WinnerId = value.WinnerId, Score = score, NoShow = value.NoShow };
                    used.Add(value.Id);
                    wins[bout.No] = value.WinnerId;
                    losses[bout.No] = value.WinnerId == first ? second : first;
                }
            }
            resolved.Add(row);
        }
        var places = new Dictionary<string, int>();
        // Each done group B bout gives its loser the place planned for that bout.
        foreach (var bout in resolved)
        {
            if (bout.Group != "B" || bout.Status != "done" || bout.WinnerId is null) continue;
            if (bout.PlaceFrom is not { } fromPlace) continue;
            var loser = bout.WinnerId == bout.P1Id ? bout.P2Id : bout.P1Id;
            if (loser is not null) places[loser] = fromPlace;
        }
        // With no final (FinalA 0) nothing matches, since bout numbers start at 1, and the bracket
        // is never complete.
        var final = resolved.FirstOrDefault(item => item.No == plan.FinalA);
        if (final is not null && final.Status == "done" && final.WinnerId is not null && final.P1Id is not null && final.P2Id is not null)
        {
            places[final.WinnerId] = 1;
            var runner = final.WinnerId == final.P1Id ? final.P2Id : final.P1Id;
            if (runner is not null) places[runner] = 2;
        }
        string? third = null;
        if (plan.GroupBWinner is { } group)
        {
            // Third place is whoever the last B reference resolves to: a B winner, or a bye holder
            // or loser carried straight through.
            third = Person(group, order, wins, losses);
            if (third is not null) places[third] = 3;
        }
        return new MasResolved
        {
            Bouts = resolved,
            Byes = Byes(plan, order, wins, losses),
            Places = places,
            Wins = new Dictionary<string, int>(),
            UsedBoutIds = used,
            Complete = final is { Status: "done" } && (plan.GroupBWinner is null || third is not null)
        };
    }

    private static MasResolved ResolveRoundRobin(
        MasPlan plan,
        IReadOnlyList<string> order,
        IReadOnlyList<MasStoredBout> bouts)
    {
        var stored = Index(bouts);
        var used = new List<string>();
        var resolved = new List<MasResolvedBout>();
        // Every drawn id starts at zero wins; a duplicate id in the order makes ToDictionary
        // throw.
        var winCount = order.ToDictionary(id => id, _ => 0);
        var completed = 0;
        foreach (var bout in plan.Bouts)
        {
            // Round robin plans only use draw references, so empty winner and loser maps are
            // enough.
            var first = Person(bout.Left, order, new(), new());
            var second = Person(bout.Right, order, new(), new());
            var row = Row(bout, first, second);
            if (row.Status == "ready" && first is not null && second is not null && stored.TryGetValue(Key(bout.Group, bout.Stage, first, second), out var value))
            {
                if (value.WinnerId == first || value.WinnerId == second)
                {
                    row = row with
                    {
                        Status = "done",
                        WinnerId = value.WinnerId,
                        Score = AlignScore(value, first),
                        NoShow = value.NoShow
                    };
                    used.Add(value.Id);
                    completed++;
                    winCount[value.WinnerId] = winCount.GetValueOrDefault(value.WinnerId) + 1;
                }
            }
            resolved.Add(row);
        }
        var places = new Dictionary<string, int>();
        // Places are only given once every bout is done; an empty plan never completes.
        var complete = resolved.Count > 0 && completed == resolved.Count;
        if (complete)
        {
            // The sort is stable, so tied wrestlers keep their draw order in the list.
            var ranked = order.OrderByDescending(id => winCount.GetValueOrDefault(id)).ToList();
            var place = 1;
            // Standard competition ranking: ties share a place and the next place skips ahead.
            // Wins 3,1,1,1 give places 1,2,2,2.
            for (var i = 0; i < ranked.Count;)
            {
                var score = winCount.GetValueOrDefault(ranked[i]);
                var end = i + 1;
                while (end < ranked.Count && winCount.GetValueOrDefault(ranked[end]) == score) end++;
                for (var x = i; x < end; x++) places[ranked[x]] = place;
                place += end - i;
                i = end;
            }
        }
        return new MasResolved
        {
            Bouts = resolved,
            Byes = Byes(plan, order, new(), new()),
            Places = places,
            Wins = winCount,
            UsedBoutIds = used,
            Complete = complete
        };
    }

    /// <summary>
    /// A bout is "ready" only when both sides resolve to participants; otherwise it is "waiting".
    /// </summary>
    private static MasResolvedBout Row(MasBoutPlan bout, string? first, string? second) => new()
    {
        No = bout.No,
        Group = bout.Group,
        Stage = bout.Stage,
        Tour = bout.Tour,
        P1Id = first,
        P2Id = second,
        P1Source = SourceLabel(bout.Left),
        P2Source = SourceLabel(bout.Right),
        Status = first is not null && second is not null ? "ready" : "waiting",
        PlaceFrom = bout.PlaceFrom
    };

    private static List<MasResolvedBye> Byes(
        MasPlan plan,
        IReadOnlyList<string> order,
        Dictionary<int, string> wins,
        Dictionary<int, string> losses) =>
        plan.Byes.Select(bye => new MasResolvedBye
        {
            Group = bye.Group,
            Stage = bye.Stage,
            Tour = bye.Tour,
            ParticipantId = Person(bye.Ref, order, wins, losses),
            Source = SourceLabel(bye.Ref)
        }).ToList();

    /// <summary>
    /// Draw numbers outside 1..order.Count resolve to null, as do references to bouts with no
    /// recorded result.
    /// </summary>
    private static string? Person(
        MasRef reference,
        IReadOnlyList<string> order,
        Dictionary<int, string> wins,
        Dictionary<int, string> losses)
    {
        if (reference.Kind == 's')
            return reference.Number >= 1 && reference.Number <= order.Count
                ? order[reference.Number - 1]
                : null;
        // Any kind other than 's' or 'W' is read as a loser reference.
        return reference.Kind == 'W'
            ? wins.TryGetValue(reference.Number, out var winner) ? winner : null
            : losses.TryGetValue(reference.Number, out var loser) ? loser : null;
    }

    /// <summary>
    /// If two stored bouts share a key, the later one in the list wins.
    /// </summary>
    private static Dictionary<string, MasStoredBout> Index(IReadOnlyList<MasStoredBout> bouts)
    {
        var indexed = new Dictionary<string, MasStoredBout>();
        foreach (var bout in bouts)
            indexed[Key(bout.Group, bout.Stage, bout.P1Id, bout.P2Id)] = bout;
        return indexed;
    }

    /// <summary>
    /// The pair is sorted ordinally so that a-b and b-a give the same key. The key uses stage, not
    /// tour.
    /// </summary>
    private static string Key(string group, int stage, string first, string second)
    {
        var ordered = string.CompareOrdinal(first, second) <= 0 ? first : second;
        var other = ordered == first ? second : first;
        return group + '|' + stage + '|' + ordered + '|' + other;
    }

    /// <summary>
    /// Stored scores are written from the stored P1's side and are flipped to the planned first
    /// wrestler's side. Example: stored P1 b with "2:1", first a, gives "1:2". An unparsable score
    /// is returned unflipped.
    /// </summary>
    private static string? AlignScore(MasStoredBout stored, string firstId)
    {
        if (string.IsNullOrWhiteSpace(stored.Score)) return null;
        if (stored.P1Id != firstId && TrySplit(stored.Score, out var left, out var right))
            return right + ":" + left;
        return stored.Score;
    }

    /// <summary>
    /// Accepts exactly one colon with one or two characters each side, parsing to non-negative
    /// integers, so each side is 0 to 99.
    /// </summary>
    private static bool TrySplit(string score, out int left, out int right)
    {
        left = 0;
        right = 0;
        var parts = score.Split(':');
        if (parts.Length != 2 || parts[0].Length is < 1 or > 2 || parts[1].Length is < 1 or > 2)
            return false;
        return int.TryParse(parts[0], out left) &&
            int.TryParse(parts[1], out right) &&
            left >= 0 &&
            right >= 0;
    }
}

/// <summary>
/// Kind 's' is a draw number, 'W' the winner of bout Number and 'L' the loser of bout Number.
/// </summary>
public readonly record struct MasRef(char Kind, int Number);

public sealed class MasBoutPlan
{
    public int No { get; init; }
    public required string Group { get; init; }
    public int Stage { get; init; }
    public int Tour { get; init; }
    public MasRef Left { get; init; }
    public MasRef Right { get; init; }
    /// <summary>
    /// Settable because DoubleAb fills it in after all bouts exist; only group B bouts get a value.
    /// </summary>
    public int? PlaceFrom { get; set; }
}

public sealed class MasByePlan
{
    public required string Group { get; init; }
    public int Stage { get; init; }
    public int Tour { get; init; }
    public MasRef Ref { get; init; }
}

public sealed class MasPlan
{
    public required string Kind { get; init; }
    public required IReadOnlyList<MasBoutPlan> Bouts { get; init; }
    public required IReadOnlyList<MasByePlan> Byes { get; init; }
    /// <summary>
    /// Bout number of the group A final, or 0 when there is none.
    /// </summary>
    public int FinalA { get; init; }
    public MasRef? GroupBWinner { get; init; }
}

public sealed class MasStoredBout
{
    public required string Id { get; init; }
    public required string Group { get; init; }
    public int Stage { get; init; }
    /// <summary>
    /// Seat order matters only for reading Score, whose left side belongs to P1.
    /// </summary>
    public required string P1Id { get; init; }
    public required string P2Id { get; init; }
    public required string WinnerId { get; init; }
    public string? Score { get; init; }
    public bool NoShow { get; init; }
}
