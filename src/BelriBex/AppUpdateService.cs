/*
 * Checks a published version file for a newer release, downloads its installer into the temp
 * folder with progress and SHA-256 checking, then launches it and closes the app. CheckAsync
 * yields the AppRelease, DownloadAsync turns it into a verified file path, and Install runs that
 * path, so they are called in that order. All requests share one static HttpClient whose user
 * agent carries the running version.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using BelriBex.Core;

namespace BelriBex;

/// <summary>
/// Ok is false with only Error set on failure; on success Release is filled and Newer tells whether
/// it beats the running version.
/// </summary>
internal sealed record UpdateCheck(
    bool Ok,
    string? Error,
    AppRelease? Release,
    bool Newer)
{
    public static UpdateCheck Fail(string error) => new(false, error, null, false);
}

internal static class AppUpdateService
{
    /// <summary>
    /// A timeout surfaces as TaskCanceledException, which CheckAsync turns into a message but
    /// DownloadAsync lets propagate.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static AppUpdateService()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("BelriBex/" + CurrentText);
    }

    /// <summary>
    /// An assembly without a version counts as 0.0.0, so any published release is newer.
    /// </summary>
    public static Version Current =>
        typeof(AppUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public static string CurrentText
    {
        get
        {
            var version = Current;
            return version.Build >= 0
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : $"{version.Major}.{version.Minor}";
        }
    }

    // The cache-busting query makes a freshly uploaded version.json visible at once.
    public static async Task<UpdateCheck> CheckAsync()
    {
        try
        {
            // The Unix-seconds timestamp changes the URL every second.
            var url = "https://tournament-updates.example/update/version.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var response = await Http.GetAsync(url);
            // A 404 gets its own message because it means the site works but the file was not
            // uploaded.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return UpdateCheck.Fail(
                    "Сайт открыт, но файла обновления там ещё нет. " +
                    "Турниры работают как обычно. На сервер нужно положить папку update.");

            if (!response.IsSuccessStatusCode)
                return UpdateCheck.Fail("Сайт ответил ошибкой. Турниры работают, обновление можно проверить позже.");

            var release = AppRelease.Parse(await response.Content.ReadAsStringAsync());
            // A null from Parse means the body was not usable release information.
            if (release is null)
                return UpdateCheck.Fail(
                    "На сайте нет сведений о версии. Загрузите файл update/version.json.");

            // A release that is not newer is still a successful check with Newer false.
            return new UpdateCheck(true, null, release, release.IsNewerThan(Current));
        }
        catch (HttpRequestException)
        {
            return UpdateCheck.Fail(
                "Сейчас нет интернета. Турниры открываются как обычно. " +
                "Новую версию можно проверить, когда появится связь с сайтом.");
        }
        catch (TaskCanceledException)
        {
            return UpdateCheck.Fail("Сайт не ответил. Турниры работают, попробуйте проверить обновление ещё раз.");
        }
    }

    // The file is written to the temp folder and only then handed to the system:
    // a half-downloaded installer must never be launched.
    public static async Task<string> DownloadAsync(AppRelease release, IProgress<int> progress)
    {
        var url = release.DownloadUrl();
        // A fixed name means each download overwrites the previous one.
        var path = Path.Combine(Path.GetTempPath(), "BelriBex-Setup.exe");

        // Reading only headers first lets the body stream in chunks, so progress can be reported.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Without Content-Length total stays 0 and only the final 100 is reported.
        var total = response.Content.Headers.ContentLength ?? 0L;
        await using var input = await response.Content.ReadAsStreamAsync();
        await using var output = File.Create(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[64 * 1024];
        var copied = 0L;
        while (await input.ReadAsync(buffer) is > 0 and var read)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            // The hash covers exactly the bytes written, so the file is never reread.
            hash.AppendData(buffer, 0, read);
            copied += read;
            // For example 3 MB copied of 12 MB reports 25.
            if (total > 0) progress?.Report((int)Math.Clamp(copied * 100 / total, 0, 100));
        }

        // A missing installer returns HTML with status 200; saving that HTML as
        // an .exe and launching it would be worse than not having an update.
        if (copied < 1024 * 1024)
            throw new InvalidOperationException(
                "Файл обновления слишком маленький. Проверьте, что в папке update лежит установщик.");

        // Подменённый или чужой файл не запускается: его SHA-256 должна совпасть с суммой из version.json.
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Файл обновления не совпал с контрольной суммой из version.json (sha256). Установка отменена.");

        progress?.Report(100);
        return path;
    }

    public static void Install(string setupPath)
    {
        // Shutdown raises the app's exit handling, which stops the spectator server and disposes
        // the store while the installer runs.
        Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
        Application.Current.Shutdown();
    }
}
