/*
 * Stores a tournament's per-category brackets and its list of disciplines in SQLite. Every public
 * method first calls RequireNm, passing true before writes and false before reads, then works
 * under the _gate lock. Each write happens in one transaction that calls Touch on the tournament
 * before committing. Bout results are rows keyed by bracket, group, round and participant pair.
 * ResolveNmStored feeds them, with the stored draw order, into MasWrestlingBracket. RefreshNm then
 * deletes rows the resolution did not use and, for an active bracket, copies the resulting places
 * into nm_participants.attempt1.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace BelriBex.Core;

public sealed partial class TournamentStore : IDisposable
{
    public void NmClearBracket(string tournamentId, string disciplineId, string categoryId)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            // The bracket is found by its tournament, discipline and category, not by its own id;
            // a missing bracket is rejected before any transaction is opened.
            var bracket = ReadNmBracket(tournamentId, disciplineId, categoryId)
                ?? throw new ArgumentException("Сетка не найдена");
            using var transaction = _connection.BeginTransaction();
            // Only an active bracket has written places into participant rows, so only then are
            // those places reset to null for every id in the stored draw order.
            if (bracket.Active)
                WriteNmPlaces(transaction, bracket.Order.ToDictionary(id => id, _ => (int?)null));
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM nm_brackets WHERE id = $id;";
            command.Parameters.AddWithValue("$id", bracket.Id);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Switches a bracket's active flag. Places are recomputed and written only when activating,
    /// and deactivating leaves attempt1 values as they are.
    /// </summary>
    public void NmSetBracketActive(string tournamentId, string disciplineId, string categoryId, bool active)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            var bracket = ReadNmBracket(tournamentId, disciplineId, categoryId)
                ?? throw new ArgumentException("Сетка не найдена");
            using var transaction = _connection.BeginTransaction();
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "UPDATE nm_brackets SET is_active = $active WHERE id = $id;";
                command.Parameters.AddWithValue("$active", active ? 1 : 0);
                command.Parameters.AddWithValue("$id", bracket.Id);
                command.ExecuteNonQuery();
            }
            // The row read above still carries the old flag, and RefreshNm writes places only when
            // Active is true. The copy with Active = true makes the freshly activated bracket
            // publish its places in this same transaction.
            if (active) RefreshNm(transaction, bracket with { Active = true });
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmSaveBout(
        string tournamentId,
        string disciplineId,
        string categoryId,
        int matchNo,
        string? winnerId,
        string? score,
        bool noShow)
    {
        RequireNm(tournamentId, true);
        // A blank or whitespace-only score is stored as NULL, and any other score is trimmed, so "
        // 3:1 " is saved as "3:1".
        score = string.IsNullOrWhiteSpace(score) ? null : score.Trim();
        lock (_gate)
        {
            var bracket = ReadNmBracket(tournamentId, disciplineId, categoryId)
                ?? throw new ArgumentException("Сетка не найдена");
            // Resolution reads stored bouts without the transaction, which has not started yet.
            // The _gate lock keeps other store calls from changing them in between.
            var resolved = ResolveNmStored(bracket, null);
            // matchNo is the bout number from the resolved bracket, not a database id. The stage,
            // group and both participants used below come from that resolved bout.
            var bout = resolved.Bouts.FirstOrDefault(item => item.No == matchNo)
                ?? throw new ArgumentException("Схватка не найдена");
            // The winner and score are checked against the resolved bout before anything is
            // written. A failure here leaves the database untouched.
            RequireBoutResult(bout, winnerId, score);
            using var transaction = _connection.BeginTransaction();
            // A bout has one stored result. Changing the score replaces the old
            // result instead of accumulating two competing rows for the same pair.
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                // The pair is matched in either order, so a row stored as (A, B) is also replaced
                // when the resolved bout now lists the participants as (B, A).
                clear.CommandText =
                    @"DELETE FROM nm_bouts
WHERE bracket_id = $bracket AND grp = $grp AND round_no = $round
  AND ((p1_id = $p1 AND p2_id = $p2) OR (p1_id = $p2 AND p2_id = $p1));";
                clear.Parameters.AddWithValue("$bracket", bracket.Id);
                clear.Parameters.AddWithValue("$grp", bout.Group);
                clear.Parameters.AddWithValue("$round", bout.Stage);
                clear.Parameters.AddWithValue("$p1", bout.P1Id);
                clear.Parameters.AddWithValue("$p2", bout.P2Id);
                clear.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"INSERT INTO nm_bouts (id, bracket_id, round_no, grp, p1_id, p2_id, winner_id, score, no_show)
VALUES ($id, $bracket, $round, $grp, $p1, $p2, $winner, $score, $noShow);";
                // Each saved result gets a fresh id, even when it replaces an earlier row for the
                // same pair. RefreshNm works with these ids through UsedBoutIds.
                command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("$bracket", bracket.Id);
                command.Parameters.AddWithValue("$round", bout.Stage);
                command.Parameters.AddWithValue("$grp", bout.Group);
                command.Parameters.AddWithValue("$p1", bout.P1Id);
                command.Parameters.AddWithValue("$p2", bout.P2Id);
                command.Parameters.AddWithValue("$winner", winnerId);
                // AddWithValue is given DBNull for a missing score so the column receives SQL
                // NULL.
                command.Parameters.AddWithValue("$score", score is null ? DBNull.Value : score);
                command.Parameters.AddWithValue("$noShow", noShow ? 1 : 0);
                command.ExecuteNonQuery();
            }
            // Re-resolving after the insert lets RefreshNm see the new row inside the open
            // transaction. It prunes rows no longer used and rewrites places if the bracket is
            // active.
            RefreshNm(transaction, bracket);
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmClearBout(string tournamentId, string disciplineId, string categoryId, int matchNo)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            var bracket = ReadNmBracket(tournamentId, disciplineId, categoryId)
                ?? throw new ArgumentException("Сетка не найдена");
            var bout = ResolveNmStored(bracket, null).Bouts
                .FirstOrDefault(item => item.No == matchNo)
                ?? throw new ArgumentException("Схватка не найдена");
            using var transaction = _connection.BeginTransaction();
            // Only a finished bout with both participants known has a stored row to match. For any
            // other bout the delete is skipped, but the bracket is still refreshed below.
            if (bout.Status == "done" && bout.P1Id is not null && bout.P2Id is not null)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    @"DELETE FROM nm_bouts
WHERE bracket_id = $bracket AND grp = $grp AND round_no = $round
  AND ((p1_id = $p1 AND p2_id = $p2) OR (p1_id = $p2 AND p2_id = $p1));";
                command.Parameters.AddWithValue("$bracket", bracket.Id);
                command.Parameters.AddWithValue("$grp", bout.Group);
                command.Parameters.AddWithValue("$round", bout.Stage);
                command.Parameters.AddWithValue("$p1", bout.P1Id);
                command.Parameters.AddWithValue("$p2", bout.P2Id);
                command.ExecuteNonQuery();
            }
            // After the delete, every stored row that the new resolution does not list in
            // UsedBoutIds is also removed.
            RefreshNm(transaction, bracket);
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    private string ReadNmBoutSystem(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT bout_system FROM tournaments WHERE id = $id;";
        command.Parameters.AddWithValue("$id", tournamentId);
        // Anything other than the exact text "round_robin", including a missing tournament row or
        // a NULL column, is reported as "double_ab".
        return command.ExecuteScalar() is string value && value == "round_robin"
            ? "round_robin"
            : "double_ab";
    }

    private List<NmParticipant> NmCategoryOrder(string tournamentId, string disciplineId, string categoryId)
    {
        // Participants of one discipline and category, ordered by draw number, then by name with
        // NmRussian.Compare, then by id. Those without a draw number sort last through
        // int.MaxValue. The ordinal id tie-break makes the order repeatable when draw numbers and
        // names are equal.
        return ReadNmParticipants(tournamentId)
            .Where(person => person.DisciplineId == disciplineId && person.CategoryId == categoryId)
            .OrderBy(person => person.DrawNo ?? int.MaxValue)
            .ThenBy(person => person.Fio, Comparer<string>.Create((left, right) => NmRussian.Compare(left, right)))
            .ThenBy(person => person.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns null when the category has no bracket. If several rows matched, only the first one
    /// read would be used.
    /// </summary>
    private NmBracketRow? ReadNmBracket(string tournamentId, string disciplineId, string categoryId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            @"SELECT id, tournament_id, discipline_id, category_id, bracket_system, order_json, is_active
FROM nm_brackets
WHERE tournament_id = $tournament AND discipline_id = $discipline AND category_id = $category;";
        command.Parameters.AddWithValue("$tournament", tournamentId);
        command.Parameters.AddWithValue("$discipline", disciplineId);
        command.Parameters.AddWithValue("$category", categoryId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // order_json holds the participant ids in seed order. A JSON null becomes an empty list
        // rather than a null reference.
        var order = JsonSerializer.Deserialize<List<string>>(reader.GetString(5)) ?? [];
        return new NmBracketRow(
            reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.GetString(4) == "round_robin"
                ? "round_robin"
                : "double_ab",
            order, reader.GetInt32(6) == 1);
    }

    /// <summary>
    /// The optional transaction lets callers inside a write see rows they have just inserted or
    /// deleted but not yet committed. Passing null reads outside any transaction.
    /// </summary>
    private List<MasStoredBout> ReadNmBouts(string bracketId, SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"SELECT id, grp, round_no, p1_id, p2_id, winner_id, score, no_show
FROM nm_bouts
WHERE bracket_id = $id;";
        command.Parameters.AddWithValue("$id", bracketId);
        using var reader = command.ExecuteReader();
        var result = new List<MasStoredBout>();
        while (reader.Read())
        {
            result.Add(new MasStoredBout
            {
                Id = reader.GetString(0),
                Group = reader.GetString(1),
                Stage = reader.GetInt32(2),
                P1Id = reader.GetString(3),
                P2Id = reader.GetString(4),
                WinnerId = reader.GetString(5),
                Score = reader.IsDBNull(6) ? null : reader.GetString(6),
                NoShow = reader.GetInt32(7) == 1
            });
        }
        return result;
    }

    /// <summary>
    /// Builds the empty bracket layout for the stored system and participant count. Resolve then
    /// plays the stored results over it, using bracket.Order for seeding.
    /// </summary>
    private MasResolved ResolveNmStored(NmBracketRow bracket, SqliteTransaction? transaction)
    {
        return MasWrestlingBracket.Resolve(
            MasWrestlingBracket.Build(bracket.System, bracket.Order.Count),
            bracket.Order,
            ReadNmBouts(bracket.Id, transaction));
    }

    private MasBracketView ProjectNmBracket(NmBracketRow bracket)
    {
        var resolved = ResolveNmStored(bracket, null);
        // Participants are looked up by discipline only, not by category, so someone who has since
        // moved to another category still shows their name and team in this bracket.
        var participants = ReadNmParticipants(bracket.TournamentId)
            .Where(person => person.DisciplineId == bracket.DisciplineId)
            .ToDictionary(person => person.Id);
        // Both lists are sorted by ordinal id, so the check compares who is in the bracket and
        // ignores seeding. Stored [b, a] against current [a, b] is not stale, but current [a, b,
        // c] is.
        var currentOrder = NmCategoryOrder(bracket.TournamentId, bracket.DisciplineId, bracket.CategoryId)
            .Select(person => person.Id)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        var orderedById = bracket.Order.OrderBy(id => id, StringComparer.Ordinal).ToList();
        var stale = !currentOrder.SequenceEqual(orderedById);
        var people = new List<MasBracketPerson>();
        for (var index = 0; index < bracket.Order.Count; index++)
        {
            var id = bracket.Order[index];
            // An id that is no longer in the discipline keeps its seat and seed but shows a
            // placeholder name and an empty team.
            participants.TryGetValue(id, out var person);
            people.Add(new MasBracketPerson
            {
                Id = id,
                Seed = index + 1,
                Fio = person?.Fio ?? "Участник удалён",
                Team = person?.TeamName ?? "",
                DrawNo = person?.DrawNo,
                Place = resolved.Places.TryGetValue(id, out var place) ? place : null,
                Wins = resolved.Wins.GetValueOrDefault(id)
            });
        }
        return new MasBracketView
        {
            Id = bracket.Id,
            CategoryId = bracket.CategoryId,
            System = bracket.System,
            Active = bracket.Active,
            Stale = stale,
            Complete = resolved.Complete,
            People = people,
            Bouts = resolved.Bouts,
            Byes = resolved.Byes
        };
    }

    /// <summary>
    /// Must run inside the caller's transaction after any change to the bout rows. It keeps only
    /// the rows the resolver consumed and, for an active bracket, syncs places into participant
    /// rows.
    /// </summary>
    private void RefreshNm(SqliteTransaction transaction, NmBracketRow bracket)
    {
        var resolved = ResolveNmStored(bracket, transaction);
        // With no used ids, a single plain delete removes all of the bracket's rows instead of
        // building an empty placeholder list.
        if (resolved.UsedBoutIds.Count == 0)
        {
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM nm_bouts WHERE bracket_id = $id;";
            delete.Parameters.AddWithValue("$id", bracket.Id);
            delete.ExecuteNonQuery();
        }
        else
        {
            // One named parameter per used id, so three used ids give "$k0, $k1, $k2" in the NOT
            // IN list and the ids never enter the SQL text.
            var placeholders = string.Join(", ", resolved.UsedBoutIds.Select((_, index) => "$k" + index));
            using var prune = _connection.CreateCommand();
            prune.Transaction = transaction;
            prune.CommandText = "DELETE FROM nm_bouts WHERE bracket_id = $id AND id NOT IN (" + placeholders + ");";
            prune.Parameters.AddWithValue("$id", bracket.Id);
            for (var index = 0; index < resolved.UsedBoutIds.Count; index++)
                prune.Parameters.AddWithValue("$k" + index, resolved.UsedBoutIds[index]);
            prune.ExecuteNonQuery();
        }
        if (bracket.Active)
        {
            // Every id in the draw order gets an entry, and ids without a resolved place map to
            // null. Places that no longer apply are therefore cleared, not left over from an
            // earlier result.
            var placesByParticipant = bracket.Order.ToDictionary(
                id => id,
                id => resolved.Places.TryGetValue(id, out var place) ? (int?)place : null);
            WriteNmPlaces(transaction, placesByParticipant);
        }
    }

    /// <summary>
    /// The place is stored as invariant-culture text in the attempt1 column, and null clears it.
    /// One UPDATE runs per participant, and an id with no participant row updates nothing.
    /// </summary>
    private void WriteNmPlaces(
        SqliteTransaction transaction,
        IReadOnlyDictionary<string, int?> places)
    {
        foreach (var pair in places)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE nm_participants SET attempt1 = $place WHERE id = $id;";
            command.Parameters.AddWithValue(
                "$place",
                pair.Value.HasValue
                    ? pair.Value.Value.ToString(CultureInfo.InvariantCulture)
                    : DBNull.Value);
            command.Parameters.AddWithValue("$id", pair.Key);
            command.ExecuteNonQuery();
        }
    }


    public IReadOnlyList<NmDiscipline> NmDisciplines(string tournamentId)
    {
        RequireNm(tournamentId, false);
        lock (_gate)
            return ReadNmDisciplines(tournamentId);
    }


    public NmDiscipline NmAddDiscipline(
        string tournamentId,
        string name,
        string scoreMode,
        int attemptsCount)
    {
        RequireNm(tournamentId, true);
        name = RequireShortName(name, "Название вида обязательно");
        if (!NationalMultiScoring.IsScoreMode(scoreMode)) throw new ArgumentException("Неверный способ подсчёта");
        attemptsCount = NormalizeAttempts(scoreMode, attemptsCount);
        lock (_gate)
        {
            // Names are compared with the current culture ignoring case. Adding a name that
            // already exists returns the existing discipline unchanged, with no write and no
            // Touch.
            var existing = ReadNmDisciplines(tournamentId).FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null) return existing;
            using var command = _connection.CreateCommand();
            // The new discipline goes after the highest current sort_order, so the first
            // discipline of a tournament gets 1 and one added after 1, 2, 5 gets 6.
            command.CommandText = "SELECT COALESCE(MAX(sort_order), 0) FROM nm_disciplines WHERE tournament_id = $id;";
            command.Parameters.AddWithValue("$id", tournamentId);
            var sort = Convert.ToInt32(command.ExecuteScalar()) + 1;
            var id = Guid.NewGuid().ToString("N");
            using var transaction = _connection.BeginTransaction();
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                @"INSERT INTO nm_disciplines (id, tournament_id, name, score_mode, attempts_count, sort_order)
VALUES ($id, $tournament, $name, $mode, $attempts, $sort);";
            insert.Parameters.AddWithValue("$id", id);
            insert.Parameters.AddWithValue("$tournament", tournamentId);
            insert.Parameters.AddWithValue("$name", name);
            insert.Parameters.AddWithValue("$mode", scoreMode);
            insert.Parameters.AddWithValue("$attempts", attemptsCount);
            insert.Parameters.AddWithValue("$sort", sort);
            insert.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
            // The returned object is built from the validated and normalized inputs, not read back
            // from the database.
            return new NmDiscipline
            {
                Id = id, TournamentId = tournamentId, Name = name,
                ScoreMode = scoreMode, AttemptsCount = attemptsCount, SortOrder = sort
            };
        }
    }

    public void NmUpdateDiscipline(
        string tournamentId,
        string disciplineId,
        string name,
        string scoreMode,
        int attemptsCount)
    {
        RequireNm(tournamentId, true);
        name = RequireShortName(name, "Название вида обязательно");
        if (!NationalMultiScoring.IsScoreMode(scoreMode)) throw new ArgumentException("Неверный способ подсчёта");
        attemptsCount = NormalizeAttempts(scoreMode, attemptsCount);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                @"UPDATE nm_disciplines
SET name = $name, score_mode = $mode, attempts_count = $attempts
WHERE id = $id AND tournament_id = $tournament;";
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$mode", scoreMode);
            command.Parameters.AddWithValue("$attempts", attemptsCount);
            command.Parameters.AddWithValue("$id", disciplineId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            // No matching row in this tournament throws before Touch or Commit. Disposing the
            // uncommitted transaction then rolls it back.
            if (command.ExecuteNonQuery() == 0) throw new ArgumentException("Вид не найден");
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmRemoveDiscipline(string tournamentId, string disciplineId)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            // Brackets, category links and participants of the discipline are deleted before the
            // discipline itself, all in one transaction. An unknown id deletes nothing and raises
            // no error.
            using var transaction = _connection.BeginTransaction();
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM nm_brackets WHERE tournament_id = $tournament AND discipline_id = $id;";
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.Parameters.AddWithValue("$id", disciplineId);
                command.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM nm_category_disciplines WHERE tournament_id = $tournament AND discipline_id = $id;";
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.Parameters.AddWithValue("$id", disciplineId);
                command.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM nm_participants WHERE tournament_id = $tournament AND discipline_id = $id;";
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.Parameters.AddWithValue("$id", disciplineId);
                command.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM nm_disciplines WHERE id = $id AND tournament_id = $tournament;";
                command.Parameters.AddWithValue("$id", disciplineId);
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.ExecuteNonQuery();
            }
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmReorderDisciplines(string tournamentId, IReadOnlyList<string> orderedIds)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // Each id gets its 1-based position as sort_order. Ids from another tournament or
            // unknown ids match no row, and disciplines left out of the list keep their old
            // sort_order.
            for (var index = 0; index < orderedIds.Count; index++)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    @"UPDATE nm_disciplines
SET sort_order = $sort
WHERE id = $id AND tournament_id = $tournament;";
                command.Parameters.AddWithValue("$sort", index + 1);
                command.Parameters.AddWithValue("$id", orderedIds[index]);
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.ExecuteNonQuery();
            }
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmMoveDiscipline(string tournamentId, string disciplineId, int delta)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            var disciplines = ReadNmDisciplines(tournamentId);
            var index = disciplines.FindIndex(item => item.Id == disciplineId);
            if (index < 0) throw new ArgumentException("Вид не найден");
            // delta is an offset, and the discipline swaps places with whichever one sits at the
            // target index. In [A, B, C], moving C by -1 gives [A, C, B], and moving A by 2 gives
            // [C, B, A]. A target outside the list is a silent no-op.
            var target = index + delta;
            if (target < 0 || target >= disciplines.Count) return;
            (disciplines[index], disciplines[target]) = (disciplines[target], disciplines[index]);
            using var transaction = _connection.BeginTransaction();
            // After the swap, every discipline is renumbered 1..n in list order, which also closes
            // any gaps left in sort_order. For [A, C, B] that writes A=1, C=2, B=3.
            for (var position = 0; position < disciplines.Count; position++)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "UPDATE nm_disciplines SET sort_order = $sort WHERE id = $id AND tournament_id = $tournament;";
                command.Parameters.AddWithValue("$sort", position + 1);
                command.Parameters.AddWithValue("$id", disciplines[position].Id);
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.ExecuteNonQuery();
            }
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public IReadOnlyList<string> NmCategoryDisciplineIds(string tournamentId, string categoryId)
    {
        RequireNm(tournamentId, false);
        lock (_gate)
            return ReadCategoryDisciplineIds(tournamentId, categoryId);
    }

}
