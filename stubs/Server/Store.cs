// What the stand-in keeps in memory, and the sign-in token it hands out: a JWT-shaped token (HS256 with a key made
// at start) whose claims carry the user and its free-tier teams (its own, and those it was added to as a user), unpaid
// (pro and active once a test made the team paid through Host.SetTeamPaid).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace QuanoRen.Server
{
    sealed class Account
    {
        public int Id;
        public string Email;
        public int TeamId;
        public int Logins;
        public JsonObject Profile;
    }

    sealed class Team
    {
        public int Id;
        public string Name;
        public bool Paid;   // a pro team with active billing: only Host.SetTeamPaid (a test's call, no route) says so
        public int MaxJigs;   // the plan's jig limit (0: none); only Host.SetTeamJigLimit (a test's call, no route) sets one
        public int StepMax;   // the steps its plan lets a jig show (0: no limit): only Host.SetTeamStepMax (a test's call) says so
        public int StorageMB;   // the plan's storage limit in MB (0: none): only Host.SetTeamStorageLimit (a test's call) sets one
        public bool[] Actions;   // the action kinds its plan allows (go to step, URL, jig; null: all): only Host.SetTeamJigActions says so
        public int Seats = 1;   // its plan's seats: only Host.SetTeamSeats (a test's call, no route) gives more
        public readonly List<JsonObject> Users = new List<JsonObject>();
    }

    sealed class Jig
    {
        public string Id;
        public int OwnerId;
        public int TeamId;
        public string Data = "{}";
        public JsonObject Meta = new JsonObject();
        public int Version = 1;
        public string Visibility = "link";
        public string Password;
        public readonly List<JsonObject> Permissions = new List<JsonObject>();
        public Account LockOwner;
        public DateTime LockExpiry;
    }

    sealed class Store
    {
        public readonly object Gate = new object();
        public readonly string BaseUrl;
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();
        public readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        public readonly HashSet<string> Sessions = new HashSet<string>();
        public readonly HashSet<string> ResourceTokens = new HashSet<string>();
        public readonly Dictionary<int, Team> Teams = new Dictionary<int, Team>();
        public readonly Dictionary<string, Jig> Jigs = new Dictionary<string, Jig>();
        public readonly Dictionary<int, JsonObject> AppVersions = new Dictionary<int, JsonObject>();
        public readonly Dictionary<string, (byte[] data, string type, int team)> Files = new Dictionary<string, (byte[], string, int)>();
        public readonly Dictionary<int, JsonObject> Library = new Dictionary<int, JsonObject>();
        public readonly Dictionary<int, List<JsonObject>> LibraryCategories = new Dictionary<int, List<JsonObject>>();
        public readonly Dictionary<string, JsonObject> Queue = new Dictionary<string, JsonObject>();
        public readonly List<JsonObject> Invites = new List<JsonObject>();
        public readonly List<JsonObject> Statistics = new List<JsonObject>();
        public readonly List<JsonObject> Identifies = new List<JsonObject>();
        public readonly List<JsonObject> Tracks = new List<JsonObject>();
        public readonly List<JsonObject> Notifications = new List<JsonObject>();
        readonly byte[] m_Key = RandomNumberGenerator.GetBytes(32);
        int m_NextId = 1;

        public Store(string baseUrl)
        {
            BaseUrl = baseUrl;
            Teams[1] = new Team { Id = 1, Name = "Public library" };
            // The onboarding's example jigs, public and of one step, under the ids and titles of the app's example tiles.
            foreach (var (id, name) in new[] { ("ExTrain1", "Training"), ("ExSales1", "Sales"), ("ExMarkt1", "Marketing") })
                Jigs[id] = new Jig { Id = id, TeamId = 1, Visibility = "public", Data = "{\"JigStageData\":{\"Stages\":[{}]}}", Meta = new JsonObject { ["ProjectName"] = name } };
        }

        public int NextId() => ++m_NextId;

        public static string RandomId(int length)
        {
            const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var sb = new StringBuilder();
            for (int i = 0; i < length; i++) sb.Append(letters[RandomNumberGenerator.GetInt32(letters.Length)]);
            return sb.ToString();
        }

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        // Signs in (making the account and its team on first sign-in) and returns a new token.
        public string SignIn(string email)
        {
            if (!Accounts.TryGetValue(email, out Account account))
                account = CreateAccount(email);
            account.Logins++;
            string token = MakeToken(account);
            Tokens[token] = account;
            return token;
        }

        // The account and its free team of one.
        public Account CreateAccount(string email)
        {
            var team = new Team { Id = NextId(), Name = email.Split('@')[0] + "'s team" };
            var account = new Account { Id = NextId(), Email = email, TeamId = team.Id, Profile = new JsonObject() };
            team.Users.Add(Member(account.Id, email, true));
            Teams[team.Id] = team;
            Accounts[email] = account;
            return account;
        }

        static readonly string[] MemberPermissions = { "jigs:view", "jigs:create", "jigs:edit", "jigs:delete", "jigs:copy", "library:view" };
        static readonly string[] PaidPermissions = { "library:create", "library:edit", "library:delete", "jigs:offline" };
        // The team's own creator (its first user, who signed up) manages it: its members and its jigs.
        static readonly string[] OwnerPermissions = { "tenant:manage", "tenant_jigs:view", "tenant_jigs:manage" };

        // A team member as the team's user list shows it: a creator with the free plan's permissions (and its owner's).
        public static JsonObject Member(int id, string email, bool owner = false) => new JsonObject
        {
            ["id"] = id,
            ["email"] = email,
            ["name"] = "",
            ["roles"] = new JsonArray("role_creator1"),
            ["permissions"] = new JsonArray(MemberPermissions.Concat(owner ? OwnerPermissions : new string[0]).Select(p => (JsonNode)p).ToArray()),
        };

        // The account's own team first, then the teams it was added to as a user.
        public IEnumerable<Team> TeamsOf(Account account) => new[] { Teams[account.TeamId] }.Concat(Teams.Values.Where(t => t.Id != account.TeamId &&
            t.Users.Any(u => string.Equals((string)u["email"], account.Email, StringComparison.OrdinalIgnoreCase))));

        string MakeToken(Account account)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var teams = TeamsOf(account).Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t.Id,
                ["name"] = t.Name,
                ["tenant_type"] = t.Paid ? "pro" : "free",
                ["billing_source"] = "",
                ["billing_status"] = t.Paid ? "active" : "unpaid",
                ["rol"] = new JsonArray("role_creator1"),
                ["permissions"] = new JsonObject
                {
                    ["permissions"] = new JsonArray(MemberPermissions.Concat(t.Paid ? PaidPermissions : new string[0]).Concat(t.Id == account.TeamId ? OwnerPermissions : new string[0]).Select(p => (JsonNode)p).ToArray()),
                },
            }).ToArray();
            var claims = new JsonObject
            {
                ["sub"] = "auth0|" + account.Id,
                ["email"] = account.Email,
                ["email_verified"] = true,
                ["https://jig.space/jiguserid"] = account.Id,
                ["https://jig.space/loginscount"] = account.Logins,
                ["https://jig.space/jigtenants"] = new JsonArray(teams),
                ["iat"] = now,
                ["exp"] = now + 24 * 3600,
                ["jti"] = RandomId(12),
            };
            string head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string body = Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            string signature = Base64Url(HMACSHA256.HashData(m_Key, Encoding.ASCII.GetBytes(head + "." + body)));
            return head + "." + body + "." + signature;
        }

        static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Saves a library entry of the team under the id (a new one or a replacement, which keeps its thumbnail).
        public void SaveLibraryEntry(int team, int id, JsonObject entry)
        {
            entry["Id"] = id;
            entry["TenantId"] = team;
            entry["DateUpdated"] = Now();
            if (Library.TryGetValue(id, out JsonObject old) && old["ThumbnailURL"] != null) entry["ThumbnailURL"] = old["ThumbnailURL"].DeepClone();
            Library[id] = entry;
        }

        // Keeps an uploaded file and returns its path under /files.
        public string KeepFile(int team, string folder, string fileName, byte[] data)
        {
            string path = $"/files/{folder}/{Uri.EscapeDataString(fileName ?? "file")}";
            Files[path] = (data, ContentTypeOf(fileName), team);
            return path;
        }

        static string ContentTypeOf(string fileName)
        {
            switch (System.IO.Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".json": return "application/json";
                case ".mp4": return "video/mp4";
                case ".ogg": return "audio/ogg";
                case ".glb": return "model/gltf-binary";
                default: return "application/octet-stream";
            }
        }
    }
}
