namespace BelriBex.Core;

public sealed class Tournament
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Sport { get; init; }
    public required string Format { get; init; }
    public DateOnly Date { get; init; }
    public string? Description { get; init; }
    public required string Status { get; init; }
    public long? ServerId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public int TeamCount { get; init; }
    public int? GroupCount { get; init; }
    public int? AdvanceCount { get; init; }
    public int ParticipantCount { get; init; }
    public IReadOnlyList<Team> Teams { get; init; } = [];
    public VolleyballBoardSettings BoardSettings { get; init; } = new();
}

public sealed class Team
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Name { get; init; }
    public int Seed { get; init; }
    public TeamRoster Roster { get; init; } = new();
}

public sealed class StandingRow
{
    public required string TeamId { get; init; }
    public required string Name { get; init; }
    public int Seed { get; init; }
    public int Points { get; init; }
    public int Scored { get; init; }
    public int Conceded { get; init; }
    public int Place { get; init; }
    public int Difference => Scored - Conceded;
}
