/*
 * Checks Protocol's rules with small fixed numbers: the lease's time arithmetic, the choice of now
 * and next, stable newest-first ordering, stream addresses, address normalisation and
 * case-insensitive JSON reading.
 */
using System.Text.Json;
using Xunit;

namespace Sidekick.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Builds an Access saved at wall time 5000, with a lease whose server time is 1000 and whose
    /// check time is 1100. A savedUptime of 0 leaves the uptime out of Allowed.
    /// </summary>
    static Access Accepted(double expires = 2000, double offlineUntil = 2000, bool active = true, double savedUptime = 0)
        => new("token", new Lease(active, "PC", expires, 3, 1000, 1100, offlineUntil), 5000, savedUptime);

    [Fact]
    public void AllowedHoldsTheLeaseToTheServersTime()
    {
        // At 5500 the elapsed time is 500, so the server time is 1500, which is below 2000 on both
        // limits.
        Assert.True(Protocol.Allowed(Accepted(), 5500));
        Assert.False(Protocol.Allowed(null, 5500));
        Assert.False(Protocol.Allowed(Accepted(active: false), 5500));
        // The same server time of 1500 is not below an expiry of 1400, so access is refused.
        Assert.False(Protocol.Allowed(Accepted(expires: 1400), 5500));
        // The offline limit is applied the same way as the expiry.
        Assert.False(Protocol.Allowed(Accepted(offlineUntil: 1400), 5500));
        // A clock set back before the acceptance is refused.
        Assert.False(Protocol.Allowed(Accepted(), 4000));
        // The uptime since acceptance counts where the wall clock shows less.
        Assert.False(Protocol.Allowed(Accepted(expires: 1010, savedUptime: Protocol.Uptime - 20), 5000));
    }

    [Fact]
    public void NowNextFindsTheProgrammeOnAndTheOneAfter()
    {
        GuideEntry first = new("First", "", 100, 200), second = new("Second", "", 250, 300);
        // At 150, First is on because 100 ≤ 150 < 200. Second is the only programme that starts
        // later, whatever order the input is in.
        Assert.Equal((first, second), Protocol.NowNext([second, first], 150));
        // 220 falls in the gap between the two programmes, so nothing is on, but Second still
        // starts later.
        Assert.Equal((null, second), Protocol.NowNext([first, second], 220));
        // End is exclusive, so Second is over at 300, and nothing starts after it.
        Assert.Equal((null, null), Protocol.NowNext([first, second], 300));
    }

    [Fact]
    public void NewestOrdersByTheChosenTimeAndKeepsTies()
    {
        Item a = new("1", "A", "Shows", "", "", Added: 30, LastModified: 5), b = new("2", "B", "Shows", "", "", Added: 10, LastModified: 5), c = new("3", "C", "Shows", "", "", Added: 20, LastModified: 9);
        // Sorted by LastModified, C (9) comes first, and A and B tie at 5 and keep their input
        // order.
        Assert.Equal([c, a, b], Protocol.Newest([a, b, c], true));
        // Sorted by Added, the order is 30, 20, 10.
        Assert.Equal([a, c, b], Protocol.Newest([a, b, c], false));
    }

    [Fact]
    public void StreamAddressesEachKindWithEscapedCredentials()
    {
        var account = new Account("http://tv.test:8080", "me", "p@ss/w#rd");
        // @, / and # become %40, %2F and %23, so the password stays a single path segment.
        Assert.Equal("http://tv.test:8080/live/me/p%40ss%2Fw%23rd/7.ts", Protocol.Stream(account, new("7", "News", "TV", "", "ts")).AbsoluteUri);
        Assert.Equal("http://tv.test:8080/movie/me/p%40ss%2Fw%23rd/8.mp4", Protocol.Stream(account, new("8", "Film", "Movies", "", "mp4")).AbsoluteUri);
        Assert.Equal("http://tv.test:8080/series/me/p%40ss%2Fw%23rd/9.mkv", Protocol.Stream(account, new("9", "Episode", "Shows", "", "mkv", true)).AbsoluteUri);
    }

    [Fact]
    public void NormalizeCompletesTheAddressOrRefusesIt()
    {
        Assert.Equal("http://tv.test:8080", Protocol.Normalize("  tv.test:8080 "));
        // TrimEnd removes every trailing slash, not only the last one.
        Assert.Equal("https://tv.test", Protocol.Normalize("https://tv.test//"));
        // A string of spaces is empty after trimming.
        Assert.Throws<InvalidOperationException>(() => Protocol.Normalize(" "));
        // The scheme parses, but only http and https are accepted.
        Assert.Throws<InvalidOperationException>(() => Protocol.Normalize("ftp://tv.test"));
    }

    [Fact]
    public void JsonReadsTheServicesCamelCaseLease()
    {
        var json = """{"active":true,"label":"Home PC","expires":2000,"deviceLimit":3,"serverTime":1000,"checkAfter":1100,"offlineUntil":1900,"token":"abc"}""";
        // The Web defaults match camelCase names such as deviceLimit to the record's properties.
        Assert.Equal(new Lease(true, "Home PC", 2000, 3, 1000, 1100, 1900), JsonSerializer.Deserialize<Lease>(json, Protocol.Json));
        // Field reads from the raw element, so it can reach a value such as token straight from
        // the answer.
        Assert.Equal("abc", Protocol.Field(JsonDocument.Parse(json).RootElement, "token"));
    }
}
