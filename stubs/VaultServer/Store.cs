// Stand-in for the vault web service (in memory): the stored data and the JSON shapes the client reads.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VaultServer;

public class Account
{
    public int Id;
    public string Name, Email, PasswordHash, GoogleCode, Image = ""; // PasswordHash null: Google alone signs in
    public bool IsAdmin, Trusted, PasswordChanged;
    public string GoogleApps = "0";
}

public class Team
{
    public int Id, CreatorId;
    public string Name, CreatedAt;
    public Dictionary<int, bool> Members = new(); // user id -> team admin
}

public class RecordType
{
    public int Id;
    public int? UserId;
    public bool Shared, Deleted;
    public string Name, CreatedAt, UpdatedAt, DeletedAt;
    public JsonArray Template = new();
}

public class Field
{
    public int Id;
    public string Type, Label, Value, CreatedAt, UpdatedAt;
    public bool IsMask;
}

public class Attachment
{
    public int Id;
    public string Name;
    public byte[] Data;
}

public class VaultRecord
{
    public int Id, UserId, TypeId, LastModifierId, ViewCount;
    public bool Shared, CdnIcon;
    public string Description = "", Note = "", RemindAt, CreatedAt, UpdatedAt, Image;
    public List<Field> Fields = new();
    public List<(int Id, string Tag, string CreatedAt)> Tags = new();
    public HashSet<int> Teams = new(), Editors = new(), FavoriteOf = new();
    public List<Attachment> Files = new();
    public JsonArray Comments = new(), Activity = new();
}

public class Invitation
{
    public string Email, Teams; // Teams: JSON text of the team {id, is_admin}, or "[]" for none
    public bool IsAdmin;
}

public class Store
{
    public const int OrgId = 1;
    public string OrgName = "";
    public int OrgCreatorId;
    public readonly List<Account> Accounts = new();
    public readonly List<Team> Teams = new();
    public readonly List<RecordType> Types = new();
    public readonly List<VaultRecord> Records = new();
    public readonly List<Invitation> Invitations = new();
    public readonly Dictionary<string, int?> Sessions = new(); // session token -> signed-in user
    public readonly Dictionary<string, (int UserId, int Code)> Challenges = new();
    public readonly Dictionary<string, int> ResetTokens = new();
    public readonly Dictionary<string, int> OneTimeLinks = new();
    public readonly Dictionary<string, byte[]> Icons = new();
    public int PasswordLength = 8;
    private int nextId = 1;

    public Store()
    {
        var login = new RecordType { Id = NextId(), Name = "Login", Shared = true, CreatedAt = Now(), UpdatedAt = Now() };
        foreach (var (label, type) in new[] { ("Username", "text"), ("Password", "password"), ("URL", "text") })
            login.Template.Add(new JsonObject { ["index"] = login.Template.Count, ["label"] = label, ["name"] = "", ["type"] = type });
        Types.Add(login);
    }

    public int NextId() => nextId++;
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    public static string Hash(string password) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("vault:" + password)));

    public Account Account(int id) => Accounts.FirstOrDefault(a => a.Id == id);
    public Account AccountByEmail(string email) => Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    /// <summary>The teams a user may work with: those they belong to, and every team for an organization admin.</summary>
    public IEnumerable<Team> TeamsOf(Account user) => Teams.Where(t => user.IsAdmin || t.Members.ContainsKey(user.Id));

    public bool CanSee(VaultRecord r, Account user) =>
        r.UserId == user.Id || r.Editors.Contains(user.Id) || r.Teams.Any(id => Teams.Any(t => t.Id == id && t.Members.ContainsKey(user.Id)));

    public void Log(VaultRecord r, Account user, string action) =>
        r.Activity.Add(new JsonObject { ["user_id"] = user.Id, ["name"] = user.Name, ["action"] = action, ["created_at"] = Now() });

    public JsonObject LoginReply(Account user) => new()
    {
        ["status"] = "success",
        ["password_changed"] = "0",
        ["user"] = new JsonObject { ["id"] = user.Id, ["name"] = user.Name, ["email"] = user.Email, ["google_apps"] = user.GoogleApps },
        ["organization"] = new JsonObject
        {
            ["id"] = OrgId, ["name"] = OrgName, ["password_length"] = PasswordLength,
            ["password_numbers"] = 0, ["password_symbols"] = 0, ["allow_personal_records"] = 1
        }
    };

    public JsonObject MemberJson(Account a) => new()
    {
        ["id"] = a.Id, ["name"] = a.Name, ["email"] = a.Email, ["is_admin"] = a.IsAdmin ? 1 : 0,
        ["is_creator"] = a.Id == OrgCreatorId ? 1 : 0, ["image"] = a.Image
    };

    public JsonObject TeamJson(Team t, Account viewer) => new()
    {
        ["id"] = t.Id, ["name"] = t.Name, ["user_id"] = t.CreatorId, ["is_creator"] = t.CreatorId == viewer.Id ? 1 : 0,
        ["userCount"] = t.Members.Count
    };

    public JsonObject OrganizationReply(Account viewer) => new()
    {
        ["status"] = "success",
        ["organization"] = new JsonObject { ["id"] = OrgId, ["name"] = OrgName },
        ["members"] = new JsonArray(Accounts.Select(a => (JsonNode)MemberJson(a)).ToArray()),
        ["teams"] = new JsonArray(Teams.Select(t => (JsonNode)TeamJson(t, viewer)).ToArray()),
        ["invitations"] = new JsonArray(Invitations.Select(i => (JsonNode)new JsonObject
        {
            ["email"] = i.Email, ["teams"] = i.Teams, ["is_admin"] = i.IsAdmin ? "1" : "0"
        }).ToArray())
    };

    public JsonObject TypeJson(RecordType t) => new()
    {
        ["id"] = t.Id, ["user_id"] = t.UserId, ["organization_id"] = OrgId, ["shared"] = t.Shared ? 1 : 0,
        ["name"] = t.Name, ["template"] = t.Template.ToJsonString(), ["created_at"] = t.CreatedAt,
        ["updated_at"] = t.UpdatedAt, ["deleted_at"] = t.DeletedAt, ["deleted"] = t.Deleted ? 1 : 0
    };

    /// <summary>
    /// A record as the lists and the offline copy read it; the single-record reply leaves
    /// hasPermission out of it (the client adds it there itself).
    /// </summary>
    public JsonObject RecordJson(VaultRecord r, Account viewer, bool withPermission)
    {
        var owner = Account(r.UserId);
        var json = new JsonObject
        {
            ["id"] = r.Id, ["user_id"] = r.UserId, ["organization_id"] = r.Shared ? OrgId : null,
            ["type_id"] = r.TypeId, ["last_modifier_id"] = r.LastModifierId, ["cdnIcon"] = r.CdnIcon ? "1" : "0",
            ["image"] = r.Image, ["description"] = r.Description, ["note"] = r.Note, ["view_count"] = r.ViewCount,
            ["has_attachment"] = r.Files.Count > 0 ? 1 : 0, ["remind_at"] = r.RemindAt,
            ["created_at"] = r.CreatedAt, ["updated_at"] = r.UpdatedAt,
            ["details"] = new JsonArray(r.Fields.Select(f => (JsonNode)new JsonObject
            {
                ["id"] = f.Id, ["type"] = f.Type, ["label"] = f.Label, ["value"] = f.Value,
                ["is_mask"] = f.IsMask ? 1 : 0, ["created_at"] = f.CreatedAt, ["updated_at"] = f.UpdatedAt
            }).ToArray()),
            ["tags"] = new JsonArray(r.Tags.Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t.Id, ["tag"] = t.Tag, ["created_at"] = t.CreatedAt, ["updated_at"] = t.CreatedAt
            }).ToArray()),
            ["teams"] = new JsonArray(r.Teams.Select(id => (JsonNode)new JsonObject { ["team_id"] = id }).ToArray()),
            ["permissions"] = new JsonArray(r.Editors.Select(id => (JsonNode)new JsonObject { ["user_id"] = id }).ToArray()),
            ["files"] = new JsonArray(r.Files.Select(f => (JsonNode)new JsonObject { ["id"] = f.Id, ["name"] = f.Name }).ToArray()),
            ["is_favorite"] = r.FavoriteOf.Contains(viewer.Id) ? 1 : 0,
            ["creator"] = new JsonObject { ["name"] = owner?.Name ?? "", ["id"] = r.UserId, ["image"] = "" },
            ["type"] = new JsonObject { ["name"] = Types.FirstOrDefault(t => t.Id == r.TypeId)?.Name ?? "" }
        };
        if (withPermission)
            json["hasPermission"] = CanSee(r, viewer) ? 1 : 0;
        return json;
    }

    /// <summary>{"status", "records": {letter: [record]}}: grouped by the description's first letter, "#" for the rest.</summary>
    public JsonObject RecordsReply(IEnumerable<VaultRecord> records, Account viewer)
    {
        var groups = new JsonObject();
        foreach (var r in records.OrderBy(r => r.Description, StringComparer.OrdinalIgnoreCase))
        {
            char c = r.Description.Length > 0 ? char.ToUpperInvariant(r.Description[0]) : '#';
            string key = c >= 'A' && c <= 'Z' ? c.ToString() : "#";
            if (groups[key] == null)
                groups[key] = new JsonArray();
            groups[key].AsArray().Add(RecordJson(r, viewer, true));
        }
        return new JsonObject { ["status"] = "success", ["records"] = groups };
    }
}
