/*
 * Builds the match lists for round robin, single elimination, double elimination (from a seed-file
 * node graph) and groups followed by a playoff, then resolves results through those lists. Matches
 * link forward through WinnerToMatchId/LoserToMatchId plus a slot number. Origin "fixed" means a
 * slot's team was set at build time, so an empty fixed slot is a bye. Origin "feed" means the slot
 * is filled by Apply from an earlier match. Apply clears fed slots and winners, then advances byes
 * and scored results until nothing changes. Standings ranks group matches, Playoff turns the
 * ranking into a seeded SingleElimination, and ChampionId reads the result.
 */
namespace BelriBex.Core;

/// <summary>
/// Строит турнирную сетку. Матчи, из которых одна команда прошла дальше, сразу
/// склеиваются в цепочку, а матчи с одной командой (Х) тут же разрешаются без
/// участия организатора.
/// </summary>
public static class BracketBuilder
{
    /// <summary>
    /// Sorts by Seed and maps SeedLibrary's 1-based position pairs onto that order, so position 1
    /// is the lowest Seed value and gaps in seed numbers do not matter. Exactly two teams get one
    /// fixed match. Counts of 0, 1 or more than 16 throw.
    /// </summary>
    public static IReadOnlyList<Match> RoundRobin(string tournamentId, IReadOnlyList<Team> teams)
    {
        var ordered = teams.OrderBy(team => team.Seed).ToList();
        if (ordered.Count == 2)
        {
            return [FixedMatch(tournamentId, "round_robin", 1, "Круг 1", 1, ordered[0].Id, ordered[1].Id)];
        }

        // Two teams have already returned above, so this range test only rejects 0, 1 or 17 and
        // more teams.
        if (ordered.Count is < 3 or > 16)
        {
            throw new ArgumentException("Для круговой системы нужно от 3 до 16 команд");
        }

        var matches = new List<Match>();
        foreach (var round in SeedLibrary.RoundRobin(ordered.Count))
        {
            // Match numbers restart at 1 in every round; the round number comes from SeedLibrary.
            var number = 1;
            foreach (var (team1, team2) in round.Matches)
            {
                // team1 and team2 are 1-based positions, hence the minus one when indexing the
                // sorted list.
                matches.Add(FixedMatch(tournamentId, "round_robin", round.Number, $"Круг {round.Number}", number++,
                    ordered[team1 - 1].Id, ordered[team2 - 1].Id));
            }
        }

        return matches;
    }

    /// <summary>
    /// Pads the field to the next power of two and fills the gaps with empty entrants, whose
    /// opponents move on without a match. Matches carry the given stage and are named afterwards
    /// from their position counted back from the final. Apply runs at the end so bye matches
    /// resolve at once. Fewer than two teams throws.
    /// </summary>
    public static IReadOnlyList<Match> SingleElimination(string tournamentId, IReadOnlyList<Team> teams, string stage)
    {
        var ordered = teams.OrderBy(team => team.Seed).ToList();
        if (ordered.Count < 2)
        {
            throw new ArgumentException("Для сетки нужно минимум 2 команды");
        }

        // Smallest power of two not below the team count: 5 teams give 8, 8 stay 8, 2 stay 2.
        var size = 1;
        while (size < ordered.Count)
        {
            size *= 2;
        }

        // Later steps look teams up by their Seed value, not by list position; two teams with the
        // same Seed make ToDictionary throw.
        var bySeed = ordered.ToDictionary(team => team.Seed);
        // A non-null result lists opening zones of one or two seeds each. Null falls back to the
        // standard order from SeedOrder.
        var zones = SeedLibrary.SingleElimination(size);

        var entrants = new List<Entrant>();
        var matches = new List<Match>();
        var rounds = new List<List<Match>>();
        var round = 1;

        if (zones is null)
        {
            // Seeds above the team count find no team and become empty entrants. With 5 teams in a
            // size of 8, seeds 6, 7 and 8 are empty.
            entrants = SeedOrder(size).Select(seed =>
            {
                bySeed.TryGetValue(seed, out var team);
                return new Entrant { TeamId = team?.Id };
            }).ToList();
        }
        else
        {
            var roundMatches = new List<Match>();
            foreach (var zone in zones)
            {
                bySeed.TryGetValue(zone[0], out var left);
                // A one-seed zone looks up seed 0. That finds a team only if one carries that
                // seed; otherwise the right side stays null.
                bySeed.TryGetValue(zone.Length > 1 ? zone[1] : 0, out var right);

                // An empty zone still adds an entrant, so pairing in the next rounds keeps its
                // alignment.
                if (left is null && right is null)
                {
                    entrants.Add(new Entrant());
                    continue;
                }

                // A zone with only one team still becomes a match with a fixed null slot. IsBye
                // and CanAdvanceBye then let Apply advance the present team. The empty round name
                // is filled in by NameRounds.
                var match = NewMatch(tournamentId, stage, round, roundMatches.Count + 1, "");
                match.Origin1 = "fixed";
                match.Origin2 = "fixed";
                match.Team1Id = left?.Id;
                match.Team2Id = right?.Id;
                roundMatches.Add(match);
                entrants.Add(new Entrant { FromMatch = match });
            }

            // The round counter advances only when the zones produced a match, so the first
            // generated round stays round 1.
            if (roundMatches.Count > 0)
            {
                rounds.Add(roundMatches);
                matches.AddRange(roundMatches);
                round++;
            }
        }

        // Each pass pairs neighbours and halves the list until one entrant, the eventual
        // champion's path, remains. Example with 5 teams: order 1,8,4,5,2,7,3,6 gives a single
        // first-round match 4 v 5, while seeds 1, 2 and 3 pass straight to a second round of two
        // matches. A final follows.
        while (entrants.Count > 1)
        {
            var nextEntrants = new List<Entrant>();
            var roundMatches = new List<Match>();

            for (var index = 0; index < entrants.Count; index += 2)
            {
                nextEntrants.Add(Pair(tournamentId, stage, round, roundMatches, entrants[index], entrants[index + 1]));
            }

            if (roundMatches.Count > 0)
            {
                rounds.Add(roundMatches);
                matches.AddRange(roundMatches);
            }

            entrants = nextEntrants;
            // The round number advances even when a round produced no match, because every pair
            // had an empty side.
            round++;
        }

        // Rounds are named counting back from the last list: final, semifinal, then by match
        // count. Only the "winners" stage gets the upper-bracket prefix.
        NameRounds(rounds, stage == "winners" ? "Верхняя сетка · " : "");
        Apply(matches, "volleyball");
        return matches;
    }

    /// <summary>
    /// Матч, в котором одна из сторон Х, без реальной игры: его решает автомат.
    /// </summary>
    public static bool IsBye(Match match)
    {
        // A fed slot that is still empty is waiting for a result, not a bye, so the origin check
        // matters.
        var bye1 = match.Origin1 == "fixed" && match.Team1Id is null;
        var bye2 = match.Origin2 == "fixed" && match.Team2Id is null;
        return bye1 || bye2;
    }

    /// <summary>
    /// Sorts by Seed, builds matches from the seed-file nodes, then runs Apply so bye matches
    /// resolve immediately.
    /// </summary>
    public static IReadOnlyList<Match> DoubleElimination(string tournamentId, IReadOnlyList<Team> teams)
    {
        var ordered = teams.OrderBy(team => team.Seed).ToList();
        var matches = BuildDoubleElimination(tournamentId, ordered);
        Apply(matches, "volleyball");
        return matches;
    }

    /// <summary>
    /// Processes nodes in dependency order. Each pass materializes every pending node whose
    /// referenced nodes are done, so a node always sees the final state of its sources. Nodes that
    /// end up as pass-throughs or empty produce no Match and are left out of the result.
    /// </summary>
    private static List<Match> BuildDoubleElimination(string tournamentId, List<Team> ordered)
    {
        var nodes = SeedLibrary.DoubleElimination(ordered.Count).ToList();
        var byKey = nodes.ToDictionary(node => node.match_id);
        var bySeed = ordered.ToDictionary(team => team.Seed);

        // Every node gets a state entry up front. ResolveSlot can then tell a known but unfinished
        // node from an unknown id.
        var state = nodes.ToDictionary(node => node.match_id, _ => new NodeState());
        var pending = new HashSet<string>(byKey.Keys);

        while (pending.Count > 0)
        {
            // A reference to an id that is not among the nodes counts as ready; ResolveSlot turns
            // it into an empty slot.
            var ready = pending.Where(key => ReferencesReady(byKey[key], state)).ToList();

            // Every materialize branch sets Ready, so an empty ready set means each pending node
            // waits on another pending node and no further pass can progress.
            if (ready.Count == 0)
            {
                throw new InvalidOperationException("Файл сетки двойного выбывания ссылается на неизвестный матч");
            }

            foreach (var key in ready)
            {
                Materialize(tournamentId, byKey[key], bySeed, state);
                pending.Remove(key);
            }
        }

        return state.Values.Where(item => item.Match is not null).Select(item => item.Match!).ToList();
    }

    private static bool ReferencesReady(SeedNode node, Dictionary<string, NodeState> state)
    {
        foreach (var participant in node.participants)
        {
            var reference = ReferencedMatch(participant);
            // Only a known, unfinished source blocks the node; seed participants and unknown
            // references never do.
            if (reference is not null && state.TryGetValue(reference, out var source) && !source.Ready)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Turns one node into one of three outcomes. A node with no fed slots becomes an opening
    /// match, or nothing if both seeds are missing. A one-participant node fed by a single match
    /// becomes a pass-through that later references follow. Anything else becomes a match linked to
    /// its sources. Only the first two participants are used.
    /// </summary>
    private static void Materialize(string tournamentId, SeedNode node, Dictionary<int, Team> bySeed, Dictionary<string, NodeState> state)
    {
        var current = state[node.match_id];
        // Sources are already Ready here, so each slot resolves to a fixed team, a feed from a
        // real match, or nothing.
        var slots = node.participants.Select(participant => ResolveSlot(participant, bySeed, state)).ToList();

        var feeds = slots.Where(slot => slot.Feed is not null).ToList();
        // Missing participants become default slots with no team and no feed.
        var left = slots.Count > 0 ? slots[0] : new Slot();
        var right = slots.Count > 1 ? slots[1] : new Slot();

        if (feeds.Count == 0)
        {
            // Стартовый матч: либо встреча двух команд, либо встреча двух Х (тогда её нет).
            if (left.TeamId is not null || right.TeamId is not null)
            {
                // One present team against a missing seed still makes a match with both sides
                // fixed. The null side is a bye that Apply resolves.
                var match = NewMatch(tournamentId, StageOf(node), RoundOf(node), MatchNumber(node), RoundTitle(node));
                match.Origin1 = "fixed";
                match.Origin2 = "fixed";
                match.Team1Id = left.TeamId;
                match.Team2Id = right.TeamId;
                current.Match = match;
            }

            current.Ready = true;
            return;
        }

        // Records which match and which result (winner or loser) flows through. A later reference
        // to this node is redirected to that match instead.
        if (node.participants.Count < 2 && feeds.Count == 1 && left.TeamId is null && right.TeamId is null)
        {
            // Пропуск круга: участник из предыдущего круга выходит на следующий без матча.
            current.Pass = feeds[0].Feed;
            current.PassLoser = feeds[0].Loser;
            current.Ready = true;
            return;
        }

        if (!feeds.Any() && left.TeamId is null && right.TeamId is null)
        {
            current.Ready = true;
            return;
        }

        // A slot with neither a feed nor a team becomes a fixed null side, which makes the new
        // match a bye once its other side arrives.
        var next = NewMatch(tournamentId, StageOf(node), RoundOf(node), MatchNumber(node), RoundTitle(node));

        for (var index = 0; index < slots.Count && index < 2; index++)
        {
            var slot = slots[index];
            if (slot.Feed is not null)
            {
                // A loser slot sets the source's LoserTo link and a winner slot its WinnerTo link.
                // Both mark this slot as fed.
                if (slot.Loser)
                {
                    LinkLoser(slot.Feed, next, index + 1);
                }
                else
                {
                    LinkWinner(slot.Feed, next, index + 1);
                }
            }
            else if (index == 0)
            {
                next.Team1Id = slot.TeamId;
                next.Origin1 = "fixed";
            }
            else
            {
                next.Team2Id = slot.TeamId;
                next.Origin2 = "fixed";
            }
        }

        current.Match = next;
        current.Ready = true;
    }

    /// <summary>
    /// Resolves one participant string. A "N.0" string is a seed looked up directly, and a missing
    /// seed gives an empty slot. Otherwise the first "#N" names a source node, and the word checked
    /// below selects that node's loser instead of its winner. Unknown references resolve to an
    /// empty slot.
    /// </summary>
    private static Slot ResolveSlot(string participant, Dictionary<int, Team> bySeed, Dictionary<string, NodeState> state)
    {
        var seed = SeedNumber(participant);
        if (seed is not null)
        {
            bySeed.TryGetValue(seed.Value, out var team);
            return new Slot { TeamId = team?.Id };
        }

        var reference = ReferencedMatch(participant);
        if (reference is null || !state.TryGetValue(reference, out var source))
        {
            return new Slot();
        }

        var takesLoser = participant.Contains("проиграв", StringComparison.OrdinalIgnoreCase);

        if (source.Match is not null)
        {
            // A bye match has only one team, so there is no loser to send on, and the target gets
            // an empty slot.
            if (takesLoser && IsBye(source.Match))
            {
                return new Slot(); // Проигравший «Х» не существует — место в сетке пустует
            }

            return new Slot { Feed = source.Match, Loser = takesLoser };
        }

        if (source.Pass is not null)
        {
            // A pass-through that carries a winner has no loser of its own to give.
            if (takesLoser && !source.PassLoser)
            {
                return new Slot(); // Круг пройден без игры — проигравшего нет
            }

            // The loser flag carries through, so a pass-through of a loser stays a loser feed even
            // when referenced without the loser word.
            return new Slot { Feed = source.Pass, Loser = source.PassLoser || takesLoser };
        }

        // Reached when the source produced neither a match nor a pass-through; the slot then takes
        // that node's WinnerTeamId, or nothing for a loser reference.
        return new Slot { TeamId = takesLoser ? null : source.WinnerTeamId };
    }

    private static int? SeedNumber(string participant)
    {
        // The whole string must be digits followed by ".0": "7.0" gives 7, while "7" or "7.5" give
        // null.
        var match = System.Text.RegularExpressions.Regex.Match(participant, @"^(\d+)\.0$");
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// Returns the first "#digits" run with its hash, so a participant containing "#12" yields the
    /// state key "#12". A seed string never yields a reference.
    /// </summary>
    private static string? ReferencedMatch(string participant)
    {
        var match = System.Text.RegularExpressions.Regex.Match(participant, @"#(\d+)");
        if (!match.Success || SeedNumber(participant) is not null)
        {
            return null;
        }

        return "#" + match.Groups[1].Value;
    }

    /// <summary>
    /// Semifinals, the third-place match and the final all share the "final" stage, and RoundOf
    /// orders them inside it.
    /// </summary>
    private static string StageOf(SeedNode node) => node.match_type switch
    {
        "consolation_bracket" => "losers",
        "final" or "semi_final" or "third_place" => "final",
        "place_match" => "places",
        _ => "winners",
    };

    /// <summary>
    /// Within the "final" stage, semifinal, third place and final become rounds 1, 2 and 3. Place
    /// matches use their place when given, else the node's stage.
    /// </summary>
    private static int RoundOf(SeedNode node) => node.match_type switch
    {
        "semi_final" => 1,
        "third_place" => 2,
        "final" => 3,
        "place_match" => node.place ?? node.stage,
        _ => node.stage,
    };

    /// <summary>
    /// Uses the first digit run in the node id, so "#12" gives 12; an id without digits gives 1.
    /// </summary>
    private static int MatchNumber(SeedNode node)
    {
        var match = System.Text.RegularExpressions.Regex.Match(node.match_id, @"(\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : 1;
    }

    private static string RoundTitle(SeedNode node) => node.match_type switch
    {
        "consolation_bracket" => $"Раунд {node.stage}",
        "semi_final" => "Полуфинал",
        "third_place" => "Матч за 3 место",
        "final" => "Финал",
        "place_match" => $"За {node.place} место",
        _ => $"Раунд {node.stage}",
    };

    /// <summary>
    /// Both origins are fixed, so a null team here would count as a bye for Apply.
    /// </summary>
    private static Match FixedMatch(string tournamentId, string stage, int round, string roundName,
        int number, string? team1, string? team2) => new()
        {
            Id = NewId(),
            TournamentId = tournamentId,
            Stage = stage,
            RoundNumber = round,
            RoundName = roundName,
            MatchNumber = number,
            Team1Id = team1,
            Team2Id = team2,
            Origin1 = "fixed",
            Origin2 = "fixed",
        };

    // ---- Группы + плей-офф ----

    public static void ValidateGroupSettings(int teamCount, int groups, int advance)
    {
        // Rejects group setups that cannot be played. Example: 10 teams, 2 groups, 2 advancing
        // passes (smallest group 5, playoff 4). 12 teams in 3 groups with 2 advancing fails,
        // because a playoff of 6 is not a power of two.
        if (teamCount < 4)
        {
            throw new ArgumentException("Для групп и плей-офф нужно минимум 4 команды");
        }

        if (groups < 2)
        {
            throw new ArgumentException("Групп должно быть минимум 2");
        }

        if (advance < 1)
        {
            throw new ArgumentException("Из группы должна выходить хотя бы одна команда");
        }

        // Integer division caps the group count, so 7 teams allow at most 3 groups.
        if (groups > teamCount / 2)
        {
            throw new ArgumentException("Слишком много групп: в каждой нужно минимум 2 команды");
        }

        // The snake fill makes group sizes differ by at most one, so the floor of teams per group
        // is the smallest group.
        var smallest = teamCount / groups;
        if (advance > smallest)
        {
            throw new ArgumentException("Из группы выходит больше команд, чем в самой маленькой группе");
        }

        var playoff = groups * advance;
        // x & (x - 1) is zero only for powers of two, so any power of two from 2 up passes this
        // test.
        if (playoff < 2 || (playoff & (playoff - 1)) != 0)
        {
            throw new ArgumentException("Число команд в плей-офф должно быть 2, 4, 8 или 16");
        }
    }

    /// <summary>
    /// Змейкой: первая команда — в первую группу, вторая — во вторую, и так далее.
    /// </summary>
    public static List<List<Team>> AssignGroups(IReadOnlyList<Team> teams, int groupCount)
    {
        // Example with 8 teams in 3 groups: seeds 1,2,3 go to A,B,C, then 4,5,6 to C,B,A, then 7,8
        // to A,B. That leaves A = 1,6,7; B = 2,5,8; C = 3,4.
        var ordered = teams.OrderBy(team => team.Seed).ToList();
        var groups = Enumerable.Range(0, groupCount).Select(_ => new List<Team>()).ToList();

        var index = 0;
        var forward = true;

        while (index < ordered.Count)
        {
            if (forward)
            {
                for (var group = 0; group < groupCount && index < ordered.Count; group++)
                {
                    groups[group].Add(ordered[index++]);
                }
            }
            else
            {
                for (var group = groupCount - 1; group >= 0 && index < ordered.Count; group--)
                {
                    groups[group].Add(ordered[index++]);
                }
            }

            forward = !forward;
        }

        return groups;
    }

    /// <summary>
    /// Each group runs through RoundRobin, so a group of one or of more than 16 teams throws, and a
    /// two-team group gets one match. Stage, group letter and round name are then overwritten,
    /// giving names like "Группа A · круг 1".
    /// </summary>
    public static IReadOnlyList<Match> GroupStage(string tournamentId, IReadOnlyList<Team> teams, int groupCount)
    {
        var groups = AssignGroups(teams, groupCount);
        var matches = new List<Match>();

        for (var index = 0; index < groups.Count; index++)
        {
            var name = GroupName(index);
            foreach (var match in RoundRobin(tournamentId, groups[index]))
            {
                match.Stage = "group";
                match.GroupName = name;
                match.RoundName = "Группа " + name + " · " + match.RoundName.ToLowerInvariant();
                matches.Add(match);
            }
        }

        return matches;
    }

    /// <summary>
    /// Refuses to run twice or before every group match has both scores. Qualifiers are taken rank
    /// by rank across groups, so all group winners come before all runners-up. They are then
    /// renumbered as seeds 1..n for SingleElimination.
    /// </summary>
    public static IReadOnlyList<Match> Playoff(string tournamentId, string sport, IReadOnlyList<Team> teams,
        IReadOnlyList<Match> groupMatches, int groupCount, int advance)
    {
        if (groupMatches.Any(match => match.Stage == "playoff"))
        {
            throw new ArgumentException("Плей-офф уже построен");
        }

        if (groupMatches.Where(match => match.Stage == "group")
            .Any(match => match.Score1 is null || match.Score2 is null))
        {
            throw new ArgumentException("Сначала внесите результаты всех матчей групп");
        }

        var qualified = new List<Team>();
        var byId = teams.ToDictionary(team => team.Id);

        for (var rank = 0; rank < advance; rank++)
        {
            for (var group = 0; group < groupCount; group++)
            {
                var name = GroupName(group);
                // Group membership is read from the group's matches rather than stored, and those
                // same matches feed the table.
                var players = TeamsInGroup(teams, groupMatches, name);
                var table = Standings(sport, players, groupMatches.Where(match => match.GroupName == name).ToList());
                // The rank-major loop fixes the seed order. With 2 groups and 2 advancing: A1=1,
                // B1=2, A2=3, B2=4. Under SeedOrder that pairs A1 with B2 and B1 with A2.
                qualified.Add(byId[table[rank].TeamId]);
            }
        }

        // В плей-офф — с новыми номерами посева: 1, 2, ...
        var renumbered = qualified.Select((team, index) => new Team
        {
            Id = team.Id,
            TournamentId = team.TournamentId,
            Name = team.Name,
            Seed = index + 1,
        }).ToList();

        // The new Team objects carry only the copied fields and fresh seeds, so the originals'
        // Seed values stay as they were.
        return SingleElimination(tournamentId, renumbered, "playoff");
    }

    /// <summary>
    /// Only matches with both scores and both teams in the given list count. Rows sort by points,
    /// then score difference, then points scored, then lower seed. Place is the 1-based position
    /// after sorting, and a team with no counted match still gets a row with zero points.
    /// </summary>
    public static IReadOnlyList<StandingRow> Standings(string sport, IReadOnlyList<Team> teams,
        IReadOnlyList<Match> matches)
    {
        var rows = teams.ToDictionary(team => team.Id, team => new MutableStanding(team));

        foreach (var match in matches)
        {
            if (match.Score1 is null || match.Score2 is null)
            {
                continue;
            }

            if (match.Team1Id is null || match.Team2Id is null ||
                !rows.ContainsKey(match.Team1Id) || !rows.ContainsKey(match.Team2Id))
            {
                continue;
            }

            // The draw rule changes the points scale, so it is decided per match from its own
            // stage.
            var draws = AllowsDraw(sport, match.Stage);
            rows[match.Team1Id].Add(match.Score1.Value, match.Score2.Value, draws);
            rows[match.Team2Id].Add(match.Score2.Value, match.Score1.Value, draws);
        }

        return rows.Values
            .OrderByDescending(row => row.Points)
            .ThenByDescending(row => row.Scored - row.Conceded)
            .ThenByDescending(row => row.Scored)
            .ThenBy(row => row.Seed)
            .ToList()
            .Select((row, index) => new StandingRow
            {
                TeamId = row.TeamId,
                Name = row.Name,
                Seed = row.Seed,
                Points = row.Points,
                Scored = row.Scored,
                Conceded = row.Conceded,
                Place = index + 1,
            })
            .ToList();
    }

    // ---- Счёт и разрешение ----

    public static void ValidateScore(string sport, string stage, int? score1, int? score2)
    {
        // Both scores null is accepted and clears a result. One null, a value outside 0..999, or a
        // tie where AllowsDraw is false throws.
        if (score1 is null && score2 is null)
        {
            return;
        }

        if (score1 is null || score2 is null)
        {
            throw new ArgumentException("Введите оба числа счёта");
        }

        if (score1 < 0 || score2 < 0 || score1 > 999 || score2 > 999)
        {
            throw new ArgumentException("Счёт — целое число от 0 до 999");
        }

        if (score1 == score2 && !AllowsDraw(sport, stage))
        {
            throw new ArgumentException("Ничья в этом матче не засчитывается");
        }
    }

    /// <summary>
    /// Draws count only in round-robin or group matches of football or basketball. A football group
    /// match allows one, while volleyball groups and any playoff match do not.
    /// </summary>
    public static bool AllowsDraw(string sport, string stage) =>
        stage is "round_robin" or "group" && sport is "football" or "basketball";

    /// <summary>
    /// Проводит по сетке все автоматические разрешения: Х проходит сам, а матч,
    /// в котором один слот освободился, решается по мере поступления счёта.
    /// Уже внесённый счёт сохраняется, пока пара соперников прежняя.
    /// </summary>
    public static void Apply(IList<Match> matches, string sport)
    {
        // The snapshot records each match's pairing and score before anything is cleared. It lets
        // a score survive only when the same two teams meet again after resolution.
        var snapshot = matches.ToDictionary(match => match.Id, match => (match.Team1Id, match.Team2Id, match.Score1, match.Score2));

        foreach (var match in matches)
        {
            match.WinnerId = null;
            // Fed slots are emptied and refilled from scratch, while fixed slots and scores stay.
            if (match.Origin1 == "feed")
            {
                match.Team1Id = null;
            }

            if (match.Origin2 == "feed")
            {
                match.Team2Id = null;
            }
        }

        var byId = matches.ToDictionary(match => match.Id);

        // Passes are capped at the match count plus three. The loop ends earlier on the first pass
        // that changes nothing.
        for (var pass = 0; pass < matches.Count + 3; pass++)
        {
            var changed = false;

            foreach (var match in matches)
            {
                // The reset match is handled only by FillReset, and a match decided earlier in
                // this run is skipped.
                if (match.Stage == "reset" || match.WinnerId is not null)
                {
                    continue;
                }

                if (CanAdvanceBye(match))
                {
                    var survivor = match.Team1Id ?? match.Team2Id!;
                    match.WinnerId = survivor;
                    changed = true;
                    changed |= Place(byId, match.WinnerToMatchId, match.WinnerToSlot, survivor);
                    continue;
                }

                if (match.Team1Id is null || match.Team2Id is null)
                {
                    continue;
                }

                var participants = snapshot[match.Id];

                // Changed opponents invalidate an old score. For example, a corrected semifinal
                // sends a different team into the final, so the final's score is dropped and its
                // result goes no further.
                if (participants.Team1Id != match.Team1Id || participants.Team2Id != match.Team2Id)
                {
                    if (match.Score1 is not null || match.Score2 is not null)
                    {
                        match.Score1 = null;
                        match.Score2 = null;
                        changed = true;
                    }

                    continue;
                }

                if (match.Score1 is null || match.Score2 is null)
                {
                    continue;
                }

                // A level score picks no winner, so nothing is placed onward.
                if (match.Score1 == match.Score2)
                {
                    continue;
                }

                var winner = match.Score1 > match.Score2 ? match.Team1Id : match.Team2Id;
                var loser = winner == match.Team1Id ? match.Team2Id : match.Team1Id!;

                match.WinnerId = winner;
                changed = true;
                changed |= Place(byId, match.WinnerToMatchId, match.WinnerToSlot, winner);
                changed |= Place(byId, match.LoserToMatchId, match.LoserToSlot, loser!);
            }

            // Runs after every pass so the reset follows the final's latest result.
            changed |= FillReset(matches, snapshot);

            if (!changed)
            {
                break;
            }
        }

        // Матч, которого не будет, больше не показывает чужого счёта.
        foreach (var match in matches)
        {
            // Leaves byes and matches with both teams. The rest are waiting or empty, so their
            // score and winner are cleared.
            if (CanAdvanceBye(match) || match.Team1Id is not null && match.Team2Id is not null)
            {
                continue;
            }

            match.Score1 = null;
            match.Score2 = null;
            match.WinnerId = null;
        }
    }

    /// <summary>
    /// Дожим двойного выбывания нужен, только если финал выиграла вторая команда
    /// (из нижней сетки): тогда соперники финала встречаются ещё раз.
    /// Иначе матч дожима очищается.
    /// </summary>
    private static bool FillReset(IList<Match> matches, Dictionary<string, (string? Team1Id, string? Team2Id, int? Score1, int? Score2)> snapshot)
    {
        // The reset is filled with the final's pair only when the final's Team2 won. Otherwise it
        // is emptied, and the return value reports whether emptying changed anything. A score is
        // kept only when the pair matches the snapshot, and a decisive score sets the winner. The
        // reset's winner is not placed into another match.
        var reset = matches.FirstOrDefault(match => match.Stage == "reset");
        var final = matches.FirstOrDefault(match => match.Stage == "final");

        if (reset is null || final is null)
        {
            return false;
        }

        var needed = final.WinnerId is not null && final.Team1Id is not null && final.Team2Id is not null
                     && final.WinnerId == final.Team2Id;
        var decided = reset.Team1Id is not null || reset.Team2Id is not null ||
                      reset.Score1 is not null || reset.WinnerId is not null;

        if (!needed)
        {
            reset.Team1Id = null;
            reset.Team2Id = null;
            reset.Score1 = null;
            reset.Score2 = null;
            reset.WinnerId = null;
            return decided;
        }

        if (reset.Team1Id != final.Team1Id || reset.Team2Id != final.Team2Id)
        {
            reset.Team1Id = final.Team1Id;
            reset.Team2Id = final.Team2Id;
            reset.Score1 = null;
            reset.Score2 = null;
            reset.WinnerId = null;
            return true;
        }

        var participants = snapshot[reset.Id];
        if (participants.Team1Id == reset.Team1Id && participants.Team2Id == reset.Team2Id)
        {
            reset.Score1 = participants.Score1;
            reset.Score2 = participants.Score2;
        }

        if (reset.WinnerId is null && reset.Score1 is not null && reset.Score2 is not null &&
            reset.Score1 != reset.Score2)
        {
            reset.WinnerId = reset.Score1 > reset.Score2 ? reset.Team1Id : reset.Team2Id;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes a team into a target slot and reports a change only when the slot's value actually
    /// differs. A missing target, slot or team does nothing. Any slot other than 1 is treated as
    /// slot 2.
    /// </summary>
    private static bool Place(Dictionary<string, Match> byId, string? matchId, int? slot, string? teamId)
    {
        if (matchId is null || slot is null || teamId is null || !byId.TryGetValue(matchId, out var target))
        {
            return false;
        }

        if (slot == 1)
        {
            if (target.Team1Id == teamId)
            {
                return false;
            }

            target.Team1Id = teamId;
        }
        else
        {
            if (target.Team2Id == teamId)
            {
                return false;
            }

            target.Team2Id = teamId;
        }

        return true;
    }

    /// <summary>
    /// Чемпион: в двойном выбывании это победитель дожима или финала, выигранного
    /// первой командой; иначе — победитель финала или последнего матча плей-офф.
    /// </summary>
    public static string? ChampionId(IReadOnlyList<Match> matches)
    {
        // Double-elimination finals share their stage with semifinals and the third-place match,
        // so the match named "Финал" is preferred.
        var reset = matches.FirstOrDefault(match => match.Stage == "reset");
        var finals = matches.FirstOrDefault(match => match.Stage == "final" && match.RoundName == "Финал")
                     ?? matches.FirstOrDefault(match => match.Stage == "final");

        if (reset is not null && finals is not null)
        {
            if (reset.WinnerId is not null)
            {
                return reset.WinnerId;
            }

            // Without a reset winner, a final won by Team2 means the reset is still to be played,
            // so no champion yet.
            return finals.WinnerId is not null && finals.WinnerId == finals.Team1Id ? finals.WinnerId : null;
        }

        if (finals?.WinnerId is not null)
        {
            return finals.WinnerId;
        }

        // Single-elimination fallback: the playoff match with no onward winner link in the highest
        // round.
        return matches.Where(match => match.Stage == "playoff" && match.WinnerToMatchId is null)
            .OrderByDescending(match => match.RoundNumber)
            .FirstOrDefault()?.WinnerId;
    }

    /// <summary>
    /// 0 gives "A" and 25 gives "Z". From 26 on, or for a negative index, the label is index + 1 as
    /// a number, so 26 gives "27".
    /// </summary>
    public static string GroupName(int index) =>
        index < 0 || index >= 26 ? (index + 1).ToString() : ((char)('A' + index)).ToString();

    // ---- Внутреннее ----

    /// <summary>
    /// Состояние узла файла сетки двойного выбывания при сборке матчей.
    /// </summary>
    private sealed class NodeState
    {
        /// <summary>
        /// Set once the node has been materialized; ReferencesReady and the cycle check depend on
        /// it.
        /// </summary>
        public bool Ready { get; set; }

        /// <summary>Матч, который реально возникает в сетке.</summary>
        public Match? Match { get; set; }

        /// <summary>Команда со стороны Х: проходит в следующий матч, игры нет.</summary>
        public string? WinnerTeamId { get; set; }

        /// <summary>Участник, выходящий на следующий круг без матча.</summary>
        public Match? Pass { get; set; }
        /// <summary>
        /// True when the pass-through carries a loser rather than a winner.
        /// </summary>
        public bool PassLoser { get; set; }
    }

    /// <summary>
    /// TeamId is a team known at build time. Feed is the earlier match that supplies the slot, and
    /// Loser says whether that match's loser or winner arrives.
    /// </summary>
    private readonly record struct Slot(string? TeamId, Match? Feed, bool Loser);

    /// <summary>
    /// Either a team placed directly or the winner of an earlier match. Pair drops an empty entrant
    /// and advances its opponent without a match.
    /// </summary>
    private sealed class Entrant
    {
        public string? TeamId { get; init; }
        public Match? FromMatch { get; init; }

        public bool IsEmpty => TeamId is null && FromMatch is null;
    }

    /// <summary>
    /// Пара участников следующего круга. Если одна сторона пуста, вторая проходит
    /// дальше без матча.
    /// </summary>
    private static Entrant Pair(string tournamentId, string stage, int roundNumber, List<Match> roundMatches, Entrant left, Entrant right)
    {
        // Two empty sides collapse into one empty entrant, which keeps the next round's pairing
        // aligned.
        if (left.IsEmpty)
        {
            return right;
        }

        if (right.IsEmpty)
        {
            return left;
        }

        // The match number counts matches already made in this round, so byes leave no gaps.
        var match = NewMatch(tournamentId, stage, roundNumber, roundMatches.Count + 1, "");
        Wire(match, 1, left);
        Wire(match, 2, right);
        roundMatches.Add(match);
        return new Entrant { FromMatch = match };
    }

    /// <summary>
    /// A match entrant links its source's winner into this slot. A team entrant is written as a
    /// fixed side.
    /// </summary>
    private static void Wire(Match match, int slot, Entrant entrant)
    {
        if (entrant.FromMatch is not null)
        {
            LinkWinner(entrant.FromMatch, match, slot);
            return;
        }

        if (slot == 1)
        {
            match.Team1Id = entrant.TeamId;
            match.Origin1 = "fixed";
        }
        else
        {
            match.Team2Id = entrant.TeamId;
            match.Origin2 = "fixed";
        }
    }

    /// <summary>
    /// A source has one winner target; linking again replaces it. Marking the slot as fed makes
    /// Apply clear and refill it on every run.
    /// </summary>
    private static void LinkWinner(Match source, Match target, int slot)
    {
        source.WinnerToMatchId = target.Id;
        source.WinnerToSlot = slot;
        if (slot == 1)
        {
            target.Origin1 = "feed";
        }
        else
        {
            target.Origin2 = "feed";
        }
    }

    /// <summary>
    /// Loser counterpart of LinkWinner, used only by double elimination.
    /// </summary>
    private static void LinkLoser(Match source, Match target, int slot)
    {
        source.LoserToMatchId = target.Id;
        source.LoserToSlot = slot;
        if (slot == 1)
        {
            target.Origin1 = "feed";
        }
        else
        {
            target.Origin2 = "feed";
        }
    }

    /// <summary>
    /// The last round is the final, and the one before is a semifinal only if it has at most two
    /// matches. Other rounds are named by match count (4, 8, 16), else "Раунд" with the 1-based
    /// index. The 5-team example gives "Раунд 1", "Полуфинал", "Финал".
    /// </summary>
    private static void NameRounds(List<List<Match>> rounds, string prefix)
    {
        for (var index = 0; index < rounds.Count; index++)
        {
            var isFinal = index == rounds.Count - 1;
            var isSemi = index == rounds.Count - 2 && rounds[index].Count <= 2;

            var name = isFinal ? "Финал"
                : isSemi ? "Полуфинал"
                : rounds[index].Count switch
                {
                    4 => "Четвертьфинал",
                    8 => "1/8 финала",
                    16 => "1/16 финала",
                    _ => $"Раунд {index + 1}",
                };

            foreach (var match in rounds[index])
            {
                match.RoundName = prefix + name;
            }
        }
    }

    /// <summary>
    /// A bye advances only when exactly one side has a team and the empty side is fixed. Team1 set
    /// with a null fixed Team2 advances Team1, while a null fed Team2 is still waiting.
    /// </summary>
    private static bool CanAdvanceBye(Match match)
    {
        var side1 = match.Team1Id is not null;
        var side2 = match.Team2Id is not null;

        if (side1 == side2)
        {
            return false;
        }

        return side1
            ? match.Origin2 == "fixed"
            : match.Origin1 == "fixed";
    }

    /// <summary>
    /// Each step doubles the list by pairing every seed with its mirror, so each pair sums to the
    /// new size plus one. Sizes grow [1] → [1,2] → [1,4,2,3] → [1,8,4,5,2,7,3,6]. Callers pass only
    /// powers of two.
    /// </summary>
    private static List<int> SeedOrder(int size)
    {
        var order = new List<int> { 1 };

        while (order.Count < size)
        {
            var mirror = order.Count * 2;
            var next = new List<int>(mirror);
            foreach (var seed in order)
            {
                next.Add(seed);
                next.Add(mirror + 1 - seed);
            }

            order = next;
        }

        return order;
    }

    /// <summary>
    /// Teams with no match in the group do not appear in the result.
    /// </summary>
    private static List<Team> TeamsInGroup(IReadOnlyList<Team> teams, IReadOnlyList<Match> matches, string groupName)
    {
        var ids = new HashSet<string>();

        foreach (var match in matches.Where(match => match.GroupName == groupName))
        {
            if (match.Team1Id is not null)
            {
                ids.Add(match.Team1Id);
            }

            if (match.Team2Id is not null)
            {
                ids.Add(match.Team2Id);
            }
        }

        return teams.Where(team => ids.Contains(team.Id)).OrderBy(team => team.Seed).ToList();
    }

    /// <summary>
    /// Both sides start as fed; callers overwrite a side as fixed when the team is known at build
    /// time.
    /// </summary>
    private static Match NewMatch(string tournamentId, string stage, int roundNumber, int matchNumber, string roundName) =>
        new()
        {
            Id = NewId(),
            TournamentId = tournamentId,
            Stage = stage,
            RoundNumber = roundNumber,
            RoundName = roundName,
            MatchNumber = matchNumber,
            Origin1 = "feed",
            Origin2 = "feed",
        };

    /// <summary>
    /// "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Running totals for one team; Standings sorts the finished rows.
    /// </summary>
    private sealed class MutableStanding(Team team)
    {
        public string TeamId { get; } = team.Id;
        public string Name { get; } = team.Name;
        public int Seed { get; } = team.Seed;
        public int Points { get; private set; }
        public int Scored { get; private set; }
        public int Conceded { get; private set; }

        // Где ничья засчитывается: победа 3, ничья 1, поражение 0; иначе победа 2, поражение 1.
        public void Add(int scored, int conceded, bool draws)
        {
            Scored += scored;
            Conceded += conceded;
            // In volleyball a 25:20 win adds 2 and the loss 1. A level score where draws do not
            // count also adds 1.
            Points += scored > conceded ? (draws ? 3 : 2) : scored == conceded ? 1 : (draws ? 0 : 1);
        }
    }
}
