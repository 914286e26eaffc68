/*
 * Shows a modal dialog for entering a match score as two numbers and hands the outcome back
 * through a result variable that the button handlers capture. Ask builds the window and wires
 * three buttons. Clear and Save set that captured result and close with DialogResult true, and
 * Cancel closes with false. After ShowDialog returns, the captured value is returned only if the
 * dialog was accepted. Both score boxes come from ScoreField, which selects their text on focus so
 * that a typed number replaces the old one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelriBex;

/// <summary>Счёт матча; оба значения null — результат сброшен.</summary>
internal sealed record MatchScoreResult(int? Score1, int? Score2);

/// Диалог результата матча: два поля со счётом, выделение при входе,
/// ничья принимается только когда она разрешена
internal static class MatchScoreDialog
{
    /// Новый счёт или null при отмене; пустые поля — сброс
    public static MatchScoreResult? Ask(Window owner, string team1, string team2,
        int? current1, int? current2, bool allowDraw, string unit)
    {
        Window window = SiteDialog.Shell(owner, "Результат матча", false, false);

        // A null side becomes an empty box, so an unset result opens blank, and saving it blank
        // keeps it reset.
        TextBox home = ScoreField(current1?.ToString() ?? "");
        TextBox away = ScoreField(current2?.ToString() ?? "");
        // Stays empty until a failed save writes the reason into it, and each later failure
        // overwrites that text.
        TextBlock error = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        StackPanel scoreLine = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center
        };
        scoreLine.Children.Add(home);
        scoreLine.Children.Add(new TextBlock
            { Text = ":", Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            FontSize = 22, FontWeight = FontWeights.Bold });
        scoreLine.Children.Add(away);
        StackPanel body = new StackPanel
        {
            MinWidth = 360,
            Children =
            {
                new TextBlock { Text = team1 + "  —  " + team2, FontWeight = FontWeights.Black,
                    FontSize = 16, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8) },
                new TextBlock { Text = unit, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8) },
                scoreLine,
                new TextBlock
                {
                    Text = allowDraw
                        ? "Ничья в этом матче засчитывается."
                        : "Ничья в этом матче не засчитывается.",
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0)
                },
                error
            }
        };

        // Only the Clear and Save handlers write this before accepting the dialog; on Cancel or
        // any other close it stays null, and the final return yields null anyway.
        MatchScoreResult? result = null;
        Border card = SiteDialog.Card();
        DockPanel content = new DockPanel();
        content.Children.Add(SiteDialog.Head("Результат матча"));

        Border actions = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)), BorderThickness = new Thickness(0, 1, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)), Padding = new Thickness(16)
        };
        StackPanel buttons = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button clear = new Button
            { Content = "Очистить", Style = (Style)Application.Current.FindResource("DangerButton"), Margin = new Thickness(0, 0, 8, 0) };
        Button cancel = new Button
            { Content = "Отмена", Style = (Style)Application.Current.FindResource("GhostButton"), Margin = new Thickness(0, 0, 8, 0) };
        Button save = new Button
            { Content = "Сохранить", Style = (Style)Application.Current.FindResource("PrimaryButton") };
        // Clear yields a record with both sides null, which differs from the plain null returned
        // on cancel, so the caller can tell a reset from no change.
        clear.Click += delegate { result = new MatchScoreResult(null, null); window.DialogResult = true; };
        cancel.Click += delegate { window.DialogResult = false; };
        save.Click += delegate
        {
            string h = home.Text.Trim();
            string a = away.Text.Trim();
            // Both boxes blank is treated as a reset, the same as Clear.
            if (h.Length == 0 && a.Length == 0)
            {
                result = new MatchScoreResult(null, null);
                window.DialogResult = true;
                return;
            }

            // A single blank side fails TryParse here, so a half-filled score is rejected rather
            // than reset; "-3" parses but fails hn < 0, and 1000 fails hn > 999.
            if (!int.TryParse(h, out int hn) || !int.TryParse(a, out int an) || hn < 0 || an < 0
                || hn > 999 || an > 999)
            {
                error.Text = "Счёт — целое число от 0 до 999";
                return;
            }

            // Equal scores are refused only when allowDraw is false; 2:2 with allowDraw true is
            // saved as (2, 2).
            if (hn == an && !allowDraw)
            {
                error.Text = "Ничья в этом матче не засчитывается";
                return;
            }

            result = new MatchScoreResult(hn, an);
            window.DialogResult = true;
        };
        buttons.Children.Add(clear);
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        actions.Child = buttons;
        // The action bar is docked to the bottom and added before the body, so the body, as the
        // DockPanel's last child, fills the space left above it.
        DockPanel.SetDock(actions, Dock.Bottom);
        content.Children.Add(actions);
        content.Children.Add(SiteDialog.Body(body));
        card.Child = content;

        window.Content = SiteDialog.Shade(card);
        SiteDialog.WireEscape(window);
        // ShowDialog returns true only when a handler set DialogResult to true, which in WPF also
        // closes the modal window; any other close gives null whatever result holds.
        return window.ShowDialog() == true ? result : null;
    }

    /// Поле со счётом: текст выделяется при входе
    private static TextBox ScoreField(string text)
    {
        TextBox box = new TextBox { Width = 72, Text = text, Style = (Style)Application.Current.FindResource("FieldBox"), FontSize = 16, FontWeight = FontWeights.ExtraBold, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Selecting everything on keyboard focus lets a new digit overwrite the current score
        // instead of being added to it.
        box.GotKeyboardFocus += delegate { box.SelectAll(); };
        return box;
    }
}
