/*
 * Holds the volleyball board options and hotkey bindings, turns them into JSON and back, and
 * repairs out-of-range values. Parse and ToJson both pass values through Normalize, so loaded
 * objects and written text go through the same checks. Normalize changes the object it is given
 * and also rebuilds the nested hotkeys. The hotkey class pairs each binding with a Russian label:
 * Rows lists the pairs for display, and Set writes one back by the same label.
 */
using System.Text.Json;

namespace BelriBex.Core;

/// <summary>
/// Настройки доски волейбола.
/// </summary>
public sealed class VolleyballBoardSettings
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public bool AutoClose { get; set; } = true;
    public int BestOf { get; set; } = 5;
    public bool PointsLimit { get; set; } = true;
    public int PointsTo { get; set; } = 25;
    public int DecidingTo { get; set; } = 15;
    public int TimeoutSec { get; set; } = 30;
    public int SetBreakSec { get; set; } = 120;
    public int SubsRule { get; set; } = 6;
    public string NameOrder { get; set; } = "number";
    public bool ShowLineup { get; set; } = true;
    public bool ShowTimer { get; set; } = true;
    public VolleyballBoardHotkeys Hotkeys { get; set; } = new();

    /// <summary>
    /// Blank text, malformed JSON (JsonException) and a literal null all give a default instance
    /// instead of an error. Anything that deserializes is normalized, so {"bestOf":7} comes back
    /// with BestOf 5.
    /// </summary>
    public static VolleyballBoardSettings Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new VolleyballBoardSettings();
        }
        try
        {
            var settings = JsonSerializer.Deserialize<VolleyballBoardSettings>(json, Options)
                ?? new VolleyballBoardSettings();
            // Properties missing from the JSON keep their initializer defaults, so {"pointsTo":21}
            // yields PointsTo 21 with everything else at its default.
            return Normalize(settings);
        }
        catch (JsonException)
        {
            return new VolleyballBoardSettings();
        }
    }

    /// <summary>
    /// Normalizes a copy rather than this instance, so the written JSON is in range while the
    /// scalar values on this object are left as they are.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(Normalize(Clone()), Options);

    /// <summary>
    /// Copies every value field. Hotkeys goes through Normalize before its own Clone, so a null
    /// Hotkeys becomes a fresh default set instead of failing on the Clone call.
    /// </summary>
    public VolleyballBoardSettings Clone() => new()
    {
        AutoClose = AutoClose,
        BestOf = BestOf,
        PointsLimit = PointsLimit,
        PointsTo = PointsTo,
        DecidingTo = DecidingTo,
        TimeoutSec = TimeoutSec,
        SetBreakSec = SetBreakSec,
        SubsRule = SubsRule,
        NameOrder = NameOrder,
        ShowLineup = ShowLineup,
        ShowTimer = ShowTimer,
        Hotkeys = VolleyballBoardHotkeys.Normalize(Hotkeys).Clone(),
    };

    /// <summary>
    /// Same as Normalize(this): fixes this instance in place and drops the returned reference.
    /// </summary>
    public void Validate() => Normalize(this);

    // Вне диапазона — дефолт.
    public static VolleyballBoardSettings Normalize(VolleyballBoardSettings settings)
    {
        // The bool options have no invalid values and are not touched. Any BestOf other than 3
        // becomes 5, so both 7 and 1 turn into 5.
        settings.BestOf = settings.BestOf == 3 ? 3 : 5;
        // A value outside the range gets the fallback, not the nearest bound: PointsTo 150 gives
        // 25, not 99, while 99 itself stays.
        settings.PointsTo = Clamp(settings.PointsTo, 1, 99, 25);
        settings.DecidingTo = Clamp(settings.DecidingTo, 1, 99, 15);
        settings.TimeoutSec = Clamp(settings.TimeoutSec, 5, 120, 30);
        settings.SetBreakSec = Clamp(settings.SetBreakSec, 30, 600, 120);
        // Only 12 is kept as is; any other count, such as 10, becomes 6.
        settings.SubsRule = settings.SubsRule == 12 ? 12 : 6;
        // The match is case-sensitive, so "First" or null both fall back to "number".
        settings.NameOrder = settings.NameOrder is "first" or "last" ? settings.NameOrder : "number";
        // Fills in the existing hotkeys object in place, or creates a default set when it is null.
        settings.Hotkeys = VolleyballBoardHotkeys.Normalize(settings.Hotkeys);
        return settings;
    }

    /// <summary>
    /// Both bounds are inclusive. With 5..120, a TimeoutSec of 5 stays and 4 gives the fallback 30.
    /// </summary>
    private static int Clamp(int value, int min, int max, int fallback) =>
        value < min || value > max ? fallback : value;
}

/// <summary>
/// Stores a key name for each board action, such as "D1" or "Space". The initializers are the
/// defaults that Normalize uses to fill any missing entry.
/// </summary>
public sealed class VolleyballBoardHotkeys
{
    public string PlusLeft { get; set; } = "Q";
    public string MinusLeft { get; set; } = "A";
    public string TimeoutLeft { get; set; } = "W";
    public string SubLeft { get; set; } = "E";
    public string ServeLeft { get; set; } = "D1";
    public string PlusRight { get; set; } = "P";
    public string MinusRight { get; set; } = "L";
    public string TimeoutRight { get; set; } = "O";
    public string SubRight { get; set; } = "I";
    public string ServeRight { get; set; } = "D2";
    public string Swap { get; set; } = "S";
    public string NewSet { get; set; } = "N";
    public string Timer { get; set; } = "Space";
    public string Save { get; set; } = "Enter";
    public string UndoTimeout { get; set; } = "T";
    public string UndoSub { get; set; } = "U";

    public VolleyballBoardHotkeys Clone() => new()
    {
        PlusLeft = PlusLeft,
        MinusLeft = MinusLeft,
        TimeoutLeft = TimeoutLeft,
        SubLeft = SubLeft,
        ServeLeft = ServeLeft,
        PlusRight = PlusRight,
        MinusRight = MinusRight,
        TimeoutRight = TimeoutRight,
        SubRight = SubRight,
        ServeRight = ServeRight,
        Swap = Swap,
        NewSet = NewSet,
        Timer = Timer,
        Save = Save,
        UndoTimeout = UndoTimeout,
        UndoSub = UndoSub,
    };

    /// <summary>
    /// Returns the same object it was given, filled in place, or a new default set when source is
    /// null. A null or whitespace key takes its default, and every other key is trimmed, so " q "
    /// becomes "q".
    /// </summary>
    public static VolleyballBoardHotkeys Normalize(VolleyballBoardHotkeys? source)
    {
        var fallback = new VolleyballBoardHotkeys();
        var hotkeys = source ?? fallback;
        hotkeys.PlusLeft = KeyOr(hotkeys.PlusLeft, fallback.PlusLeft);
        hotkeys.MinusLeft = KeyOr(hotkeys.MinusLeft, fallback.MinusLeft);
        hotkeys.TimeoutLeft = KeyOr(hotkeys.TimeoutLeft, fallback.TimeoutLeft);
        hotkeys.SubLeft = KeyOr(hotkeys.SubLeft, fallback.SubLeft);
        hotkeys.ServeLeft = KeyOr(hotkeys.ServeLeft, fallback.ServeLeft);
        hotkeys.PlusRight = KeyOr(hotkeys.PlusRight, fallback.PlusRight);
        hotkeys.MinusRight = KeyOr(hotkeys.MinusRight, fallback.MinusRight);
        hotkeys.TimeoutRight = KeyOr(hotkeys.TimeoutRight, fallback.TimeoutRight);
        hotkeys.SubRight = KeyOr(hotkeys.SubRight, fallback.SubRight);
        hotkeys.ServeRight = KeyOr(hotkeys.ServeRight, fallback.ServeRight);
        hotkeys.Swap = KeyOr(hotkeys.Swap, fallback.Swap);
        hotkeys.NewSet = KeyOr(hotkeys.NewSet, fallback.NewSet);
        hotkeys.Timer = KeyOr(hotkeys.Timer, fallback.Timer);
        hotkeys.Save = KeyOr(hotkeys.Save, fallback.Save);
        hotkeys.UndoTimeout = KeyOr(hotkeys.UndoTimeout, fallback.UndoTimeout);
        hotkeys.UndoSub = KeyOr(hotkeys.UndoSub, fallback.UndoSub);
        return hotkeys;
    }

    /// <summary>
    /// Label and code pairs in a fixed order. The labels are the exact strings Set switches on, so
    /// changing a label in one place means changing it in the other. The minus labels use the
    /// Unicode minus sign, not a hyphen.
    /// </summary>
    public IReadOnlyList<(string Action, string Code)> Rows() =>
    [
        ("+1 слева", PlusLeft),
        ("−1 слева", MinusLeft),
        ("Тайм-аут слева", TimeoutLeft),
        ("Замена слева", SubLeft),
        ("Подача слева", ServeLeft),
        ("+1 справа", PlusRight),
        ("−1 справа", MinusRight),
        ("Тайм-аут справа", TimeoutRight),
        ("Замена справа", SubRight),
        ("Подача справа", ServeRight),
        ("Поменять стороны", Swap),
        ("Новая партия", NewSet),
        ("Таймер старт/пауза", Timer),
        ("Сохранить счёт", Save),
        ("Отменить тайм-аут", UndoTimeout),
        ("Отменить замену", UndoSub),
    ];

    /// <summary>
    /// An unknown label is ignored without error. The key is stored exactly as given, so blanks or
    /// padding are cleaned only by a later Normalize.
    /// </summary>
    public void Set(string action, string key)
    {
        switch (action)
        {
            case "+1 слева": PlusLeft = key; break;
            case "−1 слева": MinusLeft = key; break;
            case "Тайм-аут слева": TimeoutLeft = key; break;
            case "Замена слева": SubLeft = key; break;
            case "Подача слева": ServeLeft = key; break;
            case "+1 справа": PlusRight = key; break;
            case "−1 справа": MinusRight = key; break;
            case "Тайм-аут справа": TimeoutRight = key; break;
            case "Замена справа": SubRight = key; break;
            case "Подача справа": ServeRight = key; break;
            case "Поменять стороны": Swap = key; break;
            case "Новая партия": NewSet = key; break;
            case "Таймер старт/пауза": Timer = key; break;
            case "Сохранить счёт": Save = key; break;
            case "Отменить тайм-аут": UndoTimeout = key; break;
            case "Отменить замену": UndoSub = key; break;
        }
    }

    private static string KeyOr(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
