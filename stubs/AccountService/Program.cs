// Stand-in of the account web service: the routes the game's GameServerApi and AccountApi call,
// answered from memory (AccountStore), plus staff routes and a ticket route for local play.
// Start: dotnet run --project stubs/AccountService -- --urls http://127.0.0.1:5080
// Options: --ServerKey=<key> overrides the seed's key, --Seed=<path> another seed file.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AccountService;
using Valberex.Shared;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
string seedPath = builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var seedOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
seedOptions.Converters.Add(new JsonStringEnumConverter());
Seed seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), seedOptions);
var store = new AccountStore(seed);
byte[] serverKey = Encoding.UTF8.GetBytes(builder.Configuration["ServerKey"] ?? seed.ServerKey ?? "");

var app = builder.Build();

// Refusals travel as {"error": "<code>"} with a matching status; the game reads the code.
app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value ?? "";
    if (!path.StartsWith("/rankings", StringComparison.Ordinal))
    {
        byte[] sent = Encoding.UTF8.GetBytes(context.Request.Headers["X-Server-Key"].ToString());
        if (serverKey.Length == 0 || !CryptographicOperations.FixedTimeEquals(sent, serverKey))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = "bad_key" });
            return;
        }
    }
    try
    {
        await next(context);
    }
    catch (ServiceError e)
    {
        context.Response.StatusCode = e.Status;
        await context.Response.WriteAsJsonAsync(new { error = e.Code });
    }
});

// Stands in for the password login: a join ticket for the named character and where to play.
app.MapPost("/dev/tickets", (NameRequest r) => store.IssueTicket(r.Name));

app.MapPost("/game/tickets/redeem", (TicketRequest r) => store.Redeem(r.Ticket));
app.MapGet("/game/characters/by-name/{name}", (string name) => store.Find(name));
app.MapPut("/game/characters/{id:long}", (long id, CharacterData c) => store.Save(id, c));
app.MapPost("/game/clans", (CreateClanRequest r) => store.CreateClan(r.Name, r.CharacterId));
app.MapGet("/game/clans/{id:long}", (long id) => store.GetClan(id));
app.MapPost("/game/clans/{id:long}/members", (long id, MemberRequest r) => store.AddMember(id, r.CharacterId));
// A null body means the clan was disbanded.
app.MapDelete("/game/clans/{id:long}/members/{characterId:long}",
    (long id, long characterId) => Results.Json(store.RemoveMember(id, characterId)));
app.MapGet("/game/config", () => store.Config());
app.MapGet("/game/admin-commands", () => store.PendingCommands());
app.MapPost("/game/admin-commands/{id:long}/done", (long id, AdminCommandDone r) => store.CommandDone(id, r.Applied));

app.MapPut("/staff/config/{key}", (string key, ValueRequest r) => store.SetConfig(key, r.Value));
app.MapPost("/staff/admin-commands", (AdminCommandDto command) => store.AddCommand(command));
app.MapGet("/staff/admin-commands/{id:long}", (long id) => store.CommandState(id));

app.MapGet("/rankings", () => store.Rankings());

app.Run();

record NameRequest(string Name);
record TicketRequest(string Ticket);
record CreateClanRequest(string Name, long CharacterId);
record MemberRequest(long CharacterId);
record ValueRequest(string Value);
