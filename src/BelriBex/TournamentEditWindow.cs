using System.Windows;
using System.Windows.Controls;
using BelriBex.Core;

namespace BelriBex;

/// <summary>«Изменить»: название, дата, описание и формат турнира. Смена формата сбрасывает построенную сетку.</summary>
public sealed class TournamentEditWindow : Window
{
    private readonly TournamentStore _store;
    private readonly Tournament _tournament;
    private readonly TextBox _name;
    private readonly DatePicker _date;
    private readonly TextBox _description;
    private readonly ComboBox _format;
    private readonly TextBlock _error = new() { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    /// <summary>
    /// The form is prefilled from the tournament. Nothing is stored until Save succeeds.
    /// </summary>
    private TournamentEditWindow(TournamentStore store, Tournament tournament)
    {
        _store = store;
        _tournament = tournament;
        Title = Ui.Title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _name = new TextBox { Text = tournament.Name, Style = (Style)FindResource("FieldBox") };
        // The stored DateOnly is shown as a DateTime at midnight, because DatePicker works with
        // DateTime.
        _date = new DatePicker { SelectedDate = tournament.Date.ToDateTime(TimeOnly.MinValue) };
        _description = new TextBox { Text = tournament.Description ?? "", Style = (Style)FindResource("FieldBox"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
        var formats = TournamentLabels.FormatsFor(tournament.Sport);
        // If the stored format is not among this sport's choices, the first choice is preselected.
        // Saving then sends that code.
        _format = new ComboBox { ItemsSource = formats, SelectedItem = formats.FirstOrDefault(item => item.Code == tournament.Format) ?? formats[0] };

        var form = new StackPanel { Margin = new Thickness(20) };
        foreach (var (label, field) in new (string, Control)[]
                 { ("Название", _name), ("Дата", _date), ("Описание", _description), ("Формат", _format) })
        {
            form.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("FieldLabel") });
            field.Margin = new Thickness(0, 0, 0, 12);
            form.Children.Add(field);
        }
        form.Children.Add(_error);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var save = new Button { Content = "Сохранить", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        save.Click += (_, _) => Save();
        buttons.Children.Add(save);
        buttons.Children.Add(new Button { Content = "Отмена", Style = (Style)FindResource("GhostButton"), IsCancel = true });
        form.Children.Add(buttons);
        Content = form;
    }

    /// <summary>
    /// Returns true only when Save set DialogResult. Cancel and closing the window return false.
    /// </summary>
    public static bool Ask(Window? owner, TournamentStore store, Tournament tournament) =>
        new TournamentEditWindow(store, tournament) { Owner = owner }.ShowDialog() == true;

    private void Save()
    {
        var format = ((TournamentLabels.Choice)_format.SelectedItem).Code;
        // Confirmation is asked only when the format actually changes and a bracket is built.
        // Answering No leaves the dialog open with nothing saved.
        if (format != _tournament.Format && _store.HasBuiltBracket(_tournament.Id)
            && MessageBox.Show(this, "Смена формата удалит построенную сетку и все результаты. Продолжить?", Ui.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // A cleared date is sent as default(DateOnly).
            _store.Update(_tournament.Id, _name.Text,
                _date.SelectedDate is { } date ? DateOnly.FromDateTime(date) : default, _description.Text, format);
            // Setting DialogResult closes the modal window, and Ask then returns true.
            DialogResult = true;
        }
        catch (ArgumentException error)
        {
            // An ArgumentException from Update is shown inline, and the dialog stays open for
            // correction.
            _error.Text = error.Message;
            _error.Visibility = Visibility.Visible;
        }
    }
}
