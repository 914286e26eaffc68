using System.ComponentModel;
using System.Text.Json;

namespace BelriBex.Core;

/// <summary>Состав команды: тренер и до 20 игроков с номерами, один из них капитан.</summary>
public sealed class TeamRoster
{
    public RosterCoach Coach { get; init; } = new();
    public List<RosterPlayer> Players { get; init; } = [];

    public static TeamRoster Parse(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new TeamRoster() : JsonSerializer.Deserialize<TeamRoster>(json) ?? new TeamRoster();

    /// <summary>Пустой состав не хранится: null.</summary>
    public string? ToJson() =>
        Players.Count == 0 && Coach.FullName.Length == 0 ? null : JsonSerializer.Serialize(this);

    public void Validate()
    {
        if (Players.Count > 20) throw new ArgumentException("В составе не больше 20 игроков");
        if (Players.Any(player => player.Number.Trim().Length == 0))
            throw new ArgumentException("Укажите номер у каждого игрока");
        if (Players.GroupBy(player => player.Number.Trim(), StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new ArgumentException("Номера игроков не должны повторяться");
        if (Players.Count(player => player.Captain) > 1) throw new ArgumentException("Капитан в составе только один");
    }
}

public sealed class RosterCoach
{
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string MiddleName { get; set; } = "";

    public string FullName => string.Join(" ", new[] { LastName, FirstName, MiddleName }
        .Select(part => part.Trim()).Where(part => part.Length > 0));
}

public sealed class RosterPlayer : INotifyPropertyChanged
{
    private bool _captain;

    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string Number { get; set; } = "";

    public bool Captain
    {
        get => _captain;
        set
        {
            if (_captain == value) return;
            _captain = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Captain)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
