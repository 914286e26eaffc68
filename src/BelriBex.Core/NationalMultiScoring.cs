/*
 * Ranks entrants of a multi-discipline competition: each discipline gets places built from raw
 * attempt strings, and then individual and team standings are built per category from the sums of
 * those places, where the lowest total wins. Attempts are first normalized: commas become dots and
 * foul markers get one spelling. They are then read as plain numbers or as h:m:s or m:s times in
 * seconds, and the best one is chosen in the mode's direction. RankDiscipline builds a map from
 * participant Id to place. IndividualOverall and TeamOverall take a dictionary of such maps keyed
 * by discipline Id. In any category where BracketPlacesOpen reports a bracket discipline with an
 * unplaced entrant, both leave Place unset.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelriBex.Core;

/// <summary>Национальное многоборье — места в дисциплинах, личный и командный зачёт.</summary>
public static class NationalMultiScoring
{
    /// <summary>
    /// Every name tie-break uses this culture-aware comparer, so Cyrillic names are ordered by
    /// Russian collation rather than by ordinal code points.
    /// </summary>
    private static readonly CompareInfo Russian = CultureInfo.GetCultureInfo("ru-RU").CompareInfo;
    /// <summary>
    /// Reads "m:s" with optional decimal seconds, so "1:05.3" gives 65.3 seconds; the parts are not
    /// range-checked, so "1:75" gives 135.
    /// </summary>
    private static readonly Regex TimeParts = new(@"^\s*(\d+)\s*:\s*(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Reads "h:m:s", so "1:02:03.5" gives 3600 + 120 + 3.5 = 3723.5 seconds.
    /// </summary>
    private static readonly Regex TimeThree = new(@"^\s*(\d+)\s*:\s*(\d+)\s*:\s*(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The Mode of each preset is one of the ids in ScoreModes, and Attempts is the number of tries
    /// it offers.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Mode, int Attempts)> DisciplinePresets =
    [
        ("Үс төгүл үс", "distance", 3),
        ("Тутум эргиир", "count", 1),
        ("Мас-рестлинг (мас тардыһыы)", "place", 1),
        ("Борьба хапсагай", "place", 1),
        ("Халбас харата", "place", 1),
        ("Бег 200 м", "time", 1),
    ];

    /// <summary>
    /// With "distance" and "count" a higher value ranks first; with "time" a lower value ranks
    /// first; with "place" the entered number is used as the place itself.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label)> ScoreModes =
    [
        ("time", "Время"),
        ("distance", "Дистанция / дальность"),
        ("count", "Количество"),
        ("place", "Место цифрами"),
    ];

    public static bool IsScoreMode(string mode) => ScoreModes.Any(item => item.Id == mode);

    public static bool HigherBetter(string mode) => mode == "distance" || mode == "count";

    /// <summary>
    /// The name is lowercased before it is tested. It counts as a bracket discipline if it contains
    /// "хапсагай", or if it contains "мас" together with one of the other three fragments. The
    /// "Мас-рестлинг" preset matches this way.
    /// </summary>
    public static bool IsBracketDiscipline(string name)
    {
        var n = name.Trim().ToLowerInvariant();
        if (n.Contains("хапсагай", StringComparison.Ordinal)) return true;
        return n.Contains("мас", StringComparison.Ordinal)
               && (n.Contains("рест", StringComparison.Ordinal) || n.Contains("тардыһ", StringComparison.Ordinal) || n.Contains("тардых", StringComparison.Ordinal));
    }

    /// <summary>
    /// For an unknown id, FirstOrDefault gives the default tuple, whose Label is null, so the id
    /// itself is returned.
    /// </summary>
    public static string ModeLabel(string mode) => ScoreModes.FirstOrDefault(item => item.Id == mode).Label ?? mode;

    /// <summary>
    /// The key is trimmed and lowercased so one person's rows in different disciplines group
    /// together; for example " A " / "T" / "C" gives "a|t|c".
    /// </summary>
    public static string AthleteKey(string fio, string teamName, string categoryName) =>
        fio.Trim().ToLowerInvariant() + "|" + teamName.Trim().ToLowerInvariant() + "|" + categoryName.Trim().ToLowerInvariant();

    /// <summary>
    /// Returns null for blank input. Foul markers come back uppercased, with the look-alike "Х"
    /// mapped to "X". Any other text is only trimmed and has commas turned into dots; it is not
    /// checked to be a number.
    /// </summary>
    public static string? NormalizeAttempt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var cleaned = raw.Trim().Replace(',', '.');
        var upper = cleaned.ToUpperInvariant();
        if (upper is "X" or "Х" or "НХ" or "DNF" or "DSQ" or "DNS")
            return upper == "Х" ? "X" : upper;
        return cleaned;
    }

    /// <summary>
    /// Accepts the same marker set as NormalizeAttempt, so raw and normalized input give the same
    /// answer.
    /// </summary>
    public static bool IsFoul(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var upper = value.Trim().ToUpperInvariant();
        return upper is "X" or "Х" or "НХ" or "DNF" or "DSQ" or "DNS";
    }

    /// <summary>
    /// Fails with number 0 on blank or foul input. Otherwise it tries the three-part time, then the
    /// two-part time, then a plain number.
    /// </summary>
    public static bool TryParseNumber(string? value, out double number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(value) || IsFoul(value)) return false;
        var s = value.Trim().Replace(',', '.');

        var three = TimeThree.Match(s);
        if (three.Success)
        {
            number = int.Parse(three.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
                     + int.Parse(three.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                     + double.Parse(three.Groups[3].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return true;
        }

        var parts = TimeParts.Match(s);
        if (parts.Success)
        {
            number = int.Parse(parts.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                     + double.Parse(parts.Groups[2].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return true;
        }

        // Uses the invariant culture with NumberStyles.Float, so "12.5" and exponent forms both
        // parse.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Returns the text of the best attempt, not its value, and null when no attempt is valid.
    /// </summary>
    public static string? Best(string mode, IReadOnlyList<string> attempts)
    {
        // Place mode takes the first non-blank attempt after normalization without checking it, so
        // this can return a foul marker or text that is not a number.
        if (mode == "place")
            return NormalizeAttempt(attempts.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)));

        double? best = null;
        string? bestInput = null;
        var higher = HigherBetter(mode);
        foreach (var item in attempts)
        {
            var normalized = NormalizeAttempt(item);
            if (normalized == null || IsFoul(normalized)) continue;
            if (!TryParseNumber(normalized, out var n)) continue;
            // Only a strictly better value replaces the current best, so on equal values the
            // earlier attempt is kept, and FirstTryIndex relies on that.
            if (best.HasValue && (higher ? n <= best.Value : n >= best.Value)) continue;
            best = n;
            bestInput = normalized;
        }

        return bestInput;
    }

    /// <summary>
    /// A place must be a whole number from 1 to 999 within 0.0001: "3.0" gives 3, while "2.5", "0"
    /// and "X" give null.
    /// </summary>
    public static int? EnteredPlace(string? attempt)
    {
        var normalized = NormalizeAttempt(attempt);
        if (normalized is null || IsFoul(normalized) || !TryParseNumber(normalized, out var n)) return null;
        var rounded = (int)Math.Round(n);
        return rounded is >= 1 and <= 999 && Math.Abs(n - rounded) < 0.0001 ? rounded : null;
    }

    /// <summary>Place per person in one discipline (1 = лучший).</summary>
    public static IReadOnlyDictionary<string, int> RankDiscipline(string mode, IReadOnlyList<NmParticipant> people)
    {
        // Entrants who get no place are left out of the map, and the callers treat that absence as
        // unranked.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        // Place mode keeps the number entered in Attempt1 as given, so two people can share a
        // place and gaps stay.
        if (mode == "place")
        {
            foreach (var person in people)
            {
                var place = EnteredPlace(person.Attempt1);
                if (place.HasValue) map[person.Id] = place.Value;
            }

            return map;
        }

        var higher = HigherBetter(mode);
        // Sorts by best value in the mode's direction. Ties go to whoever reached that value on an
        // earlier attempt, then to the lower DrawNo (a missing DrawNo sorts last), then to Fio by
        // Russian collation. Example in distance mode: two best jumps of 7.2, reached on attempt 1
        // and on attempt 2, rank 1st and 2nd in that order.
        var scored = people
            .Select(person =>
            {
                var best = Best(mode, person.Attempts);
                // The best text is parsed again because Best returns a string.
                double? value = best != null && TryParseNumber(best, out var n) ? n : null;
                return (person, value, best);
            })
            .Where(item => item.value is not null)
            .OrderBy(item => higher ? -item.value!.Value : item.value!.Value)
            .ThenBy(item => FirstTryIndex(mode, item.person))
            .ThenBy(item => item.person.DrawNo ?? int.MaxValue)
            .ThenBy(item => item.person.Fio, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
            .ToList();

        // Places run 1, 2, 3 with no shared places.
        for (var i = 0; i < scored.Count; i++)
            map[scored[i].person.Id] = i + 1;
        return map;
    }

    public static IReadOnlyList<NmOverallAthlete> IndividualOverall(
        IReadOnlyList<NmDiscipline> disciplines,
        IReadOnlyList<NmParticipant> people,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> placesByDiscipline)
    {
        // Each participant row is one discipline entry, so one group holds a single athlete's
        // entries across disciplines.
        var grouped = people.GroupBy(person => AthleteKey(person.Fio, person.TeamName, person.CategoryName));
        var list = new List<NmOverallAthlete>();

        foreach (var group in grouped)
        {
            var sample = group.First();
            // If an athlete has duplicate rows for one discipline, only the first is used.
            var byDiscipline = group.DistinctBy(item => item.DisciplineId).ToDictionary(item => item.DisciplineId, item => item);
            var disciplinePlaces = new Dictionary<string, int?>();
            var sum = 0;
            var counted = 0;
            var missingStart = false;

            foreach (var discipline in disciplines)
            {
                placesByDiscipline.TryGetValue(discipline.Id, out var map);
                map ??= new Dictionary<string, int>();
                // Counts the ranked entrants of this discipline in the athlete's category, which
                // is taken from the first row. If 5 are ranked, an unranked entrant gets 6.
                var fieldInCategory = people.Count(person => person.DisciplineId == discipline.Id
                                                             && person.CategoryId == sample.CategoryId
                                                             && map.ContainsKey(person.Id));

                // A discipline the athlete did not enter is recorded as null and adds nothing to
                // the sum.
                if (!byDiscipline.TryGetValue(discipline.Id, out var mine))
                {
                    disciplinePlaces[discipline.Id] = null;
                    continue;
                }

                if (map.TryGetValue(mine.Id, out var place))
                {
                    disciplinePlaces[discipline.Id] = place;
                    sum += place;
                    counted++;
                    continue;
                }

                // An athlete who entered a bracket discipline but has no place in it gets a null
                // Sum and is left out of the ranking.
                if (IsBracketDiscipline(discipline.Name))
                {
                    disciplinePlaces[discipline.Id] = null;
                    missingStart = true;
                    continue;
                }

                // When nobody in the category is ranked in this discipline, there is no field to
                // base a last place on, so nothing is added.
                if (fieldInCategory <= 0)
                {
                    disciplinePlaces[discipline.Id] = null;
                    continue;
                }

                var last = fieldInCategory + 1;
                disciplinePlaces[discipline.Id] = last;
                sum += last;
                counted++;
            }

            list.Add(new NmOverallAthlete
            {
                Key = group.Key,
                Fio = sample.Fio,
                TeamId = sample.TeamId,
                TeamName = sample.TeamName,
                CategoryId = sample.CategoryId,
                CategoryName = sample.CategoryName,
                Sum = missingStart || counted == 0 ? null : sum,
                ScoredCount = counted,
                DisciplinePlaces = disciplinePlaces,
            });
        }

        // Categories are ranked one by one. Ties on Sum go to more counted disciplines, then team
        // name, then Fio.
        foreach (var category in list.Select(item => item.CategoryId).Distinct())
        {
            if (BracketPlacesOpen(disciplines, people, placesByDiscipline, category)) continue;
            var ranked = list
                .Where(item => item.CategoryId == category && item.Sum.HasValue)
                .OrderBy(item => item.Sum!.Value)
                .ThenByDescending(item => item.ScoredCount)
                .ThenBy(item => item.TeamName, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
                .ThenBy(item => item.Fio, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
                .ToList();
            for (var i = 0; i < ranked.Count; i++)
                ranked[i].Place = i + 1;
        }

        // The result is ordered by category name, then place with unplaced last, then Fio.
        return list
            .OrderBy(item => item.CategoryName, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
            .ThenBy(item => item.Place ?? int.MaxValue)
            .ThenBy(item => item.Fio, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
            .ToList();
    }

    public static IReadOnlyList<NmOverallTeam> TeamOverall(
        IReadOnlyList<NmDiscipline> disciplines,
        IReadOnlyList<NmParticipant> people,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> placesByDiscipline,
        int take = 3,
        string penaltyMode = "off",
        int penaltyN = 1,
        IReadOnlyCollection<string>? categoryIds = null,
        IReadOnlyDictionary<string, int>? countsByCategory = null)
    {
        // The default count per team is kept between 1 and 20, and the fixed penalty between 0 and
        // 999.
        take = Math.Clamp(take, 1, 20);
        penaltyN = Math.Clamp(penaltyN, 0, 999);
        // A null or empty categoryIds selects every category.
        var allowedCategories = categoryIds is { Count: > 0 }
            ? categoryIds.ToHashSet(StringComparer.Ordinal)
            : null;
        var list = new List<NmOverallTeam>();

        foreach (var categoryGroup in people.GroupBy(person => person.CategoryId))
        {
            if (allowedCategories is not null && !allowedCategories.Contains(categoryGroup.Key)) continue;
            var categoryName = categoryGroup.First().CategoryName;
            var cutoff = take;
            // A per-category count overrides take and is clamped in the same way.
            if (countsByCategory is not null && countsByCategory.TryGetValue(categoryGroup.Key, out var categoryCutoff))
                cutoff = Math.Clamp(categoryCutoff, 1, 20);
            foreach (var teamGroup in categoryGroup.GroupBy(person => person.TeamId))
            {
                var teamName = teamGroup.First().TeamName;
                var points = 0;
                var scored = 0;

                foreach (var discipline in disciplines)
                {
                    placesByDiscipline.TryGetValue(discipline.Id, out var map);
                    map ??= new Dictionary<string, int>();
                    // Takes the team's lowest cutoff places among its ranked entrants in this
                    // discipline.
                    var usedPlaces = teamGroup
                        .Where(person => person.DisciplineId == discipline.Id && map.ContainsKey(person.Id))
                        .Select(person => map[person.Id])
                        .OrderBy(place => place)
                        .Take(cutoff)
                        .ToList();
                    points += usedPlaces.Sum();
                    scored += usedPlaces.Count;

                    // Slots left empty are penalized only in the "fixed" and "field" modes.
                    // "fixed" adds penaltyN per slot. "field" adds the ranked field size plus
                    // penaltyN per slot. Example: cutoff 3, places 1 and 4, field 10, penaltyN 1
                    // gives 5 + 11 = 16.
                    var missing = Math.Max(0, cutoff - usedPlaces.Count);
                    if (missing <= 0 || penaltyMode is not ("fixed" or "field")) continue;

                    var fieldSize = people.Count(person =>
                        person.DisciplineId == discipline.Id
                        && person.CategoryId == categoryGroup.Key
                        && map.ContainsKey(person.Id));
                    var missingPoints = penaltyMode == "field" ? fieldSize + penaltyN : penaltyN;
                    points += missing * missingPoints;
                    // Penalized slots count as scored, so with penalties on, a team with no ranked
                    // entrant still gets Points.
                    scored += missing;
                }

                list.Add(new NmOverallTeam
                {
                    TeamId = teamGroup.Key,
                    TeamName = teamName,
                    CategoryId = categoryGroup.Key,
                    CategoryName = categoryName,
                    Points = scored > 0 ? points : null,
                    ScoredCount = scored,
                });
            }
        }

        // Teams with equal Points are ordered by team name.
        foreach (var category in list.Select(item => item.CategoryId).Distinct())
        {
            if (BracketPlacesOpen(disciplines, people, placesByDiscipline, category)) continue;
            var ranked = list
                .Where(item => item.CategoryId == category && item.Points.HasValue)
                .OrderBy(item => item.Points!.Value)
                .ThenBy(item => item.TeamName, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
                .ToList();
            for (var i = 0; i < ranked.Count; i++)
                ranked[i].Place = i + 1;
        }

        return list
            .OrderBy(item => item.CategoryName, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
            .ThenBy(item => item.Place ?? int.MaxValue)
            .ThenBy(item => item.TeamName, Comparer<string>.Create((a, b) => Russian.Compare(a, b)))
            .ToList();
    }

    /// <summary>
    /// Returns true when an entrant of this category in any bracket discipline has no place in that
    /// discipline's map. A missing map means no places at all. A category with no bracket entrants
    /// returns false.
    /// </summary>
    public static bool BracketPlacesOpen(
        IReadOnlyList<NmDiscipline> disciplines,
        IReadOnlyList<NmParticipant> people,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> placesByDiscipline,
        string categoryId)
    {
        foreach (var discipline in disciplines.Where(item => IsBracketDiscipline(item.Name)))
        {
            placesByDiscipline.TryGetValue(discipline.Id, out var map);
            map ??= new Dictionary<string, int>();
            if (people.Where(person => person.DisciplineId == discipline.Id && person.CategoryId == categoryId)
                .Any(person => !map.ContainsKey(person.Id)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the first attempt whose normalized text matches Best, ignoring case, or
    /// 99 when there is none. Because Best keeps the earliest of equal values, this is the attempt
    /// where the best result was first reached.
    /// </summary>
    private static int FirstTryIndex(string mode, NmParticipant person)
    {
        var best = Best(mode, person.Attempts);
        if (best == null) return 99;
        for (var i = 0; i < person.Attempts.Count; i++)
        {
            var norm = NormalizeAttempt(person.Attempts[i]);
            if (norm != null && string.Equals(norm, best, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return 99;
    }
}
