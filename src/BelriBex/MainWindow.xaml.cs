using System.Windows;
using BelriBex.Views.Admin;

namespace BelriBex;

public partial class MainWindow : Window, IAppNavigator
{
    public MainWindow()
    {
        InitializeComponent();
        ShowList();
    }

    /// <summary>Show tournament list (all tournaments).</summary>
    public void ShowList()
    {
        var view = new TournamentListView();
        view.Bind(App.Store, this);
        Root.Content = view;
    }

    /// <summary>Show the create-tournament view.</summary>
    public void ShowCreate()
    {
        var view = new TournamentCreateView();
        view.Bind(App.Store, this);
        Root.Content = view;
    }

    /// <summary>Show tournament page (dashboard + settings + players + rounds) for given ID.</summary>
    public void ShowTournament(string id)
    {
        var view = new TournamentPageView();
        view.Bind(App.Store, this, id);
        Root.Content = view;
    }
}
