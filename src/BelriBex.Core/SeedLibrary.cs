/*
 * Loads bracket templates from JSON files in a seeds folder next to the executable. Each loader
 * resolves that folder through DirectoryPath, which throws when the folder is missing, then picks
 * a file by team count or bracket size. Round-robin files become numbered rounds of (home, away)
 * team-number pairs. Single-elimination files come back as raw integer arrays, or null when
 * absent. Double-elimination files return their node list as stored.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelriBex.Core;

public static class SeedLibrary
{
    public static string DirectoryPath()
    {
        // BaseDirectory makes the lookup independent of the current working directory.
        var dir = Path.Combine(AppContext.BaseDirectory, "seeds");
        if (!Directory.Exists(dir)) throw new InvalidOperationException("Рядом с программой нет папки seeds.");
        return dir;
    }

    public static IReadOnlyList<SeedRound> RoundRobin(int teamCount)
    {
        var path = Path.Combine(DirectoryPath(), "volleyball", $"round_robin_{teamCount}_teams.json");
        // Only team counts with a matching file are supported; there is no fallback to a larger
        // grid.
        if (!File.Exists(path)) throw new ArgumentException($"Нет готовой круговой сетки для {teamCount} команд: {path}");
        var raw = JsonSerializer.Deserialize<RoundRobinFile>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("Пустой файл сетки: " + path);
        // Rounds are sorted by number, so their order in the file does not matter. Matches keep
        // file order, and each team name becomes a number through TeamNumber.
        return raw.rounds
            .OrderBy(round => round.round)
            .Select(round => new SeedRound(round.round, round.matches.Select(match => (TeamNumber(match.home), TeamNumber(match.away))).ToList()))
            .ToList();
    }

    public static int[][]? SingleElimination(int bracketSize)
    {
        var path = Path.Combine(DirectoryPath(), "single elimination", $"s{bracketSize}.json");
        // Unlike the other loaders, a missing file returns null so the caller can react, while a
        // file holding JSON null still throws.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<int[][]>(File.ReadAllText(path)) ?? throw new InvalidOperationException("Пустой файл сетки: " + path)
            : null;
    }

    public static IReadOnlyList<SeedNode> DoubleElimination(int teamCount)
    {
        if (teamCount is < 2 or > 64) throw new ArgumentException("Для двойного выбывания нужно от 2 до 64 команд");
        // The smallest template that fits is chosen, so 10 teams use the 16 file and 33 teams use
        // the 64 file.
        var file = teamCount switch
        {
            <= 8 => "s8_all_places.json",
            <= 16 => "16_4_all_places.json",
            <= 32 => "d32_all_places.json",
            _ => "s64_all_places.json"
        };
        var path = Path.Combine(DirectoryPath(), "double elimination", file);
        if (!File.Exists(path)) throw new InvalidOperationException("Нет файла сетки двойного выбывания: " + path);
        // Nodes are returned as deserialized, without checking that winner_to or loser_to refer to
        // existing match ids.
        return (JsonSerializer.Deserialize<DoubleElimFile>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("Пустой файл сетки: " + path)).bracket_structure;
    }

    private static int TeamNumber(string name)
    {
        // Takes the first run of digits anywhere in the name, so "Team 12" gives 12. A name with
        // no digits, zero, or digits too long for int throws.
        var match = Regex.Match(name, @"(\d+)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var number) && number >= 1
            ? number
            : throw new InvalidOperationException("В файле сетки неизвестная команда: " + name);
    }

    /// <summary>
    /// Lower-case property names match the file keys directly, since these calls pass no options
    /// and matching is case-sensitive.
    /// </summary>
    private sealed class RoundRobinFile { public List<RoundRobinRound> rounds { get; set; } = []; }
    private sealed class RoundRobinRound { public int round { get; set; } public List<RoundRobinPair> matches { get; set; } = []; }
    private sealed class RoundRobinPair { public string home { get; set; } = ""; public string away { get; set; } = ""; }
    private sealed class DoubleElimFile { public List<SeedNode> bracket_structure { get; set; } = []; }
}

public sealed record SeedRound(int Number, IReadOnlyList<(int Home, int Away)> Matches);

public sealed class SeedNode
{
    public string match_id { get; set; } = "";
    public string match_type { get; set; } = "";
    /// <summary>
    /// Stays 1 when a node omits the stage key.
    /// </summary>
    public int stage { get; set; } = 1;
    public List<string> participants { get; set; } = [];
    public int? place { get; set; }
    public string? winner_to { get; set; }
    public string? loser_to { get; set; }
}
