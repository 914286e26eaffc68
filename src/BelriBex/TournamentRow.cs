namespace BelriBex;

/// <summary>Строка списка турниров: текст для карточки без обращений к БД в <c>XAML</c>.</summary>
public sealed class TournamentRow
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Meta { get; init; }
    public required string TeamsLabel { get; init; }
    /// <summary>
    /// Defaults to false when not set, unlike the required text fields.
    /// </summary>
    public bool Archived { get; init; }
}
