using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelriBex.Core;

namespace BelriBex;

/// <summary>Карточки матчей: обе команды со счётом, победитель отмечен, кнопки «Счёт» и «Табло».</summary>
internal static partial class VolleyballBoard
{
    /// <summary>Карточка в колонке круга.</summary>
    private static Border MatchCard(Match match, Dictionary<string, string> names,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, bool locked, bool sets) =>
        Card(match, names, edit, openBoard, locked, sets, width: 340);

    /// <summary>Узкая карточка в колонке сетки; сторона-Х подписана «Пропуск».</summary>
    private static Border BracketCard(Match match, Dictionary<string, string> names,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, bool locked, bool sets) =>
        Card(match, names, edit, openBoard, locked, sets, width: 220);

    private static Border Card(Match match, Dictionary<string, string> names,
        Action<Match, Dictionary<string, string>> edit, Action<Match> openBoard, bool locked, bool sets, double width)
    {
        // A bye card gets no buttons, and its empty side reads «Пропуск» instead of «Ожидается».
        var bye = BracketBuilder.IsBye(match);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = $"Матч {match.MatchNumber}", Margin = new Thickness(10, 6, 10, 2), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brush("#64748B")
        });
        // The WinnerId null check matters: without it, an unplayed match with an empty side would
        // mark that side as winner, because null equals null.
        stack.Children.Add(PlayerRow(names, match.Team1Id, match.WinnerId is not null && match.WinnerId == match.Team1Id, ScoreOf(match, match.Team1Id), bye));
        stack.Children.Add(PlayerRow(names, match.Team2Id, match.WinnerId is not null && match.WinnerId == match.Team2Id, ScoreOf(match, match.Team2Id), bye));
        // Sets are stored separated by ';' and shown separated by two spaces.
        if (sets && !string.IsNullOrEmpty(match.SetsData))
            stack.Children.Add(new TextBlock { Text = match.SetsData.Replace(";", "  "), Margin = new Thickness(10, 6, 10, 0), Foreground = Brush("#475569"), TextWrapping = TextWrapping.Wrap });

        if (!bye)
        {
            // Buttons are still shown when a side is unknown or the board is locked, but they are
            // disabled.
            var playable = !locked && match.Team1Id is not null && match.Team2Id is not null;
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8) };
            if (sets)
            {
                var board = BoardButton(playable);
                board.Click += (_, _) => openBoard(match);
                buttons.Children.Add(board);
            }
            var score = ScoreButton("Счёт", playable);
            score.Click += (_, _) => edit(match, names);
            buttons.Children.Add(score);
            stack.Children.Add(buttons);
        }

        // Precedence: a decided non-bye match gets the green border, any bye gets amber, and
        // everything else gets the neutral line.
        return new Border
        {
            Width = width, Background = Brushes.White, CornerRadius = new CornerRadius(10), ClipToBounds = true,
            BorderBrush = match.WinnerId is not null && !bye ? BracketDone : bye ? ByeAmber : Line, BorderThickness = new Thickness(1),
            Child = stack,
        };
    }
}
