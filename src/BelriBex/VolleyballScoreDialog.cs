/*
 * Shows a modal dialog for entering volleyball set scores and returns them as a string: a format
 * prefix, a "|", then the text produced by VolleyballScore.Format. Ask first parses the current
 * value with VolleyballScore and settles on three or five sets. It then builds one row of two
 * boxes per set, and each row keeps its boxes in Tag, which RowEmpty and the Save handler read
 * back. Switching the format or adding and removing rows changes only the row list. Nothing is
 * checked until Save, which collects the filled rows, passes them to VolleyballScore.Validate and
 * shows any ArgumentException message instead of closing.
 */
using BelriBex.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelriBex;

/// Ввод партий волейбольного матча: формат из 3 или из 5 партий
internal static class VolleyballScoreDialog
{
    /// Новое значение счёта "2|…" или "3|…", или null при отмене;
    /// при ошибке ввода подсказка появляется под строками партий
    public static string? Ask(Window owner, string team1, string team2, string current, int bestOf)
    {
        IReadOnlyList<SetScore> parsed;
        try
        {
            parsed = VolleyballScore.Parse(current);
        }
        catch (ArgumentException)
        {
            // A current value that Parse rejects with ArgumentException is treated as having no
            // sets, so the dialog still opens with blank rows.
            parsed = Array.Empty<SetScore>();
        }
        // Set wins per side, used only to decide whether the three-set format can still hold this
        // result. For example, 4 parsed sets with bestOf 3 give 5, and no sets with bestOf 7 also
        // give 5, since any value other than 3 falls to 5.
        var won = VolleyballScore.Count(parsed);
        // больше трёх партий или три победы — возможен только формат из 5 партий
        bestOf = parsed.Count > 3 || won.Home >= 3 || won.Away >= 3
            ? 5
            : bestOf == 3 ? 3 : 5;

        Window window = SiteDialog.Shell(owner, "Результат матча", false, false);

        // Sharing GroupName makes the two radio buttons mutually exclusive, and bestOf is now 3 or
        // 5, so exactly one starts checked and every later toThree test chooses between three and
        // five.
        RadioButton toThree = new RadioButton
        {
            Content = "3 партии", GroupName = "vb-sets", IsChecked = bestOf == 3,
            FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 16, 8)
        };
        RadioButton toFive = new RadioButton
        {
            Content = "5 партий", GroupName = "vb-sets", IsChecked = bestOf == 5,
            FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8)
        };
        StackPanel formats = new StackPanel
            { Orientation = Orientation.Horizontal };
        formats.Children.Add(toThree);
        formats.Children.Add(toFive);

        StackPanel rows = new StackPanel
            { Margin = new Thickness(0, 8, 0, 8) };
        TextBlock error = new TextBlock
            { Foreground = Brush("#B91C1C"), FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

        // Appends one set row at the end; the optional texts prefill the boxes when parsed sets
        // are loaded.
        void AddRow(string home = "", string away = "")
        {
            StackPanel line = new StackPanel
                { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            TextBox homeBox = FieldScore(home);
            TextBox awayBox = FieldScore(away);
            Button remove = new Button
            {
                Content = "Убрать",
                Style = (Style)Application.Current.FindResource("GhostButton"),
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(10, 6, 10, 6)
            };
            // Removes this row wherever it sits, so the list can drop below the format's row
            // count; the Add button refills it one row at a time.
            remove.Click += (_, _) => { rows.Children.Remove(line); };
            line.Children.Add(homeBox);
            line.Children.Add(new TextBlock
                { Text = ":", Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18, FontWeight = FontWeights.Bold });
            line.Children.Add(awayBox);
            line.Children.Add(remove);
            // RowEmpty and Save cast Tag back to this tuple, so every child of rows must be a line
            // built here.
            line.Tag = (homeBox, awayBox);
            rows.Children.Add(line);
        }

        // Brings the row count in line with the selected format. Trailing rows beyond the limit
        // are removed only while they are empty, then blank rows are added up to the limit. For
        // example, with five rows where the fourth is filled and the fifth blank, switching to
        // three removes only the fifth and stops, leaving four rows for Save to validate.
        void ResizeRows()
        {
            int max = toThree.IsChecked == true ? 3 : 5;
            while (rows.Children.Count > max
                && rows.Children[rows.Children.Count - 1] is StackPanel last
                && RowEmpty(last))
            {
                rows.Children.RemoveAt(rows.Children.Count - 1);
            }
            while (rows.Children.Count < max)
            {
                AddRow();
            }
        }

        // Parsed sets are added before padding, so the rows keep the stored set order.
        foreach (SetScore set in parsed)
        {
            AddRow(set.Home.ToString(), set.Away.ToString());
        }
        // нужное число строк под выбранный формат
        ResizeRows();
        // Attached after the initial fill; on every format switch, the Checked event of the newly
        // selected button reruns the resize.
        toThree.Checked += (_, _) => { ResizeRows(); };
        toFive.Checked += (_, _) => { ResizeRows(); };

        Button add = new Button
        {
            Content = "Партия",
            Style = (Style)Application.Current.FindResource("GhostButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4)
        };
        add.Click += delegate(object _, RoutedEventArgs _)
        {
            // Adding is capped at the format's row count, and the button does nothing once the
            // limit is reached.
            int max = toThree.IsChecked == true ? 3 : 5;
            if (rows.Children.Count >= max)
            {
                return;
            }
            AddRow();
        };

        StackPanel body = new StackPanel
            { MinWidth = 400 };
        body.Children.Add(new Border
        {
            Background = Brush("#F8FAFC"), BorderBrush = Brush("#E5E7EB"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock { Text = team1 + "  —  " + team2,
                FontWeight = FontWeights.Black, FontSize = 16, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Foreground = Brush("#0F172A") }
        });
        body.Children.Add(new TextBlock { Text = "Партий в матче",
            FontWeight = FontWeights.Bold, Foreground = Brush("#0F172A"),
            Margin = new Thickness(0, 0, 0, 6) });
        body.Children.Add(formats);
        body.Children.Add(rows);
        body.Children.Add(add);
        body.Children.Add(error);

        string? result = null;
        Border card = SiteDialog.Card();
        DockPanel content = new DockPanel();
        content.Children.Add(SiteDialog.Head("Результат матча"));
        Border actions = new Border
        {
            BorderBrush = Brush("#E5E7EB"), BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brush("#F8FAFC"), Padding = new Thickness(16)
        };
        StackPanel buttons = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button clear = new Button
            { Content = "Очистить", Style = (Style)Application.Current.FindResource("DangerButton"), Margin = new Thickness(0, 0, 8, 0) };
        Button cancel = new Button
            { Content = "Отмена", Style = (Style)Application.Current.FindResource("GhostButton"), Margin = new Thickness(0, 0, 8, 0) };
        Button save = new Button
            { Content = "Сохранить", Style = (Style)Application.Current.FindResource("PrimaryButton") };
        clear.Click += delegate(object _, RoutedEventArgs _)
        {
            // Keeps the chosen format but drops every set: the prefix is 2 for three sets and 3
            // for five, with nothing after the "|".
            result = toThree.IsChecked == true ? "2|" : "3|";
            window.DialogResult = true;
        };
        cancel.Click += delegate(object _, RoutedEventArgs _)
        {
            window.DialogResult = false;
        };
        save.Click += delegate(object _, RoutedEventArgs _)
        {
            try
            {
                List<SetScore> sets = new List<SetScore>();
                foreach (object child in rows.Children)
                {
                    // Tag holds the tuple set by AddRow; this cast throws for any child not built
                    // there.
                    var (home, away) = ((TextBox, TextBox))((StackPanel)child).Tag;
                    string h = home.Text.Trim();
                    string a = away.Text.Trim();
                    // Rows with both boxes blank are skipped wherever they are, so gaps between
                    // sets vanish from the result.
                    if (h.Length == 0 && a.Length == 0)
                    {
                        continue;
                    }
                    // A row with only one side filled fails TryParse on the empty side and is
                    // reported as non-integer points.
                    if (!int.TryParse(h, out int hn) || !int.TryParse(a, out int an))
                    {
                        throw new ArgumentException("Очки партии — целые числа");
                    }
                    sets.Add(new SetScore(hn, an));
                }
                int format = toThree.IsChecked == true ? 2 : 3;
                // Any ArgumentException thrown by Validate for these sets and this prefix is
                // caught below and keeps the dialog open.
                VolleyballScore.Validate(sets, format);
                // For example, the three-set format with 25:20 and 25:18 yields "2|" followed by
                // Format's text for those two sets.
                result = format + "|" + VolleyballScore.Format(sets);
                window.DialogResult = true;
            }
            catch (ArgumentException ex)
            {
                // The message appears under the rows, and the window stays open because
                // DialogResult is never set on this path.
                error.Text = ex.Message;
            }
        };
        buttons.Children.Add(clear);
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        actions.Child = buttons;
        // Docking the bar to the bottom before adding the body lets the body fill the rest of the
        // DockPanel.
        DockPanel.SetDock(actions, Dock.Bottom);
        content.Children.Add(actions);
        content.Children.Add(SiteDialog.Body(body));
        card.Child = content;

        window.Content = SiteDialog.Shade(card);
        SiteDialog.WireEscape(window);
        // Null means cancel; any non-null value was set by Clear or Save, so it always begins with
        // the format prefix.
        return window.ShowDialog() == true ? result : null;
    }

    /// Строка партии, в которой не введены очки
    private static bool RowEmpty(StackPanel line)
    {
        var (home, away) = ((TextBox, TextBox))line.Tag;
        // Text is trimmed, so boxes holding only spaces count as empty.
        return home.Text.Trim().Length == 0 && away.Text.Trim().Length == 0;
    }

    private static TextBox FieldScore(string text)
    {
        TextBox box = new TextBox
        {
            Width = 72,
            Text = text,
            Style = (Style)Application.Current.FindResource("FieldBox"),
            FontSize = 16, FontWeight = FontWeights.ExtraBold,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        box.GotKeyboardFocus += delegate { box.SelectAll(); };
        box.PreviewMouseLeftButtonDown += delegate(object _, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A first click on an unfocused box is swallowed and turned into Focus, because
            // letting it through would place the caret and undo the SelectAll above; once the box
            // has focus, clicks act normally.
            if (box.IsKeyboardFocusWithin)
            {
                return;
            }
            e.Handled = true;
            box.Focus();
        };
        // цифра заменяет одиночный «0», а не дописывается к нему
        box.PreviewTextInput += delegate(object _, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The box is cleared only when its whole text is "0" and the input is all digits, so
            // typing 7 gives "7"; a letter, or any other existing text, is left as is.
            if (box.Text == "0" && e.Text.Length > 0 && e.Text.All(char.IsDigit))
            {
                box.Text = "";
                box.CaretIndex = 0;
            }
        };
        return box;
    }

    /// <summary>
    /// Parses a colour string through ColorConverter and casts the result to Color.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
}
