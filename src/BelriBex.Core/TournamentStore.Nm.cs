/*
 * Keeps the data of a national multi-event tournament: categories, teams, per-category discipline
 * sets, and participant rows that hold one athlete in one discipline with a draw number and five
 * attempts. Most public methods first call RequireNm, with writing: true for changes, and then
 * take the shared _gate lock, so reads and writes on the one _connection never interleave. Each
 * change runs inside its own transaction and calls Touch on that transaction just before Commit.
 * If an exception is thrown first, the `using` transaction is disposed without a commit, and the
 * change is rolled back. The standings methods read disciplines, participants and settings under
 * the same lock, and then hand them to RankRows, PlacesFor and NationalMultiScoring.
 */
namespace BelriBex.Core;

public sealed partial class TournamentStore
{
    // ——— Нацмульти: категории составов, каждая со своим набором видов и своей сеткой

    /// <summary>Подпись набора видов категории для панели; «все виды» — если набор не задан.</summary>
    public string NmCategoryDisciplinesLabel(string tournamentId, string categoryId)
    {
        // This is a read, so the check runs without writing: true. The lock then keeps the
        // discipline-set read and the discipline list consistent with each other.
        RequireNm(tournamentId);
        lock (_gate)
        {
            // A null result means the category has no stored set, which is the "all disciplines"
            // case. An empty but non-null set falls through to the lookup below.
            var ids = ReadCategoryDisciplineIds(tournamentId, categoryId);
            if (ids is null) return "все виды";
            // The names follow the order of ReadNmDisciplines, not the order of the stored ids.
            // Ids whose discipline is no longer listed are dropped. For example, stored ids {a, c}
            // against disciplines a (name A) and b yield "A". If none match, the label is "—".
            var names = ReadNmDisciplines(tournamentId)
                .Where(item => ids.Contains(item.Id)).Select(item => item.Name).ToList();
            return names.Count == 0 ? "—" : string.Join(", ", names);
        }
    }

    /// <summary>
    /// Назначает категории набор видов и приводит к нему записи участников категории.
    /// Возвращает, сколько спортсменов в категории и сколько их записей добавлено и удалено.
    /// </summary>
    public (int Athletes, int Added, int Removed) NmSetCategoryDisciplines(
        string tournamentId, string categoryId, bool all, IReadOnlyList<string> disciplineIds)
    {
        // Write check first, so a tournament of the wrong kind is rejected before the category
        // lookup and before any transaction is opened.
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            // The category object is needed later by SyncCategoryParticipants. Looking it up here
            // also rejects an unknown id before anything is written.
            var category = ReadNmCategories(tournamentId).FirstOrDefault(item => item.Id == categoryId)
                ?? throw new ArgumentException("Категория не найдена");
            var known = ReadNmDisciplines(tournamentId).ToDictionary(item => item.Id);
            // With `all` set, ids stays null. Otherwise unknown ids are silently dropped and
            // repeats are removed by ordinal comparison. For example, ["x", "x", "bogus"] with
            // only x known becomes ["x"].
            List<string>? ids = all
                ? null
                : disciplineIds.Where(known.ContainsKey).Distinct(StringComparer.Ordinal).ToList();
            // If every requested id was unknown or the list was empty, and "all" is off, the call
            // fails here, before the old set is deleted.
            if (!all && (ids is null || ids.Count == 0))
                throw new ArgumentException("Отметьте хотя бы один вид или включите «Все виды»");
            // One transaction covers the delete, the re-inserts, the participant sync and Touch. A
            // failure anywhere leaves both the old set and the old participant rows in place.
            using var transaction = _connection.BeginTransaction();
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            // The old set is always cleared first. With `all`, nothing is inserted back, so the
            // category ends up with no stored set rows.
            delete.CommandText =
                "DELETE FROM nm_category_disciplines WHERE tournament_id = $tournament AND category_id = $category;";
            delete.Parameters.AddWithValue("$tournament", tournamentId);
            delete.Parameters.AddWithValue("$category", categoryId);
            delete.ExecuteNonQuery();
            if (!all && ids is not null)
                foreach (var id in ids)
                {
                    using var insert = _connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText =
                        """
                        INSERT INTO nm_category_disciplines (tournament_id, category_id, discipline_id)
                        VALUES ($tournament, $category, $discipline);
                        """;
                    insert.Parameters.AddWithValue("$tournament", tournamentId);
                    insert.Parameters.AddWithValue("$category", categoryId);
                    insert.Parameters.AddWithValue("$discipline", id);
                    insert.ExecuteNonQuery();
                }
            // The participant rows are brought in line with the set only when a concrete set was
            // given. For "all", the call reports (0, 0, 0) and leaves every participant row as it
            // was. The sync receives the open transaction, so its changes commit or roll back with
            // the set.
            var pruned = !all && ids is not null
                ? SyncCategoryParticipants(transaction, tournamentId, category, ids)
                : (0, 0, 0);
            // Touch joins the same transaction, so the timestamp or version change commits only
            // together with the new set.
            Touch(transaction, tournamentId);
            transaction.Commit();
            return pruned;
        }
    }

    public IReadOnlyList<NmCategory> NmCategories(string tournamentId)
    {
        RequireNm(tournamentId);
        // Returns whatever ReadNmCategories yields, read while holding the lock.
        lock (_gate) return ReadNmCategories(tournamentId);
    }

    public NmCategory NmAddCategory(string tournamentId, string name)
    {
        RequireNm(tournamentId, writing: true);
        // The value returned by RequireShortName replaces the argument, so the duplicate check,
        // the insert and the returned object all use the processed name.
        name = RequireShortName(name, "Название категории обязательно");
        lock (_gate)
        {
            // The duplicate check ignores case under the current culture, so "Юниоры" matches an
            // existing "юниоры". In that case the existing category is returned without any write
            // or Touch.
            var existing = ReadNmCategories(tournamentId)
                .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null) return existing;
            using var order = _connection.CreateCommand();
            // COALESCE turns "no categories yet" into 0, so the first category gets sort order 1.
            // If the current maximum is 3, the new category gets 4. This read happens before the
            // transaction but under the lock, which keeps other callers from slipping in between.
            order.CommandText = "SELECT COALESCE(MAX(sort_order), 0) FROM nm_categories WHERE tournament_id = $id;";
            order.Parameters.AddWithValue("$id", tournamentId);
            int nextOrder = Convert.ToInt32(order.ExecuteScalar()) + 1;
            // The "N" format gives 32 hex digits without hyphens. All ids created in this file use
            // that same form.
            var id = Guid.NewGuid().ToString("N");
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO nm_categories (id, tournament_id, name, sort_order)
                VALUES ($id, $tournament, $name, $sort);
                """;
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$sort", nextOrder);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
            // The result is built from the values just written rather than read back from the
            // table.
            return new NmCategory { Id = id, TournamentId = tournamentId, Name = name, SortOrder = nextOrder };
        }
    }

    public void NmRenameCategory(string tournamentId, string categoryId, string name)
    {
        RequireNm(tournamentId, writing: true);
        // Unlike NmAddCategory, renaming does not look for another category that already has the
        // same name.
        name = RequireShortName(name, "Название категории обязательно");
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE nm_categories SET name = $name WHERE id = $id AND tournament_id = $tournament;";
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$id", categoryId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            // The id must belong to this tournament as well as exist. Zero affected rows throw,
            // and the uncommitted transaction is rolled back on dispose, so Touch never takes
            // effect.
            if (command.ExecuteNonQuery() == 0) throw new ArgumentException("Категория не найдена");
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Удаляет категорию вместе со сеткой, набором видов и спортсменами, записанными в неё.
    /// </summary>
    public void NmRemoveCategory(string tournamentId, string categoryId)
    {
        // The deletes run in one transaction in this order: brackets, discipline set,
        // participants, then the category row. An unknown category id raises no error, but Touch
        // still runs and commits.
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using (var bracket = _connection.CreateCommand())
            {
                bracket.Transaction = transaction;
                // There is no discipline filter, so every bracket of this category is removed,
                // across all disciplines.
                bracket.CommandText = "DELETE FROM nm_brackets WHERE tournament_id = $tournament AND category_id = $id;";
                bracket.Parameters.AddWithValue("$tournament", tournamentId);
                bracket.Parameters.AddWithValue("$id", categoryId);
                bracket.ExecuteNonQuery();
            }
            using (var disciplines = _connection.CreateCommand())
            {
                disciplines.Transaction = transaction;
                disciplines.CommandText =
                    "DELETE FROM nm_category_disciplines WHERE tournament_id = $tournament AND category_id = $id;";
                disciplines.Parameters.AddWithValue("$tournament", tournamentId);
                disciplines.Parameters.AddWithValue("$id", categoryId);
                disciplines.ExecuteNonQuery();
            }
            using (var participants = _connection.CreateCommand())
            {
                participants.Transaction = transaction;
                // The participant rows of this category go too, across every team and discipline,
                // and their draw numbers and attempts go with them.
                participants.CommandText = "DELETE FROM nm_participants WHERE tournament_id = $tournament AND category_id = $id;";
                participants.Parameters.AddWithValue("$tournament", tournamentId);
                participants.Parameters.AddWithValue("$id", categoryId);
                participants.ExecuteNonQuery();
            }
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM nm_categories WHERE id = $id AND tournament_id = $tournament;";
            command.Parameters.AddWithValue("$id", categoryId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public IReadOnlyList<NmTeam> NmTeams(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate) return ReadNmTeams(tournamentId);
    }

    public NmTeam NmAddTeam(string tournamentId, string name)
    {
        RequireNm(tournamentId, writing: true);
        // As with categories, the processed name is used from here on.
        name = RequireShortName(name, "Название команды обязательно");
        lock (_gate)
        {
            // A name that matches an existing team case-insensitively returns that team unchanged,
            // with no write and no Touch.
            var existing = ReadNmTeams(tournamentId)
                .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null) return existing;
            var id = Guid.NewGuid().ToString("N");
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO nm_teams (id, tournament_id, name) VALUES ($id, $tournament, $name);";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.Parameters.AddWithValue("$name", name);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
            return new NmTeam { Id = id, TournamentId = tournamentId, Name = name };
        }
    }

    public void NmRenameTeam(string tournamentId, string teamId, string name)
    {
        RequireNm(tournamentId, writing: true);
        name = RequireShortName(name, "Название команды обязательно");
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE nm_teams SET name = $name WHERE id = $id AND tournament_id = $tournament;";
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$id", teamId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            // Zero affected rows, meaning an unknown id or a team of another tournament, throw and
            // roll back.
            if (command.ExecuteNonQuery() == 0) throw new ArgumentException("Команда не найдена");
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>Удаляет команду и всех её спортсменов.</summary>
    public void NmRemoveTeam(string tournamentId, string teamId)
    {
        // The participants of the team are deleted first, in every category and discipline, and
        // then the team row, all in one transaction. An unknown team id is not reported.
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using (var participants = _connection.CreateCommand())
            {
                participants.Transaction = transaction;
                participants.CommandText = "DELETE FROM nm_participants WHERE tournament_id = $tournament AND team_id = $id;";
                participants.Parameters.AddWithValue("$tournament", tournamentId);
                participants.Parameters.AddWithValue("$id", teamId);
                participants.ExecuteNonQuery();
            }
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM nm_teams WHERE id = $id AND tournament_id = $tournament;";
            command.Parameters.AddWithValue("$id", teamId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public IReadOnlyList<NmParticipant> NmParticipants(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate) return ReadNmParticipants(tournamentId);
    }

    /// <summary>
    /// Регистрирует спортсмена, выступающего сразу в нескольких видах: по одной записи на
    /// каждый вид. Одинаковые записи того же атлета, команды и категории сохраняются одной.
    /// </summary>
    public IReadOnlyList<NmParticipant> NmRegisterAthlete(
        string tournamentId, string fio, string teamId, string categoryId, IReadOnlyList<string> disciplineIds)
    {
        RequireNm(tournamentId, writing: true);
        // The FIO returned by RequireFio is what gets stored and compared below.
        fio = RequireFio(fio);
        // This checks the raw list, so a list made only of repeats still passes here.
        if (disciplineIds.Count == 0) throw new ArgumentException("Выберите хотя бы один вид");
        lock (_gate)
        {
            // A limit of 0 or less means no limit. Only distinct ids are counted: with a limit of
            // 3, [a, a, b, c, d] counts as 4 and is rejected.
            int maxDisciplines = ReadNmSettings(tournamentId).MaxEntryDisciplines;
            if (maxDisciplines > 0 && disciplineIds.Distinct(StringComparer.Ordinal).Count() > maxDisciplines)
                throw new ArgumentException($"Можно выбрать не больше {maxDisciplines} видов");
            var known = ReadNmDisciplines(tournamentId).ToDictionary(item => item.Id);
            var teams = ReadNmTeams(tournamentId).ToDictionary(item => item.Id);
            var categories = ReadNmCategories(tournamentId).ToDictionary(item => item.Id);
            // Team and category are checked once, before the transaction. Disciplines are checked
            // one by one inside the loop.
            if (!teams.ContainsKey(teamId)) throw new ArgumentException("Команда не найдена");
            if (!categories.ContainsKey(categoryId)) throw new ArgumentException("Категория не найдена");
            using var transaction = _connection.BeginTransaction();
            // An unknown discipline throws partway through the loop. Because the transaction is
            // then never committed, none of the rows inserted earlier in this call are kept.
            foreach (var disciplineId in disciplineIds.Distinct(StringComparer.Ordinal))
            {
                if (!known.ContainsKey(disciplineId)) throw new ArgumentException("Вид не найден");
                using (var exist = _connection.CreateCommand())
                {
                    exist.Transaction = transaction;
                    // This is the duplicate check: same tournament, discipline, team and category,
                    // with the FIO compared through SQL lower() on both sides.
                    exist.CommandText =
                        """
                        SELECT COUNT(*) FROM nm_participants
                        WHERE tournament_id = $tournament AND discipline_id = $discipline
                          AND team_id = $team AND category_id = $category
                          AND lower(fio) = lower($fio);
                        """;
                    exist.Parameters.AddWithValue("$tournament", tournamentId);
                    exist.Parameters.AddWithValue("$discipline", disciplineId);
                    exist.Parameters.AddWithValue("$team", teamId);
                    exist.Parameters.AddWithValue("$category", categoryId);
                    exist.Parameters.AddWithValue("$fio", fio);
                    // A matching row is left as it is, keeping its draw number and attempts, and
                    // no second row is added for that discipline.
                    if (Convert.ToInt32(exist.ExecuteScalar()) > 0) continue;
                }
                var id = Guid.NewGuid().ToString("N");
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // A new row starts with no draw number and all five attempts NULL.
                command.CommandText =
                    """
                    INSERT INTO nm_participants
                    (id, tournament_id, discipline_id, team_id, category_id, fio, draw_no, attempt1, attempt2, attempt3, attempt4, attempt5)
                    VALUES ($id, $tournament, $discipline, $team, $category, $fio, NULL, NULL, NULL, NULL, NULL, NULL);
                    """;
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.Parameters.AddWithValue("$discipline", disciplineId);
                command.Parameters.AddWithValue("$team", teamId);
                command.Parameters.AddWithValue("$category", categoryId);
                command.Parameters.AddWithValue("$fio", fio);
                command.ExecuteNonQuery();
            }
            // Touch runs even when every discipline was already registered and nothing was
            // inserted.
            Touch(transaction, tournamentId);
            transaction.Commit();
            // Возвращаем именно те записи, что были поданы сейчас (существующие с тем же
            // ключом — тоже).
            return ReadNmParticipants(tournamentId).Where(person =>
                string.Equals(person.Fio, fio, StringComparison.CurrentCultureIgnoreCase)
                && person.TeamId == teamId && person.CategoryId == categoryId
                && disciplineIds.Contains(person.DisciplineId)).ToList();
        }
    }

    /// <summary>
    /// «Массово добавить»: каждая непустая строка текста — спортсмен, зарегистрированный в выбранных
    /// видах, как в <see cref="NmRegisterAthlete"/>. ФИО проверяются все до первой записи.
    /// </summary>
    public IReadOnlyList<NmParticipant> NmBulkRegister(
        string tournamentId, string text, string teamId, string categoryId, IReadOnlyList<string> disciplineIds)
    {
        // The text is split on '\n' only, and blank or whitespace-only lines are skipped. Every
        // remaining line goes through RequireFio before any registration, so one invalid name
        // rejects the whole batch with nothing written. For example, "Иванов\n\n Петров " produces
        // two names.
        var names = text.Split('\n').Where(line => line.Trim().Length > 0).Select(RequireFio).ToList();
        if (names.Count == 0) throw new ArgumentException("Вставьте хотя бы одно ФИО");
        // _gate is held across the whole batch, and the same thread takes it again inside
        // NmRegisterAthlete. Each name still commits its own transaction, one after another, and
        // the result joins the per-name lists in the order of the lines.
        lock (_gate)
            return names.SelectMany(fio => NmRegisterAthlete(tournamentId, fio, teamId, categoryId, disciplineIds)).ToList();
    }

    public void NmRemoveParticipant(string tournamentId, string participantId)
    {
        // Deleting an unknown or foreign id is not reported. Touch still runs and commits.
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM nm_participants WHERE id = $id AND tournament_id = $tournament;";
            command.Parameters.AddWithValue("$id", participantId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Удаляет карточку атлета целиком: все его записи по видам в указанной команде и
    /// категории. Результаты по этим видам тоже исчезают вместе с записями.
    /// </summary>
    public void NmRemoveAthlete(string tournamentId, string fio, string teamId, string categoryId)
    {
        // Every discipline row of that FIO in the given team and category is removed together. The
        // FIO is compared through lower() in the same way as the duplicate check in
        // NmRegisterAthlete.
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                DELETE FROM nm_participants
                WHERE tournament_id = $tournament AND team_id = $team AND category_id = $category
                  AND lower(fio) = lower($fio);
                """;
            command.Parameters.AddWithValue("$tournament", tournamentId);
            command.Parameters.AddWithValue("$team", teamId);
            command.Parameters.AddWithValue("$category", categoryId);
            command.Parameters.AddWithValue("$fio", fio);
            command.ExecuteNonQuery();
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmSetDrawNumbers(string tournamentId, IReadOnlyDictionary<string, int?> numbers)
    {
        RequireNm(tournamentId, writing: true);
        lock (_gate)
        {
            // All draw numbers in the dictionary are written in one transaction, so either the
            // whole batch commits or none of it does. Ids that match no row of this tournament are
            // skipped without error.
            using var transaction = _connection.BeginTransaction();
            foreach (var (participantId, drawNo) in numbers)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    UPDATE nm_participants
                    SET draw_no = $draw
                    WHERE id = $id AND tournament_id = $tournament;
                    """;
                // Boxing a null int? gives null, which is replaced by DBNull.Value so that the
                // column is set to SQL NULL and the draw number is cleared.
                command.Parameters.AddWithValue("$draw", (object?)drawNo ?? DBNull.Value);
                command.Parameters.AddWithValue("$id", participantId);
                command.Parameters.AddWithValue("$tournament", tournamentId);
                command.ExecuteNonQuery();
            }
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    public void NmSetAttempts(string tournamentId, string participantId, IReadOnlyList<string?> attempts)
    {
        RequireNm(tournamentId, writing: true);
        // Exactly five values are always written. Entries past the fifth are ignored, and missing
        // ones become null. For example, ["1.2"] sets attempt1 to its normalized form and clears
        // attempts 2 to 5. Normalization happens before the lock is taken.
        var values = new string?[5];
        for (var index = 0; index < 5; index++)
            values[index] = index < attempts.Count ? NationalMultiScoring.NormalizeAttempt(attempts[index]) : null;
        lock (_gate)
        {
            // The participant is looked up first to learn its discipline and category, which the
            // bracket check needs.
            var participant = ReadNmParticipants(tournamentId).FirstOrDefault(item => item.Id == participantId)
                ?? throw new ArgumentException("Участник не найден");
            // В категории, идущей по сетке, место определяется ею.
            var bracket = ReadNmBracket(tournamentId, participant.DisciplineId, participant.CategoryId);
            // While an active bracket exists for this discipline and category, attempts cannot be
            // edited directly here, and the call fails before any transaction is opened.
            if (bracket is not null && bracket.Active)
                throw new ArgumentException("Место в этой категории определяется сеткой: измените результат схватки");
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                UPDATE nm_participants
                SET attempt1 = $a1, attempt2 = $a2, attempt3 = $a3, attempt4 = $a4, attempt5 = $a5
                WHERE id = $id AND tournament_id = $tournament;
                """;
            command.Parameters.AddWithValue("$a1", (object?)values[0] ?? DBNull.Value);
            command.Parameters.AddWithValue("$a2", (object?)values[1] ?? DBNull.Value);
            command.Parameters.AddWithValue("$a3", (object?)values[2] ?? DBNull.Value);
            command.Parameters.AddWithValue("$a4", (object?)values[3] ?? DBNull.Value);
            command.Parameters.AddWithValue("$a5", (object?)values[4] ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", participantId);
            command.Parameters.AddWithValue("$tournament", tournamentId);
            // Zero affected rows throw, and the transaction is rolled back on dispose.
            if (command.ExecuteNonQuery() == 0) throw new ArgumentException("Участник не найден");
            Touch(transaction, tournamentId);
            transaction.Commit();
        }
    }

    /// <summary>Места каждого вида — для сводных колонок таблиц видов.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> NmPlacesByDiscipline(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate)
        {
            // The disciplines, participants and settings are all read under one lock, so the
            // rankings come from a single consistent snapshot.
            var disciplines = ReadNmDisciplines(tournamentId);
            var participants = ReadNmParticipants(tournamentId);
            var settings = ReadNmSettings(tournamentId);
            var result = new Dictionary<string, IReadOnlyDictionary<string, int>>();
            foreach (var discipline in disciplines)
            {
                // Each discipline is ranked only against its own rows. A discipline with no
                // entries still gets a result from RankRows, computed on an empty list.
                var entries = participants.Where(person => person.DisciplineId == discipline.Id).ToList();
                result[discipline.Id] = RankRows(discipline, entries, settings);
            }
            return result;
        }
    }

    /// <summary>Общий зачёт спортсменов Нацмульти.</summary>
    public IReadOnlyList<NmOverallAthlete> NmIndividualOverall(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate)
        {
            var disciplines = ReadNmDisciplines(tournamentId);
            var participants = ReadNmParticipants(tournamentId);
            // PlacesFor computes the places from the same snapshot that is passed to
            // IndividualOverall, so the places and the rows match.
            var places = PlacesFor(disciplines, participants, ReadNmSettings(tournamentId));
            return NationalMultiScoring.IndividualOverall(disciplines, participants, places);
        }
    }

    /// <summary>Командный зачёт Нацмульти.</summary>
    public IReadOnlyList<NmOverallTeam> NmTeamOverall(string tournamentId)
    {
        RequireNm(tournamentId);
        lock (_gate)
        {
            var disciplines = ReadNmDisciplines(tournamentId);
            var participants = ReadNmParticipants(tournamentId);
            var settings = ReadNmSettings(tournamentId);
            // The settings are read once and used both for the places and for the team parameters
            // below.
            var places = PlacesFor(disciplines, participants, settings);
            // The team count, the penalty mode with its N, the category filter and the
            // per-category counts all come from the stored settings. No arguments from the caller
            // shape the team standings.
            return NationalMultiScoring.TeamOverall(
                disciplines,
                participants,
                places,
                settings.TeamScoringCount,
                settings.PenaltyMode,
                settings.PenaltyN,
                settings.TeamCategoryIds,
                settings.TeamScoringCounts
            );
        }
    }

    /// <summary>Число участников: одна карточка атлета — несколько записей (по видам).</summary>
    public int NmAthleteCount(string tournamentId)
    {
        // This count runs without the RequireNm check and only takes the lock.
        lock (_gate)
        {
            // Команду и категорию учитывать нужно: после переподачи одного спортсмена в
            // другую категорию или команду у него две выступающих записи и две карточки на
            // экране, а счётчик иначе показывал бы одного.
            using var command = _connection.CreateCommand();
            // Rows are grouped by lowercased FIO, team and category. One athlete registered in
            // three disciplines of one category counts once. The same athlete also entered in a
            // second category counts twice. A tournament with no rows gives 0.
            command.CommandText =
                """
                SELECT COUNT(*) FROM (
                    SELECT 1 FROM nm_participants
                    WHERE tournament_id = $id
                    GROUP BY lower(fio), team_id, category_id
                );
                """;
            command.Parameters.AddWithValue("$id", tournamentId);
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>Настройки соревнования Нацмульти.</summary>
    public NmCompetitionSettings NmSettings(string tournamentId)
    {
        // Returns the stored settings via ReadNmSettings, read while holding the lock.
        RequireNm(tournamentId);
        lock (_gate) return ReadNmSettings(tournamentId);
    }
}
