using System.Collections.Generic;
using System.Text.Json;

namespace Sidekick;

// One item of the central catalog.

public record Item(string Id, string Name, string Kind, string Category,
    string Extension, bool Episode = false, string? Artwork = null,
    double LastModified = 0, double Added = 0);

// A folder of items.

public record Group(string Id, string Name);

// The whole catalog: its items and its folders.

public record Catalog(List<Item> Items, List<Group> Groups);

// A lease: whether access is active, its label, expiry, device limit and
// the server's timing values.

public record Lease(bool Active, string Label, double Expires, int DeviceLimit,
    double ServerTime, double CheckAfter, double OfflineUntil);

// A saved sign-in: the session token, and the last lease and time seen.

public record Access(string Token, Lease Lease, double SavedWall, double SavedUptime = 0);

// A saved account: the server address, the username and the password.

public record Account(string Address, string Username, string Password);

// One programme of a channel's guide, with its start and end in Unix seconds.

public record GuideEntry(string Title, string Description, double Start, double End);
