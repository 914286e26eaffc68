/*
 * Checks the multi-discipline side of TournamentStore through its Nm methods: the discipline
 * presets of each sport and how they are edited, registering athletes into teams and categories,
 * entering attempts and turning them into places, individual and team overall standings under
 * different settings, a running final, and bout brackets for disciplines scored by place. Each
 * registration makes one participant record per athlete and discipline, so an athlete entered in
 * three disciplines has three records, while athlete counts count people. The private helpers look
 * records up by name and pass ids to the store, and Places turns a discipline's place map into
 * names so the assertions stay readable.
 */
using BelriBex.Core;

namespace BelriBex.Core.Tests;

public sealed class NationalMultiTests : IDisposable
{
    private readonly TempStore _temp = new();
    private TournamentStore Store => _temp.Store;

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Every competition gets the same name and date and an empty description; only the sport and
    /// format change, and only the id is kept.
    /// </summary>
    private string Create(string sport, string format) => Store.Create("Игры", sport, format, TempStore.Day, "").Id;

    /// <summary>
    /// Single demands exactly one discipline with exactly that name.
    /// </summary>
    private string Discipline(string id, string name) => Store.NmDisciplines(id).Single(item => item.Name == name).Id;

    /// <summary>
    /// Finds the single record for that athlete in that discipline and writes the given attempts in
    /// order; null entries are allowed.
    /// </summary>
    private void Enter(string id, string disciplineId, string fio, params string?[] attempts) =>
        Store.NmSetAttempts(id, Store.NmParticipants(id).Single(person => person.DisciplineId == disciplineId && person.Fio == fio).Id, attempts);

    /// <summary>
    /// Maps places by athlete name. Only records that have a place appear, so an empty map means no
    /// places at all, and two records with the same name in one discipline would make ToDictionary
    /// throw.
    /// </summary>
    private Dictionary<string, int> Places(string id, string disciplineId)
    {
        var names = Store.NmParticipants(id).ToDictionary(person => person.Id, person => person.Fio);
        return Store.NmPlacesByDiscipline(id)[disciplineId].ToDictionary(pair => names[pair.Key], pair => pair.Value);
    }

    [Fact]
    public void Each_sport_comes_with_its_disciplines_that_can_be_edited_moved_and_removed()
    {
        // A national_multi competition starts with the preset list in its order, athletics/track
        // starts with 22 disciplines, and jumps/field with three.
        Assert.Equal(NationalMultiScoring.DisciplinePresets.Select(item => item.Name), Store.NmDisciplines(Create("national_multi", "multi")).Select(item => item.Name));
        Assert.Equal(22, Store.NmDisciplines(Create("athletics", "track")).Count);
        var id = Create("jumps", "field");
        Assert.Equal(new[] { "Ыстанга", "Кылыы", "Куобах" }, Store.NmDisciplines(id).Select(item => item.Name));

        // The name is trimmed and the new discipline goes fourth; a time discipline gets one
        // attempt even though 4 were asked for.
        var added = Store.NmAddDiscipline(id, " Бег 60 м ", "time", 4);
        Assert.Equal(("Бег 60 м", 1, 4), (added.Name, added.AttemptsCount, added.SortOrder));
        // A name differing only in case returns the existing discipline instead of adding a new
        // one; the mode "total" and a blank name are refused.
        Assert.Equal(added.Id, Store.NmAddDiscipline(id, "бег 60 м", "time", 1).Id);
        Assert.Throws<ArgumentException>(() => Store.NmAddDiscipline(id, "Метание", "total", 1));
        Assert.Throws<ArgumentException>(() => Store.NmAddDiscipline(id, " ", "time", 1));

        // Switching to distance with 9 attempts stores 5, and an unknown discipline id throws.
        Store.NmUpdateDiscipline(id, added.Id, "Прыжок", "distance", 9);
        var edited = Store.NmDisciplines(id).Single(item => item.Id == added.Id);
        Assert.Equal(("Прыжок", "distance", 5), (edited.Name, edited.ScoreMode, edited.AttemptsCount));
        Assert.Throws<ArgumentException>(() => Store.NmUpdateDiscipline(id, "нет", "X", "time", 1));

        // -1 moves a discipline one step up, from fourth to third; moving the first discipline up
        // leaves it first without an error.
        Store.NmMoveDiscipline(id, added.Id, -1);
        Assert.Equal(new[] { "Ыстанга", "Кылыы", "Прыжок", "Куобах" }, Store.NmDisciplines(id).Select(item => item.Name));
        Store.NmMoveDiscipline(id, Discipline(id, "Ыстанга"), -1);
        Assert.Equal("Ыстанга", Store.NmDisciplines(id)[0].Name);
        Store.NmRemoveDiscipline(id, added.Id);
        Assert.Equal(3, Store.NmDisciplines(id).Count);
    }

    [Fact]
    public void Athletes_are_registered_one_or_in_bulk_in_categories_with_their_own_disciplines()
    {
        var id = Create("national_multi", "multi");
        var team = Store.NmAddTeam(id, "Школа 1").Id;
        var boys = Store.NmAddCategory(id, "Юноши").Id;
        var run = Discipline(id, "Бег 200 м");
        var jump = Discipline(id, "Үс төгүл үс");
        var count = Discipline(id, "Тутум эргиир");

        // Three disciplines give three records. The second call differs only in case and inner
        // spaces, so it is matched to the same athlete and returns his records for the two
        // disciplines asked.
        Assert.Equal(3, Store.NmRegisterAthlete(id, " Петров  Иван ", team, boys, [run, jump, count]).Count);
        Assert.Equal(2, Store.NmRegisterAthlete(id, "петров иван", team, boys, [run, jump]).Count); // те же записи, не новые
        // Refused: no disciplines, an unknown team id, an unknown discipline id in a bulk list,
        // and bulk text with no non-blank lines.
        Assert.Throws<ArgumentException>(() => Store.NmRegisterAthlete(id, "Сидоров", team, boys, []));
        Assert.Throws<ArgumentException>(() => Store.NmRegisterAthlete(id, "Сидоров", "нет", boys, [run]));
        Assert.Throws<ArgumentException>(() => Store.NmBulkRegister(id, "Сидоров\n\n", team, boys, ["нет такого"]));
        Assert.Throws<ArgumentException>(() => Store.NmBulkRegister(id, " \n ", team, boys, [run]));

        // Bulk text splits on either line ending, skips empty lines and trims names: 2 athletes ×
        // 2 disciplines = 4 records, and 3 athletes in all with the one registered earlier.
        var bulk = Store.NmBulkRegister(id, "Сидоров Олег\r\n\r\n  Алексеев Юрий \n", team, boys, [run, jump]);
        Assert.Equal(new[] { "Алексеев Юрий", "Сидоров Олег" }, bulk.Select(person => person.Fio).Distinct().Order());
        Assert.Equal(4, bulk.Count);
        Assert.Equal(3, Store.NmAthleteCount(id));
        // The tournament list reports the number of athletes, not the number of records.
        Assert.Equal(3, Store.List().Single().ParticipantCount);

        // Лимит видов на одного спортсмена из настроек.
        Store.NmSaveSettings(id, TempStore.Day, new NmCompetitionSettings { MaxEntryDisciplines = 2 });
        // Three disciplines exceed the limit of 2.
        Assert.Throws<ArgumentException>(() => Store.NmRegisterAthlete(id, "Ким", team, boys, [run, jump, count]));

        // Своя программа категории убирает лишние записи и добавляет недостающие.
        Assert.Null(Store.NmCategoryDisciplineIds(id, boys));
        Assert.Equal("все виды", Store.NmCategoryDisciplinesLabel(id, boys));
        Assert.Throws<ArgumentException>(() => Store.NmSetCategoryDisciplines(id, boys, false, []));
        // All three athletes end up with exactly the jump and count records: the first loses his
        // run record, and the other two lose run and gain count, so 3 × 2 = 6.
        Store.NmSetCategoryDisciplines(id, boys, false, [jump, count]);
        Assert.Equal(new[] { jump, count }.Order(), Store.NmCategoryDisciplineIds(id, boys).Order());
        Assert.Equal(6, Store.NmParticipants(id).Count);
        Assert.DoesNotContain(Store.NmParticipants(id), person => person.DisciplineId == run);
        // Passing true with an empty list returns the category to having no programme of its own.
        Store.NmSetCategoryDisciplines(id, boys, true, []);
        Assert.Null(Store.NmCategoryDisciplineIds(id, boys));

        // Removal by name ignores case and drops every record of that athlete, which leaves 2
        // athletes; removing one record then leaves 3 of 4.
        Store.NmRemoveAthlete(id, "ПЕТРОВ ИВАН", team, boys);
        Assert.Equal(2, Store.NmAthleteCount(id));
        Store.NmRemoveParticipant(id, Store.NmParticipants(id)[0].Id);
        Assert.Equal(3, Store.NmParticipants(id).Count);

        // Renames show on every record, and adding a team whose name differs only in case returns
        // the existing team.
        Store.NmRenameTeam(id, team, "Лицей");
        Store.NmRenameCategory(id, boys, "Мальчики");
        Assert.All(Store.NmParticipants(id), person => Assert.Equal(("Лицей", "Мальчики"), (person.TeamName, person.CategoryName)));
        Assert.Equal(team, Store.NmAddTeam(id, "лицей").Id);
        // Removing a team also removes its athletes' records.
        Store.NmRemoveTeam(id, team);
        Assert.Empty(Store.NmParticipants(id));
        Assert.Empty(Store.NmTeams(id));
        Store.NmRemoveCategory(id, boys);
        Assert.Empty(Store.NmCategories(id));
    }

    [Fact]
    public void Attempts_give_places_and_the_individual_and_team_overall()
    {
        // Disciplines scored by place are removed, so all remaining places come from measured
        // results.
        var id = Create("national_multi", "multi");
        foreach (var discipline in Store.NmDisciplines(id).Where(item => item.ScoreMode == "place"))
            Store.NmRemoveDiscipline(id, discipline.Id);
        var (run, jump, count) = (Discipline(id, "Бег 200 м"), Discipline(id, "Үс төгүл үс"), Discipline(id, "Тутум эргиир"));
        var first = Store.NmAddTeam(id, "Школа 1").Id;
        var second = Store.NmAddTeam(id, "Школа 2").Id;
        var boys = Store.NmAddCategory(id, "Юноши").Id;
        var girls = Store.NmAddCategory(id, "Девушки").Id;
        // Boys: two athletes in the first team and one in the second; one girl in the second team,
        // entered in only two disciplines.
        Store.NmBulkRegister(id, "Аргунов\nБелов", first, boys, [run, jump, count]);
        Store.NmBulkRegister(id, "Васильев", second, boys, [run, jump, count]);
        Store.NmBulkRegister(id, "Гоголева", second, girls, [run, jump]);

        // Every record gets a draw number here, and the check below requires that none is left
        // empty.
        Store.NmSetDrawNumbers(id, Store.NmParticipants(id).ToDictionary(person => person.Id, person => (int?)(person.Fio == "Белов" ? 1 : 2)));
        Assert.All(Store.NmParticipants(id), person => Assert.NotNull(person.DrawNo));

        // Times may use a comma or a minutes:seconds form, and "DNF" gives no place. In the run,
        // 29.9 beats 31.5, and the girl ranks first on her own, so places are counted per
        // category.
        Enter(id, run, "Аргунов", "31,5");
        Enter(id, run, "Белов", "0:29.9");
        Enter(id, run, "Васильев", "DNF");
        Enter(id, run, "Гоголева", "35.0");
        // The lowercase "х" is stored as "X". In the jump the two 7.10s tie: one came on the first
        // attempt and the other on the second, so they rank second and third behind 8.05. In the
        // count discipline the larger number wins, 15 ahead of 12.
        Enter(id, jump, "Аргунов", "х", "7.10", "6.90");
        Enter(id, jump, "Белов", "7.10", "X", "X");
        Enter(id, jump, "Васильев", "8.05");
        Enter(id, jump, "Гоголева", "5.00");
        Enter(id, count, "Аргунов", "12");
        Enter(id, count, "Белов", "15");
        Assert.Equal("X", Store.NmParticipants(id).Single(person => person.Fio == "Аргунов" && person.DisciplineId == jump).Attempt1);

        Assert.Equal(new Dictionary<string, int> { ["Белов"] = 1, ["Аргунов"] = 2, ["Гоголева"] = 1 }, Places(id, run));
        // Равный лучший результат: выше тот, кто показал его раньше.
        Assert.Equal(new Dictionary<string, int> { ["Васильев"] = 1, ["Белов"] = 2, ["Аргунов"] = 3, ["Гоголева"] = 1 }, Places(id, jump));
        Assert.Equal(new Dictionary<string, int> { ["Белов"] = 1, ["Аргунов"] = 2 }, Places(id, count));

        // Личный зачёт: сумма мест; без результата — место за последним в категории.
        var individual = Store.NmIndividualOverall(id).Where(row => row.CategoryId == boys).ToDictionary(row => row.Fio);
        Assert.Equal((4, 1), (individual["Белов"].Sum, individual["Белов"].Place));
        Assert.Equal((7, 2), (individual["Аргунов"].Sum, individual["Аргунов"].Place));
        Assert.Equal((3 + 1 + 3, 3), (individual["Васильев"].Sum, individual["Васильев"].Place));
        Assert.Equal(1, Store.NmIndividualOverall(id).Single(row => row.Fio == "Гоголева").Place);

        // Командный зачёт: сумма лучших N мест каждого вида (меньше — лучше), штраф за недостающих.
        NmOverallTeam Team(string teamId) => Store.NmTeamOverall(id).Single(row => row.TeamId == teamId && row.CategoryId == boys);
        // With one scorer per discipline, the first team takes its best places 1, 2 and 1 for 4,
        // while the second team has only the jump win, 1, and with no penalty set that is the
        // better total.
        Store.NmSaveSettings(id, TempStore.Day, new NmCompetitionSettings { TeamScoringCount = 1 });
        Assert.Equal((1 + 2 + 1, 2), (Team(first).Points, Team(first).Place));
        Assert.Equal((1, 1), (Team(second).Points, Team(second).Place));
        // With two scorers and a fixed penalty of 10, the second team has one scoring place (1)
        // and misses five slots, two in the run, one in the jump and two in the count, so 1 + 50.
        Store.NmSaveSettings(id, TempStore.Day, new NmCompetitionSettings { TeamScoringCount = 2, PenaltyMode = "fixed", PenaltyN = 10 });
        Assert.Equal((1 + 5 * 10, 2), (Team(second).Points, Team(second).Place));
        // The field penalty per missing slot is the number of ranked boys in that discipline plus
        // N: the run has 2 ranked (penalty 3, twice), the jump 3 (penalty 4, once) and the count 2
        // (penalty 3, twice), so 6 + 1 + 4 + 6 = 17.
        Store.NmSaveSettings(id, TempStore.Day, new NmCompetitionSettings { TeamScoringCount = 2, PenaltyMode = "field", PenaltyN = 1 });
        Assert.Equal(2 * (2 + 1) + 1 + (3 + 1) + 2 * (2 + 1), Team(second).Points); // поле вида в категории + N
        // Listing only the girls limits the team standings to that category.
        Store.NmSaveSettings(id, TempStore.Day, new NmCompetitionSettings { TeamCategoryIds = [girls] });
        Assert.Equal(girls, Store.NmTeamOverall(id).Single().CategoryId);

        // Школу переименовали в название другой: два Аргунова в одном виде — одна карточка, зачёт считается.
        Store.NmRegisterAthlete(id, "Аргунов", second, boys, [run]);
        Store.NmRenameTeam(id, second, "школа 1");
        // After the rename, the two same-named athletes share one row in the individual standings,
        // and setting the boys' programme still drops the run records of both.
        Assert.Single(Store.NmIndividualOverall(id), row => row.Fio == "Аргунов");
        Store.NmSetCategoryDisciplines(id, boys, false, [jump, count]);
        Assert.DoesNotContain(Store.NmParticipants(id), person => person.DisciplineId == run && person.CategoryId == boys);
    }

    [Fact]
    public void Settings_are_saved_and_turn_on_the_running_final()
    {
        var id = Create("athletics", "track");
        // A default date is refused.
        Assert.Throws<ArgumentException>(() => Store.NmSaveSettings(id, default, new NmCompetitionSettings()));
        // The venue is trimmed, the date is written to the tournament, and the jump attempts
        // setting goes to every distance discipline, while time disciplines keep one attempt.
        Store.NmSaveSettings(id, TempStore.Day.AddDays(3), new NmCompetitionSettings { Venue = " Стадион ", JumpAttempts = 5, RunningFinal = true, Finalists = 2 });
        var settings = Store.NmSettings(id);
        Assert.Equal(("Стадион", 5, true, 2), (settings.Venue, settings.JumpAttempts, settings.RunningFinal, settings.Finalists));
        Assert.Equal(TempStore.Day.AddDays(3), Store.Get(id)!.Date);
        Assert.All(Store.NmDisciplines(id).Where(item => item.ScoreMode == "distance"), item => Assert.Equal(5, item.AttemptsCount));
        Assert.All(Store.NmDisciplines(id).Where(item => item.ScoreMode == "time"), item => Assert.Equal(1, item.AttemptsCount));

        var run = Discipline(id, "60 м");
        var team = Store.NmAddTeam(id, "Школа").Id;
        var category = Store.NmAddCategory(id, "Юноши").Id;
        Store.NmBulkRegister(id, "А\nБ\nВ", team, category, [run]);
        // The first attempt is the heat and the second the final. Heats of 8.1, 8.2 and 7.9 send
        // 7.9 and 8.1 to the two-place final; the 8.3 final run ranks first, the finalist without
        // a final run second, and the non-finalist third despite his 8.0.
        Enter(id, run, "А", "8.1", "8.3");
        Enter(id, run, "Б", "8.2", "8.0");
        Enter(id, run, "В", "7.9");
        // В финал — двое лучших по забегу (В, А); финал пробежал только А. Б быстрее в финале, но в него не вышел.
        Assert.Equal(new Dictionary<string, int> { ["А"] = 1, ["В"] = 2, ["Б"] = 3 }, Places(id, run));
        // Without the running final, the best attempt counts: 7.9, 8.0, 8.1.
        Store.NmSaveSettings(id, TempStore.Day, new NmCompetitionSettings());
        Assert.Equal(new Dictionary<string, int> { ["В"] = 1, ["Б"] = 2, ["А"] = 3 }, Places(id, run));

        // A null list in the JSON parses as an empty list.
        Assert.Empty(NmCompetitionSettings.Parse("""{"teamCategoryIds": null}""").TeamCategoryIds);

        var multi = Create("national_multi", "multi");
        // In this national_multi competition the jump attempts setting doesn't change its single
        // distance discipline, which keeps 3 attempts.
        Store.NmSaveSettings(multi, TempStore.Day, new NmCompetitionSettings { JumpAttempts = 1 });
        Assert.Equal(3, Store.NmDisciplines(multi).Single(item => item.ScoreMode == "distance").AttemptsCount);
    }

    [Fact]
    public void A_place_discipline_runs_on_a_bout_bracket_whose_results_fill_the_places()
    {
        var id = Create("national_multi", "multi");
        var wrestling = Discipline(id, "Борьба хапсагай");
        var run = Discipline(id, "Бег 200 м");
        var team = Store.NmAddTeam(id, "Школа").Id;
        var category = Store.NmAddCategory(id, "Юноши").Id;
        Store.NmBulkRegister(id, "А\nБ\nВ", team, category, [wrestling, run]);
        // Draw numbers follow the first letter: А is 1, Б is 2, В is 3.
        Store.NmSetDrawNumbers(id, Store.NmParticipants(id).ToDictionary(person => person.Id, person => (int?)(person.Fio[0] - 'А' + 1)));

        // Only disciplines scored by place get a bracket; building twice is refused, and while the
        // bracket is active, places can't be entered by hand.
        Assert.Throws<ArgumentException>(() => Store.NmBuildBracket(id, run, category, false));
        Store.NmSetBoutSystem(id, "round_robin");
        Assert.Equal("round_robin", Store.NmBoutSystem(id));
        Store.NmBuildBracket(id, wrestling, category, false);
        Assert.Throws<ArgumentException>(() => Store.NmBuildBracket(id, wrestling, category, false));
        Assert.Throws<ArgumentException>(() => Enter(id, wrestling, "А", "1"));
        // Пока сетка не доиграна, личного зачёта в категории нет.
        Assert.All(Store.NmIndividualOverall(id), row => Assert.Null(row.Place));

        var ids = Store.NmParticipants(id).Where(person => person.DisciplineId == wrestling).ToDictionary(person => person.Fio, person => person.Id);
        // Plays each ready bout until none is left. The name that comes first by ordinal
        // comparison always wins, so in the round robin А wins both its bouts and Б beats В,
        // giving places 1, 2, 3.
        while (Store.NmBracket(id, wrestling, category)!.Bouts.FirstOrDefault(bout => bout.Status == "ready") is { } bout)
        {
            var winner = string.CompareOrdinal(ids.Single(pair => pair.Value == bout.P1Id).Key, ids.Single(pair => pair.Value == bout.P2Id).Key) < 0 ? bout.P1Id : bout.P2Id;
            Store.NmSaveBout(id, wrestling, category, bout.No, winner, null, false);
        }
        Assert.True(Store.NmBracket(id, wrestling, category)!.Complete);
        // A finished bracket writes the places, and the individual overall then fills in.
        Assert.Equal(new Dictionary<string, int> { ["А"] = 1, ["Б"] = 2, ["В"] = 3 }, Places(id, wrestling));
        Assert.All(Store.NmIndividualOverall(id), row => Assert.NotNull(row.Place));

        var last = Store.NmBracket(id, wrestling, category)!.Bouts.Last();
        // Clearing the last bout makes it ready again and removes every place in the discipline,
        // not only those from that bout.
        Store.NmClearBout(id, wrestling, category, last.No);
        Assert.Equal("ready", Store.NmBracket(id, wrestling, category)!.Bouts.Last().Status);
        Assert.Empty(Places(id, wrestling));

        // Сетка выключена — места вводят вручную; очистка сетки оставляет ручные места.
        Store.NmSetBracketActive(id, wrestling, category, false);
        Enter(id, wrestling, "В", "1");
        Assert.Equal(1, Places(id, wrestling)["В"]);
        // With the bracket switched off, the manual place survives clearing the bracket, which
        // leaves no bracket at all.
        Store.NmClearBracket(id, wrestling, category);
        Assert.Null(Store.NmBracket(id, wrestling, category));
        Assert.Equal(1, Places(id, wrestling)["В"]);

        // An archived competition refuses bracket building and registration but keeps its records.
        Store.SetStatus(id, "archived");
        Assert.Throws<ArgumentException>(() => Store.NmBuildBracket(id, wrestling, category, false));
        Assert.Throws<ArgumentException>(() => Store.NmBulkRegister(id, "Г", team, category, [run]));
        Assert.NotEmpty(Store.NmParticipants(id));
    }
}
