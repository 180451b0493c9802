/*
 * Runs ApiClient against the loopback Provider stub and the data it serves, using the account
 * viewer/sidekick. Covers sign-in, the mapping of each catalog kind, the flattening of episodes,
 * the guide's now and next, and the 401 for an action with wrong credentials.
 */
using System.Net;
using System.Net.Sockets;
using Sidekick.Stubs;
using Xunit;

namespace Sidekick.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Static, so the server starts once, when the class is first used, and every test instance
    /// shares it. Each test still gets its own account and client.
    /// </summary>
    static readonly string Address = Serve();
    readonly Account account = new(Address, "viewer", "sidekick");
    readonly ApiClient api = new();

    static string Serve()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so that Provider can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Provider.Start(port);
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task AuthenticateAcceptsOnlyTheProvidersCredentials()
    {
        await api.Authenticate(account);
        // `with` copies the record and changes only Password. The plain sign-in call then fails
        // with InvalidOperationException rather than ApiFailure.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Authenticate(account with { Password = "wrong" }));
    }

    [Fact]
    public async Task CatalogReadsEachKindWithItsGroups()
    {
        var tv = await api.Catalog(account, "TV");
        Assert.Equal([new Group("1", "News"), new Group("2", "Sport")], tv.Groups);
        Assert.Equal(new Item("1", "Harbour News", "TV", "1", "ts", Artwork: "https://artwork.invalid/harbour.png"), tv.Items[0]);
        Assert.Null(tv.Items[1].Artwork);
        var movies = await api.Catalog(account, "Movies");
        Assert.Equal(["Drama", "Comedy"], movies.Groups.Select(g => g.Name));
        Assert.Equal(new Item("102", "Paper Crowns", "Movies", "12", "mkv", Artwork: "https://artwork.invalid/crowns.png", Added: 1770000000), movies.Items[1]);
        var shows = await api.Catalog(account, "Shows");
        Assert.Equal(["Crime", "Nature"], shows.Groups.Select(g => g.Name));
        Assert.Equal(new Item("202", "Wild Rivers", "Shows", "22", "", LastModified: 1775000000), shows.Items[1]);
    }

    [Fact]
    public async Task EpisodesListEverySeasonInOrder()
    {
        var show = (await api.Catalog(account, "Shows")).Items[0];
        var episodes = await api.Episodes(account, show);
        // Episodes come out season by season, in the order of the served object.
        Assert.Equal(["2011", "2012", "2021"], episodes.Select(e => e.Id));
        Assert.Equal(new Item("2021", "Cold Case Bay S02E01", "Shows", "21", "mkv", true, "https://artwork.invalid/bay.png"), episodes[2]);
        Assert.Equal("https://artwork.invalid/bay-1.png", episodes[0].Artwork);
    }

    [Fact]
    public async Task GuideGivesTheProgrammeOnNowAndNext()
    {
        var channel = (await api.Catalog(account, "TV")).Items[0];
        // The stub lays out programmes from the start of the current hour, so which one is on
        // depends on the clock; either title is therefore accepted. The programmes run end to end,
        // which is why the next one starts where the current one ends.
        var (current, next) = Protocol.NowNext(await api.Guide(account, channel), Protocol.Now);
        Assert.Contains(current!.Title, new[] { "Morning Bulletin", "Weather Watch" });
        Assert.Equal(current.End, next!.Start);
        Assert.False(string.IsNullOrEmpty(current.Description));
    }

    [Fact]
    public async Task AnActionWithWrongCredentialsFailsWith401()
    {
        // Once an action is sent, wrong credentials surface as ApiFailure and carry the status.
        var failure = await Assert.ThrowsAsync<ApiFailure>(() => api.Catalog(account with { Password = "wrong" }, "TV"));
        Assert.Equal(401, failure.Status);
    }
}
