/*
 * Talks to the provider's player_api.php and turns its JSON into the app's Catalog, Item and
 * GuideEntry values. Each provider call here goes through Player, which builds the address with
 * the escaped credentials, and then Fetch, which appends any action, sends the request and throws
 * ApiFailure on a status other than success. Every property is read through Protocol.Field, so
 * strings and numbers arrive alike and missing ones become empty. Artwork then turns an empty
 * address into null, and Number turns an unparsable time into 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using static Sidekick.Protocol;

namespace Sidekick;

/// <summary>
/// A status other than success from the provider or the licence service.
/// </summary>
public class ApiFailure(int status) : Exception($"The service answered {status}.")
{
    /// <summary>
    /// The numeric HTTP status, for example 401 when an action is sent with wrong credentials.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// The provider's player API and the licence service's calls, over one HttpClient.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// One client for the object's whole life; it is released only by Dispose.
    /// </summary>
    private readonly HttpClient http = new();

    public void Dispose() => http.Dispose();

    /// <summary>
    /// GET where body is null, else a POST of body as JSON; action, where given, is added to the
    /// query as the provider's action. Returns the answer's JSON root.
    /// </summary>
    public async Task<JsonElement> Fetch(Uri uri, object? body, string? action)
    {
        // The action is appended unescaped after "&", so it relies on the address already having a
        // query, as Player's does. It can also carry extra parameters, as Episodes'
        // "get_series_info&series_id=..." does.
        if (action is not null) uri = new(uri.AbsoluteUri + "&action=" + action);
        // A null body means GET and anything else means a POST of that object as JSON; the
        // response is disposed once its content has been read.
        using var response = body is null ? await http.GetAsync(uri) : await http.PostAsJsonAsync(uri, body);
        if (!response.IsSuccessStatusCode) throw new ApiFailure((int)response.StatusCode);
        // The root can be an object or an array; each caller decides which to read, and the wrong
        // kind throws InvalidOperationException there.
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The username and password are escaped so that characters such as @, / or # cannot break the
    /// query.
    /// </summary>
    private Task<JsonElement> Player(Account account, string? action)
        => Fetch(new($"{account.Address}/player_api.php?username={Uri.EscapeDataString(account.Username)}&password={Uri.EscapeDataString(account.Password)}"), null, action);

    public async Task Authenticate(Account account)
    {
        var answer = await Player(account, null);
        // auth is compared as text through Field, so both "1" and 1 are accepted. A missing
        // user_info or any other value gives a message meant for the user.
        if (!answer.TryGetProperty("user_info", out var user) || Field(user, "auth") != "1")
            throw new InvalidOperationException("Your provider did not accept this username and password.");
    }

    public async Task<Catalog> Catalog(Account account, string kind)
    {
        // Only "TV" and "Movies" are matched; "Shows" and any other string read the series
        // actions.
        var (categories, streams) = kind switch
        {
            "TV" => ("get_live_categories", "get_live_streams"),
            "Movies" => ("get_vod_categories", "get_vod_streams"),
            _ => ("get_series_categories", "get_series"),
        };
        // Categories are fetched before streams, one after the other. Each answer must be a JSON
        // array, or EnumerateArray throws.
        var groups = (await Player(account, categories)).EnumerateArray().Select(g => new Group(Field(g, "category_id"), Field(g, "category_name"))).ToList();
        // Shows take their id from series_id and their artwork from cover. TV always gets the
        // extension "ts", while other kinds use container_extension. Times pass through Number, so
        // "1770000000" becomes 1770000000 and a missing time becomes 0.
        var items = (await Player(account, streams)).EnumerateArray().Select(s => new Item(
            Field(s, kind == "Shows" ? "series_id" : "stream_id"), Field(s, "name"), kind, Field(s, "category_id"),
            kind == "TV" ? "ts" : Field(s, "container_extension"),
            Artwork: Artwork(Field(s, kind == "Shows" ? "cover" : "stream_icon")),
            LastModified: Number(Field(s, "last_modified")), Added: Number(Field(s, "added")))).ToList();
        return new(items, groups);
    }

    public async Task<List<Item>> Episodes(Account account, Item show)
    {
        var info = await Player(account, "get_series_info&series_id=" + Uri.EscapeDataString(show.Id));
        // episodes is an object keyed by season, and each season's array is flattened in the
        // object's property order. Episodes take the show's category. Their artwork is
        // info.movie_image where it is present and not empty, and otherwise the show's artwork.
        return info.GetProperty("episodes").EnumerateObject().SelectMany(season => season.Value.EnumerateArray()).Select(e => new Item(
            Field(e, "id"), Field(e, "title"), "Shows", show.Category, Field(e, "container_extension"), true,
            Artwork(e.TryGetProperty("info", out var details) ? Field(details, "movie_image") : "") ?? show.Artwork)).ToList();
    }

    /// <summary>
    /// Titles and descriptions come base64-encoded, the API's own encoding.
    /// </summary>
    public async Task<List<GuideEntry>> Guide(Account account, Item channel)
    {
        var epg = await Player(account, "get_short_epg&stream_id=" + Uri.EscapeDataString(channel.Id));
        // Title and description are decoded by Text, while the start and stop times come back as
        // Unix seconds through Number.
        return epg.GetProperty("epg_listings").EnumerateArray().Select(e => new GuideEntry(
            Text(Field(e, "title")), Text(Field(e, "description")), Number(Field(e, "start_timestamp")), Number(Field(e, "stop_timestamp")))).ToList();
    }

    /// <summary>
    /// Turning "" into null gives callers a single test for missing artwork.
    /// </summary>
    private static string? Artwork(string address) => address.Length == 0 ? null : address;

    /// <summary>
    /// The invariant culture makes "1.5" parse the same under every locale setting.
    /// </summary>
    private static double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Input that is not valid base64 throws FormatException, which nothing here catches.
    /// </summary>
    private static string Text(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));
}
