/*
 * Stores tournaments, their teams and their matches in one SQLite file through a single open
 * connection, and every use of that connection is serialized by a shared lock object. The
 * constructor opens the file, replaces lower() for Cyrillic and creates or extends the schema, so
 * it must finish before any other method runs. Public methods validate first, usually by
 * re-reading the tournament with Get before taking the lock, then run their SQL under the lock.
 * Changes with several statements go in a transaction that also calls Touch, so the change and
 * that call commit together. Team edits are refused once matches exist, and building a bracket
 * generates matches in memory and inserts them in one transaction.
 */
using Microsoft.Data.Sqlite;

namespace BelriBex.Core;

public sealed partial class TournamentStore : IDisposable
{
    /// <summary>
    /// One connection shared by every method; commands on it are created and run only while _gate
    /// is held.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Lock object that serializes all statements on _connection, including reads.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Resolves the path, creates its folder, opens the connection and prepares the schema; the
    /// connection opened here is reused by every method.
    /// </summary>
    public TournamentStore(string databasePath)
    {
        // GetFullPath resolves a relative path against the current working directory, and
        // DatabasePath exposes that absolute form.
        DatabasePath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(DatabasePath);
        // CreateDirectory does nothing when the folder already exists; the null-or-empty check
        // covers GetDirectoryName returning null for a root path.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        _connection = new SqliteConnection($"Data Source={DatabasePath}");
        _connection.Open();
        // Встроенный lower() SQLite меняет только латиницу; ФИО сравниваются без учёта регистра и кириллицей.
        _connection.CreateFunction("lower", (string? value) => value?.ToLowerInvariant());

        // The script runs on every start, and CREATE TABLE IF NOT EXISTS leaves existing tables
        // and data as they are. foreign_keys is a per-connection setting in SQLite, so switching
        // it on here is what makes ON DELETE CASCADE on teams and matches take effect when Delete
        // removes a tournament.
        using var command = _connection.CreateCommand();
        command.CommandText = """
            PRAGMA foreign_keys = ON;
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS tournaments (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                sport TEXT NOT NULL,
                format TEXT NOT NULL,
                date TEXT NOT NULL,
                description TEXT NULL,
                status TEXT NOT NULL,
                server_id INTEGER NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS teams (
                id TEXT PRIMARY KEY,
                tournament_id TEXT NOT NULL,
                name TEXT NOT NULL,
                seed INTEGER NOT NULL,
                FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE,
                UNIQUE (tournament_id, seed)
            );
            CREATE TABLE IF NOT EXISTS matches (
                id TEXT PRIMARY KEY,
                tournament_id TEXT NOT NULL,
                stage TEXT NOT NULL,
                group_name TEXT NULL,
                round_number INTEGER NOT NULL,
                round_name TEXT NOT NULL,
                match_number INTEGER NOT NULL,
                team1_id TEXT NULL,
                team2_id TEXT NULL,
                origin1 TEXT NOT NULL,
                origin2 TEXT NOT NULL,
                score1 INTEGER NULL,
                score2 INTEGER NULL,
                winner_id TEXT NULL,
                winner_to_match_id TEXT NULL,
                winner_to_slot INTEGER NULL,
                loser_to_match_id TEXT NULL,
                loser_to_slot INTEGER NULL,
                FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE
            );
            """;
        command.ExecuteNonQuery();
        // group_count, advance_count, draw_scope, board_settings, sets_data, board_state, roster
        // and the other columns here are not in the CREATE script, so EnsureColumn is called with
        // each name and type. List and Get read group_count, advance_count and board_settings, and
        // Create writes draw_scope, so these calls must come before those methods run.
        EnsureColumn("tournaments", "group_count", "INTEGER NULL");
        EnsureColumn("tournaments", "advance_count", "INTEGER NULL");
        EnsureColumn("tournaments", "draw_scope", "TEXT NULL");
        EnsureColumn("tournaments", "draw_per_event", "INTEGER NULL");
        EnsureColumn("tournaments", "bout_system", "TEXT NULL");
        EnsureColumn("tournaments", "board_settings", "TEXT NULL");
        EnsureColumn("tournaments", "nm_settings", "TEXT NULL");
        EnsureColumn("matches", "sets_data", "TEXT NULL");
        EnsureColumn("matches", "board_state", "TEXT NULL");
        EnsureColumn("teams", "roster", "TEXT NULL");
        // Both helpers run before any other method; List counts rows in mw_participants and
        // nm_participants, and Update and HasBuiltBracket use mw_participants and mw_brackets.
        EnsureMasTables();
        EnsureNmTables();
    }

    /// <summary>
    /// Absolute path computed in the constructor.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Throws ArgumentException when the tournament is missing and lets Validate reject the
    /// settings before anything is written. The stored value is settings.ToJson(), which Get reads
    /// back through VolleyballBoardSettings.Parse.
    /// </summary>
    public void SaveBoardSettings(string tournamentId, VolleyballBoardSettings settings)
    {
        if (Get(tournamentId) is null) throw new ArgumentException("Турнир не найден");
        settings.Validate();
        lock (_gate)
        {
            using var update = _connection.CreateCommand();
            update.CommandText = """
                UPDATE tournaments
                SET board_settings = $settings, updated_at = $updated
                WHERE id = $id;
                """;
            update.Parameters.AddWithValue("$settings", settings.ToJson());
            // Timestamps use the "O" round-trip format, an ISO 8601 string in UTC.
            update.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            update.Parameters.AddWithValue("$id", tournamentId);
            update.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Вписывает новые названия в команды сетки. Для athlete-видов недоступно.
    /// </summary>
    public void RenameTeams(string tournamentId, IReadOnlyList<(string Id, string Name)> teams)
    {
        // Every name passes RequireName and the 255-character limit before any write, so a single
        // bad name leaves every team unchanged.
        var tournament = Get(tournamentId) ?? throw new ArgumentException("Турнир не найден");
        if (TournamentLabels.IsAthleteSport(tournament.Sport))
            throw new ArgumentException("Для этого вида команды сетки не переименовывают");
        // An empty list returns without writing anything, so Touch is not called either.
        if (teams.Count == 0)
            return;

        var normalized = new List<(string Id, string Name)>();
        foreach (var (id, raw) in teams)
        {
            var name = RequireName(raw, "Укажите название у каждой команды");
            if (name.Length > 255) throw new ArgumentException("Название команды длиннее 255 символов");
            normalized.Add((id, name));
        }

        // Duplicates are compared only among the submitted names, ignoring case under the current
        // culture: "Спартак" and "СПАРТАК" in one call are rejected.
        if (normalized.Select(team => team.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != normalized.Count)
            throw new ArgumentException("Названия команд не должны повторяться");

        lock (_gate)
        {
            // All updates share one transaction. When a team is not found, the exception leaves
            // before Commit, and disposing the uncommitted transaction rolls back the names
            // already written in this loop.
            using var transaction = _connection.BeginTransaction();
            foreach (var (id, name) in normalized)
            {
                using var update = _connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
                    UPDATE teams
                    SET name = $name
                    WHERE id = $id AND tournament_id = $tournament;
                    """;
                update.Parameters.AddWithValue("$name", name);
                update.Parameters.AddWithValue("$id", id);
                update.Parameters.AddWithValue("$tournament", tournamentId);
                // Filtering on tournament_id as well means a team id from another tournament
                // updates zero rows and counts as not found.
                if (update.ExecuteNonQuery() == 0) throw new ArgumentException("Команда не найдена");
            }
            // Touch runs inside the same transaction, so it commits or rolls back with the
            // renames.
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// The sport cannot change here, and the new format is checked against the stored sport with
    /// IsFormatFor.
    /// </summary>
    public void Update(string id, string name, DateOnly date, string description, string format)
    {
        var current = Get(id) ?? throw new ArgumentException("Турнир не найден");
        name = RequireName(name, "Название турнира обязательно");
        if (name.Length > 255) throw new ArgumentException("Название турнира длиннее 255 символов");
        // default(DateOnly) is 0001-01-01 and is treated as no date.
        if (date == default) throw new ArgumentException("Дата обязательна");
        if (!TournamentLabels.IsFormatFor(current.Sport, format)) throw new ArgumentException("Неверный формат турнира");
        description = NormalizeDescription(description);
        // Смена формата сбрасывает построенную сетку целиком.
        var reset = !string.Equals(current.Format, format, StringComparison.Ordinal);

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // The reset steps and the final update share one transaction, so the tournament never
            // ends up with the new format but the old matches. For example, switching
            // "round_robin" to "group_playoff" deletes every match and clears group_count and
            // advance_count, while saving with the same format keeps them.
            if (reset)
            {
                using var deleteMatches = _connection.CreateCommand();
                deleteMatches.Transaction = transaction;
                deleteMatches.CommandText = "DELETE FROM matches WHERE tournament_id = $id;";
                deleteMatches.Parameters.AddWithValue("$id", id);
                deleteMatches.ExecuteNonQuery();

                using var clearGroups = _connection.CreateCommand();
                clearGroups.Transaction = transaction;
                clearGroups.CommandText = "UPDATE tournaments SET group_count = NULL, advance_count = NULL WHERE id = $id;";
                clearGroups.Parameters.AddWithValue("$id", id);
                clearGroups.ExecuteNonQuery();

                // For mas_wrestling the reset also clears the participants' stored places and
                // deletes the tournament's mw_brackets rows.
                if (current.Sport == "mas_wrestling")
                {
                    using var clearPlaces = _connection.CreateCommand();
                    clearPlaces.Transaction = transaction;
                    clearPlaces.CommandText = "UPDATE mw_participants SET place = NULL WHERE tournament_id = $id;";
                    clearPlaces.Parameters.AddWithValue("$id", id);
                    clearPlaces.ExecuteNonQuery();

                    using var brackets = _connection.CreateCommand();
                    brackets.Transaction = transaction;
                    brackets.CommandText = "DELETE FROM mw_brackets WHERE tournament_id = $id;";
                    brackets.Parameters.AddWithValue("$id", id);
                    brackets.ExecuteNonQuery();
                }
            }

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE tournaments
                SET name = $name, date = $date, description = $description, format = $format, updated_at = $updated
                WHERE id = $id;
                """;
            command.Parameters.AddWithValue("$name", name);
            // Dates are stored as yyyy-MM-dd text, which sorts in calendar order, so List can
            // order by date as a string.
            command.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
            // A null description is written as SQL NULL.
            command.Parameters.AddWithValue("$description", (object?)description ?? DBNull.Value);
            command.Parameters.AddWithValue("$format", format);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", current.Id);
            command.ExecuteNonQuery();

            transaction.Commit();
        }
    }

    /// <summary>
    /// Есть ли у турнира построенные матчи или сетки mw_brackets.
    /// </summary>
    public bool HasBuiltBracket(string tournamentId)
    {
        // A blank id returns false without running a query.
        if (string.IsNullOrWhiteSpace(tournamentId)) return false;
        lock (_gate)
        {
            // Regular matches are counted first, and mw_brackets is queried only when there are
            // none.
            if (CountMatches(tournamentId) > 0) return true;
            using var check = _connection.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM mw_brackets WHERE tournament_id = $id;";
            check.Parameters.AddWithValue("$id", tournamentId);
            // ExecuteScalar returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 narrows it.
            return Convert.ToInt32(check.ExecuteScalar()) > 0;
        }
    }

    /// <summary>
    /// Only the exact, case-sensitive values "active" and "archived" are accepted. The status is
    /// checked before the tournament lookup, so a bad status is reported even for a missing
    /// tournament.
    /// </summary>
    public void SetStatus(string id, string status)
    {
        if (status is not ("active" or "archived")) throw new ArgumentException("Неверный статус турнира");
        if (Get(id) is null) throw new ArgumentException("Турнир не найден");
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE tournaments SET status = $status, updated_at = $updated WHERE id = $id;";
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Validate and ToJson run before the lock, so a rejected roster never reaches the database.
    /// </summary>
    public void SaveRoster(string teamId, TeamRoster roster)
    {
        roster.Validate();
        var json = roster.ToJson();
        lock (_gate)
        {
            string tournamentId;
            using (var find = _connection.CreateCommand())
            {
                find.CommandText = "SELECT tournament_id FROM teams WHERE id = $id;";
                find.Parameters.AddWithValue("$id", teamId);
                // ExecuteScalar yields null when no team has this id, and the `as string` then
                // lets the ?? throw.
                tournamentId = find.ExecuteScalar() as string ?? throw new ArgumentException("Команда не найдена");
            }
            // The tournament lookup runs before the transaction, and the roster update and Touch
            // commit together.
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE teams SET roster = $roster WHERE id = $id;";
            // A null json is stored as NULL.
            command.Parameters.AddWithValue("$roster", (object?)json ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", teamId);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>Снимок табло матча; null очищает его.</summary>
    public void SaveBoard(string matchId, string? json)
    {
        // Only board_state changes here, and the tournament's updated_at is left as it is. Zero
        // affected rows means no such match.
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE matches SET board_state = $board WHERE id = $id;";
            command.Parameters.AddWithValue("$board", (object?)json ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", matchId);
            if (command.ExecuteNonQuery() == 0) throw new ArgumentException("Матч не найден");
        }
    }

    /// <summary>
    /// Checks run in the order name, sport, format, date, so the first one that fails decides the
    /// message.
    /// </summary>
    public Tournament Create(string name, string sport, string format, DateOnly date, string description)
    {
        name = RequireName(name, "Название турнира обязательно");
        if (name.Length > 255) throw new ArgumentException("Название турнира длиннее 255 символов");
        if (!TournamentLabels.IsSport(sport)) throw new ArgumentException("Неверный вид спорта");
        if (!TournamentLabels.IsFormatFor(sport, format)) throw new ArgumentException("Неверный формат турнира");
        if (date == default) throw new ArgumentException("Дата обязательна");
        description = NormalizeDescription(description);

        var now = DateTime.UtcNow;
        // The "N" format gives 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // A new tournament always starts 'active' with no server_id, and its created_at equals
            // its updated_at.
            command.CommandText = """
                INSERT INTO tournaments (id, name, sport, format, date, description, status, server_id, created_at, updated_at)
                VALUES ($id, $name, $sport, $format, $date, $description, 'active', NULL, $created, $updated);
                """;
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$sport", sport);
            command.Parameters.AddWithValue("$format", format);
            command.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("$description", (object?)description ?? DBNull.Value);
            command.Parameters.AddWithValue("$created", now.ToString("O"));
            command.Parameters.AddWithValue("$updated", now.ToString("O"));
            command.ExecuteNonQuery();

            // The mas_wrestling draw_scope value is set by a second statement that is not in a
            // transaction with the insert.
            if (sport == "mas_wrestling")
            {
                using var remember = _connection.CreateCommand();
                remember.CommandText = "UPDATE tournaments SET draw_scope = 'unified' WHERE id = $id;";
                remember.Parameters.AddWithValue("$id", id);
                remember.ExecuteNonQuery();
            }
        }
        // Seeding runs after the lock is released. national_multi, athletics and jumps each get
        // their own preset list, and other sports get none.
        if (sport == "national_multi") SeedNmDefaults(id, NationalMultiScoring.DisciplinePresets);
        if (sport == "athletics")
        {
            SeedNmDefaults(id, AthleticsScoring.DisciplinePresets);
        }
        if (sport == "jumps") SeedNmDefaults(id, AthleticsScoring.JumpPresets);
        // Returns a fresh read through Get, so the caller sees the stored row with its teams list,
        // which is empty at this point.
        return Get(id) ?? throw new InvalidOperationException("Турнир не сохранился");
    }

    /// <summary>
    /// Returns a lighter shape than Get, with no teams or board settings, and takes its counts from
    /// subqueries.
    /// </summary>
    public IReadOnlyList<Tournament> List()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // participant_count adds all mw_participants rows to the number of distinct
            // nm_participants grouped by lower-cased fio, team_id and category_id. The registered
            // lower is used here, so "Иванов Иван" and "ИВАНОВ ИВАН" in the same team and category
            // count once. Rows come newest date first, then by name.
            command.CommandText = """
                SELECT t.id, t.name, t.sport, t.format, t.date, t.description, t.status, t.server_id, t.created_at, t.updated_at,
                       (SELECT COUNT(*) FROM teams tm WHERE tm.tournament_id = t.id) AS team_count,
                       t.group_count, t.advance_count,
                       (SELECT COUNT(*) FROM mw_participants mp WHERE mp.tournament_id = t.id)
                       + (SELECT COUNT(*) FROM (
                            SELECT 1 FROM nm_participants np
                            WHERE np.tournament_id = t.id
                            GROUP BY lower(np.fio), np.team_id, np.category_id
                         )) AS participant_count
                FROM tournaments t
                ORDER BY t.date DESC, t.name COLLATE NOCASE;
                """;
            // Column indexes are 0 to 9 for the tournament columns, then 10 team_count, 11
            // group_count, 12 advance_count and 13 participant_count.
            using var reader = command.ExecuteReader();
            var result = new List<Tournament>();
            while (reader.Read())
                result.Add(ReadTournament(reader, Array.Empty<Team>(), reader.GetInt32(10),
                    reader.IsDBNull(11) ? null : reader.GetInt32(11),
                    reader.IsDBNull(12) ? null : reader.GetInt32(12), reader.GetInt32(13)));
            return result;
        }
    }

    /// <summary>
    /// A blank id returns null. The method reads the row, then the teams, and assembles a new
    /// Tournament whose TeamCount comes from the loaded list.
    /// </summary>
    public Tournament? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;

        Tournament tournament;
        VolleyballBoardSettings? board;
        List<Team> teams;
        lock (_gate)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT id, name, sport, format, date, description, status, server_id, created_at, updated_at,
                           group_count, advance_count, board_settings
                    FROM tournaments
                    WHERE id = $id;
                    """;
                command.Parameters.AddWithValue("$id", id);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) return null;
                // ReadTournament gets empty teams and zero counts here, and the real teams and
                // count are set in the object built below.
                tournament = ReadTournament(reader, Array.Empty<Team>(), 0,
                    reader.IsDBNull(10) ? null : reader.GetInt32(10),
                    reader.IsDBNull(11) ? null : reader.GetInt32(11), 0);
                // A NULL board_settings column is passed to Parse as null.
                board = VolleyballBoardSettings.Parse(reader.IsDBNull(12) ? null : reader.GetString(12));
                // The reader is closed before ReadTeams runs its own query on the same connection.
                reader.Close();
                teams = ReadTeams(id);
            }

            return new Tournament
            {
                Id = tournament.Id,
                Name = tournament.Name,
                Sport = tournament.Sport,
                Format = tournament.Format,
                Date = tournament.Date,
                Description = tournament.Description,
                Status = tournament.Status,
                ServerId = tournament.ServerId,
                CreatedAt = tournament.CreatedAt,
                UpdatedAt = tournament.UpdatedAt,
                TeamCount = teams.Count,
                GroupCount = tournament.GroupCount,
                AdvanceCount = tournament.AdvanceCount,
                BoardSettings = board,
                Teams = teams
            };
        }
    }

    /// <summary>
    /// Athlete sports reject teams, and adding a team is refused once any match exists.
    /// </summary>
    public Team AddTeam(string tournamentId, string name)
    {
        var current = Get(tournamentId) ?? throw new ArgumentException("Турнир не найден");
        if (TournamentLabels.IsAthleteSport(current.Sport))
            throw new ArgumentException("Для этого вида добавляют участников, а не команды сетки");
        name = RequireName(name, "Название команды обязательно");
        if (name.Length > 255) throw new ArgumentException("Название команды длиннее 255 символов");

        lock (_gate)
        {
            if (CountMatches(tournamentId) > 0) throw new ArgumentException("Сначала сбросьте сетку");
            using (var existing = _connection.CreateCommand())
            {
                existing.CommandText = "SELECT name FROM teams WHERE tournament_id = $tournament;";
                existing.Parameters.AddWithValue("$tournament", tournamentId);
                using var reader = existing.ExecuteReader();
                // Name uniqueness is checked in C# with a current-culture, case-insensitive
                // comparison, so "Динамо" clashes with an existing "динамо".
                while (reader.Read())
                    if (string.Equals(reader.GetString(0), name, StringComparison.CurrentCultureIgnoreCase))
                        throw new ArgumentException("Команда с таким названием уже есть");
            }

            using var seedCommand = _connection.CreateCommand();
            seedCommand.CommandText = "SELECT COALESCE(MAX(seed), 0) FROM teams WHERE tournament_id = $tournament;";
            seedCommand.Parameters.AddWithValue("$tournament", tournamentId);
            // The new seed is one above the highest existing seed, so seeds 1, 2 and 4 give 5. An
            // empty team list gives COALESCE 0 and seed 1, and UNIQUE (tournament_id, seed)
            // rejects a repeated seed.
            var seed = Convert.ToInt32(seedCommand.ExecuteScalar()) + 1;

            var id = Guid.NewGuid().ToString("N");
            // The insert and Touch share a transaction, and the returned Team is built from the
            // values just written.
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO teams (id, tournament_id, name, seed)
                VALUES ($id, $tournament, $name, $seed);
                """;
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$seed", seed);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
            return new Team { Id = id, TournamentId = tournamentId, Name = name, Seed = seed };
        }
    }

    /// <summary>
    /// Blank or unknown team ids return silently without writing anything.
    /// </summary>
    public void RemoveTeam(string teamId)
    {
        if (string.IsNullOrWhiteSpace(teamId)) return;
        lock (_gate)
        {
            string tournamentId;
            using (var lookup = _connection.CreateCommand())
            {
                lookup.CommandText = "SELECT tournament_id FROM teams WHERE id = $id;";
                lookup.Parameters.AddWithValue("$id", teamId);
                if (lookup.ExecuteScalar() is not string found) return;
                tournamentId = found;
            }
            // Refused once any match exists.
            if (CountMatches(tournamentId) > 0) throw new ArgumentException("Сначала сбросьте сетку");

            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM teams WHERE id = $id;";
            command.Parameters.AddWithValue("$id", teamId);
            command.ExecuteNonQuery();
            // CompactSeeds runs after the delete in the same transaction, together with Touch.
            CompactSeeds(transaction, tournamentId);
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Deletes the tournament row, and because foreign_keys is on, its teams and matches go with it
    /// by cascade. A blank or unknown id does nothing.
    /// </summary>
    public void Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM tournaments WHERE id = $id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<Match> ListMatches(string tournamentId)
    {
        // LoadMatches runs while the lock is held.
        lock (_gate) return LoadMatches(tournamentId);
    }

    /// <summary>
    /// Matches are generated from the snapshot Get took before the lock, and the group counts are
    /// used only by group_playoff.
    /// </summary>
    public void BuildBracket(string tournamentId, int? groupCount, int? advanceCount)
    {
        var tournament = Get(tournamentId) ?? throw new ArgumentException("Турнир не найден");
        if (TournamentLabels.IsAthleteSport(tournament.Sport))
            throw new ArgumentException("Для этого вида сетка командных матчей не строится");
        // At least two teams are needed for any format.
        if (tournament.Teams.Count < 2) throw new ArgumentException("Добавьте минимум 2 команды");

        IReadOnlyList<Match> matches = tournament.Format switch
        {
            "round_robin" => BracketBuilder.RoundRobin(tournament.Id, tournament.Teams),
            "single_elimination" => BracketBuilder.SingleElimination(tournament.Id, tournament.Teams, "playoff"),
            "double_elimination" => BracketBuilder.DoubleElimination(tournament.Id, tournament.Teams),
            "group_playoff" => BuildGroupStage(tournament, groupCount, advanceCount),
            _ => throw new ArgumentException("Неверный формат турнира")
        };

        lock (_gate)
        {
            // The check is repeated under the lock, so a second build fails with "already built"
            // instead of inserting a second set of matches.
            if (CountMatches(tournamentId) > 0) throw new ArgumentException("Сетка уже построена");
            using var transaction = _connection.BeginTransaction();
            InsertMatches(transaction, matches);
            // Only group_playoff stores the counts, and BuildPlayoff refuses to run until both are
            // set.
            if (tournament.Format == "group_playoff")
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "UPDATE tournaments SET group_count = $groups, advance_count = $advance WHERE id = $id;";
                command.Parameters.AddWithValue("$groups", groupCount!.Value);
                command.Parameters.AddWithValue("$advance", advanceCount!.Value);
                command.Parameters.AddWithValue("$id", tournamentId);
                command.ExecuteNonQuery();
            }
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Requires group_playoff with saved counts, passes the existing group matches to
    /// BracketBuilder.Playoff, and inserts what it returns together with Touch in one transaction.
    /// </summary>
    public void BuildPlayoff(string tournamentId)
    {
        var tournament = Get(tournamentId) ?? throw new ArgumentException("Турнир не найден");
        if (TournamentLabels.IsAthleteSport(tournament.Sport))
            throw new ArgumentException("Для этого вида сетка командных матчей не строится");
        if (tournament.Format != "group_playoff" || tournament.GroupCount is null || tournament.AdvanceCount is null)
            throw new ArgumentException("Сначала постройте групповой этап");
        // ListMatches takes the lock on its own, before the lock used for the insert.
        var existing = ListMatches(tournamentId);
        var matches = BracketBuilder.Playoff(tournament.Id, tournament.Sport, tournament.Teams, existing,
            tournament.GroupCount.Value, tournament.AdvanceCount.Value);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            InsertMatches(transaction, matches);
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }
}
