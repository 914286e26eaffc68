/*
 * Plain data holder for a running volleyball board, with no logic of its own. The match options
 * mirror VolleyballBoardSettings with the same defaults. After them come the live set score,
 * per-set counters, finished sets, a seconds counter, the lineups and a list of recorded calls.
 * Nothing here checks ranges.
 */
namespace BelriBex.Core;

/// <summary>
/// Полное состояние доски волейбола: конфиг матча, счёт, замены, составы,
/// история вызовов.
/// </summary>
public sealed class VolleyballBoardState
{
    // ---- Настройки матча (config) ----
    public int BestOf { get; set; } = 5;
    public bool AutoClose { get; set; } = true;
    public bool PointsLimit { get; set; } = true;
    public int PointsTo { get; set; } = 25;
    public int DecidingTo { get; set; } = 15;
    public int SubsRule { get; set; } = 6;
    public int TimeoutSec { get; set; } = 30;
    public int SetBreakSec { get; set; } = 120;
    public string NameOrder { get; set; } = "number";
    public bool ShowLineup { get; set; } = true;
    public bool ShowTimer { get; set; } = true;

    // ---- Горячие клавиши ----
    public VolleyballBoardHotkeys Hotkeys { get; set; } = new();

    // ---- Текущая партия ----
    public int HomePoints { get; set; }
    public int AwayPoints { get; set; }
    public int Server { get; set; } = 1;
    public bool Swapped { get; set; }

    // ---- Счётчики за партию ----
    public int HomeTimeouts { get; set; } = 2;
    public int AwayTimeouts { get; set; } = 2;
    /// <summary>
    /// Starts at 6, equal to the default SubsRule; nothing here updates this count when SubsRule
    /// changes.
    /// </summary>
    public int HomeSubs { get; set; } = 6;
    public int AwaySubs { get; set; } = 6;

    // ---- Завершённые партии и таймер ----
    public List<SetScore> Finished { get; set; } = new();
    public int ElapsedSeconds { get; set; }

    // ---- Составы и история вызовов ----
    public List<string> HomeLineup { get; set; } = new();
    public List<string> AwayLineup { get; set; } = new();
    public List<BoardCall> Calls { get; set; } = new();
}

/// <summary>
/// One entry in VolleyballBoardState.Calls. Kind starts as an empty string rather than null, while
/// OutNumber and InNumber are nullable and stay null unless set.
/// </summary>
public sealed class BoardCall
{
    public string Kind { get; set; } = "";
    public int Side { get; set; }
    public int SetIndex { get; set; }
    public int Home { get; set; }
    public int Away { get; set; }
    public string? OutNumber { get; set; }
    public string? InNumber { get; set; }
}
