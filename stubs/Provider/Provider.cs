// Stand-in for the user's IPTV provider, which can't be reached here: a small working server of the
// player API (player_api.php) on loopback, answering from provider.json beside it, for the tests and
// a try of the app. `dotnet run --project stubs/Provider [port]` serves http://127.0.0.1:8089.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sidekick.Stubs;

public static class Provider
{
    public static void Main(string[] args)
    {
        using var listener = Start(args.Length > 0 ? int.Parse(args[0]) : 8089);
        Console.WriteLine($"Serving {listener.Prefixes.Single()}player_api.php until stopped.");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "provider.json")))!;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () => { while (listener.IsListening) Answer(await listener.GetContextAsync(), data); });
        return listener;
    }

    static void Answer(HttpListenerContext context, JsonNode data)
    {
        using var response = context.Response;
        var query = context.Request.QueryString;
        var signedIn = query["username"] == (string?)data["username"] && query["password"] == (string?)data["password"];
        var action = query["action"];
        object? answer;
        try
        {
            answer = context.Request.Url!.AbsolutePath != "/player_api.php" ? null
                : action is null ? new { user_info = new { auth = signedIn ? 1 : 0 } }
                : !signedIn ? null
                : action == "get_series_info" ? Find(data["series"]!, "series_id", query["series_id"]) is { } show ? new { info = new { name = show["name"] }, episodes = show["episodes"] } : null
                : action == "get_short_epg" ? Find(data["live_streams"]!, "stream_id", query["stream_id"]) is { } channel ? new { epg_listings = Listings(channel) } : null
                : data[action.Replace("get_", "")];
        }
        catch (Exception) { answer = null; }
        response.StatusCode = answer is not null ? 200 : signedIn || action is null ? 404 : 401;
        if (answer is null) return;
        response.ContentType = "application/json";
        var body = JsonSerializer.SerializeToUtf8Bytes(answer);
        response.OutputStream.Write(body);
    }

    static JsonNode? Find(JsonNode list, string key, string? id) => list.AsArray().FirstOrDefault(i => i![key]!.ToString() == id);

    /// <summary>
    /// The channel's programmes end to end from the start of the current hour.
    /// </summary>
    static List<object> Listings(JsonNode channel)
    {
        var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600 * 3600;
        return channel["programmes"]!.AsArray().Select(p =>
        {
            var begin = start; start += (long)p!["minutes"]! * 60;
            return (object)new { title = Base64(p["title"]), description = Base64(p["description"]), start_timestamp = begin.ToString(), stop_timestamp = start.ToString() };
        }).ToList();
    }

    static string Base64(JsonNode? text) => Convert.ToBase64String(Encoding.UTF8.GetBytes((string)text!));
}
