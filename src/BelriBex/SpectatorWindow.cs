using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BelriBex.Core;
using QRCoder;

namespace BelriBex;

/// <summary>«Зрителям»: адреса страницы турнира в локальной сети и QR-код к каждому — телефон сканирует и открывает.</summary>
public static class SpectatorWindow
{
    /// <summary>
    /// Start returns the port the spectator page is served on. A SocketException is shown as a
    /// warning and no address dialog opens.
    /// </summary>
    public static void ShowFor(Window? owner, string tournamentId)
    {
        int port;
        try
        {
            port = SpectatorServer.Instance.Start(App.Store);
        }
        catch (System.Net.Sockets.SocketException error)
        {
            // The owner may be null, so the main window becomes the message box owner instead.
            MessageBox.Show(owner ?? Application.Current.MainWindow, "Не удалось открыть страницу для зрителей: " + error.Message, Ui.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "Телефоны в той же сети (Wi-Fi или точка доступа этого компьютера) открывают страницу по адресу или по QR-коду. Страница обновляется сама.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        });
        var urls = ShareAddresses.Urls(port, tournamentId);
        // With no addresses, only this notice follows the intro text, and the dialog still opens.
        if (urls.Count == 0)
            body.Children.Add(new TextBlock { Text = "Компьютер не подключён к сети.", FontWeight = FontWeights.Bold });
        foreach (var url in urls)
        {
            body.Children.Add(new TextBox { Text = url, IsReadOnly = true, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 6) });
            body.Children.Add(new Image { Source = QrCode(url), Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Left });
        }
        SiteDialog.Show(owner, "Зрителям", body, "Готово", cancel: false, wide: false, valid: null);
    }

    private static BitmapImage QrCode(string url)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level M is used, and GetGraphic(10) sets the pixels per module.
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream in EndInit, so the MemoryStream is not read afterwards.
        // Freeze makes the image immutable and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(10));
        image.EndInit();
        image.Freeze();
        return image;
    }
}
