/*
 * Holds per-tournament disciplines, categories, teams and participants, plus rows for overall
 * athlete and team standings, all as init-only classes. NmCompetitionSettings turns a settings
 * object into camelCase JSON and back. Parse and ToJson both run through Normalize, so settings
 * read or written always have clamped numbers, a limited set of mode strings and cleaned lists.
 * Place is the only settable result member on the two overall classes, so rows can be built first
 * and ranked afterwards.
 */
using System.Text.Json;
using System.Text.Encodings.Web;

namespace BelriBex.Core;

public sealed class NmDiscipline
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Name { get; init; }
    public required string ScoreMode { get; init; }
    public required int AttemptsCount { get; init; }
    public required int SortOrder { get; init; }
}

public sealed class NmCategory
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Name { get; init; }
    public required int SortOrder { get; init; }
}

public sealed class NmTeam
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string Name { get; init; }
}

public sealed class NmParticipant
{
    public required string Id { get; init; }
    public required string TournamentId { get; init; }
    public required string DisciplineId { get; init; }
    public required string DisciplineName { get; init; }
    public required string ScoreMode { get; init; }
    public required string Fio { get; init; }
    public required string TeamId { get; init; }
    public required string TeamName { get; init; }
    public required string CategoryId { get; init; }
    public required string CategoryName { get; init; }
    public int? DrawNo { get; init; }
    public string? Attempt1 { get; init; }
    public string? Attempt2 { get; init; }
    public string? Attempt3 { get; init; }
    public string? Attempt4 { get; init; }
    public string? Attempt5 { get; init; }
    /// <summary>
    /// Always yields exactly five entries in slot order, nulls included, so callers must skip empty
    /// slots or cut the list to the attempts they use.
    /// </summary>
    public IReadOnlyList<string?> Attempts => [Attempt1, Attempt2, Attempt3, Attempt4, Attempt5];
}

public sealed class NmOverallAthlete
{
    public required string Key { get; init; }
    public required string Fio { get; init; }
    public required string TeamId { get; init; }
    public required string TeamName { get; init; }
    public required string CategoryId { get; init; }
    public required string CategoryName { get; init; }
    public int? Sum { get; init; }
    public int ScoredCount { get; init; }
    public int? Place { get; set; }
    public required IReadOnlyDictionary<string, int?> DisciplinePlaces { get; init; }
}

public sealed class NmOverallTeam
{
    public required string TeamId { get; init; }
    public required string TeamName { get; init; }
    public required string CategoryId { get; init; }
    public required string CategoryName { get; init; }
    public int? Points { get; init; }
    public int ScoredCount { get; init; }
    public int? Place { get; set; }
}

public sealed class NmCompetitionSettings
{
    /// <summary>
    /// The camelCase policy applies on read too, so keys must start lower-case to bind. Relaxed
    /// escaping keeps non-ASCII text, such as Cyrillic venue names, unescaped in the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    public string? Venue { get; set; }
    public string? PublicInfo { get; set; }
    /// <summary>
    /// Initializer defaults survive any key missing from the JSON, because the deserializer builds
    /// the object through the parameterless constructor.
    /// </summary>
    public int JumpAttempts { get; set; } = 3;
    public int MaxEntryDisciplines { get; set; }
    public bool RunningFinal { get; set; }
    public int TeamScoringCount { get; set; } = 3;
    /// <summary>
    /// Normalize rebuilds this dictionary with an ordinal comparer, whatever instance the
    /// deserializer produced.
    /// </summary>
    public Dictionary<string, int> TeamScoringCounts { get; set; } = new(StringComparer.Ordinal);
    public string PenaltyMode { get; set; } = "off";
    public int PenaltyN { get; set; } = 1;
    public string TeamScope { get; set; } = "combined";
    public List<string> TeamCategoryIds { get; set; } = new();
    public int Finalists { get; set; } = 8;

    public static NmCompetitionSettings Parse(string? json)
    {
        // Null, empty or whitespace-only input returns defaults without calling the parser.
        if (string.IsNullOrWhiteSpace(json))
            return new NmCompetitionSettings();
        try
        {
            // A JSON literal null deserializes to null, so defaults are substituted and still
            // normalized.
            return Normalize(JsonSerializer.Deserialize<NmCompetitionSettings>(json, Options) ?? new NmCompetitionSettings());
        }
        catch (JsonException)
        {
            return new NmCompetitionSettings();
        }
    }

    /// <summary>
    /// Normalize works in place, so serializing also changes this instance.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(Normalize(this), Options);

    /// <summary>
    /// Mutates and returns the same instance, so after the call every numeric field is within its
    /// clamp range and every mode string is one of its allowed values.
    /// </summary>
    public static NmCompetitionSettings Normalize(NmCompetitionSettings settings)
    {
        settings.Venue = Trim(settings.Venue, 512);
        settings.PublicInfo = Trim(settings.PublicInfo, 2000);
        settings.JumpAttempts = Math.Clamp(settings.JumpAttempts, 1, 5);
        settings.MaxEntryDisciplines = Math.Clamp(settings.MaxEntryDisciplines, 0, 50);
        settings.TeamScoringCount = Math.Clamp(settings.TeamScoringCount, 1, 20);
        settings.TeamScoringCounts ??= new Dictionary<string, int>(StringComparer.Ordinal);
        // Entries with blank keys or values outside 1..20 are dropped, not clamped as
        // TeamScoringCount is. Keys are trimmed, so "a" and " a" collide and ToDictionary throws
        // ArgumentException.
        settings.TeamScoringCounts = settings.TeamScoringCounts
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value is >= 1 and <= 20)
            .ToDictionary(pair => pair.Key.Trim(), pair => pair.Value, StringComparer.Ordinal);
        // Matching is case-sensitive, so "Fixed" or any unknown value becomes "off".
        settings.PenaltyMode = settings.PenaltyMode is "fixed" or "field" ? settings.PenaltyMode : "off";
        settings.PenaltyN = Math.Clamp(settings.PenaltyN, 0, 999);
        // Anything other than exactly "separate", including null, falls back to "combined".
        settings.TeamScope = settings.TeamScope == "separate" ? "separate" : "combined";
        settings.TeamCategoryIds ??= new List<string>();
        // Blank ids are removed and the rest trimmed. Duplicates are removed ordinally, keeping
        // the first occurrence's position.
        settings.TeamCategoryIds = settings.TeamCategoryIds
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // For example, 0 becomes 1 and 150 becomes 99.
        settings.Finalists = Math.Clamp(settings.Finalists, 1, 99);
        return settings;
    }

    private static string? Trim(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        // For example, a 600-character venue keeps its first 512 characters after trimming, and
        // whitespace-only text becomes null.
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
