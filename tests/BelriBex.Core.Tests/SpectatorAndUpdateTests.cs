/*
 * Tests the spectator web server and the update check. The first test fills a cup bracket and an
 * athletics event through TournamentStore, reads their pages from the shared SpectatorServer over
 * loopback HTTP, then checks that the port closes on Stop. The second test feeds JSON to
 * AppRelease.Parse.
 */
using System.Net;
using System.Net.Sockets;
using BelriBex.Core;

namespace BelriBex.Core.Tests;

public sealed class SpectatorAndUpdateTests : IDisposable
{
    private readonly TempStore _temp = new();
    private TournamentStore Store => _temp.Store;

    /// <summary>
    /// The server is one shared instance, so it is stopped here too in case a test fails before
    /// reaching its own Stop.
    /// </summary>
    public void Dispose()
    {
        SpectatorServer.Instance.Stop();
        _temp.Dispose();
    }

    [Fact]
    public async Task Spectator_page_shows_scores_and_places_and_stops()
    {
        var cup = _temp.Create("football", "single_elimination", teams: 2);
        // Angle brackets in the name test that the page HTML-escapes team names.
        Store.RenameTeams(cup.Id, [(cup.Teams[0].Id, "Лицей <№1>")]);
        Store.BuildBracket(cup.Id, null, null);
        Store.SaveScore(Store.ListMatches(cup.Id).Single().Id, 4, 2);

        var games = Store.Create("Игры & забеги", "athletics", "track", TempStore.Day, "");
        var team = Store.NmAddTeam(games.Id, "Школа 7").Id;
        var category = Store.NmAddCategory(games.Id, "Юноши").Id;
        var run = Store.NmDisciplines(games.Id)[0].Id;
        // The lower time, 8.7, should put Petrov above Ivanov.
        foreach (var (fio, time) in new[] { ("Иванов", "9.1"), ("Петров", "8.7") })
            Store.NmSetAttempts(games.Id, Store.NmRegisterAthlete(games.Id, fio, team, category, [run])[0].Id, [time]);

        // Port 0 lets the system pick a free port, and a second Start while the server is running
        // must return that same port.
        var port = SpectatorServer.Instance.Start(Store, port: 0, IPAddress.Loopback);
        Assert.Equal(port, SpectatorServer.Instance.Start(Store, port: 0, IPAddress.Loopback));
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var match = await http.GetAsync($"/t/{cup.Id}");
        Assert.Equal("utf-8", match.Content.Headers.ContentType!.CharSet);
        var page = await match.Content.ReadAsStringAsync();
        Assert.Contains("Лицей &lt;№1&gt;", page);
        Assert.Contains("4:2", page);
        Assert.Contains("Победитель: Лицей &lt;№1&gt;", page);
        Assert.Contains("content=\"30\"", page);

        page = await http.GetStringAsync($"/t/{games.Id}");
        Assert.Contains("Игры &amp; забеги", page);
        Assert.Matches("<td>1</td><td>Петров</td><td>Школа 7</td><td>1</td>.*<td>2</td><td>Иванов</td>", page);

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/t/unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/")).StatusCode);

        // A raw TCP connect must now fail, which shows the listener is closed.
        SpectatorServer.Instance.Stop();
        using var probe = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public void Update_check_compares_versions_and_builds_the_download_url()
    {
        // Spaces around the version are trimmed, and notes made only of spaces come back as null.
        var release = AppRelease.Parse("""{"version": " v4.7.1 ", "file": "Setup-4.7.1.exe", "notes": " "}""")!;
        Assert.Equal(("v4.7.1", null), (release.Version, release.Notes));
        Assert.True(release.IsNewerThan(new Version(4, 7)));
        Assert.False(release.IsNewerThan(new Version(4, 7, 1, 0)));
        Assert.False(release.IsNewerThan(new Version(5, 0)));
        Assert.Equal(AppRelease.FolderUrl + "Setup-4.7.1.exe", release.DownloadUrl());

        // An https url is kept as given, while an ftp one falls back to FolderUrl plus the default
        // setup file name.
        Assert.Equal("https://files.example/b.exe", AppRelease.Parse("""{"version": "5", "url": "https://files.example/b.exe"}""")!.DownloadUrl());
        Assert.Equal(AppRelease.FolderUrl + "BelriBex-Setup.exe", AppRelease.Parse("""{"version": "5", "url": "ftp://x/b.exe"}""")!.DownloadUrl());

        // Unparsable input gives null, but JSON without a version still parses and is never newer.
        Assert.Null(AppRelease.Parse("{not json"));
        Assert.False(AppRelease.Parse("""{"file": "a.exe"}""")!.IsNewerThan(new Version(0, 1))); // без версии — не новее
        Assert.Null(AppRelease.Parse("""{"version": "4.x"}"""));
        Assert.Null(AppRelease.Parse(""));
    }
}
