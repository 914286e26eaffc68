/*
 * Plain data shapes for categories, teams, participants, school draw ranges and bracket views,
 * with no behaviour of their own.
 */
namespace BelriBex.Core;

public sealed class MasCategory
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Name { get; init; }
    public int SortOrder { get; init; }
}

public sealed class MasTeam
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Name { get; init; }
}

public sealed class MasParticipant
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Fio { get; init; }
    public required string TeamId { get; init; }
    /// <summary>
    /// The draw groups schools by this name, ignoring case, rather than by TeamId.
    /// </summary>
    public required string TeamName { get; init; }
    public required string CategoryId { get; init; }
    /// <summary>
    /// Used to label preview ranges and to order categories that are missing from the category
    /// list.
    /// </summary>
    public required string CategoryName { get; init; }
    /// <summary>
    /// Null until a draw result for this participant Id is applied.
    /// </summary>
    public int? DrawNo { get; init; }
    public int? Place { get; init; }
}

public sealed class MasSchoolRange
{
    public required string Team { get; init; }
    /// <summary>
    /// The school's place taken from the draw order.
    /// </summary>
    public int Order { get; init; }
    public int Count { get; init; }
    /// <summary>
    /// From and To are inclusive, with To = From + Count - 1, and they restart at 1 in each
    /// category.
    /// </summary>
    public int From { get; init; }
    public int To { get; init; }
    /// <summary>
    /// Null when the draw ran over the whole list rather than per category.
    /// </summary>
    public string? Category { get; init; }
}

public sealed class MasBracketPerson
{
    public required string Id { get; init; }
    public int Seed { get; init; }
    public required string Fio { get; init; }
    public required string Team { get; init; }
    public int? DrawNo { get; init; }
    public int? Place { get; init; }
    public int Wins { get; init; }
}

public sealed class MasBracketView
{
    public required string Id { get; init; }
    public required string CategoryId { get; init; }
    public required string System { get; init; }
    public bool Active { get; init; }
    public bool Stale { get; init; }
    public bool Complete { get; init; }
    public required IReadOnlyList<MasBracketPerson> People { get; init; }
    public required IReadOnlyList<MasResolvedBout> Bouts { get; init; }
    public required IReadOnlyList<MasResolvedBye> Byes { get; init; }
}
