using System.Windows;
using System.Windows.Controls;
using BelriBex.Core;

namespace BelriBex.Views.Admin;

/// <summary>Создание турнира: название, вид спорта, его формат, дата и описание.</summary>
public sealed class TournamentCreateView : UserControl
{
    private readonly TextBox _name = new();
    private readonly ComboBox _sport = new() { ItemsSource = TournamentLabels.Sports, SelectedIndex = 0 };
    private readonly ComboBox _format = new();
    private readonly DatePicker _date = new() { SelectedDate = DateTime.Today };
    private readonly TextBox _description = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
    private readonly TextBlock _error = new() { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    private TournamentStore? _store;
    private IAppNavigator? _navigator;

    public TournamentCreateView()
    {
        // FindResource runs before the control is in any visual tree, so these style keys must
        // resolve from application resources. A missing key throws here, in the constructor.
        _name.Style = _description.Style = (Style)FindResource("FieldBox");
        // This subscribes before the first fill, so every later sport change rebuilds the format
        // list. TournamentLabels.Sports must not be empty, or the cast of SelectedItem fails on
        // null.
        _sport.SelectionChanged += (_, _) => FillFormats();
        FillFormats();

        var form = new StackPanel { Margin = new Thickness(24), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        form.Children.Add(new TextBlock { Text = "Новый турнир", FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) });
        foreach (var (label, field) in new (string, Control)[]
                 { ("Название", _name), ("Вид спорта", _sport), ("Формат", _format), ("Дата", _date), ("Описание", _description) })
        {
            form.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("FieldLabel") });
            field.Margin = new Thickness(0, 0, 0, 12);
            form.Children.Add(field);
        }
        form.Children.Add(_error);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var create = new Button { Content = "Создать", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0) };
        create.Click += (_, _) => Create();
        var back = new Button { Content = "Назад", Style = (Style)FindResource("GhostButton") };
        back.Click += (_, _) => _navigator?.ShowList();
        buttons.Children.Add(create);
        buttons.Children.Add(back);
        form.Children.Add(buttons);
        Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public void Bind(TournamentStore store, IAppNavigator navigator)
    {
        _store = store;
        _navigator = navigator;
        // Each call to Bind adds another Loaded handler that moves focus to the name box.
        Loaded += (_, _) => _name.Focus();
    }

    private void FillFormats()
    {
        // The format list is replaced on every sport change and the first entry is selected, so a
        // format from another sport never stays selected. FormatsFor must return at least one
        // choice, because Create casts _format.SelectedItem.
        _format.ItemsSource = TournamentLabels.FormatsFor(((TournamentLabels.Choice)_sport.SelectedItem).Code);
        _format.SelectedIndex = 0;
    }

    private void Create()
    {
        // Until Bind has run, the create button does nothing.
        if (_store is null) return;
        try
        {
            // When no date is picked, default(DateOnly) is passed and the store decides whether to
            // accept it. Only ArgumentException is shown in the form; any other exception
            // propagates.
            var tournament = _store.Create(_name.Text, ((TournamentLabels.Choice)_sport.SelectedItem).Code,
                ((TournamentLabels.Choice)_format.SelectedItem).Code,
                _date.SelectedDate is { } date ? DateOnly.FromDateTime(date) : default, _description.Text);
            _navigator?.ShowTournament(tournament.Id);
        }
        catch (ArgumentException error)
        {
            _error.Text = error.Message;
            _error.Visibility = Visibility.Visible;
        }
    }
}
