namespace BelriBex;

/// <summary>Строка списка команд на странице турнира.</summary>
public sealed class TeamRow
{
    /// <summary>
    /// The page builds Label from the team's seed, name and player count.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
}

/// <summary>Общие подписи окон.</summary>
internal static class Ui
{
    /// <summary>
    /// The caption shared by this app's windows and message boxes.
    /// </summary>
    public const string Title = "Физра — турниры";
}
