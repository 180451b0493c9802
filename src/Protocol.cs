using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Sidekick;

/// <summary>
/// The rules that the window and the saved state share: the licence check, the guide's now and
/// next, ordering, stream addresses, provider addresses and reading the services' JSON.
/// </summary>
public static class Protocol
{
    /// <summary>
    /// Reads the licence service's camelCase names and the saved state's PascalCase names alike.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The wall clock in Unix seconds.
    /// </summary>
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

    /// <summary>
    /// Seconds since the machine started; changing the clock does not move it.
    /// </summary>
    public static double Uptime => Environment.TickCount64 / 1000d;

    /// <summary>
    /// The time since acceptance is the larger of the wall clock's and the uptime's (while no
    /// restart came between), so setting the clock back gains nothing; a clock before the
    /// acceptance is refused. Access lasts while the server's time is before Expires and
    /// OfflineUntil.
    /// </summary>
    public static bool Allowed(Access? access, double now)
    {
        if (access is null || !access.Lease.Active || now < access.SavedWall) return false;
        var elapsed = now - access.SavedWall;
        if (access.SavedUptime > 0 && Uptime >= access.SavedUptime) elapsed = Math.Max(elapsed, Uptime - access.SavedUptime);
        var serverNow = access.Lease.ServerTime + elapsed;
        return serverNow < access.Lease.Expires && serverNow < access.Lease.OfflineUntil;
    }

    /// <summary>
    /// The programme on at now and the first to start after it; null where there is none.
    /// </summary>
    public static (GuideEntry? Current, GuideEntry? Next) NowNext(IEnumerable<GuideEntry> entries, double now)
        => (entries.FirstOrDefault(e => e.Start <= now && now < e.End), entries.Where(e => e.Start > now).MinBy(e => e.Start));

    /// <summary>
    /// Newest first, by LastModified or else by Added; equal values keep their order.
    /// </summary>
    public static List<Item> Newest(IEnumerable<Item> items, bool byLastModified)
        => items.OrderByDescending(i => byLastModified ? i.LastModified : i.Added).ToList();

    /// <summary>
    /// A Uri, because LibVLCSharp's Media takes a string as a file path.
    /// </summary>
    public static Uri Stream(Account account, Item item)
        => new($"{account.Address}/{item.Kind switch { "TV" => "live", "Movies" => "movie", _ => "series" }}/{Uri.EscapeDataString(account.Username)}/{Uri.EscapeDataString(account.Password)}/{item.Id}.{item.Extension}");

    /// <summary>
    /// Trimmed, with http:// where no scheme is given and no trailing slash. The messages are
    /// shown to the user as they are.
    /// </summary>
    public static string Normalize(string address)
    {
        var text = address.Trim();
        if (text.Length == 0) throw new InvalidOperationException("Enter your provider address.");
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Enter a provider address that starts with http:// or https://.");
        return text.TrimEnd('/');
    }

    /// <summary>
    /// A property as a string, whether it is sent as a string or a number; "" where it is missing.
    /// </summary>
    public static string Field(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.String => value.GetString()!, JsonValueKind.Number => value.GetRawText(), _ => "" }
            : "";
}
