/*
 * Creates the SQLite schema for the mas-wrestling tables and supplies the row readers, validators
 * and bracket bookkeeping that the other parts of TournamentStore call on, plus public Nm methods
 * that work on brackets kept in the nm_ tables. A bracket row stores its seeded participant ids as
 * a JSON list. Its stored bouts are read and passed, together with a layout built from the system
 * and the seed count, to MasWrestlingBracket.Resolve. The resulting places, wins and used bout ids
 * feed both the read-only view (ProjectBracket) and the write-back (Refresh). The private helpers
 * take no lock of their own, while the public methods shown here hold _gate around all database
 * access.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BelriBex.Core;

public sealed partial class TournamentStore : IDisposable
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this on each start is harmless. The ON DELETE
    /// CASCADE clauses only take effect when the SQLite connection has foreign-key enforcement
    /// turned on. UNIQUE (tournament_id, category_id) limits each category to at most one bracket,
    /// and ReadBracket relies on that when it reads a single row.
    /// </summary>
    private void EnsureMasTables()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS mw_teams (
                id TEXT PRIMARY KEY,
                tournament_id TEXT NOT NULL,
                name TEXT NOT NULL,
                FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS mw_categories (
                id TEXT PRIMARY KEY,
                tournament_id TEXT NOT NULL,
                name TEXT NOT NULL,
                sort_order INTEGER NOT NULL,
                FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS mw_participants (
                id TEXT PRIMARY KEY,
                tournament_id TEXT NOT NULL,
                fio TEXT NOT NULL,
                team_id TEXT NOT NULL,
                category_id TEXT NOT NULL,
                draw_no INTEGER NULL,
                place INTEGER NULL,
                FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE,
                FOREIGN KEY (team_id) REFERENCES mw_teams(id) ON DELETE CASCADE,
                FOREIGN KEY (category_id) REFERENCES mw_categories(id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS mw_brackets (
                id TEXT PRIMARY KEY,
                tournament_id TEXT NOT NULL,
                category_id TEXT NOT NULL,
                bracket_system TEXT NOT NULL,
                order_json TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE,
                FOREIGN KEY (category_id) REFERENCES mw_categories(id) ON DELETE CASCADE,
                UNIQUE (tournament_id, category_id)
            );
            CREATE TABLE IF NOT EXISTS mw_bouts (
                id TEXT PRIMARY KEY,
                bracket_id TEXT NOT NULL,
                round_no INTEGER NOT NULL,
                grp TEXT NOT NULL,
                p1_id TEXT NOT NULL,
                p2_id TEXT NOT NULL,
                winner_id TEXT NOT NULL,
                score TEXT NULL,
                no_show INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (bracket_id) REFERENCES mw_brackets(id) ON DELETE CASCADE
            );
            """;
        // Microsoft.Data.Sqlite runs every statement in a multi-statement CommandText, so this
        // single call creates all five tables.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws in three cases: the tournament is missing, its sport is not exactly "mas_wrestling",
    /// or mayBeLocked is true and the status is "archived". Otherwise it returns the loaded
    /// tournament, so callers do not need to load it again.
    /// </summary>
    private Tournament RequireMas(string tournamentId, bool mayBeLocked)
    {
        var tournament = Get(tournamentId)
            ?? throw new ArgumentException("Турнир не найден");
        if (tournament.Sport != "mas_wrestling")
        {
            throw new ArgumentException("Это не мас-рестлинг");
        }
        if (mayBeLocked && tournament.Status == "archived")
        {
            throw new ArgumentException("Соревнование завершено: изменения запрещены");
        }
        return tournament;
    }

    private string ReadDrawScope(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT draw_scope FROM tournaments WHERE id = $id;";
        command.Parameters.AddWithValue("$id", tournamentId);
        // A missing row gives null and a NULL column gives DBNull. Neither matches the string
        // pattern, so both cases, and any unknown value, fall back to "unified".
        return command.ExecuteScalar() is "per_category" ? "per_category" : "unified";
    }

    /// <summary>
    /// Sorts by sort_order first and uses name to break ties, so two categories with the same
    /// sort_order come out alphabetically.
    /// </summary>
    private List<MasCategory> ReadCategories(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT id, tournament_id, name, sort_order
            FROM mw_categories
            WHERE tournament_id = $id
            ORDER BY sort_order, name;
            """;
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var categories = new List<MasCategory>();
        while (reader.Read())
        {
            categories.Add(new MasCategory
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Name = reader.GetString(2),
                SortOrder = reader.GetInt32(3),
            });
        }
        return categories;
    }

    private List<MasTeam> ReadTeamsMas(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT id, tournament_id, name
            FROM mw_teams
            WHERE tournament_id = $id
            ORDER BY name;
            """;
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var teams = new List<MasTeam>();
        while (reader.Read())
        {
            teams.Add(new MasTeam
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Name = reader.GetString(2),
            });
        }
        return teams;
    }

    private List<MasParticipant> ReadParticipants(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        // The inner joins drop any participant whose team or category row is missing. The column
        // order must match the indexes used in ReadParticipantRow.
        command.CommandText = """
            SELECT p.id, p.tournament_id, p.fio, p.team_id, t.name, p.category_id, c.name, p.draw_no, p.place
            FROM mw_participants p
            JOIN mw_teams t ON t.id = p.team_id
            JOIN mw_categories c ON c.id = p.category_id
            WHERE p.tournament_id = $id
            ORDER BY c.sort_order, p.fio;
            """;
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var participants = new List<MasParticipant>();
        while (reader.Read())
        {
            participants.Add(ReadParticipantRow(reader));
        }
        return participants;
    }

    /// <summary>
    /// Returns null both when the id is unknown and when the participant's team or category row is
    /// gone, because of the inner joins.
    /// </summary>
    private MasParticipant? ReadParticipant(string participantId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT p.id, p.tournament_id, p.fio, p.team_id, t.name, p.category_id, c.name, p.draw_no, p.place
            FROM mw_participants p
            JOIN mw_teams t ON t.id = p.team_id
            JOIN mw_categories c ON c.id = p.category_id
            WHERE p.id = $id;
            """;
        command.Parameters.AddWithValue("$id", participantId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadParticipantRow(reader) : null;
    }

    /// <summary>
    /// Maps by column position, so both participant SELECTs must keep this exact nine-column order.
    /// draw_no and place may be NULL and become null ints.
    /// </summary>
    private static MasParticipant ReadParticipantRow(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0),
        TournamentId = reader.GetString(1),
        Fio = reader.GetString(2),
        TeamId = reader.GetString(3),
        TeamName = reader.GetString(4),
        CategoryId = reader.GetString(5),
        CategoryName = reader.GetString(6),
        DrawNo = reader.IsDBNull(7) ? null : reader.GetInt32(7),
        Place = reader.IsDBNull(8) ? null : reader.GetInt32(8),
    };

    /// <summary>
    /// The tournament filter means a team id that exists only in another tournament still counts as
    /// not found.
    /// </summary>
    private void EnsureTeam(string tournamentId, string teamId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM mw_teams WHERE id = $id AND tournament_id = $tournament;";
        command.Parameters.AddWithValue("$id", teamId);
        command.Parameters.AddWithValue("$tournament", tournamentId);
        if (Convert.ToInt32(command.ExecuteScalar()) == 0)
        {
            throw new ArgumentException("Команда не найдена");
        }
    }

    private void EnsureCategory(string tournamentId, string categoryId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM mw_categories WHERE id = $id AND tournament_id = $tournament;";
        command.Parameters.AddWithValue("$id", categoryId);
        command.Parameters.AddWithValue("$tournament", tournamentId);
        if (Convert.ToInt32(command.ExecuteScalar()) == 0)
        {
            throw new ArgumentException("Категория не найдена");
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction. A new participant always starts with no draw number
    /// and no place.
    /// </summary>
    private void InsertParticipant(
        SqliteTransaction transaction,
        string id,
        string tournamentId,
        string fio,
        string teamId,
        string categoryId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO mw_participants (id, tournament_id, fio, team_id, category_id, draw_no, place)
            VALUES ($id, $tournament, $fio, $team, $category, NULL, NULL);
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$tournament", tournamentId);
        command.Parameters.AddWithValue("$fio", fio);
        command.Parameters.AddWithValue("$team", teamId);
        command.Parameters.AddWithValue("$category", categoryId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Filters in memory to one category. Undrawn people sort last through int.MaxValue, ties on
    /// draw number fall back to MasRussian.Compare on the name, and ordinal id settles anything
    /// left, so the order is deterministic. Example: draw numbers 2, null, 1 give the order 1, 2,
    /// then the undrawn person.
    /// </summary>
    private List<MasParticipant> CategoryOrder(string tournamentId, string categoryId) =>
        ReadParticipants(tournamentId)
            .Where(person => person.CategoryId == categoryId)
            .OrderBy(person => person.DrawNo ?? int.MaxValue)
            .ThenBy(person => person.Fio, Comparer<string>.Create(
                (left, right) => MasRussian.Compare(left, right)))
            .ThenBy(person => person.Id, StringComparer.Ordinal)
            .ToList();

    private MasBracketRow? ReadBracket(string tournamentId, string categoryId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT id, tournament_id, category_id, bracket_system, order_json, is_active
            FROM mw_brackets
            WHERE tournament_id = $tournament AND category_id = $category;
            """;
        command.Parameters.AddWithValue("$tournament", tournamentId);
        command.Parameters.AddWithValue("$category", categoryId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        // A JSON literal null deserializes to null and becomes an empty list. Malformed JSON makes
        // the deserializer throw.
        var order = JsonSerializer.Deserialize<List<string>>(reader.GetString(4)) ?? [];
        return new MasBracketRow(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3) == "round_robin"
                ? "round_robin"
                : "double_ab",
            order,
            reader.GetInt32(5) == 1);
    }

    /// <summary>
    /// The transaction may be null for reads outside a write, as ProjectBracket does. round_no is
    /// exposed as Stage.
    /// </summary>
    private List<MasStoredBout> ReadBouts(string bracketId, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT id, grp, round_no, p1_id, p2_id, winner_id, score, no_show
            FROM mw_bouts
            WHERE bracket_id = $id;
            """;
        command.Parameters.AddWithValue("$id", bracketId);
        using var reader = command.ExecuteReader();
        var bouts = new List<MasStoredBout>();
        while (reader.Read())
        {
            bouts.Add(new MasStoredBout
            {
                Id = reader.GetString(0),
                Group = reader.GetString(1),
                Stage = reader.GetInt32(2),
                P1Id = reader.GetString(3),
                P2Id = reader.GetString(4),
                WinnerId = reader.GetString(5),
                Score = reader.IsDBNull(6) ? null : reader.GetString(6),
                NoShow = reader.GetInt32(7) == 1,
            });
        }
        return bouts;
    }

    /// <summary>
    /// Builds the empty layout from the system and the seed count, then lets Resolve apply the
    /// stored bouts to the seeded order.
    /// </summary>
    private MasResolved ResolveStored(MasBracketRow bracket, SqliteTransaction transaction) =>
        MasWrestlingBracket.Resolve(
            MasWrestlingBracket.Build(bracket.System, bracket.Order.Count),
            bracket.Order,
            ReadBouts(bracket.Id, transaction));

    /// <summary>
    /// Produces a read-only view and writes nothing, so places shown here can differ from the
    /// places saved on participants until Refresh runs.
    /// </summary>
    private MasBracketView ProjectBracket(MasBracketRow bracket)
    {
        var resolved = ResolveStored(bracket, transaction: null);
        var participants = ReadParticipants(bracket.TournamentId)
            .ToDictionary(person => person.Id);
        // Жребий мог измениться после построения — показываем факт рассинхрона.
        var currentIds = CategoryOrder(bracket.TournamentId, bracket.CategoryId)
            .Select(person => person.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
        var packedIds = bracket.Order.OrderBy(id => id, StringComparer.Ordinal).ToList();
        var people = new List<MasBracketPerson>();
        for (var index = 0; index < bracket.Order.Count; index++)
        {
            var id = bracket.Order[index];
            // A seeded id whose participant row is gone still keeps its seat, showing the
            // "deleted" placeholder name and an empty team.
            participants.TryGetValue(id, out var person);
            // Seed is the 1-based position in the stored order. Place stays null until Resolve
            // assigns one, and Wins defaults to 0.
            people.Add(new MasBracketPerson
            {
                Id = id,
                Seed = index + 1,
                Fio = person?.Fio ?? "Участник удалён",
                Team = person?.TeamName ?? "",
                DrawNo = person?.DrawNo,
                Place = resolved.Places.TryGetValue(id, out var place) ? place : null,
                Wins = resolved.Wins.GetValueOrDefault(id),
            });
        }
        return new MasBracketView
        {
            Id = bracket.Id,
            CategoryId = bracket.CategoryId,
            System = bracket.System,
            Active = bracket.Active,
            Stale = !currentIds.SequenceEqual(packedIds),
            Complete = resolved.Complete,
            People = people,
            Bouts = resolved.Bouts,
            Byes = resolved.Byes,
        };
    }

    /// <summary>
    /// Drops stored bouts that Resolve did not use, because they no longer fit the bracket, and
    /// then syncs participant places for an active bracket. The caller owns the transaction and
    /// must commit it.
    /// </summary>
    private void Refresh(SqliteTransaction transaction, MasBracketRow bracket)
    {
        var resolved = ResolveStored(bracket, transaction);
        // With no used ids there is nothing to keep, so every bout of the bracket is deleted
        // without building an id list.
        if (resolved.UsedBoutIds.Count == 0)
        {
            using var clear = _connection.CreateCommand();
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM mw_bouts WHERE bracket_id = $id;";
            clear.Parameters.AddWithValue("$id", bracket.Id);
            clear.ExecuteNonQuery();
        }
        else
        {
            // Generates one named parameter per kept id. Example: three used ids give "$k0, $k1,
            // $k2", and each is bound to its id below.
            var placeholders = string.Join(", ",
                resolved.UsedBoutIds.Select((_, index) => $"$k{index}"));
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM mw_bouts WHERE bracket_id = $id AND id NOT IN ("
                                  + placeholders + ");";
            command.Parameters.AddWithValue("$id", bracket.Id);
            for (var index = 0; index < resolved.UsedBoutIds.Count; index++)
            {
                command.Parameters.AddWithValue("$k" + index, resolved.UsedBoutIds[index]);
            }
            command.ExecuteNonQuery();
        }

        if (bracket.Active)
        {
            // Includes every seeded id, with null for those that have no place yet, so places left
            // over from earlier results are cleared rather than kept.
            var outcome = bracket.Order.ToDictionary(
                id => id,
                id => (int?)(resolved.Places.TryGetValue(id, out var place) ? place : null));
            WritePlaces(transaction, bracket.Order, outcome);
        }
    }

    private void WritePlaces(
        SqliteTransaction transaction,
        IReadOnlyList<string> ids,
        IReadOnlyDictionary<string, int?> places)
    {
        // Runs one UPDATE per id inside the caller's transaction. Ids that are not in places get
        // null.
        foreach (var id in ids)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE mw_participants SET place = $place WHERE id = $id;";
            // A null place is converted to DBNull so that the column is set to SQL NULL.
            command.Parameters.AddWithValue("$place", (object?)places.GetValueOrDefault(id) ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    private static string RequireShortName(string name, string message)
    {
        // Only leading and trailing whitespace is removed. The 255 limit counts UTF-16 characters
        // after trimming.
        var trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentException(message);
        if (trimmed.Length > 255) throw new ArgumentException("Название длиннее 255 символов");
        return trimmed;
    }

    private static string RequireFio(string fio)
    {
        // Splitting with an empty separator array splits on any whitespace, and RemoveEmptyEntries
        // drops the gaps, so internal runs collapse to single spaces. Example: "  A   B " becomes
        // "A B".
        var trimmed = string.Join(' ', fio.Trim().Split(
            Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        if (trimmed.Length == 0) throw new ArgumentException("ФИО обязательно");
        if (trimmed.Length > 255) throw new ArgumentException("ФИО длиннее 255 символов");
        return trimmed;
    }

    public string NmBoutSystem(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate)
        {
            return ReadNmBoutSystem(tournamentId);
        }
    }

    public void NmSetBoutSystem(string tournamentId, string system)
    {
        // Validation happens before the lock, so an unknown system is rejected without touching
        // the database. Only the two literal values are accepted.
        RequireNm(tournamentId, writing: true);
        if (system != "double_ab" && system != "round_robin")
        {
            throw new ArgumentException("Неверный формат схваток");
        }
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                "UPDATE tournaments SET bout_system = $system, updated_at = $updated WHERE id = $id;";
            command.Parameters.AddWithValue("$system", system);
            // The timestamp is stored as a UTC round-trip ("O") string.
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", tournamentId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Despite being a getter, this can write. For an active bracket in a tournament that is not
    /// archived, it compares the resolved places with the places saved on participants and rewrites
    /// them when they differ.
    /// </summary>
    public MasBracketView? NmBracket(string tournamentId, string disciplineId, string categoryId)
    {
        var tournament = RequireNm(tournamentId);
        lock (_gate)
        {
            var bracket = ReadNmBracket(tournamentId, disciplineId, categoryId);
            if (bracket is null) return null;
            // Чтение сверяет схватки с протоколом. В архиве — только чтение.
            if (bracket.Active && tournament.Status != "archived")
            {
                var resolved = ResolveNmStored(bracket, transaction: null);
                var stored = ReadNmParticipants(tournamentId)
                    .Where(person => person.DisciplineId == disciplineId
                        && person.CategoryId == categoryId)
                    .ToDictionary(person => person.Id);
                // A seeded id with no matching participant row compares as null. So a resolved
                // place for a deleted participant also counts as drift.
                var drifted = bracket.Order.Any(id =>
                    (resolved.Places.TryGetValue(id, out var place) ? place : null)
                    != (stored.TryGetValue(id, out var person)
                        ? NationalMultiScoring.EnteredPlace(person.Attempt1)
                        : null));
                if (drifted)
                {
                    var outcome = bracket.Order.ToDictionary(
                        id => id,
                        id => (int?)(resolved.Places.TryGetValue(id, out var place) ? place : null));
                    // Writes the places for the whole seed list outside any transaction, and only
                    // when at least one place differs.
                    WriteNmPlaces(null, outcome);
                }
            }
            return ProjectNmBracket(bracket);
        }
    }

    /// <summary>
    /// Records a new bracket or rebuilds an existing one from the current category order. Bout
    /// system and seeding are fixed at build time and are not updated when those settings change
    /// later.
    /// </summary>
    public void NmBuildBracket(string tournamentId, string disciplineId, string categoryId, bool rebuild)
    {
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            // Every validation read here runs before the transaction starts, so a rejected request
            // leaves the database unchanged.
            var discipline = ReadNmDisciplines(tournamentId)
                .FirstOrDefault(item => item.Id == disciplineId)
                ?? throw new ArgumentException("Вид не найден");
            if (discipline.ScoreMode != "place")
            {
                throw new ArgumentException("Сетка схваток доступна только для видов с результатом «место»");
            }
            var order = NmCategoryOrder(tournamentId, disciplineId, categoryId);
            // Zero or one participant in the category is rejected, because a bracket needs at
            // least one pairing.
            if (order.Count < 2) throw new ArgumentException("Для сетки нужно минимум 2 участника в категории");
            var existing = ReadNmBracket(tournamentId, disciplineId, categoryId);
            // An existing bracket is replaced only when rebuild is true. Otherwise the call fails
            // instead of silently discarding its bouts.
            if (existing is not null && !rebuild)
            {
                throw new ArgumentException("Сетка для этой категории уже построена");
            }
            var ids = order.Select(person => person.Id).ToList();
            var boutSystem = ReadNmBoutSystem(tournamentId);
            var orderJson = JsonSerializer.Serialize(ids);
            using var transaction = _connection.BeginTransaction();
            string bracketId;
            if (existing is null)
            {
                // The "N" format gives 32 hex digits with no hyphens.
                bracketId = Guid.NewGuid().ToString("N");
                using var insert = _connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO nm_brackets (id, tournament_id, discipline_id, category_id, bracket_system, order_json, is_active)
                    VALUES ($id, $tournament, $discipline, $category, $system, $order, 1);
                    """;
                insert.Parameters.AddWithValue("$id", bracketId);
                insert.Parameters.AddWithValue("$tournament", tournamentId);
                insert.Parameters.AddWithValue("$discipline", disciplineId);
                insert.Parameters.AddWithValue("$category", categoryId);
                insert.Parameters.AddWithValue("$system", boutSystem);
                insert.Parameters.AddWithValue("$order", orderJson);
                insert.ExecuteNonQuery();
            }
            else
            {
                // Пересборка сносит старые схватки.
                bracketId = existing.Id;
                using (var clear = _connection.CreateCommand())
                {
                    clear.Transaction = transaction;
                    clear.CommandText = "DELETE FROM nm_bouts WHERE bracket_id = $id;";
                    clear.Parameters.AddWithValue("$id", bracketId);
                    clear.ExecuteNonQuery();
                }
                // Rebuilding also switches the bracket back to active and replaces both its order
                // and its system.
                using var update = _connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
                    UPDATE nm_brackets
                    SET order_json = $order, bracket_system = $system, is_active = 1
                    WHERE id = $id;
                    """;
                update.Parameters.AddWithValue("$order", orderJson);
                update.Parameters.AddWithValue("$system", boutSystem);
                update.Parameters.AddWithValue("$id", bracketId);
                update.ExecuteNonQuery();
            }
            // Clears the places of everyone in the new seeding, so results from a previous bracket
            // do not carry over.
            WriteNmPlaces(transaction, ids.ToDictionary(id => id, _ => (int?)null));
            Touch(transaction, tournamentId);
            // Nothing is saved before this point. If any earlier step throws, disposing the
            // uncommitted transaction rolls back the insert or update, the bout deletion and the
            // place reset together.
            transaction.Commit();
        }
    }

}
