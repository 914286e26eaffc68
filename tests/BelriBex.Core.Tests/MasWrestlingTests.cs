using BelriBex.Core;

namespace BelriBex.Core.Tests;

public sealed class MasWrestlingTests : IDisposable
{
    private readonly TempStore _temp = new();
    private TournamentStore Store => _temp.Store;

    public void Dispose() => _temp.Dispose();

    private (string Id, string Team, string Category) Setup(string format = "double_ab")
    {
        var tournament = Store.Create("Мас-рестлинг", "mas_wrestling", format, TempStore.Day, "");
        var team = Store.MasAddTeam(tournament.Id, " Школа 1 ");
        var category = Store.MasAddCategory(tournament.Id, "10-11 лет");
        return (tournament.Id, team.Id, category.Id);
    }

    /// <summary>Проводит все готовые схватки: побеждает участник с меньшим номером жеребьёвки.</summary>
    private void PlayAll(string tournamentId, string categoryId)
    {
        // Each saved result can make later bouts ready, so loop until none is left.
        while (Store.MasBracket(tournamentId, categoryId)!.Bouts.FirstOrDefault(bout => bout.Status == "ready") is { } bout)
        {
            var people = Store.MasParticipants(tournamentId).ToDictionary(person => person.Id);
            // The lower draw number always wins, so every outcome follows from the draw alone.
            var p1Wins = people[bout.P1Id!].DrawNo < people[bout.P2Id!].DrawNo;
            // Scores read P1:P2 and must favour the winner, hence 3:1 when P1 wins and 0:2 when P2
            // wins.
            Store.MasSaveBout(tournamentId, categoryId, bout.No, p1Wins ? bout.P1Id : bout.P2Id, p1Wins ? "3:1" : "0:2", noShow: false);
        }
    }

    [Fact]
    public void Participants_are_registered_edited_and_removed()
    {
        var (id, team, category) = Setup();
        // A name differing only in case and outer spaces returns the existing team, which keeps
        // its first trimmed spelling.
        Assert.Equal(team, Store.MasAddTeam(id, "школа 1").Id);
        Assert.Equal("Школа 1", Assert.Single(Store.MasTeams(id)).Name);

        // Outer spaces are trimmed and inner runs of spaces collapse to one.
        var one = Store.MasAddParticipant(id, "  Петров   Иван ", team, category);
        Assert.Equal(("Петров Иван", "Школа 1", "10-11 лет"), (one.Fio, one.TeamName, one.CategoryName));
        Assert.Throws<ArgumentException>(() => Store.MasAddParticipant(id, "  ", team, category));
        Assert.Throws<ArgumentException>(() => Store.MasAddParticipant(id, "Сидоров", "нет", category));
        // One blank name refuses the whole batch, so the count below stays at one.
        Assert.Throws<ArgumentException>(() => Store.MasAddParticipants(id, team, category, ["Сидоров", " "]));
        Assert.Single(Store.MasParticipants(id));

        Store.MasAddParticipants(id, team, category, ["Сидоров Олег", "Алексеев Юрий"]);
        Assert.Equal(3, Store.MasParticipants(id).Count);
        // The tournament list counts wrestling participants too.
        Assert.Equal(3, Store.List().Single().ParticipantCount);

        var other = Store.MasAddTeam(id, "Гимназия").Id;
        var older = Store.MasAddCategory(id, "12-13 лет").Id;
        Store.MasUpdateParticipant(one.Id, "Петров Илья", other, older);
        var edited = Store.MasParticipants(id).Single(person => person.Id == one.Id);
        Assert.Equal(("Петров Илья", "Гимназия", "12-13 лет"), (edited.Fio, edited.TeamName, edited.CategoryName));

        Store.MasRemoveParticipant(one.Id);
        Assert.Equal(2, Store.MasParticipants(id).Count);
        Store.MasRenameTeam(id, team, "Лицей");
        Store.MasRenameCategory(id, category, "Младшие");
        Assert.All(Store.MasParticipants(id), person => Assert.Equal(("Лицей", "Младшие"), (person.TeamName, person.CategoryName)));
        Assert.Throws<ArgumentException>(() => Store.MasRenameTeam(id, "нет", "X"));

        // Removing a team removes its participants as well.
        Store.MasRemoveTeam(id, team);
        Assert.Empty(Store.MasParticipants(id));
        Store.MasRemoveCategory(id, category);
        Assert.Equal("12-13 лет", Assert.Single(Store.MasCategories(id)).Name);
    }

    [Fact]
    public void Draw_numbers_are_random_or_in_school_order_unified_or_per_category()
    {
        var (id, first, young) = Setup();
        var second = Store.MasAddTeam(id, "Гимназия").Id;
        var old = Store.MasAddCategory(id, "12-13 лет").Id;
        Store.MasAddParticipants(id, first, young, ["Борисов", "Антонов"]);
        Store.MasAddParticipants(id, second, young, ["Власов"]);
        Store.MasAddParticipants(id, second, old, ["Григорьев", "Давыдов"]);

        var people = Store.MasParticipants(id);
        var categories = Store.MasCategories(id);
        // With perCategory false the numbers run 1..5 across both categories together.
        Store.MasSetDrawNumbers(id, MasWrestlingDraw.RandomNumbers(people, categories, perCategory: false, new Random(7)));
        Assert.Equal(Enumerable.Range(1, 5), Store.MasParticipants(id).Select(person => person.DrawNo!.Value).Order());

        Store.MasSetDrawScope(id, "per_category");
        Assert.Equal("per_category", Store.MasDrawScope(id));
        // Only known scope names are accepted.
        Assert.Throws<ArgumentException>(() => Store.MasSetDrawScope(id, "all"));
        // School keys match team names regardless of case. In the younger category Гимназия's
        // Власов takes 1, then Школа 1 in name order: Антонов 2, Борисов 3. The older category
        // restarts at 1.
        Store.MasSetDrawNumbers(id, MasWrestlingDraw.SchoolNumbers(people, categories, perCategory: true,
            new Dictionary<string, int> { ["Гимназия"] = 1, ["школа 1"] = 2 }));
        var drawn = Store.MasParticipants(id).ToDictionary(person => person.Fio, person => person.DrawNo);
        Assert.Equal(new int?[] { 1, 2, 3, 1, 2 },
            new[] { "Власов", "Антонов", "Борисов", "Григорьев", "Давыдов" }.Select(fio => drawn[fio]));
        // Two schools sharing an order number must be refused.
        Assert.Throws<ArgumentException>(() => MasWrestlingDraw.SchoolNumbers(people, categories, true,
            new Dictionary<string, int> { ["Гимназия"] = 1, ["Школа 1"] = 1 }));

        // Null numbers clear the draw.
        Store.MasSetDrawNumbers(id, people.ToDictionary(person => person.Id, _ => (int?)null));
        Assert.All(Store.MasParticipants(id), person => Assert.Null(person.DrawNo));
    }

    [Fact]
    public void Double_ab_bracket_is_built_from_the_draw_and_played_to_places()
    {
        var (id, team, category) = Setup();
        var people = Store.MasAddParticipants(id, team, category, ["А", "Б", "В", "Г", "Д", "Е"]);
        // Draw numbers run from 6 down to 1, so Е holds number 1 and wins every bout.
        Store.MasSetDrawNumbers(id, people.Select((person, index) => (person.Id, index)).ToDictionary(pair => pair.Id, pair => (int?)(6 - pair.index)));
        Assert.Null(Store.MasBracket(id, category));
        Store.MasBuildBracket(id, category, rebuild: false);
        // Building again without rebuild is refused.
        Assert.Throws<ArgumentException>(() => Store.MasBuildBracket(id, category, rebuild: false));

        var bracket = Store.MasBracket(id, category)!;
        Assert.Equal(("double_ab", true, false, false), (bracket.System, bracket.Active, bracket.Complete, bracket.Stale));
        Assert.Equal("Е", bracket.People[0].Fio); // первый номер жеребьёвки — первым в сетке

        var ready = bracket.Bouts.First(bout => bout.Status == "ready");
        // A winner outside the bout, a score against the winner and a bout still waiting are all
        // refused.
        Assert.Throws<ArgumentException>(() => Store.MasSaveBout(id, category, ready.No, "чужой", null, false));
        Assert.Throws<ArgumentException>(() => Store.MasSaveBout(id, category, ready.No, ready.P1Id, "1:3", false));
        Assert.Throws<ArgumentException>(() => Store.MasSaveBout(id, category, bracket.Bouts.First(bout => bout.Status == "waiting").No, ready.P1Id, null, false));
        // A no-show needs no score.
        Store.MasSaveBout(id, category, ready.No, ready.P2Id, null, noShow: true);
        Store.MasSaveBout(id, category, ready.No, ready.P1Id, "2:0", noShow: false); // новый результат заменяет прежний
        var done = Store.MasBracket(id, category)!.Bouts.Single(bout => bout.No == ready.No);
        Assert.Equal(("done", ready.P1Id, "2:0"), (done.Status, done.WinnerId, done.Score));
        Store.MasClearBout(id, category, ready.No);
        Assert.Equal("ready", Store.MasBracket(id, category)!.Bouts.Single(bout => bout.No == ready.No).Status);

        PlayAll(id, category);
        Assert.True(Store.MasBracket(id, category)!.Complete);
        var places = Store.MasParticipants(id).ToDictionary(person => person.Fio, person => person.Place);
        Assert.Equal(1, places["Е"]);
        Assert.Equal(new int?[] { 1, 2, 3 }, places.Values.Where(place => place <= 3).Order());
        // Places can be set by hand only while the bracket is switched off.
        Assert.Throws<ArgumentException>(() => Store.MasSetPlace(people[0].Id, 4));

        // Ручные места — когда сетка выключена; включённая сетка возвращает свои.
        Store.MasSetBracketActive(id, category, false);
        Store.MasSetPlace(people[5].Id, 2);
        Assert.Equal(2, Store.MasParticipants(id).Single(person => person.Fio == "Е").Place);
        Store.MasSetBracketActive(id, category, true);
        Assert.Equal(1, Store.MasParticipants(id).Single(person => person.Fio == "Е").Place);

        // Новый участник — сетка устарела; пересборка сносит схватки и места.
        Store.MasAddParticipant(id, "Ж", team, category);
        // Adding a participant marks the built bracket stale without rebuilding it.
        Assert.True(Store.MasBracket(id, category)!.Stale);
        Store.MasBuildBracket(id, category, rebuild: true);
        Assert.All(Store.MasBracket(id, category)!.Bouts, bout => Assert.NotEqual("done", bout.Status));
        Assert.All(Store.MasParticipants(id), person => Assert.Null(person.Place));

        Store.MasClearBracket(id, category);
        Assert.Null(Store.MasBracket(id, category));
        // Clearing the only bracket leaves the tournament with none built.
        Assert.False(Store.HasBuiltBracket(id));
    }

    [Fact]
    public void Round_robin_bracket_places_by_wins_and_format_change_drops_brackets()
    {
        var (id, team, category) = Setup("round_robin");
        var people = Store.MasAddParticipants(id, team, category, ["А", "Б", "В", "Г"]);
        // Numbers 1..4 in list order make А beat everyone, giving wins 3, 2, 1, 0.
        Store.MasSetDrawNumbers(id, people.Select((person, index) => (person.Id, index)).ToDictionary(pair => pair.Id, pair => (int?)(pair.index + 1)));
        Store.MasBuildBracket(id, category, rebuild: false);
        Assert.Equal("round_robin", Store.MasBracket(id, category)!.System);
        Assert.All(Store.MasParticipants(id), person => Assert.Null(person.Place)); // до конца круга мест нет
        PlayAll(id, category);

        var bracket = Store.MasBracket(id, category)!;
        Assert.True(bracket.Complete);
        Assert.Equal(new[] { 3, 2, 1, 0 }, bracket.People.Select(person => person.Wins));
        Assert.Equal(new int?[] { 1, 2, 3, 4 }, Store.MasParticipants(id).OrderBy(person => person.Fio).Select(person => person.Place));

        // Changing the format drops built brackets together with their places.
        Store.Update(id, "Мас-рестлинг", TempStore.Day, "", "double_ab");
        Assert.False(Store.HasBuiltBracket(id));
        Assert.All(Store.MasParticipants(id), person => Assert.Null(person.Place));
    }

    [Fact]
    public void Archived_tournament_refuses_writes_but_reads()
    {
        var (id, team, category) = Setup();
        var person = Store.MasAddParticipant(id, "Петров", team, category);
        Store.SetStatus(id, "archived");

        Assert.Single(Store.MasParticipants(id));
        Assert.Throws<ArgumentException>(() => Store.MasAddParticipant(id, "Сидоров", team, category));
        Assert.Throws<ArgumentException>(() => Store.MasRemoveParticipant(person.Id));
        Assert.Throws<ArgumentException>(() => Store.MasSetPlace(person.Id, 1));
        Assert.Throws<ArgumentException>(() => Store.MasAddTeam(id, "Новая"));
        // Changing the bout system counts as a write too.
        Assert.Throws<ArgumentException>(() => Store.MasSetBoutSystem(id, "round_robin"));
        // Wrestling reads are refused for a tournament of another sport.
        Assert.Throws<ArgumentException>(() => Store.MasTeams(Store.Create("В", "volleyball", "round_robin", TempStore.Day, "").Id));
    }
}
