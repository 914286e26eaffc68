/*
 * Checks the tournament side of TournamentStore end to end: creating, editing and deleting
 * tournaments, managing teams, building round-robin, single-elimination and group-then-playoff
 * brackets, scoring matches, parsing volleyball sets, driving the live volleyball board through
 * VolleyballBoardRules, and saving board settings and rosters. xUnit builds a new instance for
 * each test, so each test gets its own TempStore, which Dispose releases afterwards. Most tests
 * follow one order: create a tournament with teams, build its bracket, score matches directly or
 * through PlayAll, then read matches, standings or progress back. Every rejected input is expected
 * as an ArgumentException, and only the exception type is checked, never its message.
 */
using BelriBex.Core;

namespace BelriBex.Core.Tests;

public sealed class MatchSportTests : IDisposable
{
    /// <summary>
    /// One store per test instance; because xUnit constructs the class anew for each test, no
    /// tournament data carries over from one test to another.
    /// </summary>
    private readonly TempStore _temp = new();
    /// <summary>
    /// Reads through _temp on every use, so all calls within one test reach the same store.
    /// </summary>
    private TournamentStore Store => _temp.Store;

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Tournament_is_created_listed_edited_finished_and_deleted()
    {
        // A name that is blank once trimmed is refused, and "multi" is refused as a format for a
        // volleyball tournament, although the multi-discipline tests use that format with their
        // own sports.
        Assert.Throws<ArgumentException>(() => Store.Create("  ", "volleyball", "round_robin", TempStore.Day, ""));
        Assert.Throws<ArgumentException>(() => Store.Create("Кубок", "volleyball", "multi", TempStore.Day, ""));

        // Expected normalisation: the name is trimmed, a whitespace-only description becomes null,
        // a new tournament starts as "active", and its volleyball board settings default to best
        // of 5.
        var created = Store.Create(" Кубок школы ", "volleyball", "round_robin", TempStore.Day, "  ");
        Assert.Equal("Кубок школы", created.Name);
        Assert.Null(created.Description);
        Assert.Equal("active", created.Status);
        Assert.Equal(5, created.BoardSettings.BestOf);
        Assert.Equal(created.Id, Assert.Single(Store.List()).Id);

        foreach (var name in new[] { "А", "Б", "В" }) Store.AddTeam(created.Id, name);
        // The two nulls are the extra bracket arguments that only the group_playoff test fills in;
        // a round robin builds without them.
        Store.BuildBracket(created.Id, null, null);
        Assert.True(Store.HasBuiltBracket(created.Id));

        // Saving with the same format keeps the built bracket, while switching to
        // single_elimination below discards it; the three teams remain either way, as TeamCount
        // shows.
        Store.Update(created.Id, "Кубок района", TempStore.Day.AddDays(1), "Осень", "round_robin");
        Assert.True(Store.HasBuiltBracket(created.Id));
        Store.Update(created.Id, "Кубок района", TempStore.Day.AddDays(1), "Осень", "single_elimination");
        Assert.False(Store.HasBuiltBracket(created.Id));
        var edited = Store.Get(created.Id)!;
        Assert.Equal(("Кубок района", "single_elimination", "Осень", 3), (edited.Name, edited.Format, edited.Description, edited.TeamCount));

        // "archived" is an accepted status and "closed" is not.
        Store.SetStatus(created.Id, "archived");
        Assert.Equal("archived", Store.Get(created.Id)!.Status);
        Assert.Throws<ArgumentException>(() => Store.SetStatus(created.Id, "closed"));

        Store.Delete(created.Id);
        Assert.Null(Store.Get(created.Id));
        Assert.Empty(Store.List());
    }

    [Fact]
    public void Teams_are_added_renamed_removed_and_locked_by_a_bracket()
    {
        // The helper creates three teams, and both additions below must fail; the second fails
        // because the name is blank once trimmed.
        var tournament = _temp.Create("football", "round_robin", teams: 3);
        Assert.Throws<ArgumentException>(() => Store.AddTeam(tournament.Id, "команда 1"));
        Assert.Throws<ArgumentException>(() => Store.AddTeam(tournament.Id, " "));

        // Removing the first team renumbers the others, so seeds stay 1..n without a gap: seeds 1,
        // 2, 3 minus seed 1 become 1, 2.
        Store.RemoveTeam(tournament.Teams[0].Id);
        var left = Store.Get(tournament.Id)!.Teams;
        Assert.Equal(new[] { 1, 2 }, left.Select(team => team.Seed));
        // Renames take a batch of id and name pairs, and each name is trimmed before it is saved.
        Store.RenameTeams(tournament.Id, [(left[0].Id, " Гимназия ")]);
        Assert.Equal("Гимназия", Store.Get(tournament.Id)!.Teams[0].Name);
        // "X" and "x" count as the same name, so a batch that would give two teams names differing
        // only in case is refused.
        Assert.Throws<ArgumentException>(() => Store.RenameTeams(tournament.Id, [(left[0].Id, "X"), (left[1].Id, "x")]));

        Store.AddTeam(tournament.Id, "Лицей");
        // Once a bracket exists, the team list is locked: adding, removing and building again all
        // throw until ResetBracket removes the matches, after which a team can be added again.
        Store.BuildBracket(tournament.Id, null, null);
        Assert.Throws<ArgumentException>(() => Store.AddTeam(tournament.Id, "Поздняя"));
        Assert.Throws<ArgumentException>(() => Store.RemoveTeam(left[0].Id));
        Assert.Throws<ArgumentException>(() => Store.BuildBracket(tournament.Id, null, null));

        Store.ResetBracket(tournament.Id);
        Assert.Empty(Store.ListMatches(tournament.Id));
        Store.AddTeam(tournament.Id, "Поздняя");
    }

    [Fact]
    public void Round_robin_meets_every_pair_once_and_completes()
    {
        // 2 is the smallest field, 5 is odd so one team sits out each round, and 16 is the largest
        // accepted; 17 is refused further down.
        foreach (var count in new[] { 2, 5, 16 })
        {
            var tournament = _temp.Create("basketball", "round_robin", teams: count);
            Store.BuildBracket(tournament.Id, null, null);
            var matches = Store.ListMatches(tournament.Id);
            // Sorting the two ids makes A–B and B–A the same key, so the checks below catch a pair
            // scheduled twice in either order.
            var pairs = matches.Select(match => string.Join("|", new[] { match.Team1Id, match.Team2Id }.Order())).ToList();
            // Every pair must appear: for 16 teams that is 16 × 15 / 2 = 120 distinct pairs, and
            // for 5 teams it is 10. The next line allows no duplicates, so the match count equals
            // the pair count.
            Assert.Equal(count * (count - 1) / 2, pairs.Distinct().Count());
            Assert.Equal(pairs.Count, pairs.Distinct().Count());
            Assert.All(matches, match => Assert.Equal("round_robin", match.Stage));
            Assert.False(TournamentProgress.IsComplete("round_robin", matches));

            // Match 1 ends level at 50:50 and every other match ends 60:41; the round robin must
            // still count as complete despite that level result.
            _temp.PlayAll(tournament.Id, match => match.MatchNumber == 1 ? (50, 50) : (60, 41));
            Assert.True(TournamentProgress.IsComplete("round_robin", Store.ListMatches(tournament.Id)));
        }
        var seventeen = _temp.Create("basketball", "round_robin", teams: 17);
        Assert.Throws<ArgumentException>(() => Store.BuildBracket(seventeen.Id, null, null));

        // Где ничья засчитывается, она приносит больше очков, чем поражение.
        var level = _temp.Create("football", "round_robin", teams: 3);
        Store.BuildBracket(level.Id, null, null);
        var games = Store.ListMatches(level.Id);
        // Only two games get a score: 1:1 in the first and 2:0 for the home side in the second.
        // The expected 1 and 0 are the points of the first game's home team and the second game's
        // beaten away team, so the assertion relies on those being two different teams.
        Store.SaveScore(games[0].Id, 1, 1);
        Store.SaveScore(games[1].Id, 2, 0);
        var points = BracketBuilder.Standings("football", Store.Get(level.Id)!.Teams, Store.ListMatches(level.Id)).ToDictionary(row => row.TeamId, row => row.Points);
        Assert.Equal((1, 0), (points[games[0].Team1Id!], points[games[1].Team2Id!]));
    }

    [Fact]
    public void Single_elimination_passes_byes_and_places_winners_forward()
    {
        var tournament = _temp.Create("volleyball", "single_elimination", teams: 5);
        Store.BuildBracket(tournament.Id, null, null);
        var matches = Store.ListMatches(tournament.Id);
        // 5 команд в сетке на 8: посевы 1, 2, 3 проходят первый круг без игры.
        Assert.Equal(4, matches.Count);
        var seeds = tournament.Teams.ToDictionary(team => team.Seed, team => team.Id);
        var second = matches.Where(match => match.RoundNumber == 2).ToList();
        // Seed 1 waits in round 2 with an empty second slot, which the winner of 4 against 5
        // fills, while seeds 2 and 3, both given byes, meet each other directly.
        Assert.Contains(second, match => match.Team1Id == seeds[1] && match.Team2Id == null);
        Assert.Contains(second, match => match.Team1Id == seeds[2] && match.Team2Id == seeds[3]);

        var first = matches.Single(match => match.Team1Id != null && match.Team2Id != null && match.RoundNumber == 1);
        // A 1:3 score makes the away team the winner, and that team must then appear in the match
        // that WinnerToMatchId points to.
        Store.SaveScore(first.Id, 1, 3);
        var next = Store.ListMatches(tournament.Id).Single(match => match.Id == first.WinnerToMatchId);
        Assert.Contains(first.Team2Id, new[] { next.Team1Id, next.Team2Id });

        // Elimination matches refuse a draw and a half-entered score, and the final refuses any
        // score while one of its slots is still empty.
        Assert.Throws<ArgumentException>(() => Store.SaveScore(first.Id, 2, 2));
        Assert.Throws<ArgumentException>(() => Store.SaveScore(first.Id, 2, null));
        Assert.Throws<ArgumentException>(() => Store.SaveScore(Store.ListMatches(tournament.Id).Single(match => match.RoundName == "Финал").Id, 3, 0));

        // Without a score function, PlayAll plays every remaining match; the champion must then be
        // the final's winner.
        _temp.PlayAll(tournament.Id);
        var played = Store.ListMatches(tournament.Id);
        var final = played.Single(match => match.RoundName == "Финал");
        Assert.Equal(final.WinnerId, BracketBuilder.ChampionId(played));
        Assert.True(TournamentProgress.IsComplete("single_elimination", played));

        // Счёт снят — победитель уходит из следующего матча.
        Store.SaveScore(first.Id, null, null);
        // The result of the next match is cleared as well, so its WinnerId is null once the
        // earlier score is removed.
        Assert.Null(Store.ListMatches(tournament.Id).Single(match => match.Id == first.WinnerToMatchId).WinnerId);
    }

    [Fact]
    public void Group_stage_then_playoff_to_a_champion()
    {
        // With eight teams in group_playoff, building needs both extra arguments: 2, 3 is refused
        // while 2, 2 is accepted.
        var tournament = _temp.Create("football", "group_playoff", teams: 8);
        Assert.Throws<ArgumentException>(() => Store.BuildBracket(tournament.Id, null, null));
        Assert.Throws<ArgumentException>(() => Store.BuildBracket(tournament.Id, 2, 3));
        Store.BuildBracket(tournament.Id, 2, 2);
        var groups = Store.ListMatches(tournament.Id);
        // Two groups of four each play 4 × 3 / 2 = 6 matches, which gives 12 in all, in groups
        // named A and B.
        Assert.Equal(12, groups.Count);
        Assert.Equal(new[] { "A", "B" }, groups.Select(match => match.GroupName).Distinct().Order());
        // The playoff can't be built while group matches remain unplayed.
        Assert.Throws<ArgumentException>(() => Store.BuildPlayoff(tournament.Id));

        Store.SaveScore(groups[0].Id, 1, 1); // ничья в группе футбола засчитывается
        _temp.PlayAll(tournament.Id);
        // Finishing every group match doesn't complete a group_playoff tournament; the playoff
        // still has to be built and played.
        Assert.False(TournamentProgress.IsComplete("group_playoff", Store.ListMatches(tournament.Id)));

        // BuildPlayoff works only once. Two groups with two teams going through make four teams,
        // so the knockout has two semi-finals and a final: 3 matches.
        Store.BuildPlayoff(tournament.Id);
        Assert.Throws<ArgumentException>(() => Store.BuildPlayoff(tournament.Id));
        var playoff = Store.ListMatches(tournament.Id).Where(match => match.Stage == "playoff").ToList();
        Assert.Equal(3, playoff.Count);
        // Unlike the group stage, a playoff match refuses a 1:1 draw even in football.
        Assert.Throws<ArgumentException>(() => Store.SaveScore(playoff[0].Id, 1, 1));

        _temp.PlayAll(tournament.Id);
        var matches = Store.ListMatches(tournament.Id);
        Assert.True(TournamentProgress.IsComplete("group_playoff", matches));

        var groupA = matches.Where(match => match.GroupName == "A").ToList();
        // Group A's table is built only from the teams that appear in group A matches.
        var table = BracketBuilder.Standings("football", Store.Get(tournament.Id)!.Teams
            .Where(team => groupA.Any(match => match.Team1Id == team.Id || match.Team2Id == team.Id)).ToList(), groupA);
        Assert.Equal(4, table.Count);
        // Places run 1 to 4 with none shared, and the table is ordered by points.
        Assert.Equal(Enumerable.Range(1, 4), table.Select(row => row.Place));
        Assert.True(table[0].Points >= table[1].Points);
        // Every goal is scored by one group A team and conceded by another, so the two totals
        // match and the goal differences sum to zero.
        Assert.Equal(table.Sum(row => row.Scored), table.Sum(row => row.Conceded));
        Assert.Equal(0, table.Sum(row => row.Difference));
    }

    [Fact]
    public void Volleyball_sets_are_validated_and_counted()
    {
        var tournament = _temp.Create("volleyball", "round_robin", teams: 3);
        Store.BuildBracket(tournament.Id, null, null);
        var match = Store.ListMatches(tournament.Id)[0];

        // Volleyball refuses a plain level score.
        Assert.Throws<ArgumentException>(() => Store.SaveScore(match.Id, 2, 2));
        // The last argument is the number of set wins needed. 1:1 in sets has no winner, 3:0 plays
        // a set after the match was already won, and "25-20" uses the wrong separator, so all
        // three are refused.
        Assert.Throws<ArgumentException>(() => Store.SaveVolleyball(match.Id, "25:20;20:25", 2));
        Assert.Throws<ArgumentException>(() => Store.SaveVolleyball(match.Id, "25:20;25:20;25:20", 2));
        Assert.Throws<ArgumentException>(() => Store.SaveVolleyball(match.Id, "25-20", 3));

        // Spaces after the semicolons are tolerated and dropped when the string is stored. Score1
        // and Score2 hold the sets won, 2 and 1, and the side with 2 set wins is the winner.
        Store.SaveVolleyball(match.Id, "25:20; 20:25; 15:11", 2);
        var saved = Store.ListMatches(tournament.Id)[0];
        Assert.Equal((2, 1, "25:20;20:25;15:11", saved.Team1Id), (saved.Score1, saved.Score2, saved.SetsData, saved.WinnerId));

        // An empty set string clears the score, the stored sets and the winner.
        Store.SaveVolleyball(match.Id, "", 2);
        saved = Store.ListMatches(tournament.Id)[0];
        Assert.Equal((null, null, null), (saved.Score1, saved.SetsData, saved.WinnerId));
    }

    [Fact]
    public void Live_board_plays_a_match_that_is_saved_to_the_bracket()
    {
        // Two teams in single elimination give a single match, the final.
        var tournament = _temp.Create("volleyball", "single_elimination", teams: 2);
        var settings = new VolleyballBoardSettings { BestOf = 3, PointsTo = 5, DecidingTo = 3, SubsRule = 12 };
        // The settings are saved before the bracket is built and are read back from the reloaded
        // tournament below.
        Store.SaveBoardSettings(tournament.Id, settings);
        Store.BuildBracket(tournament.Id, null, null);
        tournament = Store.Get(tournament.Id)!;
        var match = Store.ListMatches(tournament.Id).Single();

        // Load builds a board state from the match's stored board JSON and its set string. After
        // ApplySettings the state has best of 3, a target of 5 and 12 home substitutions.
        var state = VolleyballBoardRules.Load(match.BoardState, match.SetsData);
        VolleyballBoardRules.ApplySettings(state, tournament.BoardSettings, true);
        Assert.Equal((3, 5, 12), (state.BestOf, state.PointsTo, state.HomeSubs));

        // Timeout counters count down from 2 per team: two timeouts leave 0, a third throws, and
        // UndoTimeout gives one back, leaving 1.
        VolleyballBoardRules.Timeout(state, 1);
        VolleyballBoardRules.Timeout(state, 1);
        Assert.Throws<ArgumentException>(() => VolleyballBoardRules.Timeout(state, 1));
        VolleyballBoardRules.UndoTimeout(state);
        Assert.Equal(1, state.HomeTimeouts);
        // A named substitution needs a lineup first. After it, "7" is on court in place of "1", so
        // bringing "7" on again for "2" is refused.
        Assert.Throws<ArgumentException>(() => VolleyballBoardRules.Substitute(state, 2, "1", "7"));
        VolleyballBoardRules.SetLineup(state, 2, ["1", "2", "3", "4", "5", "6"]);
        VolleyballBoardRules.Substitute(state, 2, "1", "7");
        Assert.Equal("7", state.AwayLineup[0]);
        Assert.Throws<ArgumentException>(() => VolleyballBoardRules.Substitute(state, 2, "2", "7"));
        // Eleven unnamed substitutions bring the total to 12, the limit, so any further
        // substitution, named or not, is refused and the lineup stays unchanged.
        for (var left = 11; left > 0; left--) VolleyballBoardRules.Substitute(state, 2);
        Assert.Throws<ArgumentException>(() => VolleyballBoardRules.Substitute(state, 2));
        Assert.Throws<ArgumentException>(() => VolleyballBoardRules.Substitute(state, 2, "7", "9"));
        Assert.Equal("7", state.AwayLineup[0]);

        // Партия до 5 с разницей в 2: 4:4 → 6:4, автоматически новая партия.
        for (var point = 0; point < 4; point++) { VolleyballBoardRules.AddPoint(state, 1); VolleyballBoardRules.AddPoint(state, 2); }
        VolleyballBoardRules.AddPoint(state, 1);
        Assert.Empty(state.Finished);
        // The fifth point at 5:4 doesn't end the set because a two-point lead is needed; 6:4 ends
        // it.
        VolleyballBoardRules.AddPoint(state, 1);
        Assert.Equal(new SetScore(6, 4), Assert.Single(state.Finished));
        // The new set restores both teams' timeouts to 2 and the away substitutions to 12.
        Assert.Equal((2, 2, 12), (state.HomeTimeouts, state.AwayTimeouts, state.AwaySubs));

        // The away side wins set two 5:0, which makes it 1:1 in sets, so the third set is the
        // deciding one and is played to DecidingTo, 3.
        for (var point = 0; point < 5; point++) VolleyballBoardRules.AddPoint(state, 2);
        Assert.True(VolleyballBoardRules.Deciding(state));
        Assert.Equal("Партия 3 · до 3", VolleyballBoardRules.SetLabel(state));
        // 3:0 reaches the target with a lead of at least two, which wins the match 2:1; after that
        // any further point is refused.
        for (var point = 0; point < 3; point++) VolleyballBoardRules.AddPoint(state, 1);
        Assert.True(VolleyballBoardRules.MatchOver(state));
        Assert.Throws<ArgumentException>(() => VolleyballBoardRules.AddPoint(state, 2));

        var sets = VolleyballBoardRules.CompletedSets(state);
        // For best of 3, WinsNeeded is 2, which the stored string "6:4;0:5;3:0" meets for the home
        // team; SaveBoard stores the JSON board state alongside it.
        Store.SaveVolleyball(match.Id, VolleyballScore.Format(sets), VolleyballBoardRules.WinsNeeded(state));
        Store.SaveBoard(match.Id, VolleyballBoardRules.ToJson(state));
        var saved = Store.ListMatches(tournament.Id).Single();
        Assert.Equal(("6:4;0:5;3:0", saved.Team1Id), (saved.SetsData, BracketBuilder.ChampionId([saved])));
        // Reloading from the stored JSON brings back the finished sets and the substituted lineup;
        // saving a board for an unknown match id throws.
        var reloaded = VolleyballBoardRules.Load(saved.BoardState, saved.SetsData);
        Assert.Equal(state.Finished, reloaded.Finished);
        Assert.Equal("7", reloaded.AwayLineup[0]);
        Assert.Throws<ArgumentException>(() => Store.SaveBoard("нет такого", null));
    }

    [Fact]
    public void Board_settings_and_rosters_are_saved_and_read_back()
    {
        var tournament = _temp.Create("volleyball", "round_robin", teams: 3);
        // A points target of 150 comes back as 25, so an out-of-range value isn't kept as given,
        // while best-of and name order are stored as sent.
        Store.SaveBoardSettings(tournament.Id, new VolleyballBoardSettings { BestOf = 3, PointsTo = 150, NameOrder = "last" });
        var board = Store.Get(tournament.Id)!.BoardSettings;
        Assert.Equal((3, 25, "last"), (board.BestOf, board.PointsTo, board.NameOrder));

        var roster = new TeamRoster
        {
            Coach = new RosterCoach { LastName = "Иванов", FirstName = "Пётр", MiddleName = "Ильич" },
            Players = [new RosterPlayer { LastName = "Смирнов", Number = "7", Captain = true }, new RosterPlayer { LastName = "Ким", Number = "12" }],
        };
        var team = tournament.Teams[0];
        Store.SaveRoster(team.Id, roster);
        var read = Store.Get(tournament.Id)!.Teams[0].Roster;
        // FullName joins the last, first and middle names with single spaces.
        Assert.Equal("Иванов Пётр Ильич", read.Coach.FullName);
        Assert.Equal(new[] { "7", "12" }, read.Players.Select(player => player.Number));
        Assert.True(read.Players[0].Captain);
        // A team with no saved roster reads back an empty player list, not null.
        Assert.Empty(Store.Get(tournament.Id)!.Teams[1].Roster.Players);

        // Four invalid rosters follow: 21 players, numbers "7" and "7 " that match once trimmed,
        // two captains, and a player with nothing filled in. Each must throw and leave the saved
        // two-player roster untouched.
        Assert.Throws<ArgumentException>(() => Store.SaveRoster(team.Id, new TeamRoster
        {
            Players = Enumerable.Range(1, 21).Select(number => new RosterPlayer { Number = number.ToString() }).ToList(),
        }));
        Assert.Throws<ArgumentException>(() => Store.SaveRoster(team.Id, new TeamRoster
        {
            Players = [new RosterPlayer { Number = "7" }, new RosterPlayer { Number = "7 " }],
        }));
        Assert.Throws<ArgumentException>(() => Store.SaveRoster(team.Id, new TeamRoster
        {
            Players = [new RosterPlayer { Number = "7", Captain = true }, new RosterPlayer { Number = "8", Captain = true }],
        }));
        Assert.Throws<ArgumentException>(() => Store.SaveRoster(team.Id, new TeamRoster { Players = [new RosterPlayer()] }));
        Assert.Equal(2, Store.Get(tournament.Id)!.Teams[0].Roster.Players.Count);

        // Saving an empty roster clears the players.
        Store.SaveRoster(team.Id, new TeamRoster());
        Assert.Empty(Store.Get(tournament.Id)!.Teams[0].Roster.Players);
    }
}
