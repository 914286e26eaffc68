/*
 * Gives each test its own TournamentStore on a database file in a fresh temp folder. It also has
 * helpers that create a cup with numbered teams and play every ready match, and Dispose closes the
 * store and deletes the folder.
 */
using BelriBex.Core;

namespace BelriBex.Core.Tests;

/// <summary>Хранилище на временном файле, как у программы рядом с exe.</summary>
public sealed class TempStore : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "belribex-" + Guid.NewGuid().ToString("N"));

    public TempStore() => Store = new TournamentStore(Path.Combine(_directory, "belribex.db"));

    public TournamentStore Store { get; }

    public static readonly DateOnly Day = new(2026, 5, 15);

    public Tournament Create(string sport, string format, int teams = 0)
    {
        var tournament = Store.Create("Кубок школы", sport, format, Day, "");
        for (var index = 1; index <= teams; index++) Store.AddTeam(tournament.Id, "Команда " + index);
        return Store.Get(tournament.Id)!;
    }

    /// <summary>Вносит счёт каждому матчу, где обе команды известны, пока такие есть: побеждает первая.</summary>
    public void PlayAll(string tournamentId, Func<Match, (int, int)>? score = null)
    {
        // The list is read again after each save, because a result can fill a later match's slot,
        // and the default 3:1 score makes the first team win.
        while (Store.ListMatches(tournamentId).FirstOrDefault(match =>
                   match.Team1Id != null && match.Team2Id != null && match.Score1 == null) is { } next)
        {
            var (score1, score2) = score?.Invoke(next) ?? (3, 1);
            Store.SaveScore(next.Id, score1, score2);
        }
    }

    public void Dispose()
    {
        Store.Dispose();
        // Pooled connections can keep the file open, so they are cleared before the folder is
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }
}
