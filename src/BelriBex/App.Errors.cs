/*
 * Shows any exception left unhandled on the UI dispatcher in an error box instead of letting the
 * app crash.
 */
using System.Windows;

namespace BelriBex;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, "خطأ غير متوقع", MessageBoxButton.OK, MessageBoxImage.Error);
            // Without this flag, WPF still ends the app once the message box is dismissed.
            e.Handled = true;
        };
    }
}
