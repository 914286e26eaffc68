/*
 * Holds discipline presets as (name, mode, attempts) tuples and ranks a two-round final from
 * participants' attempt strings. RankFinal orders everyone with a valid first time and takes the
 * fastest as finalists. Finalists with a valid second time are placed by that time, and everyone
 * else follows in first-round order. Attempt text is normalised, checked for fouls and parsed by
 * NationalMultiScoring.
 */
namespace BelriBex.Core;

/// <summary>
/// Легкоатлетические дисциплины: бег, барьеры, эстафеты и прыжки,
/// а также расстановка мест в финале.
/// </summary>
public static class AthleticsScoring
{
    /// <summary>Беговые виды, барьеры, эстафеты и прыжки.</summary>
    public static readonly IReadOnlyList<(string Name, string Mode, int Attempts)> DisciplinePresets = new[]
    {
        ("30 м", "time", 1),
        ("60 м", "time", 1),
        ("100 м", "time", 1),
        ("200 м", "time", 1),
        ("400 м", "time", 1),
        ("800 м", "time", 1),
        ("1000 м", "time", 1),
        ("1500 м", "time", 1),
        ("3000 м", "time", 1),
        ("5000 м", "time", 1),
        ("10 000 м", "time", 1),
        ("60 м с/б", "time", 1),
        ("100 м с/б", "time", 1),
        ("110 м с/б", "time", 1),
        ("400 м с/б", "time", 1),
        ("2000 м с/п", "time", 1),
        ("3000 м с/п", "time", 1),
        ("4×100 м", "time", 1),
        ("4×400 м", "time", 1),
        ("Прыжки в длину", "distance", 3),
        ("Тройной прыжок", "distance", 3),
        ("Прыжки в высоту", "distance", 3),
    };

    /// <summary>Национальные прыжки.</summary>
    public static readonly IReadOnlyList<(string Name, string Mode, int Attempts)> JumpPresets = new[]
    {
        ("Ыстанга", "distance", 3),
        ("Кылыы", "distance", 3),
        ("Куобах", "distance", 3),
    };

    /// <summary>
    /// Места в финале. В финал выходят лучшие по времени первой попытки и
    /// ранжируются по времени финала; остальные идут следом по времени первой попытки.
    /// </summary>
    public static IReadOnlyDictionary<string, int> RankFinal(
        IReadOnlyList<NmParticipant> people,
        int finalists)
    {
        // Out-of-range counts are pulled into 1..99, so 0 becomes 1 and 150 becomes 99.
        finalists = Math.Clamp(finalists, 1, 99);
        var times = people
            .Select(person => (
                Person: person,
                First: TimeOf(person.Attempt1),
                Second: TimeOf(person.Attempt2)))
            .Where(item => item.First is not null)
            .OrderBy(item => item.First!.Value)
            .ThenBy(item => item.Person.DrawNo ?? int.MaxValue)
            .ThenBy(item => item.Person.Fio, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // A top runner without a valid second time is not qualified. With finalists = 3, if the
        // third fastest fouls in the final, the other two take places 1 and 2 by final time, and
        // that runner heads the rest with place 3.
        var qualified = times.Take(finalists)
            .Where(item => item.Second is not null)
            .Select(item => item.Person.Id)
            .ToHashSet(StringComparer.Ordinal);

        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        var place = 1;
        // OrderBy is stable, so equal final times keep their first-round order.
        foreach (var item in times.Where(item => qualified.Contains(item.Person.Id)).OrderBy(item => item.Second!.Value))
        {
            result[item.Person.Id] = place++;
        }

        // Numbering continues from the last final place, so places are never shared.
        foreach (var item in times.Where(item => !qualified.Contains(item.Person.Id)))
        {
            result[item.Person.Id] = place++;
        }

        return result;
    }

    private static double? TimeOf(string? text)
    {
        // Any attempt that is not a plain, non-foul number yields null and so counts as having no
        // time.
        var attempt = NationalMultiScoring.NormalizeAttempt(text);
        return attempt is null || NationalMultiScoring.IsFoul(attempt) ||
               !NationalMultiScoring.TryParseNumber(attempt, out var value)
            ? null
            : value;
    }
}
