/*
 * Set scores as home:away pairs, converted to and from a semicolon-separated string. Also counts
 * set wins and total points, and checks that a list of sets forms one complete, properly finished
 * match.
 */
namespace BelriBex.Core;

/// <summary>
/// Очки по партиям: "25:18;23:25;15:11".
/// </summary>
public readonly record struct SetScore(int Home, int Away);

public static class VolleyballScore
{
    /// <summary>
    /// Splits on ';', trimming and skipping empty pieces. Each piece must be two integers around
    /// one colon, with no range check here. Blank text gives an empty list.
    /// </summary>
    public static IReadOnlyList<SetScore> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<SetScore>();
        var result = new List<SetScore>();
        foreach (var piece in text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = piece.Split(':');
            if (pair.Length != 2 || !int.TryParse(pair[0], out var home) ||
                !int.TryParse(pair[1], out var away))
            {
                throw new ArgumentException("Партия записывается как 25:18");
            }
            result.Add(new SetScore(home, away));
        }
        return result;
    }

    /// <summary>
    /// The inverse of Parse: for example, two sets become "25:18;23:25".
    /// </summary>
    public static string Format(IReadOnlyList<SetScore> sets)
        => string.Join(";", sets.Select(set => $"{set.Home}:{set.Away}"));

    /// <summary>
    /// A set with equal points counts for neither side.
    /// </summary>
    public static (int Home, int Away) Count(IReadOnlyList<SetScore> sets)
    {
        var home = 0;
        var away = 0;
        foreach (var set in sets)
        {
            if (set.Home > set.Away) home++;
            else if (set.Away > set.Home) away++;
        }
        return (home, away);
    }

    /// <summary>
    /// Total points per side across all sets.
    /// </summary>
    public static (int Home, int Away) Balls(IReadOnlyList<SetScore> sets)
        => (sets.Sum(set => set.Home), sets.Sum(set => set.Away));

    public static void Validate(IReadOnlyList<SetScore> sets, int setsToWin)
    {
        if (setsToWin is not (2 or 3))
            throw new ArgumentException("Матч играется на 3 или 5 партий");
        if (sets.Count == 0)
            throw new ArgumentException("Добавьте хотя бы одну партию");
        // A best of 5 (setsToWin 3) allows at most 5 sets.
        if (sets.Count > setsToWin * 2 - 1)
            throw new ArgumentException("Слишком много партий");

        var home = 0;
        var away = 0;
        foreach (var set in sets)
        {
            // A set after the deciding win is rejected: at 3:0 in a best of 5, a fourth set
            // throws.
            if (home == setsToWin || away == setsToWin)
                throw new ArgumentException("После победы в матче лишняя партия не нужна");
            if (set.Home is < 0 or > 99 || set.Away is < 0 or > 99)
                throw new ArgumentException("Очки партии — от 0 до 99");
            if (set.Home == set.Away)
                throw new ArgumentException("В партии нужна победа одной команды");
            if (set.Home > set.Away) home++;
            else away++;
        }
        // The sets must end with one side reaching exactly setsToWin wins; for example, 2:1 in a
        // best of 5 throws as unfinished.
        if (home != setsToWin && away != setsToWin)
        {
            throw new ArgumentException(
                setsToWin == 2
                    ? "Матч из 3 партий ещё не закончен"
                    : "Матч из 5 партий ещё не закончен");
        }
    }
}
