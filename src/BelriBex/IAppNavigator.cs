namespace BelriBex;

/// <summary>Переходы между экранами главного окна.</summary>
public interface IAppNavigator
{
    void ShowList();
    void ShowCreate();
    void ShowTournament(string id);
}
