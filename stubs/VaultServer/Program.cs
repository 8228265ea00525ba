// Stand-in for the vault web service that SyvaRa talks to. In memory, HTTPS with a certificate made at
// the first start. Mail the real service would send (sign-up invitations, reset links, one-time links, sign-in
// codes) is written to the console instead.
//   dotnet run --project stubs/VaultServer                      (https://localhost:443)
//   dotnet run --project stubs/VaultServer -- --urls https://localhost:8443 [--require-code]   (the client's Server: https://localhost:8443)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VaultServer;

var builder = WebApplication.CreateBuilder(args);
bool requireCode = args.Contains("--require-code");
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("https://localhost:443");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = MakeCertificate()));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store();

// The client joins "https://host/" and "/api/v1/..." into "//api/v1/...": repeated slashes count as one.
app.Use(async (ctx, next) =>
{
    ctx.Request.Path = new PathString(Regex.Replace(ctx.Request.Path.Value ?? "/", "/{2,}", "/"));
    await next();
});
app.UsePathBase("/api");
app.UseRouting();

app.MapGet("/", () => "SyvaRa vault stand-in");

app.MapGet("/v1/session/token", (HttpContext ctx) =>
{
    string token = Store.NewToken();
    lock (store) store.Sessions[token] = null;
    ctx.Response.Headers.Append("Set-Cookie", "pwdman_session=" + token + "; path=/");
    return Results.Json(new JsonObject { ["result"] = new JsonObject { ["status_code"] = 200 }, ["session_token"] = token });
});

// ---- accounts and sign-in (a session is needed, a signed-in user is not) ----

Open("/v1/users/store", r =>
{
    string email = Str(r.Body, "email").Trim(), name = Str(r.Body, "name").Trim(), password = Str(r.Body, "password");
    if (name.Length == 0 || email.Length == 0 || password.Length < store.PasswordLength)
        return Error("Name, e-mail and a password of at least " + store.PasswordLength + " characters are needed.");
    if (store.AccountByEmail(email) != null)
        return Error("An account with this e-mail already exists.");
    AddAccount(name, email, Store.Hash(password));
    return Success("Your account was created. Please sign in.");
});

Open("/v1/login", r => Results.Json(PasswordSignIn(r, store.AccountByEmail(Str(r.Body, "email")))));

// Google's own sign-in is not rebuilt: the Google identity the client sends is taken as given. An account
// with a password answers oauth_upgrade "0" (the client asks for it), one with Google alone is signed in.
Open("/v1/oauth/google", r =>
{
    string email = Str(r.Body, "email").Trim();
    if (email.Length == 0)
        return ErrorWithMessage("Google gave no e-mail address for this account.");
    var account = store.AccountByEmail(email) ?? AddAccount(Str(r.Body, "name").Trim(), email, null);
    account.GoogleCode ??= Store.NewToken();
    var reply = account.PasswordHash != null ? new JsonObject { ["status"] = "success" } : SignIn(r, account);
    reply["google_code"] = account.GoogleCode;
    reply["oauth_upgrade"] = account.PasswordHash != null ? "0" : "1";
    return Results.Json(reply);
});

// is_login true signs in as v1/login does; false sets the password of a Google sign-up.
Open("/v1/oauth/google/password", r =>
{
    var account = store.Accounts.FirstOrDefault(a => a.GoogleCode != null && a.GoogleCode == Str(r.Body, "google_code"));
    if (Str(r.Body, "is_login") == "true")
        return Results.Json(PasswordSignIn(r, account));
    if (account == null)
        return Error("Please sign in with Google again.");
    if (Str(r.Body, "password").Length < store.PasswordLength)
        return Error("A password of at least " + store.PasswordLength + " characters is needed.");
    account.PasswordHash = Store.Hash(Str(r.Body, "password"));
    return Success("Your password was set. Please sign in.");
});

Open("/v1/users/challenge/verify", r =>
{
    string challenge = Str(r.Body, "challenge_token");
    if (!store.Challenges.TryGetValue(challenge, out var expected) || expected.Code != Int(r.Body, "digit_code"))
        return Error("The sign-in code is not right.");
    store.Challenges.Remove(challenge);
    var account = store.Account(expected.UserId);
    account.Trusted |= Str(r.Body, "trust_signature") == "1";
    store.Sessions[r.Session] = account.Id;
    return Results.Json(store.LoginReply(account));
});

Open("/v1/users/ask/reset/try", r =>
{
    var account = store.AccountByEmail(Str(r.Body, "email"));
    if (account == null)
        return Error("No account has this e-mail.");
    string token = Store.NewToken();
    store.ResetTokens[token] = account.Id;
    Mail(account.Email, "Reset your password", r.BaseUrl + "/password/reset/" + token);
    return Success("A link to reset your password was sent to " + account.Email + ".");
});

app.MapGet("/password/reset/{token}", (string token) =>
{
    lock (store)
    {
        if (!store.ResetTokens.Remove(token, out int id))
            return Results.NotFound();
        return Results.Text("Your new password: " + NewPassword(store.Account(id)));
    }
});

app.MapGet("/onetime/{token}", (string token) =>
{
    lock (store)
    {
        var record = store.OneTimeLinks.Remove(token, out int id) ? store.Records.FirstOrDefault(x => x.Id == id) : null;
        if (record == null)
            return Results.NotFound();
        return Results.Text(record.Description + "\n" + string.Join("\n", record.Fields.Select(f => f.Label + ": " + f.Value)) + "\n" + record.Note);
    }
});

app.MapGet("/upload/images/{**path}", (string path) =>
{
    lock (store)
        return store.Icons.TryGetValue(Path.GetFileName(path), out var data) ? Results.Bytes(data, "image/png") : Results.NotFound();
});

// ---- the signed-in user ----

User("GET", "/v1/logout", r =>
{
    store.Sessions[r.Session] = null;
    return Success("Signed out.");
});

User("POST", "/v1/users/password/change", r =>
{
    if (r.Me.PasswordHash != Store.Hash(Str(r.Body, "current_password")))
        return Error("The current password is not right.");
    if (Str(r.Body, "password").Length < store.PasswordLength)
        return Error("The new password is too short.");
    r.Me.PasswordHash = Store.Hash(Str(r.Body, "password"));
    r.Me.PasswordChanged = true;
    return Success("Password changed.");
});

User("POST", "/v1/users/password/reset", r =>
{
    var account = store.Account(Int(r.Body, "user_id"));
    if (!r.Me.IsAdmin || account == null)
        return Error("Only an organization admin can reset a member's password.");
    Mail(account.Email, "Your password was reset", "Your new password: " + NewPassword(account));
    return Success("A new password was sent to " + account.Email + ".");
});

// ---- organization and invitations ----

User("GET", "/v1/organizations", r => Results.Json(store.OrganizationReply(r.Me)));

User("POST", "/v1/organizations/update/name", r =>
{
    if (!r.Me.IsAdmin || Str(r.Body, "new_name").Trim().Length == 0)
        return Error("Only an organization admin can rename it, and the name may not be empty.");
    store.OrgName = Str(r.Body, "new_name").Trim();
    return Success("Organization renamed.");
});

User("POST", "/v1/organizations/user/role", r =>
{
    var account = store.Account(Int(r.Body, "user_id"));
    if (!r.Me.IsAdmin || account == null || account.Id == store.OrgCreatorId)
        return Error("This member's role cannot be changed.");
    account.IsAdmin = Str(r.Body, "value") == "1";
    return Success(account.Name + (account.IsAdmin ? " is now an admin." : " is no longer an admin."));
});

User("POST", "/v1/organizations/users/remove", r =>
{
    var account = store.Account(Int(r.Body, "user_id"));
    if (!r.Me.IsAdmin || account == null || account.Id == store.OrgCreatorId)
        return Error("This member cannot be removed.");
    store.Accounts.Remove(account);
    foreach (var team in store.Teams)
        team.Members.Remove(account.Id);
    foreach (var key in store.Sessions.Where(s => s.Value == account.Id).Select(s => s.Key).ToList())
        store.Sessions.Remove(key);
    return Success(account.Name + " was removed.");
});

User("POST", "/v2/users/invite", r =>
{
    string email = Str(r.Body, "invite_email").Trim();
    if (!email.Contains('@'))
        return Error("Please enter a valid e-mail address.");
    var teamNode = r.Body["teams"] as JsonObject;
    var team = teamNode == null ? null : store.Teams.FirstOrDefault(t => t.Id == Int(teamNode, "id"));
    var member = store.AccountByEmail(email);
    if (member != null)
    {
        if (team == null)
            return Error(email + " is already a member of the organization.");
        team.Members[member.Id] = Str(teamNode, "is_admin") == "1";
        return Success(member.Name + " was added to " + team.Name + ".");
    }
    // One invitation per team: a team's own is replaced, as is one with no team, and a re-invitation
    // with no team keeps the ones there are.
    Func<Invitation, bool> mine = i => string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase);
    bool isAdmin = Str(r.Body, "is_admin") == "1";
    if (team == null && store.Invitations.Any(mine))
        store.Invitations.Where(mine).ToList().ForEach(i => i.IsAdmin = isAdmin);
    else
    {
        store.Invitations.RemoveAll(i => mine(i) && (i.Teams == "[]" || JsonNode.Parse(i.Teams) is JsonObject t && Int(t, "id") == team?.Id));
        store.Invitations.Add(new Invitation
        {
            Email = email, IsAdmin = isAdmin,
            Teams = team == null ? "[]" : new JsonObject { ["id"] = team.Id.ToString(), ["is_admin"] = Str(teamNode, "is_admin") }.ToJsonString()
        });
    }
    Mail(email, "Invitation to " + store.OrgName, r.Me.Name + " invites you to " + store.OrgName + (team == null ? "" : ", team " + team.Name) + ". Sign up with this e-mail.");
    return Success("Invitation sent to " + email + ".");
});

User("POST", "/v1/users/invite/delete", r =>
{
    int removed = store.Invitations.RemoveAll(i => string.Equals(i.Email, Str(r.Body, "invite_email"), StringComparison.OrdinalIgnoreCase));
    return removed > 0 ? Success("Invitation deleted.") : Error("There is no invitation for this e-mail.");
});

// ---- teams ----

// The signed-in user's teams (every team for an organization admin); asked for another user
// (TeamAccessWindow asks for a member's), the teams that user is a member of.
User("POST", "/v1/teams/users/all", r =>
{
    var user = store.Account(Int(r.Body, "user_id")) ?? r.Me;
    var teams = user == r.Me ? store.TeamsOf(user) : store.Teams.Where(t => t.Members.ContainsKey(user.Id));
    return Results.Json(new JsonObject
    {
        ["status"] = "success",
        ["teams"] = new JsonArray(teams.Select(t => (JsonNode)new JsonObject
        {
            ["id"] = t.Id, ["name"] = t.Name, ["userCount"] = t.Members.Count,
            ["recordCount"] = store.Records.Count(x => x.Teams.Contains(t.Id)),
            ["is_creator"] = t.CreatorId == user.Id ? 1 : 0,
            ["is_admin"] = user.IsAdmin || t.Members.GetValueOrDefault(user.Id) ? 1 : 0
        }).ToArray())
    });
});

User("GET", "/v1/teams/{id:int}", r =>
{
    var team = store.Teams.FirstOrDefault(t => t.Id == r.Id);
    if (team == null)
        return Error("There is no such team.");
    var others = new JsonObject();
    foreach (var a in store.Accounts.Where(a => !team.Members.ContainsKey(a.Id)))
        others[a.Id.ToString()] = new JsonObject { ["id"] = a.Id, ["name"] = a.Name, ["email"] = a.Email, ["is_creator"] = a.Id == team.CreatorId ? 1 : 0 };
    return Results.Json(new JsonObject
    {
        ["status"] = "success",
        ["team"] = new JsonObject
        {
            ["created_at"] = team.CreatedAt,
            ["users"] = new JsonArray(team.Members.Select(m => store.Account(m.Key)).Where(a => a != null).Select(a => (JsonNode)new JsonObject
            {
                ["user_id"] = a.Id, ["team_id"] = team.Id, ["name"] = a.Name, ["email"] = a.Email,
                ["is_creator"] = a.Id == team.CreatorId ? 1 : 0, ["is_admin"] = team.Members[a.Id] ? 1 : 0,
                ["isOrgAdmin"] = a.IsAdmin ? 1 : 0, ["image"] = a.Image
            }).ToArray())
        },
        ["creator"] = new JsonObject { ["name"] = store.Account(team.CreatorId)?.Name ?? "" },
        ["users"] = others
    });
});

User("POST", "/v2/teams/create", r =>
{
    string name = Str(r.Body, "name").Trim();
    if (name.Length == 0)
        return Error("Please enter a team name.");
    var team = new Team { Id = store.NextId(), Name = name, CreatorId = r.Me.Id, CreatedAt = Store.Now() };
    team.Members[r.Me.Id] = true;
    foreach (int id in Ints(r.Body["members"]).Where(id => store.Account(id) != null))
        team.Members.TryAdd(id, false);
    store.Teams.Add(team);
    return Results.Json(new JsonObject { ["status"] = "success", ["response"] = "Team created.", ["team_id"] = team.Id });
});

User("POST", "/v1/teams/update", r => WithTeam(r, Int(r.Body, "team_id"), team =>
{
    if (Str(r.Body, "name").Trim().Length == 0)
        return Error("Please enter a team name.");
    team.Name = Str(r.Body, "name").Trim();
    return Success("Team renamed.");
}));

User("GET", "/v1/teams/delete/{id:int}", r => WithTeam(r, r.Id, team =>
{
    store.Teams.Remove(team);
    foreach (var record in store.Records)
        record.Teams.Remove(team.Id);
    return Success("Team " + team.Name + " was deleted.");
}));

// TeamSettingsWindow sends the team's whole member list: it replaces the members, and the creator stays.
User("POST", "/v2/teams/users/add", r => WithTeam(r, Int(r.Body, "team_id"), team =>
{
    var members = team.Members.Where(m => m.Key == team.CreatorId).ToDictionary(m => m.Key, m => m.Value);
    foreach (var m in (r.Body["members"] as JsonArray ?? new JsonArray()).Where(m => store.Account(Int(m, "user_id")) != null))
        members[Int(m, "user_id")] = Str(m, "is_admin") == "1";
    team.Members = members;
    return Success("Team members updated.");
}));

User("POST", "/v1/teams/users/add", r => ChangeTeams(r, (team, id) => team.Members.TryAdd(id, false)));
User("POST", "/v1/teams/users/remove", r => ChangeTeams(r, (team, id) => team.Members.Remove(id)));

// ---- record types ----

User("GET", "/v1/passwords/types/all", r => Results.Json(new JsonObject
{
    ["status"] = "success",
    ["response"] = new JsonArray(store.Types.Where(t => !t.Deleted && (t.UserId == null || t.UserId == r.Me.Id || t.Shared))
        .Select(t => (JsonNode)store.TypeJson(t)).ToArray())
}));

User("POST", "/v2/passwords/types/new", r =>
{
    var type = new RecordType { Id = store.NextId(), UserId = r.Me.Id, CreatedAt = Store.Now() };
    var error = SaveType(r, type);
    if (error != null)
        return error;
    store.Types.Add(type);
    return Success("Record type " + type.Name + " was created.");
});

User("POST", "/v2/passwords/types/edit", r =>
{
    var type = store.Types.FirstOrDefault(t => t.Id == Int(r.Body, "type_id") && t.UserId == r.Me.Id && !t.Deleted);
    return type == null ? Error("Only your own record types can be edited.") : SaveType(r, type) ?? Success("Record type " + type.Name + " was saved.");
});

User("POST", "/v2/passwords/types/delete/{id:int}", r =>
{
    var type = store.Types.FirstOrDefault(t => t.Id == r.Id && t.UserId == r.Me.Id && !t.Deleted);
    if (type == null)
        return Error("Only your own record types can be deleted.");
    type.Deleted = true;
    type.DeletedAt = Store.Now();
    return Success("Record type " + type.Name + " was deleted.");
});

// ---- records ----

User("GET", "/v2/records/all", r => Results.Json(store.RecordsReply(store.Records.Where(x => store.CanSee(x, r.Me)), r.Me)));
User("GET", "/v1/passwords/user/full", r => Results.Json(store.RecordsReply(store.Records.Where(x => x.UserId == r.Me.Id && !x.Shared), r.Me)));
User("GET", "/v1/passwords/organization/full", r => Results.Json(store.RecordsReply(store.Records.Where(x => x.Shared && store.CanSee(x, r.Me)), r.Me)));

User("POST", "/v2/passwords/create", r =>
{
    if (Str(r.Body, "description").Trim().Length == 0)
        return Error("Please enter a description.");
    var record = new VaultRecord { Id = store.NextId(), UserId = r.Me.Id, CreatedAt = Store.Now() };
    var sent = (r.Body["field"] as JsonArray ?? new JsonArray()).ToList();
    record.Fields = sent.Select(_ => new Field { Id = store.NextId(), CreatedAt = Store.Now() }).ToList();
    SaveRecord(r, record, sent);
    store.Records.Add(record);
    store.Log(record, r.Me, "created the record");
    return Results.Json(new JsonObject { ["status"] = "success", ["record_id"] = record.Id, ["response"] = "Record created." });
});

User("POST", "/v2/passwords/update", r => WithRecord(r, Int(r.Body, "record_id"), record =>
{
    // Fields sent with their id ("pk") are kept in the order sent, new ones follow; the rest are deleted.
    var sent = (r.Body["field"] as JsonArray ?? new JsonArray()).Where(e => record.Fields.Any(f => f.Id == Int(e, "pk"))).ToList();
    var fresh = (r.Body["new_fields"] as JsonArray ?? new JsonArray()).ToList();
    record.Fields = sent.Select(e => record.Fields.First(f => f.Id == Int(e, "pk")))
        .Concat(fresh.Select(_ => new Field { Id = store.NextId(), CreatedAt = Store.Now() })).ToList();
    SaveRecord(r, record, sent.Concat(fresh).ToList());
    store.Log(record, r.Me, "updated the record");
    return Success("Record saved.");
}));

User("POST", "/v2/passwords/record", r => WithRecord(r, Int(r.Body, "id"), record =>
{
    record.ViewCount++;
    return Results.Json(new JsonObject
    {
        ["status"] = "success",
        ["hasPermission"] = "true",
        ["record"] = store.RecordJson(record, r.Me, false),
        ["teams"] = new JsonArray(store.Teams.Select(t => (JsonNode)store.TeamJson(t, r.Me)).ToArray()),
        ["members"] = new JsonArray(store.Accounts.Select(a => (JsonNode)store.MemberJson(a)).ToArray()),
        ["comments"] = record.Comments.DeepClone()
    });
}));

User("POST", "/v2/passwords/delete", r =>
{
    var ids = r.Body["record_id"] is JsonArray ? Ints(r.Body["record_id"]).ToList() : new List<int> { Int(r.Body, "record_id") };
    var records = store.Records.Where(x => ids.Contains(x.Id) && x.UserId == r.Me.Id).ToList();
    if (records.Count != ids.Count)
        return Error("Only the creator of a record can delete it.");
    store.Records.RemoveAll(records.Contains);
    return Success(records.Count == 1 ? "Record deleted." : records.Count + " records deleted.");
});

User("POST", "/v1/passwords/update/teams", r => ForRecords(r, record => record.Teams = KeptTeams(record, r.Me, r.Body["value"])));
User("POST", "/v1/passwords/update/editors", r => ForRecords(r, record => record.Editors = KeptEditors(record, r.Me, r.Body["value"])));

User("POST", "/v1/passwords/favorite/create", r => WithRecord(r, Int(r.Body, "record_id"), record =>
{
    record.FavoriteOf.Add(r.Me.Id);
    return Success("Added to favorites.");
}));
User("POST", "/v1/passwords/favorite/delete", r => WithRecord(r, Int(r.Body, "record_id"), record =>
{
    record.FavoriteOf.Remove(r.Me.Id);
    return Success("Removed from favorites.");
}));

User("POST", "/v2/passwords/share", r =>
{
    var add = r.Body["add"] as JsonObject ?? new JsonObject();
    foreach (int id in Ints(add["record_ids"]))
    {
        var record = store.Records.FirstOrDefault(x => x.Id == id && store.CanSee(x, r.Me));
        if (record == null)
            return Error("A record to share was not found.");
        record.Editors.UnionWith(Ints(add["editors"]).Where(u => store.Account(u) != null && u != record.UserId));
        record.Teams.UnionWith(Ints(add["teams"]).Where(t => store.Teams.Any(x => x.Id == t)));
        record.Shared = record.Editors.Count > 0 || record.Teams.Count > 0;
        store.Log(record, r.Me, "shared the record");
    }
    return Success("Records shared.");
});

User("POST", "/v1/passwords/comments/new", r => WithRecord(r, Int(r.Body, "record_id"), record =>
{
    string text = Str(r.Body, "comment").Trim();
    if (text.Length == 0)
        return Error("The comment is empty.");
    record.Comments.Add(new JsonObject { ["id"] = store.NextId(), ["user_id"] = r.Me.Id, ["name"] = r.Me.Name, ["comment"] = text, ["created_at"] = Store.Now() });
    var notified = Ints(r.Body["notify_to"]).Select(store.Account)
        .Concat(Ints(r.Body["tagged_teams"]).SelectMany(t => store.Teams.Where(x => x.Id == t).SelectMany(x => x.Members.Keys)).Select(store.Account));
    foreach (var a in notified.Where(a => a != null && a.Id != r.Me.Id).Distinct())
        Mail(a.Email, r.Me.Name + " mentioned you on " + record.Description, text);
    store.Log(record, r.Me, "commented on the record");
    return Results.Json(new JsonObject { ["status"] = "success", ["comments"] = record.Comments.DeepClone() });
}));

User("GET", "/v1/activity/record/{id:int}", r => WithRecord(r, r.Id, record =>
    Results.Json(new JsonObject { ["status"] = "success", ["response"] = record.Activity.DeepClone() })));

// The client reads "message" in both outcomes.
User("POST", "/v1/passwords/onetime/create", r => WithRecord(r, Int(r.Body, "record_id"), record =>
{
    var emails = (r.Body["email"] as JsonArray ?? new JsonArray()).Select(e => (string)e).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
    string token = Store.NewToken();
    store.OneTimeLinks[token] = record.Id;
    string link = r.BaseUrl + "/onetime/" + token;
    foreach (var email in emails)
        Mail(email, r.Me.Name + " shared " + record.Description + " with you", link);
    store.Log(record, r.Me, "made a one-time link");
    return Results.Json(new JsonObject
    {
        ["status"] = "success", ["link"] = link,
        ["message"] = emails.Count == 0 ? "The link works once." : "The link was sent to " + string.Join(", ", emails) + "."
    });
}, ErrorWithMessage));

User("POST", "/v2/passwords/attachments", r => WithRecord(r, Int(r.Form, "record_id"), record =>
{
    if (r.Form["delete"] == "true")
    {
        int removed = record.Files.RemoveAll(f => f.Id == Int(r.Form, "attachment_id"));
        return removed > 0 ? Success("Attachment deleted.") : Error("There is no such attachment.");
    }
    var file = r.Form.Files["file"];
    if (file == null)
        return Error("No file was sent.");
    using var data = new MemoryStream();
    file.CopyTo(data);
    record.Files.Add(new Attachment { Id = store.NextId(), Name = file.FileName, Data = data.ToArray() });
    store.Log(record, r.Me, "attached " + file.FileName);
    return Success("Attachment saved.");
}));

User("GET", "/v1/passwords/file/{id:int}", r =>
{
    var record = store.Records.FirstOrDefault(x => x.Files.Any(f => f.Id == r.Id) && store.CanSee(x, r.Me));
    if (record == null)
        return Results.NotFound();
    var file = record.Files.First(f => f.Id == r.Id);
    return Results.File(file.Data, "application/octet-stream", file.Name);
});

// The icon of a record: an uploaded image (multipart) or an address of a found icon (JSON).
User("POST", "/v1/passwords/update/field", r =>
{
    bool multipart = r.Form != null;
    int id = multipart ? Int(r.Form, "pk") : Int(r.Body, "pk");
    return WithRecord(r, id, record =>
    {
        if (!multipart)
        {
            record.Image = Str(r.Body, "value");
            record.CdnIcon = true;
            return Success("Icon saved.");
        }
        var file = r.Form.Files["image"];
        if (file == null)
            return Error("No image was sent.");
        string name = store.NextId() + Path.GetExtension(file.FileName);
        using var data = new MemoryStream();
        file.CopyTo(data);
        // Kept by file name: the client's folder (user/ or organization/<id>/) follows the record's sharing.
        store.Icons[name] = data.ToArray();
        record.Image = name;
        record.CdnIcon = false;
        return Success("Icon saved.");
    });
});

app.Run();

// ---- helpers ----

void Open(string path, Func<Req, IResult> handler) => Map("POST", path, handler, false);
void User(string method, string path, Func<Req, IResult> handler) => Map(method, path, handler, true);

void Map(string method, string path, Func<Req, IResult> handler, bool signedIn)
{
    app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
    {
        var req = new Req { BaseUrl = ctx.Request.Scheme + "://" + ctx.Request.Host };
        if (ctx.Request.HasFormContentType)
            req.Form = await ctx.Request.ReadFormAsync();
        else
        {
            string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            req.Body = (text.Trim().Length > 0 ? JsonNode.Parse(text) as JsonObject : null) ?? new JsonObject();
        }
        if (ctx.Request.RouteValues.TryGetValue("id", out var id))
            req.Id = int.Parse((string)id);
        lock (store)
        {
            req.Session = ctx.Request.Headers["token"].FirstOrDefault() ?? ctx.Request.Cookies["pwdman_session"] ?? "";
            // A session this service does not know (it was restarted, say) is taken on by the calls that
            // sign in, so the client's sign-in after a 401 works with the token it holds.
            if (!signedIn && req.Session.Length > 0)
                store.Sessions.TryAdd(req.Session, null);
            if (!store.Sessions.TryGetValue(req.Session, out int? userId))
                return Results.StatusCode((int)HttpStatusCode.Unauthorized);
            ctx.Response.Headers.Append("Set-Cookie", "pwdman_session=" + req.Session + "; path=/");
            req.Me = userId == null ? null : store.Account(userId.Value);
            if (signedIn && req.Me == null)
                return Results.StatusCode((int)HttpStatusCode.Unauthorized);
            return handler(req);
        }
    });
}

IResult Success(string message) => Results.Json(new JsonObject { ["status"] = "success", ["response"] = message });
IResult Error(string message) => Results.Json(new JsonObject { ["status"] = "error", ["response"] = message });
IResult ErrorWithMessage(string message) => Results.Json(new JsonObject { ["status"] = "error", ["response"] = message, ["message"] = message });

static string Str(JsonNode node, string key) => node?[key] is JsonValue v ? v.ToString() : "";
static int Int(object source, string key)
{
    string text = source is IFormCollection form ? form[key].ToString() : Str((JsonNode)source, key);
    return int.TryParse(text, out int value) ? value : 0;
}
static IEnumerable<int> Ints(JsonNode node) =>
    (node as JsonArray ?? new JsonArray()).Select(n => int.TryParse(n?.ToString(), out int v) ? v : 0).Where(v => v > 0);

void Mail(string to, string subject, string body) =>
    Console.WriteLine("---- mail to " + to + ": " + subject + Environment.NewLine + body + Environment.NewLine + "----");

// A new account: the first one owns the organization; an invited one takes its invitations' role and teams.
Account AddAccount(string name, string email, string passwordHash)
{
    var account = new Account { Id = store.NextId(), Name = name, Email = email, PasswordHash = passwordHash };
    var invitations = store.Invitations.Where(i => string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase)).ToList();
    if (store.Accounts.Count == 0)
    {
        account.IsAdmin = true;
        store.OrgCreatorId = account.Id;
        store.OrgName = name + "'s organization";
    }
    else
        foreach (var invitation in invitations)
        {
            account.IsAdmin |= invitation.IsAdmin;
            if (JsonNode.Parse(invitation.Teams) is JsonObject team)
                store.Teams.FirstOrDefault(t => t.Id == Int(team, "id"))?.Members.TryAdd(account.Id, Str(team, "is_admin") == "1");
            store.Invitations.Remove(invitation);
        }
    store.Accounts.Add(account);
    return account;
}

// The sign-in reply of v1/login: the wrong-password reply, a sign-in code first (--require-code), or the session signed in.
JsonObject PasswordSignIn(Req r, Account account)
{
    if (account == null || account.PasswordHash != Store.Hash(Str(r.Body, "password")))
        return new JsonObject
        {
            ["status"] = "error", ["response"] = "Incorrect e-mail or password.",
            ["password_changed"] = account != null && account.PasswordChanged ? "1" : "0"
        };
    return SignIn(r, account);
}

JsonObject SignIn(Req r, Account account)
{
    if (requireCode && !account.Trusted)
    {
        string challenge = Store.NewToken();
        int code = RandomNumberGenerator.GetInt32(100000, 1000000);
        store.Challenges[challenge] = (account.Id, code);
        Mail(account.Email, "Your sign-in code", code.ToString());
        return new JsonObject
        {
            ["status"] = "success", ["multiFactorForced"] = "true", ["challenge_token"] = challenge,
            ["response"] = "A sign-in code was sent to your e-mail."
        };
    }
    store.Sessions[r.Session] = account.Id;
    return store.LoginReply(account);
}

string NewPassword(Account account)
{
    string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(9)).Replace('/', 'x').Replace('+', 'y');
    account.PasswordHash = Store.Hash(password);
    account.PasswordChanged = true;
    return password;
}

IResult WithTeam(Req r, int id, Func<Team, IResult> action)
{
    var team = store.Teams.FirstOrDefault(t => t.Id == id);
    if (team == null)
        return Error("There is no such team.");
    return r.Me.IsAdmin || team.Members.GetValueOrDefault(r.Me.Id) ? action(team) : Error("Only a team admin can change the team.");
}

IResult ChangeTeams(Req r, Action<Team, int> change)
{
    int userId = Int(r.Body, "user_id");
    if (store.Account(userId) == null)
        return Error("There is no such member.");
    foreach (int id in Ints(r.Body["team_id"]))
    {
        var result = WithTeam(r, id, team => { change(team, userId); return null; });
        if (result != null)
            return result;
    }
    return Success("Teams updated.");
}

IResult WithRecord(Req r, int id, Func<VaultRecord, IResult> action, Func<string, IResult> error = null)
{
    var record = store.Records.FirstOrDefault(x => x.Id == id);
    if (record == null || !store.CanSee(record, r.Me))
        return (error ?? Error)("The record was not found.");
    return action(record);
}

IResult ForRecords(Req r, Action<VaultRecord> change)
{
    foreach (int id in Ints(r.Body["record_id"]))
    {
        var result = WithRecord(r, id, record =>
        {
            change(record);
            record.Shared = record.Editors.Count > 0 || record.Teams.Count > 0;
            store.Log(record, r.Me, "changed who the record is shared with");
            return null;
        });
        if (result != null)
            return result;
    }
    return Success("Sharing updated.");
}

// The client leaves the signed-in user out of a record's members and shows only their own teams: an editor
// who is not the creator stays one, and teams outside the sender's teams/users/all list stay.
HashSet<int> KeptEditors(VaultRecord record, Account me, JsonNode sent) =>
    Ints(sent).Where(id => store.Account(id) != null && id != record.UserId)
        .Concat(record.Editors.Where(id => id == me.Id && id != record.UserId)).ToHashSet();
HashSet<int> KeptTeams(VaultRecord record, Account me, JsonNode sent) =>
    Ints(sent).Where(id => store.Teams.Any(t => t.Id == id))
        .Concat(record.Teams.Where(id => !store.TeamsOf(me).Any(t => t.Id == id))).ToHashSet();

IResult SaveType(Req r, RecordType type)
{
    string name = Str(r.Body, "name").Trim();
    if (name.Length == 0)
        return Error("Please enter a name for the record type.");
    type.Name = name;
    type.Shared = Int(r.Body, "shared") == 1;
    type.Template = new JsonArray((r.Body["fields"] as JsonArray ?? new JsonArray()).Select(f => f?.DeepClone()).ToArray());
    type.UpdatedAt = Store.Now();
    return null;
}

// Fills the record's fields from the sent ones (same order) and its other values from the body.
void SaveRecord(Req r, VaultRecord record, List<JsonNode> sent)
{
    var fields = record.Fields;
    for (int i = 0; i < fields.Count; i++)
    {
        fields[i].Type = Str(sent[i], "type");
        fields[i].Label = Str(sent[i], "label");
        fields[i].Value = Str(sent[i], "value");
        fields[i].IsMask = Int(sent[i], "mask") == 1;
        fields[i].UpdatedAt = Store.Now();
    }
    record.TypeId = Int(r.Body, "type_id");
    record.Description = Str(r.Body, "description").Trim();
    record.Note = Str(r.Body, "note");
    record.RemindAt = r.Body["remind_at"] == null ? null : Str(r.Body, "remind_at");
    if (Int(r.Body, "favorite") == 1) record.FavoriteOf.Add(r.Me.Id); else record.FavoriteOf.Remove(r.Me.Id);
    record.Teams = KeptTeams(record, r.Me, r.Body["teams"]);
    record.Editors = KeptEditors(record, r.Me, r.Body["editors"]);
    record.Shared = record.Teams.Count > 0 || record.Editors.Count > 0;
    var oldTags = record.Tags;
    record.Tags = Str(r.Body, "tags").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct()
        .Select(t => oldTags.FirstOrDefault(o => o.Tag == t) is var o && o.Tag != null ? o : (store.NextId(), t, Store.Now())).ToList();
    record.LastModifierId = r.Me.Id;
    record.UpdatedAt = Store.Now();
}

// Made at the first start and kept beside the program, so the client can trust it once: it checks the
// certificate of a self-hosted service like any other.
static X509Certificate2 MakeCertificate()
{
    string pfx = Path.Combine(AppContext.BaseDirectory, "localhost.pfx"), cer = Path.ChangeExtension(pfx, ".cer");
    if (!File.Exists(pfx))
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pkcs12));
        File.WriteAllBytes(cer, cert.Export(X509ContentType.Cert));
    }
    Console.WriteLine("Certificate: " + cer + " (trust it once on Windows: certutil -user -addstore Root \"" + cer + "\")");
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

class Req
{
    public JsonObject Body = new();
    public IFormCollection Form;
    public string Session, BaseUrl;
    public Account Me;
    public int Id;
}
