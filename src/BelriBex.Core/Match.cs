/*
 * Mutable record of one bracket match, whose routing fields send the winner and the loser on to
 * other matches.
 */
namespace BelriBex.Core;

public sealed class Match
{
    public string Id { get; set; } = "";
    public string TournamentId { get; set; } = "";
    public string Stage { get; set; } = "";
    public string? GroupName { get; set; }
    public int RoundNumber { get; set; }
    public string RoundName { get; set; } = "";
    public int MatchNumber { get; set; }
    /// <summary>
    /// Origin1 and Origin2 default to "fixed".
    /// </summary>
    public string Origin1 { get; set; } = "fixed";
    public string Origin2 { get; set; } = "fixed";
    public string? Team1Id { get; set; }
    public string? Team2Id { get; set; }
    public int? Score1 { get; set; }
    public int? Score2 { get; set; }
    public string? WinnerId { get; set; }
    public string? SetsData { get; set; }
    public string? BoardState { get; set; }
    public string? WinnerToMatchId { get; set; } // winner of this match advances to this match
    /// <summary>
    /// Slot in WinnerToMatchId's match; only meaningful alongside that Id.
    /// </summary>
    public int? WinnerToSlot { get; set; }
    public string? LoserToMatchId { get; set; } // loser drops into this match
    public int? LoserToSlot { get; set; }
    /// <summary>
    /// Despite the name, this is not a timestamp. It is true once both scores are set and null
    /// otherwise, never false.
    /// </summary>
    public bool? CompletedAt => Score1 is not null && Score2 is not null ? true : null; // результат внесён
}
