using BelriBex.Core;

namespace BelriBex.Core.Tests;

public sealed class DoubleEliminationTests : IDisposable
{
    private readonly TempStore _temp = new();
    private TournamentStore Store => _temp.Store;

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Played_to_a_champion_where_every_other_team_leaves_after_its_second_loss()
    {
        // Каждый из четырёх файлов сетки, с пропусками и без.
        foreach (var count in new[] { 2, 5, 8, 11, 16, 23, 40 }) PlayToChampion(count);
    }

    private void PlayToChampion(int count)
    {
        var tournament = _temp.Create("volleyball", "double_elimination", teams: count);
        Store.BuildBracket(tournament.Id, null, null);
        // Seeded by the team count so each bracket size replays the same results on every run.
        var random = new Random(count);
        // Scores never tie, so every played match has a winner and a loser.
        _temp.PlayAll(tournament.Id, _ => random.Next(2) == 0 ? (3, 1) : (0, 3));

        var matches = Store.ListMatches(tournament.Id);
        var champion = BracketBuilder.ChampionId(matches);
        Assert.NotNull(champion);
        Assert.True(TournamentProgress.IsComplete("double_elimination", matches));
        var final = matches.Single(match => match.Stage == "final");
        Assert.Equal("Финал", final.RoundName);
        Assert.Equal(champion, final.WinnerId);

        // Ни один матч не ждёт команду, которая уже не придёт.
        Assert.DoesNotContain(matches, match => match.WinnerId == null && (match.Team1Id != null || match.Team2Id != null));
        var played = matches.Where(match => match.Score1 != null).ToList();
        // Byes carry no score. Every played match gives exactly one loss: n-2 teams lose twice and
        // the two finalists share two more, so 8 teams play 14 matches.
        Assert.Equal(2 * count - 2, played.Count);
        var losses = played.Select(match => match.WinnerId == match.Team1Id ? match.Team2Id! : match.Team1Id!)
            .GroupBy(id => id).ToDictionary(group => group.Key, group => group.Count());
        // The runner-up is left out of the two-loss check because it may have lost only the final.
        var runnerUp = final.WinnerId == final.Team1Id ? final.Team2Id! : final.Team1Id!;
        foreach (var team in tournament.Teams.Where(team => team.Id != champion && team.Id != runnerUp))
            Assert.Equal(2, losses[team.Id]);
        Assert.True(losses.GetValueOrDefault(champion!) <= 1);
    }

    [Fact]
    public void A_team_with_one_loss_drops_into_the_lower_bracket()
    {
        var tournament = _temp.Create("basketball", "double_elimination", teams: 6);
        Store.BuildBracket(tournament.Id, null, null);
        var first = Store.ListMatches(tournament.Id)
            .First(match => match.Stage == "winners" && match.Team1Id != null && match.Team2Id != null);
        Store.SaveScore(first.Id, 70, 65);

        var matches = Store.ListMatches(tournament.Id);
        var lower = matches.Single(match => match.Id == first.LoserToMatchId);
        Assert.Equal("losers", lower.Stage);
        Assert.Contains(first.Team2Id, new[] { lower.Team1Id, lower.Team2Id });
        Assert.Contains(matches, match => match.Id == first.WinnerToMatchId && (match.Team1Id == first.Team1Id || match.Team2Id == first.Team1Id));
        // A tie has no winner to advance and must be refused.
        Assert.Throws<ArgumentException>(() => Store.SaveScore(first.Id, 70, 70));

        // 65 teams must be refused, while 40 are accepted above.
        var many = _temp.Create("basketball", "double_elimination", teams: 65);
        Assert.Throws<ArgumentException>(() => Store.BuildBracket(many.Id, null, null));
    }
}
