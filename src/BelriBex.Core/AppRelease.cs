/*
 * Reads a release description from JSON, decides whether it is newer than the running program, and
 * chooses where its installer is downloaded from. Parse deserialises the JSON with
 * case-insensitive property names and rejects any release whose Version fails TryParseVersion. It
 * then trims the text fields and fills in a default installer name. IsNewerThan reuses
 * TryParseVersion and compares the result with Normalize(current), so both sides have four
 * components. DownloadUrl prefers an absolute http or https Url and otherwise appends File to
 * FolderUrl.
 */
using System.Text.Json;

namespace BelriBex.Core;

/// <summary>Описание актуального выпуска, который публикуется на сервере.</summary>
public sealed class AppRelease
{
    public const string FolderUrl = "https://updates.example/update/";

    /// <summary>Версия выпуска: 4.7, 4.7.1.2.</summary>
    public string Version { get; set; } = "0.0.0";

    /// <summary>Имя EXE-файла установщика в папке обновлений.</summary>
    public string? File { get; set; }

    /// <summary>Полная ссылка на установщик, если она нужна.</summary>
    public string? Url { get; set; }

    /// <summary>Комментарий к обновлению.</summary>
    public string? Notes { get; set; }

    /// <summary>SHA-256 установщика (шестнадцатеричный): скачанный файл запускается, только если сумма совпала.</summary>
    public string? Sha256 { get; set; }

    /// <summary>
    /// Returns null for blank input, for malformed JSON, for a JSON null and for an unparsable
    /// version; a successful result always has a non-null File.
    /// </summary>
    public static AppRelease? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var release = JsonSerializer.Deserialize<AppRelease>(json, Options);
            if (release is null || !TryParseVersion(release.Version, out _))
            {
                return null;
            }

            release.Version = release.Version.Trim();
            // The default installer name means DownloadUrl always has a file name to append, even
            // when the JSON omits it.
            release.File = string.IsNullOrWhiteSpace(release.File) ? "BelriBex-Setup.exe" : release.File.Trim();
            release.Url = string.IsNullOrWhiteSpace(release.Url) ? null : release.Url.Trim();
            release.Notes = string.IsNullOrWhiteSpace(release.Notes) ? null : release.Notes.Trim();
            // A whitespace-only hash becomes null, the same as a missing one.
            release.Sha256 = string.IsNullOrWhiteSpace(release.Sha256) ? null : release.Sha256.Trim();
            return release;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Есть ли в этом выпуске более новая версия, чем у текущей программы.</summary>
    public bool IsNewerThan(Version current)
    {
        return TryParseVersion(Version, out var remote) && remote > Normalize(current);
    }

    /// <summary>Приводит любую версию к виду Major.Minor.Build.Revision для сравнения.</summary>
    public static Version Normalize(Version current) => new(
        current.Major,
        current.Minor,
        current.Build < 0 ? 0 : current.Build,
        current.Revision < 0 ? 0 : current.Revision);

    /// <summary>Ссылка, по которой программа скачивает установщик.</summary>
    public string DownloadUrl()
    {
        // A relative Url, or one with another scheme such as file or ftp, is ignored and the
        // folder URL is used instead.
        if (Uri.TryCreate(Url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return uri.ToString();
        }

        return FolderUrl + (File ?? "BelriBex-Setup.exe");
    }

    public static bool TryParseVersion(string? text, out Version version)
    {
        // The out value stays 0.0.0 whenever the method returns false.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }

        // Empty segments are dropped, so "4..7" parses as 4.7 and "4." parses as 4.
        var parts = value.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var numbers = new int[Math.Max(parts.Length, 2)];
        for (var index = 0; index < parts.Length; index++)
        {
            // int.TryParse accepts a leading sign, so "-1" parses and is then rejected by the
            // negative check, while "+3" is accepted as 3.
            if (!int.TryParse(parts[index], out var number) || number < 0)
            {
                return false;
            }

            numbers[index] = number;
        }

        version = new Version(
            numbers[0],
            parts.Length > 1 ? numbers[1] : 0,
            parts.Length > 2 ? numbers[2] : 0,
            parts.Length > 3 ? numbers[3] : 0);
        return true;
    }

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}
