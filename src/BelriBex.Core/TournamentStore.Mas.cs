using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BelriBex.Core;

/// <summary>Мас-рестлинг: заявка, жеребьёвка, сетки схваток и места — то, что вызывает его экран.</summary>
public sealed partial class TournamentStore
{
    public IReadOnlyList<MasTeam> MasTeams(string tournamentId)
    {
        // Reads pass mayBeLocked: false, so archived tournaments stay viewable. Writes pass true
        // and are rejected once the tournament is archived.
        RequireMas(tournamentId, mayBeLocked: false);
        lock (_gate) return ReadTeamsMas(tournamentId);
    }

    public IReadOnlyList<MasParticipant> MasParticipants(string tournamentId)
    {
        RequireMas(tournamentId, mayBeLocked: false);
        lock (_gate) return ReadParticipants(tournamentId);
    }

    public MasTeam MasAddTeam(string tournamentId, string name)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        name = RequireShortName(name, "Название команды обязательно");
        lock (_gate)
        {
            // A name equal to an existing one under a current-culture, case-insensitive compare
            // returns that team, so no duplicate is inserted.
            var existing = ReadTeamsMas(tournamentId).FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null) return existing;
            var id = Guid.NewGuid().ToString("N");
            // Write runs in its own transaction and stamps the tournament through Touch.
            Write(tournamentId, "INSERT INTO mw_teams (id, tournament_id, name) VALUES ($id, $tournament, $name);",
                ("$id", id), ("$tournament", tournamentId), ("$name", name));
            return new MasTeam { Id = id, TournamentId = tournamentId, Name = name };
        }
    }

    public void MasRenameTeam(string tournamentId, string teamId, string name)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        name = RequireShortName(name, "Название команды обязательно");
        lock (_gate)
        {
            // Zero rows means the id is unknown or belongs to another tournament.
            if (Write(tournamentId, "UPDATE mw_teams SET name = $name WHERE id = $id AND tournament_id = $tournament;",
                    ("$name", name), ("$id", teamId), ("$tournament", tournamentId)) == 0)
                throw new ArgumentException("Команда не найдена");
        }
    }

    /// <summary>Удаляет команду и её участников.</summary>
    public void MasRemoveTeam(string tournamentId, string teamId)
    {
        // An unknown id deletes nothing and raises no error. Participants reference the team
        // through ON DELETE CASCADE.
        RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
            Write(tournamentId, "DELETE FROM mw_teams WHERE id = $id AND tournament_id = $tournament;",
                ("$id", teamId), ("$tournament", tournamentId));
    }

    public void MasRenameCategory(string tournamentId, string categoryId, string name)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        name = RequireShortName(name, "Название категории обязательно");
        lock (_gate)
        {
            if (Write(tournamentId, "UPDATE mw_categories SET name = $name WHERE id = $id AND tournament_id = $tournament;",
                    ("$name", name), ("$id", categoryId), ("$tournament", tournamentId)) == 0)
                throw new ArgumentException("Категория не найдена");
        }
    }

    /// <summary>Удаляет категорию вместе с её участниками и сеткой.</summary>
    public void MasRemoveCategory(string tournamentId, string categoryId)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
            Write(tournamentId, "DELETE FROM mw_categories WHERE id = $id AND tournament_id = $tournament;",
                ("$id", categoryId), ("$tournament", tournamentId));
    }

    /// <summary>
    /// A single add goes through the batch path, so it gets the same validation and transaction.
    /// </summary>
    public MasParticipant MasAddParticipant(string tournamentId, string fio, string teamId, string categoryId) =>
        MasAddParticipants(tournamentId, teamId, categoryId, [fio])[0];

    /// <summary>Регистрирует список ФИО в одной команде и категории — все или никого.</summary>
    public IReadOnlyList<MasParticipant> MasAddParticipants(
        string tournamentId, string teamId, string categoryId, IReadOnlyList<string> names)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        // Every name is normalised before the lock is taken. One bad name rejects the whole batch
        // and nothing is written.
        var fios = names.Select(RequireFio).ToList();
        if (fios.Count == 0) throw new ArgumentException("Список ФИО пуст");
        lock (_gate)
        {
            // The team and category must belong to this tournament, not just exist.
            EnsureTeam(tournamentId, teamId);
            EnsureCategory(tournamentId, categoryId);
            // Ids are made up front so the rows can be read back in input order after the commit.
            var ids = fios.Select(_ => Guid.NewGuid().ToString("N")).ToList();
            using var transaction = _connection.BeginTransaction();
            for (var index = 0; index < fios.Count; index++)
                InsertParticipant(transaction, ids[index], tournamentId, fios[index], teamId, categoryId);
            Touch(transaction, tournamentId);
            transaction.Commit();
            // The rows are read back after the commit so the result carries the joined team and
            // category names.
            return ids.Select(id => ReadParticipant(id)!).ToList();
        }
    }

    public void MasUpdateParticipant(string participantId, string fio, string teamId, string categoryId)
    {
        // This also rejects participants of archived tournaments before any change is made.
        var person = RequireMasParticipant(participantId);
        fio = RequireFio(fio);
        lock (_gate)
        {
            // The checks use the participant's own tournament, so moving someone to another
            // tournament's team or category is refused.
            EnsureTeam(person.TournamentId, teamId);
            EnsureCategory(person.TournamentId, categoryId);
            Write(person.TournamentId, "UPDATE mw_participants SET fio = $fio, team_id = $team, category_id = $category WHERE id = $id;",
                ("$fio", fio), ("$team", teamId), ("$category", categoryId), ("$id", participantId));
        }
    }

    public void MasRemoveParticipant(string participantId)
    {
        var person = RequireMasParticipant(participantId);
        lock (_gate) Write(person.TournamentId, "DELETE FROM mw_participants WHERE id = $id;", ("$id", participantId));
    }

    /// <summary>
    /// A null number clears the draw number. Ids outside this tournament match no row and are
    /// skipped without error. All updates share one transaction.
    /// </summary>
    public void MasSetDrawNumbers(string tournamentId, IReadOnlyDictionary<string, int?> numbers)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            foreach (var (participantId, drawNo) in numbers)
                Execute(transaction, "UPDATE mw_participants SET draw_no = $draw WHERE id = $id AND tournament_id = $tournament;",
                    ("$draw", drawNo), ("$id", participantId), ("$tournament", tournamentId));
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>Место вручную; в категории, идущей по сетке, место определяет сетка.</summary>
    public void MasSetPlace(string participantId, int? place)
    {
        var person = RequireMasParticipant(participantId);
        lock (_gate)
        {
            // Only an active bracket blocks manual places. With no bracket, or an inactive one,
            // the place is written as given.
            if (ReadBracket(person.TournamentId, person.CategoryId) is { Active: true })
                throw new ArgumentException("Место в этой категории определяется сеткой: измените результат схватки");
            Write(person.TournamentId, "UPDATE mw_participants SET place = $place WHERE id = $id;",
                ("$place", place), ("$id", participantId));
        }
    }

    public MasBracketView? MasBracket(string tournamentId, string categoryId)
    {
        var tournament = RequireMas(tournamentId, mayBeLocked: false);
        lock (_gate)
        {
            var bracket = ReadBracket(tournamentId, categoryId);
            if (bracket is null) return null;
            // Чтение сверяет места с результатами схваток. В архиве — только чтение.
            if (bracket.Active && tournament.Status != "archived")
            {
                // Places are recomputed from the bouts and compared with the stored ones. A
                // transaction is opened only when some differ, so an ordinary read writes nothing.
                var places = ResolveStored(bracket, transaction: null!).Places;
                var stored = ReadParticipants(tournamentId).ToDictionary(person => person.Id, person => person.Place);
                // A participant missing on either side counts as null for the comparison.
                if (bracket.Order.Any(id => (places.TryGetValue(id, out var place) ? place : null) != stored.GetValueOrDefault(id)))
                {
                    using var transaction = _connection.BeginTransaction();
                    Refresh(transaction, bracket);
                    transaction.Commit();
                }
            }
            return ProjectBracket(bracket);
        }
    }

    /// <summary>Сетка категории по порядку жеребьёвки и системе схваток турнира; пересборка сносит схватки.</summary>
    public void MasBuildBracket(string tournamentId, string categoryId, bool rebuild)
    {
        var tournament = RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
        {
            EnsureCategory(tournamentId, categoryId);
            // The order is draw number, then name, then id. Participants without a draw number go
            // last.
            var ids = CategoryOrder(tournamentId, categoryId).Select(person => person.Id).ToList();
            if (ids.Count < 2) throw new ArgumentException("Для сетки нужно минимум 2 участника в категории");
            var existing = ReadBracket(tournamentId, categoryId);
            if (existing is not null && !rebuild) throw new ArgumentException("Сетка для этой категории уже построена");
            // Every tournament format except round_robin builds the double_ab system.
            var system = tournament.Format == "round_robin" ? "round_robin" : "double_ab";
            var orderJson = JsonSerializer.Serialize(ids);
            using var transaction = _connection.BeginTransaction();
            if (existing is null)
            {
                Execute(transaction, """
                    INSERT INTO mw_brackets (id, tournament_id, category_id, bracket_system, order_json, is_active)
                    VALUES ($id, $tournament, $category, $system, $order, 1);
                    """,
                    ("$id", Guid.NewGuid().ToString("N")), ("$tournament", tournamentId), ("$category", categoryId),
                    ("$system", system), ("$order", orderJson));
            }
            else
            {
                // A rebuild drops every recorded bout of the bracket, stores the new order and
                // switches the bracket back on.
                Execute(transaction, "DELETE FROM mw_bouts WHERE bracket_id = $id;", ("$id", existing.Id));
                Execute(transaction, "UPDATE mw_brackets SET order_json = $order, bracket_system = $system, is_active = 1 WHERE id = $id;",
                    ("$order", orderJson), ("$system", system), ("$id", existing.Id));
            }
            // Places of everyone in the new order start empty, and Refresh fills them as results
            // are saved.
            WritePlaces(transaction, ids, ids.ToDictionary(id => id, _ => (int?)null));
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void MasSaveBout(string tournamentId, string categoryId, int matchNo, string? winnerId, string? score, bool noShow)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        // A blank score is stored as null.
        score = string.IsNullOrWhiteSpace(score) ? null : score.Trim();
        lock (_gate)
        {
            var bracket = ReadBracket(tournamentId, categoryId) ?? throw new ArgumentException("Сетка не найдена");
            // Bout numbers come from the resolved layout, not from stored rows, so matchNo
            // addresses a position in the current bracket.
            var bout = ResolveStored(bracket, transaction: null!).Bouts.FirstOrDefault(item => item.No == matchNo)
                ?? throw new ArgumentException("Схватка не найдена");
            // The result is checked before the transaction opens, so an invalid result writes
            // nothing.
            RequireBoutResult(bout, winnerId, score);
            using var transaction = _connection.BeginTransaction();
            // У схватки один записанный результат: новый заменяет прежний.
            DeleteMasBout(transaction, bracket.Id, bout);
            Execute(transaction, """
                INSERT INTO mw_bouts (id, bracket_id, round_no, grp, p1_id, p2_id, winner_id, score, no_show)
                VALUES ($id, $bracket, $round, $grp, $p1, $p2, $winner, $score, $noShow);
                """,
                ("$id", Guid.NewGuid().ToString("N")), ("$bracket", bracket.Id), ("$round", bout.Stage), ("$grp", bout.Group),
                ("$p1", bout.P1Id), ("$p2", bout.P2Id), ("$winner", winnerId), ("$score", score), ("$noShow", noShow ? 1 : 0));
            // Refresh deletes stored bouts the resolved layout no longer uses and rewrites the
            // places from the new outcome.
            Refresh(transaction, bracket);
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void MasClearBout(string tournamentId, string categoryId, int matchNo)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
        {
            var bracket = ReadBracket(tournamentId, categoryId) ?? throw new ArgumentException("Сетка не найдена");
            var bout = ResolveStored(bracket, transaction: null!).Bouts.FirstOrDefault(item => item.No == matchNo)
                ?? throw new ArgumentException("Схватка не найдена");
            using var transaction = _connection.BeginTransaction();
            // Only a done bout has a stored row. Clearing any other bout still runs Refresh.
            if (bout.Status == "done") DeleteMasBout(transaction, bracket.Id, bout);
            Refresh(transaction, bracket);
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>Включает сетку (места снова по схваткам) или переводит категорию на ручные места.</summary>
    public void MasSetBracketActive(string tournamentId, string categoryId, bool active)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
        {
            var bracket = ReadBracket(tournamentId, categoryId) ?? throw new ArgumentException("Сетка не найдена");
            using var transaction = _connection.BeginTransaction();
            Execute(transaction, "UPDATE mw_brackets SET is_active = $active WHERE id = $id;", ("$active", active ? 1 : 0), ("$id", bracket.Id));
            // The row was read while still inactive, so Refresh gets an active copy. Without it,
            // the places would not be rewritten.
            if (active) Refresh(transaction, bracket with { Active = true });
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>Удаляет сетку и схватки; места, что дала сетка, очищаются, ручные остаются.</summary>
    public void MasClearBracket(string tournamentId, string categoryId)
    {
        RequireMas(tournamentId, mayBeLocked: true);
        lock (_gate)
        {
            var bracket = ReadBracket(tournamentId, categoryId) ?? throw new ArgumentException("Сетка не найдена");
            using var transaction = _connection.BeginTransaction();
            // Places are cleared only when the bracket set them. When it is inactive, the places
            // are manual and stay. Bouts go through the cascade on bracket_id.
            if (bracket.Active) WritePlaces(transaction, bracket.Order, bracket.Order.ToDictionary(id => id, _ => (int?)null));
            Execute(transaction, "DELETE FROM mw_brackets WHERE id = $id;", ("$id", bracket.Id));
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    private MasParticipant RequireMasParticipant(string participantId)
    {
        MasParticipant? person;
        // The read is done under the lock, and the tournament check runs after it, outside the
        // lock.
        lock (_gate) person = ReadParticipant(participantId);
        if (person is null) throw new ArgumentException("Участник не найден");
        RequireMas(person.TournamentId, mayBeLocked: true);
        return person;
    }

    /// <summary>Результат схватки: оба участника известны, победитель — один из них, счёт с ним согласен.</summary>
    private static void RequireBoutResult(MasResolvedBout bout, string? winnerId, string? score)
    {
        // A pending bout cannot take a result, but saving again over a done bout is allowed.
        if (bout.Status is not ("ready" or "done") || bout.P1Id is null || bout.P2Id is null)
            throw new ArgumentException("Участники этой схватки ещё не определены");
        if (winnerId is null || (winnerId != bout.P1Id && winnerId != bout.P2Id))
            throw new ArgumentException("Победитель должен быть участником схватки");
        MasWrestlingBracket.ValidateScore(score, winnerId, bout.P1Id, bout.P2Id);
    }

    /// <summary>
    /// The pair is matched in both orders, so a row stored with the participants swapped relative
    /// to the current layout is still replaced.
    /// </summary>
    private void DeleteMasBout(SqliteTransaction transaction, string bracketId, MasResolvedBout bout) =>
        Execute(transaction, """
            DELETE FROM mw_bouts
            WHERE bracket_id = $bracket AND grp = $grp AND round_no = $round
              AND ((p1_id = $p1 AND p2_id = $p2) OR (p1_id = $p2 AND p2_id = $p1));
            """,
            ("$bracket", bracketId), ("$grp", bout.Group), ("$round", bout.Stage), ("$p1", bout.P1Id), ("$p2", bout.P2Id));

    /// <summary>Одна команда в своей транзакции с отметкой времени турнира; возвращает число строк.</summary>
    private int Write(string tournamentId, string sql, params (string Name, object? Value)[] parameters)
    {
        // Each call commits on its own, so it must not be used while another transaction is open
        // on the connection.
        using var transaction = _connection.BeginTransaction();
        var changed = Execute(transaction, sql, parameters);
        Touch(transaction, tournamentId);
        transaction.Commit();
        return changed;
    }

    private int Execute(SqliteTransaction transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // null becomes DBNull.Value so the column gets SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }
}
