/*
 * Decides from its matches whether a tournament has finished, using a rule for each format.
 */
namespace BelriBex.Core;

public static class TournamentProgress
{
    public static bool IsComplete(string format, IReadOnlyList<Match> matches)
    {
        if (matches.Count == 0) return false;

        if (format == "round_robin")
            return matches.All(match => match.CompletedAt != null);

        if (format == "group_playoff")
        {
            var groups = matches.Where(match => match.Stage == "group").ToList();
            if (!matches.Any(match => match.Stage == "playoff")) return false;
            // Group matches that lack a team are skipped, and the playoff must still produce a
            // champion.
            return groups.Where(match => match.Team1Id != null && match.Team2Id != null).All(match => match.CompletedAt != null)
                && BracketBuilder.ChampionId(matches) != null;
        }

        return BracketBuilder.ChampionId(matches) != null;
    }
}
