/*
 * Stores and updates a tournament's matches, teams and Mas settings in SQLite through the shared
 * `_connection`. Saving a score reads the match and the tournament's sport, validates the score,
 * then reloads every match of that tournament. `BracketBuilder.Apply` recomputes the bracket, and
 * every match row is rewritten in one transaction that also bumps `updated_at`. The other helpers
 * read rows into `Tournament`, `Team` and `Match` objects, renumber seeds, add missing columns,
 * insert generated matches, and manage Mas draw scope, bout system and categories. Most public
 * methods do their database work inside `lock (_gate)`, and the private helpers take no lock of
 * their own.
 */
using Microsoft.Data.Sqlite;

namespace BelriBex.Core;

public sealed partial class TournamentStore : IDisposable
{
    /// <summary>
    /// Saves a plain two-number score. It throws `ArgumentException` if the match is unknown, if
    /// either team slot is still empty, or if the sport is an athlete sport. Because `replaceSets`
    /// is false, the match keeps its stored `sets_data` unless its score ends up incomplete after
    /// the bracket is reapplied.
    /// </summary>
    public void SaveScore(string matchId, int? score1, int? score2)
    {
        lock (_gate)
        {
            // These are declared outside the `using` block so the values outlive the lookup
            // command and its reader.
            string? tournamentId;
            string? stage;
            string? team1Id;
            string? team2Id;
            using (var lookup = _connection.CreateCommand())
            {
                lookup.CommandText = "SELECT tournament_id, stage, team1_id, team2_id FROM matches WHERE id = $id;";
                lookup.Parameters.AddWithValue("$id", matchId);
                using var reader = lookup.ExecuteReader();
                if (!reader.Read())
                {
                    throw new ArgumentException("Матч не найден");
                }
                tournamentId = reader.GetString(0);
                stage = reader.GetString(1);
                team1Id = reader.IsDBNull(2) ? null : reader.GetString(2);
                team2Id = reader.IsDBNull(3) ? null : reader.GetString(3);
                reader.Close();
                // A match whose feeder matches have not yet produced both teams cannot take a
                // score. This check runs before any write.
                if (team1Id is null || team2Id is null)
                {
                    throw new ArgumentException("Команды этого матча ещё не определены");
                }
            }
            using var sportCommand = _connection.CreateCommand();
            sportCommand.CommandText = "SELECT sport FROM tournaments WHERE id = $id;";
            sportCommand.Parameters.AddWithValue("$id", tournamentId);
            var sport = (string?)sportCommand.ExecuteScalar();
            if (TournamentLabels.IsAthleteSport(sport))
            {
                throw new ArgumentException("Счёт матча для этого вида не используется");
            }
            // Validation runs before `ApplyAndSave` starts a transaction, so a rejected score
            // leaves the database unchanged.
            BracketBuilder.ValidateScore(sport, stage, score1, score2);
            ApplyAndSave(tournamentId, sport!, matchId, score1, score2, null, replaceSets: false);
        }
    }

    /// <summary>
    /// Saves a volleyball result given as set text. The sets are parsed and checked against
    /// `setsToWin`, and the pair returned by `VolleyballScore.Count` becomes the match score.
    /// Unlike `SaveScore`, this replaces `sets_data` even when the new value is null.
    /// </summary>
    public void SaveVolleyball(string matchId, string setsData, int setsToWin)
    {
        lock (_gate)
        {
            // Parsing and validation happen before the database lookup, so malformed set text
            // throws without touching the tables.
            var sets = VolleyballScore.Parse(setsData);
            int? score1 = null;
            int? score2 = null;
            string? setsText = null;
            // An empty set list leaves both scores and the sets text null. The match is then saved
            // with no score and its `sets_data` cleared, because `replaceSets` is true.
            if (sets.Count > 0)
            {
                VolleyballScore.Validate(sets, setsToWin);
                (score1, score2) = VolleyballScore.Count(sets);
                setsText = VolleyballScore.Format(sets);
            }
            // This is the same lookup as in `SaveScore`, but with `using var` declarations. The
            // command and reader therefore stay alive until the method ends; the reader is closed
            // explicitly below before the next command runs.
            using var lookup = _connection.CreateCommand();
            lookup.CommandText = "SELECT tournament_id, stage, team1_id, team2_id FROM matches WHERE id = $id;";
            lookup.Parameters.AddWithValue("$id", matchId);
            using var reader = lookup.ExecuteReader();
            if (!reader.Read())
            {
                throw new ArgumentException("Матч не найден");
            }
            var tournamentId = reader.GetString(0);
            var stage = reader.GetString(1);
            string? team1Id = reader.IsDBNull(2) ? null : reader.GetString(2);
            string? team2Id = reader.IsDBNull(3) ? null : reader.GetString(3);
            reader.Close();
            if (team1Id is null || team2Id is null)
            {
                throw new ArgumentException("Команды этого матча ещё не определены");
            }
            using var sportCommand = _connection.CreateCommand();
            sportCommand.CommandText = "SELECT sport FROM tournaments WHERE id = $id;";
            sportCommand.Parameters.AddWithValue("$id", tournamentId);
            var sport = (string?)sportCommand.ExecuteScalar();
            if (TournamentLabels.IsAthleteSport(sport))
            {
                throw new ArgumentException("Счёт матча для этого вида не используется");
            }
            BracketBuilder.ValidateScore(sport, stage, score1, score2);
            ApplyAndSave(tournamentId, sport!, matchId, score1, score2, setsText, replaceSets: true);
        }
    }

    /// <summary>
    /// Recomputes the whole tournament after one match changes. It loads all matches in
    /// `LoadMatches` order, sets the played match's scores (and sets, when asked), and lets
    /// `BracketBuilder.Apply` update the list for this sport. It then persists the teams, scores,
    /// winner and sets of every match. The caller must hold `_gate` and must already have checked
    /// that `matchId` belongs to `tournamentId`, since `First` throws if it is absent.
    /// </summary>
    private void ApplyAndSave(string tournamentId, string sport, string matchId, int? score1, int? score2, string? setsData, bool replaceSets)
    {
        var matches = LoadMatches(tournamentId);
        var played = matches.First(item => item.Id == matchId);
        played.Score1 = score1;
        played.Score2 = score2;
        if (replaceSets)
        {
            played.SetsData = setsData;
        }
        // The return value of `Apply` is not used, so any change it makes must be made on these
        // `Match` objects for `WriteMatchState` to save it.
        BracketBuilder.Apply(matches, sport);
        // This runs after `Apply`, so any match left with either score missing loses its sets
        // text. That includes a volleyball match whose score was just cleared.
        foreach (var item in matches.Where(item => item.Score1 is null || item.Score2 is null))
        {
            item.SetsData = null;
        }
        // The transaction opens only after the in-memory work is done, so an exception in `Apply`
        // writes nothing. If a write throws before `Commit`, disposing the transaction rolls back
        // every row and the timestamp together.
        using var transaction = _connection.BeginTransaction();
        foreach (var match in matches)
        {
            // Every match of the tournament is rewritten, not only the one that was scored,
            // because `Apply` may have moved teams or winners elsewhere.
            WriteMatchState(transaction, match);
        }
        Touch(transaction, tournamentId);
        transaction.Commit();
    }

    /// <summary>
    /// Deletes every match of the tournament and clears its group settings in one transaction.
    /// Teams and other tournament fields are kept.
    /// </summary>
    public void ResetBracket(string tournamentId)
    {
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using (var remove = _connection.CreateCommand())
            {
                remove.Transaction = transaction;
                remove.CommandText = "DELETE FROM matches WHERE tournament_id = $id;";
                remove.Parameters.AddWithValue("$id", tournamentId);
                remove.ExecuteNonQuery();
            }
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "UPDATE tournaments SET group_count = NULL, advance_count = NULL WHERE id = $id;";
                clear.Parameters.AddWithValue("$id", tournamentId);
                clear.ExecuteNonQuery();
            }
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Disposes the connection without taking `_gate`, so it should not run while another call is
    /// still using the store.
    /// </summary>
    public void Dispose()
    {
        _connection.Dispose();
    }

    /// <summary>
    /// Returns the tournament's teams ordered by seed. A NULL roster column is passed to
    /// `TeamRoster.Parse` as null.
    /// </summary>
    private List<Team> ReadTeams(string tournamentId)
    {
        var teams = new List<Team>();
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT id, tournament_id, name, seed, roster
            FROM teams
            WHERE tournament_id = $id
            ORDER BY seed;
            """;
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            teams.Add(new Team
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Name = reader.GetString(2),
                Seed = reader.GetInt32(3),
                Roster = TeamRoster.Parse(reader.IsDBNull(4) ? null : reader.GetString(4)),
            });
        }
        return teams;
    }

    /// <summary>
    /// Renumbers the tournament's seeds to 1..n in their current order, with ties broken by name.
    /// All rows first get negative values, so no row is given a positive seed that another row
    /// still holds partway through. For example, seeds 2, 5, 5 become -1, -2, -3 and then 1, 2, 3.
    /// With no teams, nothing is updated.
    /// </summary>
    private void CompactSeeds(SqliteTransaction transaction, string tournamentId)
    {
        var ids = new List<string>();
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT id FROM teams WHERE tournament_id = $id ORDER BY seed, name;";
            read.Parameters.AddWithValue("$id", tournamentId);
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                ids.Add(reader.GetString(0));
            }
        }
        for (var index = 0; index < ids.Count; index += 1)
        {
            using var pause = _connection.CreateCommand();
            pause.Transaction = transaction;
            pause.CommandText = "UPDATE teams SET seed = $seed WHERE id = $id;";
            pause.Parameters.AddWithValue("$seed", -(index + 1));
            pause.Parameters.AddWithValue("$id", ids[index]);
            pause.ExecuteNonQuery();
        }
        for (var index = 0; index < ids.Count; index += 1)
        {
            using var set = _connection.CreateCommand();
            set.Transaction = transaction;
            set.CommandText = "UPDATE teams SET seed = $seed WHERE id = $id;";
            set.Parameters.AddWithValue("$seed", index + 1);
            set.Parameters.AddWithValue("$id", ids[index]);
            set.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Stamps `updated_at` with the current UTC time in round-trip `"O"` format. `ReadTournament`
    /// parses that format back with `RoundtripKind`, so the UTC kind survives.
    /// </summary>
    private void Touch(SqliteTransaction transaction, string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE tournaments SET updated_at = $updated WHERE id = $id;";
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", tournamentId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a reader positioned on a tournament row. The caller's SELECT must list, in columns 0–9:
    /// id, name, sport, format, date, description, status, server id, created and updated. Counts
    /// and teams come from separate queries, and `participantCount` is 0 unless given.
    /// </summary>
    private static Tournament ReadTournament(SqliteDataReader reader, IReadOnlyList<Team> teams, int teamCount, int? groupCount, int? advanceCount, int participantCount = 0)
    {
        return new Tournament
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            Sport = reader.GetString(2),
            Format = reader.GetString(3),
            Date = DateOnly.Parse(reader.GetString(4)),
            Description = reader.IsDBNull(5) ? null : reader.GetString(5),
            Status = reader.GetString(6),
            ServerId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
            CreatedAt = DateTime.Parse(reader.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedAt = DateTime.Parse(reader.GetString(9), null, System.Globalization.DateTimeStyles.RoundtripKind),
            TeamCount = teamCount,
            GroupCount = groupCount,
            AdvanceCount = advanceCount,
            ParticipantCount = participantCount,
            Teams = teams,
        };
    }

    /// <summary>
    /// Both counts are required. `advanceCount` is only used in validation against the team count;
    /// the group-stage matches are built from `groupCount` alone.
    /// </summary>
    private static IReadOnlyList<Match> BuildGroupStage(Tournament tournament, int? groupCount, int? advanceCount)
    {
        if (groupCount is null || advanceCount is null)
        {
            throw new ArgumentException("Укажите число групп и сколько команд выходит");
        }
        BracketBuilder.ValidateGroupSettings(tournament.Teams.Count, groupCount.Value, advanceCount.Value);
        return BracketBuilder.GroupStage(tournament.Id, tournament.Teams, groupCount.Value);
    }

    private void EnsureColumn(string table, string column, string definition)
    {
        using var read = _connection.CreateCommand();
        read.CommandText = "PRAGMA table_info(" + table + ");";
        using var reader = read.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }
        // The reader is closed before the `ALTER TABLE` command runs on the same connection.
        reader.Close();
        using var write = _connection.CreateCommand();
        write.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        write.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite returns `COUNT(*)` as a 64-bit integer, so `Convert.ToInt32` narrows it to `int`.
    /// </summary>
    private int CountMatches(string tournamentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM matches WHERE tournament_id = $id;";
        command.Parameters.AddWithValue("$id", tournamentId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Loads matches in stage order: group and round robin first, then winners, losers, playoff,
    /// final and reset, with any other stage last. Within a stage, matches are ordered by group
    /// name, round and match number. `ApplyAndSave` hands this order to `BracketBuilder.Apply`. The
    /// reader indexes 0–19 must stay in step with the SELECT column list.
    /// </summary>
    private List<Match> LoadMatches(string tournamentId)
    {
        var matches = new List<Match>();
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT id, tournament_id, stage, group_name, round_number, round_name, match_number,\n" +
            "       team1_id, team2_id, origin1, origin2, score1, score2, winner_id,\n" +
            "       winner_to_match_id, winner_to_slot, loser_to_match_id, loser_to_slot, sets_data, board_state\n" +
            "FROM matches\n" +
            "WHERE tournament_id = $id\n" +
            "ORDER BY\n" +
            "    CASE stage\n" +
            "        WHEN 'group' THEN 1\n" +
            "        WHEN 'round_robin' THEN 1\n" +
            "        WHEN 'winners' THEN 2\n" +
            "        WHEN 'losers' THEN 3\n" +
            "        WHEN 'playoff' THEN 4\n" +
            "        WHEN 'final' THEN 5\n" +
            "        WHEN 'reset' THEN 6\n" +
            "        ELSE 9\n" +
            "    END,\n" +
            "    group_name,\n" +
            "    round_number,\n" +
            "    match_number;";
        command.Parameters.AddWithValue("$id", tournamentId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            matches.Add(new Match
            {
                Id = reader.GetString(0),
                TournamentId = reader.GetString(1),
                Stage = reader.GetString(2),
                GroupName = reader.IsDBNull(3) ? null : reader.GetString(3),
                RoundNumber = reader.GetInt32(4),
                RoundName = reader.GetString(5),
                MatchNumber = reader.GetInt32(6),
                Team1Id = reader.IsDBNull(7) ? null : reader.GetString(7),
                Team2Id = reader.IsDBNull(8) ? null : reader.GetString(8),
                Origin1 = reader.GetString(9),
                Origin2 = reader.GetString(10),
                Score1 = reader.IsDBNull(11) ? null : reader.GetInt32(11),
                Score2 = reader.IsDBNull(12) ? null : reader.GetInt32(12),
                WinnerId = reader.IsDBNull(13) ? null : reader.GetString(13),
                WinnerToMatchId = reader.IsDBNull(14) ? null : reader.GetString(14),
                WinnerToSlot = reader.IsDBNull(15) ? null : reader.GetInt32(15),
                LoserToMatchId = reader.IsDBNull(16) ? null : reader.GetString(16),
                LoserToSlot = reader.IsDBNull(17) ? null : reader.GetInt32(17),
                SetsData = reader.IsDBNull(18) ? null : reader.GetString(18),
                BoardState = reader.IsDBNull(19) ? null : reader.GetString(19),
            });
        }
        return matches;
    }

    /// <summary>
    /// Inserts each generated match with its own command inside the caller's transaction.
    /// `sets_data` and `board_state` are not listed, so new rows get those columns' defaults.
    /// </summary>
    private void InsertMatches(SqliteTransaction transaction, IReadOnlyList<Match> matches)
    {
        foreach (var match in matches)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO matches (\n" +
                "    id, tournament_id, stage, group_name, round_number, round_name, match_number,\n" +
                "    team1_id, team2_id, origin1, origin2, score1, score2, winner_id,\n" +
                "    winner_to_match_id, winner_to_slot, loser_to_match_id, loser_to_slot)\n" +
                "VALUES (\n" +
                "    $id, $tournament, $stage, $group, $round, $roundName, $number,\n" +
                "    $team1, $team2, $origin1, $origin2, $score1, $score2, $winner,\n" +
                "    $winnerTo, $winnerSlot, $loserTo, $loserSlot);";
            BindMatch(command, match);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Updates only the fields a result can change: both teams, both scores, winner and sets.
    /// Stage, round, origins, bracket links and board state are left as stored. Null values are
    /// written as `DBNull`.
    /// </summary>
    private void WriteMatchState(SqliteTransaction transaction, Match match)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "UPDATE matches\n" +
            "SET team1_id = $team1, team2_id = $team2, score1 = $score1, score2 = $score2, winner_id = $winner, sets_data = $sets\n" +
            "WHERE id = $id;";
        command.Parameters.AddWithValue("$team1", (object?)match.Team1Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$team2", (object?)match.Team2Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$score1", (object?)match.Score1 ?? DBNull.Value);
        command.Parameters.AddWithValue("$score2", (object?)match.Score2 ?? DBNull.Value);
        command.Parameters.AddWithValue("$winner", (object?)match.WinnerId ?? DBNull.Value);
        command.Parameters.AddWithValue("$sets", (object?)match.SetsData ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", match.Id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The parameter names must match the placeholders in `InsertMatches`. Nullable fields are
    /// bound as `DBNull` so the database stores NULL.
    /// </summary>
    private static void BindMatch(SqliteCommand command, Match match)
    {
        command.Parameters.AddWithValue("$id", match.Id);
        command.Parameters.AddWithValue("$tournament", match.TournamentId);
        command.Parameters.AddWithValue("$stage", match.Stage);
        command.Parameters.AddWithValue("$group", (object?)match.GroupName ?? DBNull.Value);
        command.Parameters.AddWithValue("$round", match.RoundNumber);
        command.Parameters.AddWithValue("$roundName", match.RoundName);
        command.Parameters.AddWithValue("$number", match.MatchNumber);
        command.Parameters.AddWithValue("$team1", (object?)match.Team1Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$team2", (object?)match.Team2Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$origin1", match.Origin1);
        command.Parameters.AddWithValue("$origin2", match.Origin2);
        command.Parameters.AddWithValue("$score1", (object?)match.Score1 ?? DBNull.Value);
        command.Parameters.AddWithValue("$score2", (object?)match.Score2 ?? DBNull.Value);
        command.Parameters.AddWithValue("$winner", (object?)match.WinnerId ?? DBNull.Value);
        command.Parameters.AddWithValue("$winnerTo", (object?)match.WinnerToMatchId ?? DBNull.Value);
        command.Parameters.AddWithValue("$winnerSlot", (object?)match.WinnerToSlot ?? DBNull.Value);
        command.Parameters.AddWithValue("$loserTo", (object?)match.LoserToMatchId ?? DBNull.Value);
        command.Parameters.AddWithValue("$loserSlot", (object?)match.LoserToSlot ?? DBNull.Value);
    }
    /// <summary>
    /// Returns the trimmed name and throws `ArgumentException` with the given message when nothing
    /// is left after trimming.
    /// </summary>
    private static string RequireName(string name, string message)
    {
        var storedName = name.Trim();
        if (storedName.Length == 0)
        {
            throw new ArgumentException(message);
        }
        return storedName;
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes null. Anything else is trimmed and cut to 4000
    /// UTF-16 characters; for example, 4500 characters after trimming keep the first 4000.
    /// </summary>
    private static string? NormalizeDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }
        var storedDescription = description.Trim();
        return storedDescription.Length <= 4000 ? storedDescription : storedDescription[..4000];
    }

    /// <summary>
    /// The tournament is checked through `RequireMas` before `_gate` is taken; only the read itself
    /// runs under the lock.
    /// </summary>
    public string MasDrawScope(string tournamentId)
    {
        RequireMas(tournamentId, mayBeLocked: false);
        lock (_gate)
        {
            return ReadDrawScope(tournamentId);
        }
    }

    public void MasSetDrawScope(string tournamentId, string scope)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        // Only these two exact, case-sensitive values are accepted, and anything else throws
        // before the database is touched.
        if (scope != "unified" && scope != "per_category")
        {
            throw new ArgumentException("Неверный режим жеребьёвки");
        }
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // The scope and the timestamp are set in one statement, so no transaction or `Touch`
            // is needed.
            command.CommandText = "UPDATE tournaments SET draw_scope = $scope, updated_at = $updated WHERE id = $id;";
            command.Parameters.AddWithValue("$scope", scope);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", tournamentId);
            command.ExecuteNonQuery();
        }
    }

    public void MasSetBoutSystem(string tournamentId, string system)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        // The bout system is stored in the tournament's `format` column, and only these two values
        // pass.
        if (system != "double_ab" && system != "round_robin")
        {
            throw new ArgumentException("Неверный формат турнира");
        }
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE tournaments SET format = $format, updated_at = $updated WHERE id = $id;";
            command.Parameters.AddWithValue("$format", system);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", tournamentId);
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<MasCategory> MasCategories(string tournamentId)
    {
        RequireMas(tournamentId, mayBeLocked: false);
        lock (_gate)
        {
            return ReadCategories(tournamentId);
        }
    }

    /// <summary>
    /// Adds a Mas category, or returns the existing one whose name matches ignoring case under the
    /// current culture. A duplicate name writes nothing and does not change `updated_at`.
    /// </summary>
    public MasCategory MasAddCategory(string tournamentId, string name)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        name = RequireShortName(name, "Название категории обязательно");
        lock (_gate)
        {
            var existing = ReadCategories(tournamentId).FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null)
            {
                return existing;
            }
            using var countCommand = _connection.CreateCommand();
            countCommand.CommandText = "SELECT COALESCE(MAX(sort_order), 0) FROM mw_categories WHERE tournament_id = $id;";
            countCommand.Parameters.AddWithValue("$id", tournamentId);
            // The new category goes after the current highest `sort_order`; `COALESCE` makes the
            // first category 1. For example, existing orders 1, 2, 5 give 6, so gaps are kept, not
            // filled.
            var order = Convert.ToInt32(countCommand.ExecuteScalar()) + 1;
            // The `"N"` format gives 32 hex digits with no dashes.
            var identifier = Guid.NewGuid().ToString("N");
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO mw_categories (id, tournament_id, name, sort_order)
                VALUES ($id, $tournament, $name, $sort);
                """;
            command.Parameters.AddWithValue("$id", identifier);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$sort", order);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
            // The returned category is built from the values just inserted, not read back from the
            // table.
            return new MasCategory { Id = identifier, TournamentId = tournamentId, Name = name, SortOrder = order };
        }
    }
}
