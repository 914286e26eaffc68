/*
 * Computes draw numbers for participants and defines the records for a resolved bracket.
 * RandomNumbers, SchoolNumbers and SchoolPreview each first split people with Buckets, and each
 * bucket is numbered from 1 on its own. Buckets is either the whole list, or one group per
 * category ordered by the category's position in the categories list. RandomNumbers shuffles each
 * bucket with the caller's Random. SchoolNumbers and SchoolPreview lay out schools in consecutive
 * blocks by their given place, using the same grouping and ordering. SchoolPreview returns the
 * blocks as ranges, while AssignSchoolBucket numbers the individual people.
 */
using System.Globalization;

namespace BelriBex.Core;

public sealed record MasResolvedBout
{
    public required int No { get; init; }
    public required string Group { get; init; }
    public required int Stage { get; init; }
    public required int Tour { get; init; }
    public string? P1Id { get; init; }
    public string? P2Id { get; init; }
    public required string P1Source { get; init; }
    public required string P2Source { get; init; }
    public required string Status { get; init; }
    public string? WinnerId { get; init; }
    public string? Score { get; init; }
    public bool NoShow { get; init; }
    public int? PlaceFrom { get; init; }
}

public sealed class MasResolvedBye
{
    public required string Group { get; init; }
    public int Stage { get; init; }
    public int Tour { get; init; }
    public string? ParticipantId { get; init; }
    public required string Source { get; init; }
}

public sealed class MasResolved
{
    public required IReadOnlyList<MasResolvedBout> Bouts { get; init; }
    public required IReadOnlyList<MasResolvedBye> Byes { get; init; }
    public required IReadOnlyDictionary<string, int> Places { get; init; }
    public required IReadOnlyDictionary<string, int> Wins { get; init; }
    public required IReadOnlyList<string> UsedBoutIds { get; init; }
    public bool Complete { get; init; }
}

/// <summary>Жеребьёвка мас-рестлинга: случайные номера и школьный порядок.</summary>
public static class MasWrestlingDraw
{
    /// <summary>
    /// Culture-aware comparer used by AssignSchoolBucket to put names in ru-RU alphabetical order
    /// rather than ordinal order.
    /// </summary>
    private static readonly CompareInfo Russian = CultureInfo.GetCultureInfo("ru-RU").CompareInfo;

    /// <summary>Случайные номера. Без весовых категорий — вся заявка случайной перестановкой; в весовых — батчем внутри категории, в порядке порядкового номера категории.</summary>
    public static IReadOnlyDictionary<string, int?> RandomNumbers(IReadOnlyList<MasParticipant> people, IReadOnlyList<MasCategory> categories, bool perCategory, Random random)
    {
        // An empty list throws here. In per-category mode, categories nobody entered form no
        // bucket, because buckets come from grouping people.
        if (people.Count == 0) throw new ArgumentException("Нет участников для жеребьёвки");
        var result = new Dictionary<string, int?>();
        foreach (var bucket in Buckets(people, categories, perCategory))
        {
            var shuffled = bucket.ToList();
            // Fisher–Yates shuffle that walks from the last index down to 1. Next(position + 1)
            // draws from 0..position inclusive. For 3 people, index 2 swaps with one of 0..2, then
            // index 1 swaps with 0 or 1.
            for (var position = shuffled.Count - 1; position > 0; position--)
            {
                var drawn = random.Next(position + 1);
                (shuffled[position], shuffled[drawn]) = (shuffled[drawn], shuffled[position]);
            }
            // Numbers restart at 1 in every bucket, so two categories of 3 people both get 1..3. A
            // repeated Id keeps the last number written.
            for (var position = 0; position < shuffled.Count; position++) result[shuffled[position].Id] = position + 1;
        }
        return result;
    }

    /// <summary>Школьный порядок: школы — по указанному месту в жеребьёвке, внутри школы ФИО — по алфавиту.</summary>
    public static IReadOnlyDictionary<string, int?> SchoolNumbers(IReadOnlyList<MasParticipant> people, IReadOnlyList<MasCategory> categories, bool perCategory, IReadOnlyDictionary<string, int> schoolOrder)
    {
        if (people.Count == 0) throw new ArgumentException("Нет участников");
        if (schoolOrder.Count == 0) throw new ArgumentException("Укажите место в жеребьёвке хотя бы у одной школы");
        ValidateSchoolOrder(schoolOrder);
        var result = new Dictionary<string, int?>();
        foreach (var bucket in Buckets(people, categories, perCategory))
            foreach (var assigned in AssignSchoolBucket(bucket, schoolOrder)) result[assigned.Key] = assigned.Value;
        // Reached when no participant belongs to any listed school, for example when schoolOrder
        // names only teams that entered nobody.
        if (result.Count == 0) throw new ArgumentException("Укажите место в жеребьёвке хотя бы у одной школы");
        return result;
    }

    /// <summary>
    /// Has no empty-input checks. Empty people or an order that matches no school returns an empty
    /// list instead of throwing.
    /// </summary>
    public static IReadOnlyList<MasSchoolRange> SchoolPreview(IReadOnlyList<MasParticipant> people, IReadOnlyList<MasCategory> categories, bool perCategory, IReadOnlyDictionary<string, int> schoolOrder)
    {
        ValidateSchoolOrder(schoolOrder);
        var ranges = new List<MasSchoolRange>();
        foreach (var bucket in Buckets(people, categories, perCategory))
        {
            if (bucket.Count == 0) continue;
            // The category label is taken from the bucket's first member. It is null when the
            // whole list forms one bucket.
            var category = perCategory ? bucket[0].CategoryName : null;
            // Grouping is by TeamName, not TeamId, ignoring case, and each group is labelled by
            // its first member's spelling. Unlisted schools are dropped. The remaining schools
            // sort by order, then by case-sensitive ru-RU name.
            var schools = bucket.GroupBy(person => person.TeamName, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.ToList())
                .Where(group => schoolOrder.Keys.Any(name => string.Equals(name, group[0].TeamName, StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(group => OrderOf(schoolOrder, group[0].TeamName)).ThenBy(group => group[0].TeamName, StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), false)).ToList();
            // Ranges follow people counts. With order {B:1, A:2}, where B has 2 people and A has
            // 3, the ranges are B 1–2 and A 3–5.
            var cursor = 1;
            foreach (var group in schools)
            {
                var count = group.Count;
                ranges.Add(new MasSchoolRange { Team = group[0].TeamName, Order = OrderOf(schoolOrder, group[0].TeamName), Count = count, From = cursor, To = cursor + count - 1, Category = category });
                cursor += count;
            }
        }
        return ranges;
    }

    /// <summary>
    /// Orders must be at least 1 and distinct, but gaps are allowed. Orders 1 and 5 still give
    /// contiguous numbers, because the cursor advances by people, not by order.
    /// </summary>
    private static void ValidateSchoolOrder(IReadOnlyDictionary<string, int> schoolOrder)
    {
        var taken = new HashSet<int>();
        foreach (var (name, order) in schoolOrder)
        {
            if (order <= 0) throw new ArgumentException($"У «{name}» укажите целое место в жеребьёвке ≥ 1");
            if (!taken.Add(order)) throw new ArgumentException($"Место №{order} указано у двух школ — у каждой школы свой номер жеребьёвки");
        }
    }

    private static Dictionary<string, int> AssignSchoolBucket(List<MasParticipant> bucket, IReadOnlyDictionary<string, int> schoolOrder)
    {
        var result = new Dictionary<string, int>();
        var schools = bucket.GroupBy(person => person.TeamName, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => group.ToList())
            .Where(group => schoolOrder.Keys.Any(name => string.Equals(name, group[0].TeamName, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(group => OrderOf(schoolOrder, group[0].TeamName)).ThenBy(group => group[0].TeamName, StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), false)).ToList();
        var cursor = 1;
        foreach (var group in schools)
        {
            // Inside a school, people are sorted by Fio and numbered from the school's block
            // start. In the example above, B's two people get 1 and 2, and A's three get 3, 4 and
            // 5.
            var sorted = group.OrderBy(person => person.Fio, Comparer<string>.Create((left, right) => Russian.Compare(left, right))).ToList();
            for (var position = 0; position < sorted.Count; position++) result[sorted[position].Id] = cursor + position;
            cursor += sorted.Count;
        }
        return result;
    }

    /// <summary>
    /// Does a linear scan and returns the first case-insensitive key match. Callers filter out
    /// unlisted schools first, so int.MaxValue is only a fallback.
    /// </summary>
    private static int OrderOf(IReadOnlyDictionary<string, int> schoolOrder, string team)
    {
        foreach (var entry in schoolOrder) if (string.Equals(entry.Key, team, StringComparison.CurrentCultureIgnoreCase)) return entry.Value;
        return int.MaxValue;
    }

    /// <summary>
    /// Categories are ranked by index in the categories list, and a repeated Id takes its later
    /// index. Categories missing from the list rank last and are then ordered by their first
    /// member's CategoryName.
    /// </summary>
    private static List<List<MasParticipant>> Buckets(IReadOnlyList<MasParticipant> people, IReadOnlyList<MasCategory> categories, bool perCategory)
    {
        if (!perCategory) return [people.ToList()];
        var order = new Dictionary<string, int>();
        for (var position = 0; position < categories.Count; position++) order[categories[position].Id] = position;
        return people.GroupBy(person => person.CategoryId)
            .OrderBy(group => order.GetValueOrDefault(group.Key, int.MaxValue))
            .ThenBy(group => group.First().CategoryName, StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), false))
            .Select(group => group.ToList()).ToList();
    }
}
