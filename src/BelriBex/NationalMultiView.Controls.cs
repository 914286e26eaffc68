/*
 * Static helpers that build this view's WPF controls in code: combo boxes whose items carry an id
 * in Tag, styled text blocks, and grid cells whose rows are created on demand. Combo and
 * SelectedId work as a pair, since the id stored in Tag is what SelectedId reads back, or an empty
 * string when nothing is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelriBex;

// Вкладка «Национальный чемпионат»: состязания по категориям и
// командный зачёт.
public partial class NationalMultiView : UserControl
{
    private static readonly System.Globalization.CompareInfo Russian =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU").CompareInfo;

    // Строка состава: участник, его команда и категория.
    private sealed record NmAthleteRow(
        string Fio, string TeamId, string TeamName, string CategoryId, string CategoryName);

    private static ComboBox Combo(IEnumerable<(string id, string label)> items, string selected)
    {
        var box = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 0, 0, 8) };
        // If no item's id equals selected, current stays 0 and the first item is chosen. With
        // duplicate ids the last match wins.
        int index = 0, current = 0;
        foreach (var (id, label) in items)
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = id });
            if (id == selected) current = index;
            index++;
        }
        // An empty list gets no selection, so SelectedId returns an empty string.
        if (box.Items.Count > 0) box.SelectedIndex = current;
        return box;
    }

    private static string SelectedId(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Style = Need("FieldLabel"),
        FontFamily = new FontFamily("Segoe UI"),
    };

    private static TextBlock Cell(string text, bool bold = false, bool center = false) => new()
    {
        Text = text,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontSize = 14,
        Margin = new Thickness(10, 10, 10, 10),
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        Foreground = Brush("#64748B"),
        Margin = new Thickness(0, 8, 0, 8),
        TextWrapping = TextWrapping.Wrap,
    };

    private static void AddCell(Grid grid, int row, int column, UIElement element)
    {
        // Adds Auto-height rows until the target row exists. For example, row 3 on an empty grid
        // adds four rows.
        while (grid.RowDefinitions.Count <= row)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Names longer than 18 characters keep 16 characters plus an ellipsis, so a 20-character name
    /// becomes 17 characters.
    /// </summary>
    private static string ShortName(string name) => name.Length > 18 ? name[..16] + "…" : name;

    /// <summary>
    /// A malformed hex string makes the converter throw.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    // Стиль WPF из ресурсов приложения по имени ресурса.
    private static Style Need(string key) => (Style)Application.Current.FindResource(key);
}
