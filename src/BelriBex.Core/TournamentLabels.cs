/*
 * Maps sport and tournament-format codes to display labels, sorts sports into groups, and checks
 * which formats a sport allows. Four sports (mas_wrestling, national_multi, athletics, jumps) have
 * their own format lists, and every other sport uses the general Formats list. Every label lookup
 * returns the code itself when no entry matches.
 */
namespace BelriBex.Core;

public static class TournamentLabels
{
    /// <summary>
    /// ToString returns the label, so a Choice that is turned into text shows the label rather than
    /// the code.
    /// </summary>
    public sealed record Choice(string Code, string Label)
    {
        public override string ToString() => Label;
    }

    public static readonly IReadOnlyList<Choice> Sports =
    [
        new("volleyball", "Волейбол"),
        new("basketball", "Баскетбол"),
        new("football", "Футбол"),
        new("mas_wrestling", "Мас-рестлинг"),
        new("athletics", "Лёгкая атлетика"),
        new("jumps", "Прыжковые виды"),
        new("national_multi", "Национальное многоборье")
    ];

    public static readonly IReadOnlyList<Choice> Formats =
    [
        new("single_elimination", "Олимпийская система"),
        new("double_elimination", "Двойное выбывание"),
        new("group_playoff", "Группы + плейофф"),
        new("round_robin", "Круговая система")
    ];

    /// <summary>
    /// The code "round_robin" is also in Formats but with a different label; Format(sport, code)
    /// picks this one for mas_wrestling.
    /// </summary>
    public static readonly IReadOnlyList<Choice> MasFormats =
    [
        new("double_ab", "До двух поражений, группы А и В"),
        new("round_robin", "Круговая — каждый с каждым, место по числу побед")
    ];

    public static readonly IReadOnlyList<Choice> NationalMultiFormats =
    [
        new("multi", "Многоборье — несколько видов, места и личный зачёт")
    ];

    public static readonly IReadOnlyList<Choice> AthleticsFormats =
    [
        new("track", "Беговые и прыжковые виды")
    ];

    public static readonly IReadOnlyList<Choice> JumpFormats =
    [
        new("field", "Прыжковые виды")
    ];

    /// <summary>
    /// The athletics, jumps and national_multi codes pass both IsAthleteSport and IsNmSport, while
    /// mas_wrestling passes only IsAthleteSport.
    /// </summary>
    public static bool IsAthleteSport(string sport) => sport is "mas_wrestling" or "national_multi" or "athletics" or "jumps";
    public static bool IsNmSport(string sport) => sport is "national_multi" or "athletics" or "jumps";
    public static bool IsMatchSport(string sport) => sport is "volleyball" or "basketball" or "football";
    public static string Sport(string code) => Find(Sports, code);
    public static string Format(string code) => Find(Formats, code);
    /// <summary>
    /// The sport's own list is tried first. A label that differs from the code means a hit, because
    /// Find returns the code unchanged on a miss. Otherwise the general list is used, so ("jumps",
    /// "round_robin") gives the Formats label.
    /// </summary>
    public static string Format(string sport, string code)
    {
        if (sport == "mas_wrestling")
        {
            var masLabel = Find(MasFormats, code);
            if (!string.Equals(masLabel, code, StringComparison.Ordinal))
                return masLabel;
        }

        if (sport == "national_multi")
        {
            var multiLabel = Find(NationalMultiFormats, code);
            if (!string.Equals(multiLabel, code, StringComparison.Ordinal))
                return multiLabel;
        }

        if (sport == "athletics")
        {
            var athLabel = Find(AthleticsFormats, code);
            if (!string.Equals(athLabel, code, StringComparison.Ordinal))
                return athLabel;
        }

        if (sport == "jumps")
        {
            var jumpLabel = Find(JumpFormats, code);
            if (!string.Equals(jumpLabel, code, StringComparison.Ordinal))
                return jumpLabel;
        }

        return Format(code);
    }
    public static bool IsSport(string code) => Sports.Any(item => item.Code == code);
    /// <summary>
    /// This checks only the general list, so "double_ab" is false here although it is valid for
    /// mas_wrestling.
    /// </summary>
    public static bool IsFormat(string code) => Formats.Any(item => item.Code == code);

    /// <summary>
    /// Unlike Format(sport, code), this has no fallback to the general list, so for "jumps" only
    /// "field" passes.
    /// </summary>
    public static bool IsFormatFor(string sport, string format) => FormatsFor(sport).Any(item => item.Code == format);

    /// <summary>Форматы, доступные виду спорта.</summary>
    public static IReadOnlyList<Choice> FormatsFor(string sport) => sport switch
    {
        "mas_wrestling" => MasFormats,
        "national_multi" => NationalMultiFormats,
        "athletics" => AthleticsFormats,
        "jumps" => JumpFormats,
        _ => Formats
    };

    /// <summary>
    /// This is a linear scan with exact code comparison, and the first match wins.
    /// </summary>
    private static string Find(IReadOnlyList<Choice> choices, string code)
    {
        foreach (var item in choices)
        {
            if (item.Code == code) return item.Label;
        }
        return code;
    }
}
