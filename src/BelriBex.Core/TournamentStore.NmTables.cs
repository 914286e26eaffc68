/*
 * Stores and reads SQLite data for tournaments whose sport passes TournamentLabels.IsNmSport: it
 * creates the nm_* tables, maps their rows to model objects, keeps settings and draw options on
 * the tournaments row, aligns a category's participant rows with its allowed disciplines, and
 * ranks rows per discipline within each category. Public methods first call RequireNm, then take
 * the _gate lock before using the shared _connection; the private readers take no lock of their
 * own. Writes that touch several rows run in one transaction, so they either all apply or none do.
 */
using Microsoft.Data.Sqlite;

namespace BelriBex.Core;

public sealed partial class TournamentStore : IDisposable
{
    /// <summary>
    /// Saves the tournament date and its normalized settings. For athletics or jumps tournaments,
    /// the same transaction also copies the settings' jump attempts count onto every distance
    /// discipline, so the stored settings and the per-discipline counts are changed together.
    /// </summary>
    public void NmSaveSettings(string tournamentId, DateOnly date, NmCompetitionSettings settings)
    {
        // Passing true makes RequireNm reject archived tournaments before any write.
        RequireNm(tournamentId, true);
        // A default DateOnly (0001-01-01) is taken to mean no date was given.
        if (date == default)
        {
            throw new ArgumentException("Дата обязательна");
        }
        // Normalizing first means both the stored JSON and the JumpAttempts value used below come
        // from the normalized settings.
        settings = NmCompetitionSettings.Normalize(settings);
        lock (_gate)
        {
            using var sport = _connection.CreateCommand();
            sport.CommandText = "SELECT sport FROM tournaments WHERE id = $id;";
            sport.Parameters.AddWithValue("$id", tournamentId);
            // If the row is missing or the sport value is not text, the result is an empty string,
            // which matches neither sport below, so no discipline rows are changed.
            var tournamentSport = sport.ExecuteScalar() as string ?? "";
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
UPDATE tournaments
SET date = $date, nm_settings = $settings, updated_at = $updated
WHERE id = $id;
""";
            // The date is stored as ISO text, e.g. 2024-05-01, and updated_at as a round-trip UTC
            // string, so both sort correctly as text.
            command.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("$settings", settings.ToJson());
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", tournamentId);
            command.ExecuteNonQuery();
            if (tournamentSport is "athletics" or "jumps")
            {
                using var cleanup = _connection.CreateCommand();
                cleanup.Transaction = transaction;
                cleanup.CommandText = """
UPDATE nm_disciplines
SET attempts_count = $attempts
WHERE tournament_id = $id AND score_mode = 'distance';
""";
                cleanup.Parameters.AddWithValue("$attempts", settings.JumpAttempts);
                cleanup.Parameters.AddWithValue("$id", tournamentId);
                cleanup.ExecuteNonQuery();
            }
            // If anything throws before this line, disposing the transaction rolls back both
            // updates.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Builds a map from discipline id to that discipline's ranking. Each discipline gets only the
    /// participants whose DisciplineId matches, so a discipline with no participants gets an empty
    /// ranking. Duplicate discipline ids overwrite each other, and the last one wins.
    /// </summary>
    private Dictionary<string, IReadOnlyDictionary<string, int>> PlacesFor(
        IReadOnlyList<NmDiscipline> disciplines,
        IReadOnlyList<NmParticipant> people,
        NmCompetitionSettings settings)
    {
        var places = new Dictionary<string, IReadOnlyDictionary<string, int>>();
        foreach (var discipline in disciplines)
        {
            places[discipline.Id] = RankRows(
                discipline,
                people.Where(person => person.DisciplineId == discipline.Id).ToList(),
                settings);
        }
        return places;
    }

    /// <summary>
    /// Splits the rows by category and ranks each category on its own, then merges the results. For
    /// example, two categories each yield a place 1, and both keep 1. Time disciplines with
    /// RunningFinal enabled use the finals ranking limited to settings.Finalists; every other case
    /// uses the per-mode ranking. ToDictionary throws if two categories return the same key.
    /// </summary>
    private static IReadOnlyDictionary<string, int> RankRows(
        NmDiscipline discipline,
        IReadOnlyList<NmParticipant> rows,
        NmCompetitionSettings settings)
    {
        // Места вида считаются внутри категории, как поле категории в личном и командном зачёте.
        return rows.GroupBy(row => row.CategoryId).SelectMany(category => settings.RunningFinal && discipline.ScoreMode == "time"
                ? AthleticsScoring.RankFinal(category.ToList(), settings.Finalists)
                : NationalMultiScoring.RankDiscipline(discipline.ScoreMode, category.ToList()))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    /// <summary>
    /// Takes no lock. Parse receives null when the tournament row is missing or nm_settings is
    /// NULL.
    /// </summary>
    private NmCompetitionSettings ReadNmSettings(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT nm_settings FROM tournaments WHERE id = $id;";
        command.Parameters.AddWithValue("$id", tournamentId);
        return NmCompetitionSettings.Parse(command.ExecuteScalar() as string);
    }

    /// <summary>
    /// Creates the nm_* tables with IF NOT EXISTS, so repeated calls are harmless, but a table that
    /// already exists keeps its columns as they are. The ON DELETE CASCADE clauses remove dependent
    /// rows only when the connection enforces foreign keys. Each participant row is one athlete in
    /// one discipline, with five text attempt slots to match the 1–5 range in NormalizeAttempts.
    /// nm_brackets allows one bracket per tournament, discipline and category, and nm_bouts rows
    /// belong to a bracket.
    /// </summary>
    private void EnsureNmTables()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS nm_disciplines (
    id TEXT PRIMARY KEY,
    tournament_id TEXT NOT NULL,
    name TEXT NOT NULL,
    score_mode TEXT NOT NULL,
    attempts_count INTEGER NOT NULL DEFAULT 1,
    sort_order INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS nm_categories (
    id TEXT PRIMARY KEY,
    tournament_id TEXT NOT NULL,
    name TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS nm_teams (
    id TEXT PRIMARY KEY,
    tournament_id TEXT NOT NULL,
    name TEXT NOT NULL,
    FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS nm_participants (
    id TEXT PRIMARY KEY,
    tournament_id TEXT NOT NULL,
    discipline_id TEXT NOT NULL,
    team_id TEXT NOT NULL,
    category_id TEXT NOT NULL,
    fio TEXT NOT NULL,
    draw_no INTEGER NULL,
    attempt1 TEXT NULL,
    attempt2 TEXT NULL,
    attempt3 TEXT NULL,
    attempt4 TEXT NULL,
    attempt5 TEXT NULL,
    FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE,
    FOREIGN KEY (discipline_id) REFERENCES nm_disciplines(id) ON DELETE CASCADE,
    FOREIGN KEY (team_id) REFERENCES nm_teams(id) ON DELETE CASCADE,
    FOREIGN KEY (category_id) REFERENCES nm_categories(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS nm_category_disciplines (
    tournament_id TEXT NOT NULL,
    category_id TEXT NOT NULL,
    discipline_id TEXT NOT NULL,
    PRIMARY KEY (tournament_id, category_id, discipline_id),
    FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE,
    FOREIGN KEY (category_id) REFERENCES nm_categories(id) ON DELETE CASCADE,
    FOREIGN KEY (discipline_id) REFERENCES nm_disciplines(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS nm_brackets (
    id TEXT PRIMARY KEY,
    tournament_id TEXT NOT NULL,
    discipline_id TEXT NOT NULL,
    category_id TEXT NOT NULL,
    bracket_system TEXT NOT NULL,
    order_json TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY (tournament_id) REFERENCES tournaments(id) ON DELETE CASCADE,
    FOREIGN KEY (discipline_id) REFERENCES nm_disciplines(id) ON DELETE CASCADE,
    FOREIGN KEY (category_id) REFERENCES nm_categories(id) ON DELETE CASCADE,
    UNIQUE (tournament_id, discipline_id, category_id)
);
CREATE TABLE IF NOT EXISTS nm_bouts (
    id TEXT PRIMARY KEY,
    bracket_id TEXT NOT NULL,
    round_no INTEGER NOT NULL,
    grp TEXT NOT NULL,
    p1_id TEXT NOT NULL,
    p2_id TEXT NOT NULL,
    winner_id TEXT NOT NULL,
    score TEXT NULL,
    no_show INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (bracket_id) REFERENCES nm_brackets(id) ON DELETE CASCADE
);
""";
        // Microsoft.Data.Sqlite runs every statement in the command text, so this single call
        // creates all the tables.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null instead of an empty list when the category has no discipline links, so callers
    /// can tell "none configured" apart from a real set.
    /// </summary>
    private List<string>? ReadCategoryDisciplineIds(string tournamentId, string categoryId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT discipline_id
FROM nm_category_disciplines
WHERE tournament_id = $tournament AND category_id = $category;
""";
        command.Parameters.AddWithValue("$tournament", tournamentId);
        command.Parameters.AddWithValue("$category", categoryId);
        using var reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids.Count == 0 ? null : ids;
    }

    /// <summary>
    /// Makes each athlete in the category hold exactly one row per allowed discipline. Athletes are
    /// identified by the key built from FIO, team name and category name. Rows in disciplines that
    /// are not allowed are deleted. Missing allowed disciplines get blank rows that copy the team
    /// and FIO from the athlete's first row. For example, an athlete with A and B and an allowed
    /// set of {B, C} loses A and gains C, so Added is 1 and Removed is 1.
    /// </summary>
    private (int Athletes, int Added, int Removed) SyncCategoryParticipants(
        SqliteTransaction transaction,
        string tournamentId,
        NmCategory category,
        IReadOnlyList<string> allowedDisciplineIds)
    {
        // Only athletes who already have at least one row in this category are seen, so the sync
        // never creates a new athlete.
        var participants = ReadNmParticipants(tournamentId)
            .Where(person => person.CategoryId == category.Id)
            .ToList();
        var athletes = participants
            .GroupBy(person => NationalMultiScoring.AthleteKey(
                person.Fio, person.TeamName, person.CategoryName))
            .ToList();
        // An empty allowed list deletes every row of every athlete in the category.
        var allowed = allowedDisciplineIds.ToHashSet(StringComparer.Ordinal);
        var added = 0;
        var removed = 0;

        foreach (var athlete in athletes)
        {
            var template = athlete.First();
            // The set of disciplines an athlete already has; two rows in the same discipline count
            // once, and both are kept.
            var have = athlete.Select(item => item.DisciplineId).ToHashSet(StringComparer.Ordinal);

            foreach (var extra in athlete.Where(item => !allowed.Contains(item.DisciplineId)).ToList())
            {
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                // Matching tournament_id as well as id limits the delete to this tournament's
                // rows.
                delete.CommandText = "DELETE FROM nm_participants WHERE id = $id AND tournament_id = $tournament;";
                delete.Parameters.AddWithValue("$id", extra.Id);
                delete.Parameters.AddWithValue("$tournament", tournamentId);
                delete.ExecuteNonQuery();
                removed++;
            }

            foreach (var disciplineId in allowed.Where(id => !have.Contains(id)))
            {
                using var insert = _connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT INTO nm_participants
(id, tournament_id, discipline_id, team_id, category_id, fio, draw_no, attempt1, attempt2, attempt3, attempt4, attempt5)
VALUES ($id, $tournament, $discipline, $team, $category, $fio, NULL, NULL, NULL, NULL, NULL, NULL);
""";
                // The new id is a GUID in "N" format, 32 hex digits with no hyphens. The draw
                // number and all attempts start as NULL.
                insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
                insert.Parameters.AddWithValue("$tournament", tournamentId);
                insert.Parameters.AddWithValue("$discipline", disciplineId);
                insert.Parameters.AddWithValue("$team", template.TeamId);
                insert.Parameters.AddWithValue("$category", category.Id);
                insert.Parameters.AddWithValue("$fio", template.Fio);
                insert.ExecuteNonQuery();
                added++;
            }
        }

        // Athletes is the number of distinct athlete keys, not the number of rows.
        return (athletes.Count, added, removed);
    }

    /// <summary>
    /// Any stored value other than "per_category", including NULL or a missing row, is reported as
    /// "unified".
    /// </summary>
    public string NmDrawScope(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT draw_scope FROM tournaments WHERE id = $id;";
            command.Parameters.AddWithValue("$id", tournamentId);
            return command.ExecuteScalar() as string == "per_category"
                ? "per_category" : "unified";
        }
    }

    public void NmSetDrawScope(string tournamentId, string scope)
    {
        RequireNm(tournamentId, true);
        // Only the two known modes are accepted, and this is checked before the lock is taken.
        if (scope is not ("unified" or "per_category"))
        {
            throw new ArgumentException("Неверный режим жеребьёвки");
        }
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE tournaments SET draw_scope = $scope, updated_at = $updated WHERE id = $id;";
            command.Parameters.AddWithValue("$scope", scope);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", tournamentId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns true only when the stored value converts to 1. NULL, a missing row or any other
    /// number, such as 2, gives false.
    /// </summary>
    public bool NmDrawPerEvent(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT draw_per_event FROM tournaments WHERE id = $id;";
            command.Parameters.AddWithValue("$id", tournamentId);
            var raw = command.ExecuteScalar();
            return raw is not null and not DBNull && Convert.ToInt32(raw) == 1;
        }
    }

    public void NmSetDrawPerEvent(string tournamentId, bool enabled)
    {
        RequireNm(tournamentId, true);
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE tournaments SET draw_per_event = $value, updated_at = $updated WHERE id = $id;";
            // The flag is stored as the integer 1 or 0, which is the form NmDrawPerEvent reads
            // back.
            command.Parameters.AddWithValue("$value", enabled ? 1 : 0);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", tournamentId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds one discipline per preset, in list order. If one call throws, the presets after it are
    /// not attempted.
    /// </summary>
    private void SeedNmDefaults(string tournamentId,
        IReadOnlyList<(string Name, string Mode, int Attempts)> presets)
    {
        foreach (var item in presets)
        {
            NmAddDiscipline(tournamentId, item.Name, item.Mode, item.Attempts);
        }
    }

    /// <summary>
    /// Shared guard: the tournament must exist and must be a participant-registration sport. When
    /// writing is true, an archived tournament is also rejected. Returns the loaded tournament so
    /// callers can use it.
    /// </summary>
    private Tournament RequireNm(string tournamentId, bool writing = false)
    {
        var tournament = Get(tournamentId) ?? throw new ArgumentException("Турнир не найден");
        if (!TournamentLabels.IsNmSport(tournament.Sport))
        {
            throw new ArgumentException("Это не регистрация участников");
        }
        if (writing && tournament.Status == "archived")
        {
            throw new ArgumentException("Соревнование завершено: изменения запрещены");
        }
        return tournament;
    }

    /// <summary>
    /// Rows are sorted by sort_order, and equal sort_order values fall back to name. The column
    /// declares no collation, so names compare with SQLite's default binary ordering rather than
    /// Russian culture rules.
    /// </summary>
    private List<NmDiscipline> ReadNmDisciplines(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT id, tournament_id, name, score_mode, attempts_count, sort_order
FROM nm_disciplines
WHERE tournament_id = $id
ORDER BY sort_order, name;
""";
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var items = new List<NmDiscipline>();
        while (reader.Read())
        {
            items.Add(new NmDiscipline
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Name = reader.GetString(2),
                ScoreMode = reader.GetString(3),
                AttemptsCount = reader.GetInt32(4),
                SortOrder = reader.GetInt32(5)
            });
        }
        return items;
    }

    /// <summary>
    /// Uses the same ordering as disciplines: sort_order first, then name with the default binary
    /// collation.
    /// </summary>
    private List<NmCategory> ReadNmCategories(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT id, tournament_id, name, sort_order
FROM nm_categories
WHERE tournament_id = $id
ORDER BY sort_order, name;
""";
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var items = new List<NmCategory>();
        while (reader.Read())
        {
            items.Add(new NmCategory
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Name = reader.GetString(2),
                SortOrder = reader.GetInt32(3)
            });
        }
        return items;
    }

    /// <summary>
    /// Teams have no sort_order column, so they are listed by name only.
    /// </summary>
    private List<NmTeam> ReadNmTeams(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT id, tournament_id, name
FROM nm_teams
WHERE tournament_id = $id
ORDER BY name;
""";
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var items = new List<NmTeam>();
        while (reader.Read())
        {
            items.Add(new NmTeam
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Name = reader.GetString(2)
            });
        }
        return items;
    }

    /// <summary>
    /// The inner joins drop any participant row whose discipline, team or category row is missing.
    /// Rows come out grouped by category order, then by FIO, then by discipline order. The draw
    /// number and the attempt columns are read as null when NULL.
    /// </summary>
    private List<NmParticipant> ReadNmParticipants(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT p.id, p.tournament_id, p.discipline_id, d.name, d.score_mode, p.fio,
       p.team_id, t.name, p.category_id, c.name, p.draw_no,
       p.attempt1, p.attempt2, p.attempt3, p.attempt4, p.attempt5
FROM nm_participants p
JOIN nm_disciplines d ON d.id = p.discipline_id
JOIN nm_teams t ON t.id = p.team_id
JOIN nm_categories c ON c.id = p.category_id
WHERE p.tournament_id = $id
ORDER BY c.sort_order, p.fio, d.sort_order;
""";
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        var items = new List<NmParticipant>();
        while (reader.Read())
        {
            items.Add(new NmParticipant
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                DisciplineId = reader.GetString(2),
                DisciplineName = reader.GetString(3),
                ScoreMode = reader.GetString(4),
                Fio = reader.GetString(5),
                TeamId = reader.GetString(6),
                TeamName = reader.GetString(7),
                CategoryId = reader.GetString(8),
                CategoryName = reader.GetString(9),
                DrawNo = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                Attempt1 = reader.IsDBNull(11) ? null : reader.GetString(11),
                Attempt2 = reader.IsDBNull(12) ? null : reader.GetString(12),
                Attempt3 = reader.IsDBNull(13) ? null : reader.GetString(13),
                Attempt4 = reader.IsDBNull(14) ? null : reader.GetString(14),
                Attempt5 = reader.IsDBNull(15) ? null : reader.GetString(15)
            });
        }
        return items;
    }

    /// <summary>
    /// Distance disciplines keep between 1 and 5 attempts, matching the five attempt columns; for
    /// example, 7 becomes 5 and 0 becomes 1. Every other score mode always gets exactly 1.
    /// </summary>
    private static int NormalizeAttempts(string scoreMode, int attemptsCount)
    {
        return scoreMode == "distance"
            ? Math.Clamp(attemptsCount, 1, 5)
            : 1;
    }

    /// <summary>
    /// MasRussian and NmRussian are both built from the read-only ru-RU culture, so they compare
    /// strings in the same way.
    /// </summary>
    private static readonly System.Globalization.CompareInfo MasRussian =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU").CompareInfo;
    private static readonly System.Globalization.CompareInfo NmRussian =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU").CompareInfo;

    /// <summary>
    /// Positional record holding an id, a tournament id, a category id, a system string, an ordered
    /// list of strings and an active flag. Record equality compares the Order list by reference,
    /// not by its contents.
    /// </summary>
    private sealed record MasBracketRow(
        string Id,
        string TournamentId,
        string CategoryId,
        string System,
        IReadOnlyList<string> Order,
        bool Active);
}
