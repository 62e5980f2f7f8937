// Stand-in of the product's backend and sign-in server: the REST API (v2) that the app's RestService
// calls. It signs users in with bearer and refresh tokens and serves the account, users, languages, the
// active inventory with its assets, locations, cost centers, asset owners and organizations, the
// synchronization lifecycle and asset images. Data lives in memory, seeded from seed.json (or --data FILE).
// It holds no licence: the account it reports carries no licence status or modules, and every request to
// start a synchronization is refused with 400 InvalidLicense.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5000 [--data FILE] [--token-lifetime SECONDS]
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => Store.Configure(o.SerializerOptions));
var app = builder.Build();
var store = Store.Load(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var tokenLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("token-lifetime", 900));
var gate = new SemaphoreSlim(1);

// One request at a time; every call but login and refresh needs a live bearer.
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try
    {
        var path = ctx.Request.Path;
        if (!path.StartsWithSegments("/api/v2/auth/login") && !path.StartsWithSegments("/api/v2/auth/refresh"))
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !store.Sessions.TryGetValue(auth[7..].Trim(), out var session) || session.Expires < DateTime.UtcNow)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            ctx.Items["session"] = session;
        }
        await next();
    }
    finally
    {
        gate.Release();
    }
});

var api = app.MapGroup("/api/v2");
Session Current(HttpContext ctx) => (Session)ctx.Items["session"];

object Tokens(Session s) => new { s.Token, s.RefreshToken, s.User.Username, AccountId = store.Account.Id };

Session Issue(User user, string clientId)
{
    var s = new Session { User = user, ClientId = clientId, Token = NewToken(), RefreshToken = NewToken(), Expires = DateTime.UtcNow + tokenLifetime };
    store.Sessions[s.Token] = s;
    store.Refreshes[s.RefreshToken] = s;
    return s;
}

void End(Session s)
{
    store.Sessions.Remove(s.Token);
    store.Refreshes.Remove(s.RefreshToken);
}

api.MapPost("/auth/login", (LoginRequest req) =>
{
    var user = store.Users.FirstOrDefault(u => string.Equals(u.Username, req.Username, StringComparison.OrdinalIgnoreCase));
    if (user == null || !user.Active || user.Password != req.Password)
        return Results.Unauthorized();
    return Results.Ok(Tokens(Issue(user, req.ClientId)));
});

// The refresh is authenticated by its refresh token alone: the bearer sent with it may be stale or absent.
api.MapPost("/auth/refresh", (RefreshRequest req) =>
{
    if (req.RefreshToken == null || !store.Refreshes.TryGetValue(req.RefreshToken, out var old))
        return Results.Unauthorized();
    End(old);
    return Results.Ok(Tokens(Issue(old.User, req.ClientId ?? old.ClientId)));
});

api.MapPost("/auth/logout", (LogoutRequest req, HttpContext ctx) =>
{
    var current = Current(ctx);
    foreach (var s in store.Sessions.Values.Where(s => s.User == current.User && (s == current || s.ClientId == req.ClientId)).ToList())
        End(s);
    return Results.NoContent();
});

api.MapGet("/users/current", (HttpContext ctx) =>
{
    var user = Current(ctx).User;
    var profile = store.Profiles.First(p => p.Id == user.Profile);
    return Results.Ok(new
    {
        AccountId = store.Account.Id,
        AccountCode = store.Account.Code,
        AccountName = store.Account.Name,
        AccountSettings = store.Account.Settings.Select(kv => new { AccountId = store.Account.Id, kv.Key, kv.Value }),
        ProfileId = profile.Id,
        ProfileName = profile.Name,
        ProfileSettings = profile.Settings.Select(kv => new { ProfileId = profile.Id, kv.Key, kv.Value }),
        Claims = profile.Claims.Select(c => new { Type = "Permission", Value = c }),
        User = store.Public(user)
    });
});

api.MapGet("/users", (HttpRequest req) => Page(store.Users.OrderBy(u => u.Username).Select(store.Public), req));

api.MapGet("/languages", () => store.Languages);

api.MapGet("/inventories/active", () =>
    store.Inventories.FirstOrDefault(i => i.Active) is Inventory i ? Results.Ok(i) : Results.NotFound());

api.MapGet("/inventories", (HttpRequest req) => Page(store.Inventories.OrderBy(i => i.CreatedDate), req));

// Pulls of asset, location, costcenter and assetowner rows of one inventory, optionally only those
// changed after the updatedDate> bound.
api.MapGet("/inventories/{inventoryId:guid}/{kind}", (Guid inventoryId, string kind, HttpRequest req) =>
{
    if (!store.Lists.TryGetValue(kind, out var list) || !store.Inventories.Any(i => i.Id == inventoryId))
        return Results.NotFound();
    return Pull(list.Where(x => x.Inventory == inventoryId), req);
});

api.MapGet("/organizations", (HttpRequest req) => Pull(store.Organizations, req));

// The terminal id may be empty ("terminal//last"), so these two routes take the rest of the path.
api.MapPost("/synchronizations/terminal/{**terminal}", () =>
    Results.BadRequest(new { Error = "InvalidLicense", Message = "The account holds no valid licence; no synchronization can be started." }));

api.MapGet("/synchronizations/terminal/{**rest}", (string rest) =>
{
    var path = "/" + rest;
    if (!path.EndsWith("/last"))
        return Results.NotFound();
    var terminal = path[1..^5];
    var last = store.Synchronizations.Where(s => s.TerminalId == terminal && s.Status == SyncStatus.Finished)
        .OrderByDescending(s => s.CreatedDate).FirstOrDefault();
    // No finished synchronization yet: 200 with a JSON null, which the app reads as "pull everything".
    return last == null ? Results.Text("null", "application/json") : Results.Ok(last);
});

api.MapPatch("/synchronizations/{id:guid}/transfered", (Guid id) =>
{
    if (store.Synchronizations.FirstOrDefault(s => s.SynchronizationId == id) is not Sync sync)
        return Results.NotFound();
    if (sync.Status != SyncStatus.New)
        return Results.BadRequest(new { Error = "ErrorInvalidSyncStatus" });
    store.Process(sync);
    return Results.Ok(sync);
});

api.MapGet("/synchronizations/{id:guid}/status", (Guid id) =>
    store.Synchronizations.FirstOrDefault(s => s.SynchronizationId == id) is Sync sync
        ? Results.Ok(new { sync.SynchronizationId, sync.Status })
        : Results.NotFound());

api.MapPatch("/synchronizations/{id:guid}/finished", (Guid id, TerminalDetailsRequest req) =>
{
    if (store.Synchronizations.FirstOrDefault(s => s.SynchronizationId == id) is not Sync sync)
        return Results.NotFound();
    if (sync.Status != SyncStatus.DataProcessed)
        return Results.BadRequest(new { Error = "ErrorInvalidSyncStatus" });
    (sync.AppVersion, sync.Model, sync.OSVersion, sync.CurrentUserId) = (req.AppVersion, req.Model, req.OSVersion, req.CurrentUserId);
    sync.Status = SyncStatus.Finished;
    sync.ChangedDate = DateTime.UtcNow;
    return Results.Ok(sync);
});

// Pushed rows (asset, location, costcenter) wait in their synchronization until it is transfered.
api.MapPost("/synchronizations/{id:guid}/{kind}", (Guid id, string kind, List<Item> items) =>
{
    if (!store.Lists.ContainsKey(kind) || kind == "assetowner" || store.Synchronizations.FirstOrDefault(s => s.SynchronizationId == id) is not Sync sync)
        return Results.NotFound();
    if (sync.Status != SyncStatus.New)
        return Results.BadRequest(new { Error = "ErrorInvalidSyncStatus" });
    sync.Pending.AddRange(items.Select(x => (kind, x)));
    return Results.Ok();
});

var images = api.MapGroup("/inventories/{inventoryId:guid}/assets/{assetId:guid}/images");

images.MapGet("", (Guid inventoryId, Guid assetId, HttpRequest req) =>
    Page(store.Images.Where(x => x.InventoryId == inventoryId && x.InventoryAssetId == assetId)
        .OrderByDescending(x => x.CreatedDate).Select(x => x with { Image = null }), req));

images.MapGet("/{imageId:guid}", (Guid inventoryId, Guid assetId, Guid imageId) =>
    store.Images.FirstOrDefault(x => x.Id == imageId && x.InventoryId == inventoryId && x.InventoryAssetId == assetId) is AssetImage img
        ? Results.Ok(img)
        : Results.NotFound());

images.MapPost("", (Guid inventoryId, Guid assetId, AssetImage img) =>
{
    var asset = store.Assets.FirstOrDefault(x => x.Id == assetId && x.Inventory == inventoryId);
    if (asset == null)
        return Results.NotFound();
    if (string.IsNullOrEmpty(img.Image))
        return Results.BadRequest();
    img.Id ??= Guid.NewGuid();
    img.InventoryId = inventoryId;
    img.InventoryAssetId = assetId;
    img.AssetCode ??= asset.Code;
    img.OrganizationCode ??= store.Organizations.FirstOrDefault(o => o.Id == asset.Organization)?.Code;
    img.CreatedDate = img.ChangedDate = DateTime.UtcNow;
    store.Images.RemoveAll(x => x.Id == img.Id);
    store.Images.Add(img);
    return Results.Ok(img with { Image = null });
});

app.Run();

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

static IResult Pull(IEnumerable<Item> items, HttpRequest req)
{
    DateTime? after = null;
    var key = req.Query.Keys.FirstOrDefault(k => k.StartsWith("updatedDate>", StringComparison.OrdinalIgnoreCase));
    if (key != null)
    {
        if (!DateTime.TryParse(key[12..], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var bound))
            return Results.BadRequest();
        after = bound;
    }
    return Page(items.Where(x => after == null || x.ChangedDate > after)
        .OrderBy(x => x.CreatedDate).ThenBy(x => x.Code, StringComparer.Ordinal).ThenBy(x => x.Id), req);
}

// 1-based pages; Count is the number of rows in this page, TotalCount the number of rows overall.
static IResult Page<T>(IEnumerable<T> items, HttpRequest req)
{
    if (!int.TryParse(req.Query["page"], out var page) || !int.TryParse(req.Query["pagesize"], out var size) || page < 1 || size < 1)
        return Results.BadRequest();
    var all = items.ToList();
    var data = all.Skip((page - 1) * size).Take(size).ToList();
    return Results.Ok(new { Page = page, PageSize = size, Count = data.Count, TotalCount = all.Count, Data = data });
}

record LoginRequest(string Username, string Password, string ClientId);
record RefreshRequest(string Token, string RefreshToken, string ClientId);
record LogoutRequest(string ClientId);
record TerminalDetailsRequest(string AppVersion, string Model, string OSVersion, Guid CurrentUserId);

class Session
{
    public User User;
    public string Token, RefreshToken, ClientId;
    public DateTime Expires;
}

class Account
{
    public Guid Id;
    public string Code, Name;
    public Dictionary<string, string> Settings = new();
}

class Profile
{
    public Guid Id;
    public string Name;
    public Dictionary<string, string> Settings = new();
    public List<string> Claims = new();
}

class User
{
    public Guid Id, Profile, SupportedLanguage;
    public string Username, Password, FirstName, LastName;
    public bool Mobile = true, Active = true;
}

class Language
{
    public Guid Id;
    public string LanguageCulture, Name;
}

class Inventory
{
    public Guid Id, Account;
    public string Description;
    public bool Active;
    public DateTime? CreatedDate, ChangedDate;
}

/// <summary>An asset, location, cost center, asset owner or organization, named as the app's entities.</summary>
class Item
{
    public Guid? Id, Inventory, AuditUser, Organization;
    public string Code, Name, NewCode, NewName, Description;
    public bool? IsNew, WriteOff;
    public DateTime? CreatedDate, ChangedDate, AuditTime;
    public string ExpectedLocation, ActualLocation, ExpectedCostCenter, ActualCostCenter, AssetOwner, NewAssetOwner,
        AuditComment, RfidTag, NewRfidTag, SerialNumber, StatusCode, StatusDescription,
        OptionalText1, OptionalText2, OptionalText3, OptionalText4, OptionalText5;
    public int? AuditType, AssetCount;
}

record AssetImage
{
    public Guid? Id;
    public Guid InventoryId, InventoryAssetId;
    public string AssetCode, OrganizationCode, Description, Image, Thumbnail;
    public int Type;
    public DateTime? CapturedDate, CreatedDate, ChangedDate;
}

/// <summary>The app's SyncStatus values the stand-in passes through (processing is done at once).</summary>
enum SyncStatus { New = 0, DataProcessed = 3, Finished = 4 }

class Sync
{
    public Guid SynchronizationId;
    public string TerminalId;
    public Guid? Inventory, CurrentUserId;
    public SyncStatus Status;
    public DateTime? CreatedDate, ChangedDate;
    public string AppVersion, Model, OSVersion;
    [JsonIgnore] public List<(string Kind, Item Item)> Pending = new();
}

class Store
{
    public Account Account;
    public List<Profile> Profiles = new();
    public List<User> Users = new();
    public List<Language> Languages = new();
    public List<Inventory> Inventories = new();
    public List<Item> Assets = new(), Locations = new(), CostCenters = new(), AssetOwners = new(), Organizations = new();
    public List<AssetImage> Images = new();
    /// <summary>Synchronizations already on record (the stand-in starts none itself).</summary>
    public List<Sync> Synchronizations = new();

    [JsonIgnore] public Dictionary<string, Session> Sessions = new(), Refreshes = new();
    [JsonIgnore] public Dictionary<string, List<Item>> Lists;

    public static JsonSerializerOptions Configure(JsonSerializerOptions o)
    {
        o.IncludeFields = true;
        o.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        o.Converters.Add(new UtcDateConverter());
        return o;
    }

    public static Store Load(string path)
    {
        var s = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var now = DateTime.UtcNow;
        var active = s.Inventories.FirstOrDefault(i => i.Active)?.Id;
        s.Lists = new() { ["asset"] = s.Assets, ["location"] = s.Locations, ["costcenter"] = s.CostCenters, ["assetowner"] = s.AssetOwners };
        foreach (var x in s.Lists.Values.SelectMany(l => l))
            x.Inventory ??= active;
        foreach (var x in s.Lists.Values.SelectMany(l => l).Concat(s.Organizations))
        {
            x.CreatedDate ??= now;
            x.ChangedDate ??= x.CreatedDate;
        }
        foreach (var i in s.Inventories)
        {
            i.Account = s.Account.Id;
            i.CreatedDate ??= now;
            i.ChangedDate ??= i.CreatedDate;
        }
        foreach (var sync in s.Synchronizations)
        {
            sync.Inventory ??= active;
            sync.CreatedDate ??= now;
        }
        foreach (var img in s.Images)
            img.CreatedDate ??= img.CapturedDate ?? now;
        return s;
    }

    /// <summary>A user as the app stores it: active is its UserLicenseStatus Activated (0), inactive Deactivated (1).</summary>
    public object Public(User u) => new
    {
        u.Id, u.Username, u.FirstName, u.LastName, u.Mobile, LicenseStatus = u.Active ? 0 : 1, u.SupportedLanguage, u.Profile, Account = Account.Id
    };

    /// <summary>
    /// Processes the rows pushed in a synchronization once they are all transfered: each is stored under the id the device sent, in the
    /// synchronization's inventory, with a new ChangedDate so that later updatedDate&gt; pulls return it.
    /// </summary>
    public void Process(Sync sync)
    {
        var now = DateTime.UtcNow;
        foreach (var (kind, item) in sync.Pending)
        {
            var list = Lists[kind];
            item.Id ??= Guid.NewGuid();
            var old = list.FindIndex(x => x.Id == item.Id);
            item.Inventory = sync.Inventory;
            item.CreatedDate = old >= 0 ? list[old].CreatedDate : now;
            item.ChangedDate = now;
            if (old >= 0)
                list[old] = item;
            else
                list.Add(item);
        }
        sync.Pending.Clear();
        sync.Status = SyncStatus.DataProcessed;
        sync.ChangedDate = now;
    }
}

/// <summary>Reads dates without a zone as UTC (the app sends them so) and writes every date as UTC with "Z".</summary>
class UtcDateConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var d = reader.GetDateTime();
        return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
