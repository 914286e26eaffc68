namespace BelriBex.Core;

/// <summary>
/// Локальное хранилище турниров в SQLite.
/// </summary>
public sealed partial class TournamentStore : IDisposable
{
    /// <summary>
    /// Order holds participant ids by seed; System is "round_robin" or "double_ab".
    /// </summary>
    private sealed record NmBracketRow(
        string Id,
        string TournamentId,
        string DisciplineId,
        string CategoryId,
        string System,
        IReadOnlyList<string> Order,
        bool Active);
}
