// The routes the app's client builds (ServerIOWorkshop, ServerIOCore's URL members, AnalyticsManager,
// SegmentManager, AppVersionCheckManager), each answered from what the store was sent. Routes under /me and
// /tenants need the signed-in user's bearer token; anything else not listed answers 404.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QRCoder;

namespace QuanoRen.Server
{
    sealed class Routes
    {
        readonly Store s;
        readonly List<(string method, Regex path, Func<Call, Reply> handler)> m_Table = new List<(string, Regex, Func<Call, Reply>)>();
        static readonly TimeSpan LockTime = TimeSpan.FromMinutes(10);

        public Routes(Store store)
        {
            s = store;
            // Sign-in, session, sign-out, profile
            Add("POST", "/oauth/token", SignIn);
            Add("POST", "/oauth/signup", SignUp);
            Add("GET", "/authorize", Authorize);
            Add("POST", "/oauth/logout", c => { s.Tokens.Remove(c.Bearer ?? ""); return Reply.Ok(); });
            Add("POST", "/sessions/v1", c => NewSession());
            Add("GET", "/user", c => User(c, a => Reply.Json(a.Profile.DeepClone())));
            Add("PUT", "/user", c => User(c, a => { a.Profile = c.Json; return Reply.Json(a.Profile.DeepClone()); }));
            // Billing: always unpaid
            Add("GET", "/billing/revcat/v1/verify-subscriber/(?<id>[^/]+)", c => Reply.Json(new JsonObject { ["billingStatus"] = "unpaid" }));
            Add("POST", "/billing/revcat/v1/create-subscriber-tenant", c => Reply.Json(new JsonObject { ["status"] = "unpaid" }));
            Add("GET", "/billing/stripe/create-checkout-session", c => Reply.Json(new JsonObject { ["CheckoutURL"] = s.BaseUrl + "/account/checkout-result?result=cancel" }));
            // Teams
            Add("GET", "/tenants/v1", c => User(c, a => Reply.Json(new JsonArray(s.TeamsOf(a).Select(t => (JsonNode)TeamJson(t)).ToArray()))));
            Add("GET", "/tenants/v1/(?<t>\\d+)", c => Team(c, t => Reply.Json(TeamJson(t))));
            Add("GET", "/tenants/v1/(?<t>\\d+)/image", c => Team(c, t => Reply.Error(404, "The team has no logo")));
            Add("GET", "/tenants/v1/(?<t>\\d+)/branding", c => Reply.Json(new JsonObject { ["LogoBase64"] = "", ["ColorHex1"] = "" }));
            Add("GET", "/tenants/v1/(?<t>\\d+)/users", c => Team(c, t => Reply.Json(new JsonArray(t.Users.Select(u => (JsonNode)u.DeepClone()).ToArray()))));
            Add("POST", "/tenants/v1/(?<t>\\d+)/users", c => Team(c, t => AddUser(c, t)));
            Add("GET", "/tenants/v1/(?<t>\\d+)/jigs", c => Team(c, t => Reply.Json(MetaList(s.Jigs.Values.Where(j => j.TeamId == t.Id)))));
            Add("GET", "/tenants/v1/(?<t>\\d+)/jigs/count", c => Team(c, t => Count(s.Jigs.Values.Count(j => j.TeamId == t.Id))));
            Add("GET", "/tenants/v1/(?<t>\\d+)/storage", c => Team(c, t => Reply.Json(new JsonObject { ["usedBytes"] = s.Files.Values.Where(f => f.team == t.Id).Sum(f => (long)f.data.Length) })));
            // The user's jigs
            Add("GET", "/me/jigs/v2", c => User(c, a => Reply.Json(MetaList(s.Jigs.Values.Where(j => j.OwnerId == a.Id || Permitted(j, a))))));
            Add("GET", "/me/jigs/count", c => User(c, a => Count(s.Jigs.Values.Count(j => j.OwnerId == a.Id))));
            Add("POST", "/me/jigs/v4", c => User(c, a => SaveJig(c, a, null)));
            Add("POST", "/me/jigs/v4/(?<id>\\w+)", c => User(c, a => SaveJig(c, a, null)));
            Add("PUT", "/me/jigs/v4/(?<id>\\w+)", c => Editable(c, (a, j) => SaveJig(c, a, j)));
            Add("DELETE", "/me/jigs/v2/(?<id>\\w+)", c => Editable(c, (a, j) => { s.Jigs.Remove(j.Id); return Reply.Ok(); }));
            Add("PUT", "/me/jigs/v2/(?<id>\\w+)/metadata/v1", c => Editable(c, (a, j) => SaveMeta(c, j)));
            Add("PUT", "/me/jigs/v2/(?<id>\\w+)/visibility/(?<v>[\\w-]+)", c => Editable(c, (a, j) => SetVisibility(c, j)));
            Add("GET", "/me/jigs/v2/(?<id>\\w+)/permission", c => Editable(c, (a, j) => Reply.Json(new JsonArray(Access(j).ToArray()))));
            Add("PUT", "/me/jigs/v2/(?<id>\\w+)/permissions/v1/(?<p>\\d+)", c => Editable(c, (a, j) => UpdatePermission(c, j)));
            Add("DELETE", "/me/jigs/v2/(?<id>\\w+)/permission/(?<p>\\d+)", c => Editable(c, (a, j) => { j.Permissions.RemoveAll(p => (int?)p["ID"] == int.Parse(c["p"])); return Reply.Ok(); }));
            Add("POST", "/me/jigs/v2/(?<id>\\w+)", c => JigAction(c));
            Add("PUT", "/me/jigs/v2/(?<id>\\w+)", c => JigAction(c));
            Add("POST|PUT", "/me/jigs/v2/(?<id>\\w+)/thumbnail", c => Editable(c, (a, j) => Thumbnail(c, j)));
            Add("PUT|POST", "/me/jigs/v2/(?<id>\\w+)/movo", c => Editable(c, (a, j) => Enqueue(c, j.TeamId, "movo-" + j.Id)));
            // Nothing here optimises a jig: its Movo version is the jig as it was saved.
            Add("GET", "/me/jigs/v2/(?<id>\\w+)/movo", c => Editable(c, (a, j) => Reply.Bytes(System.Text.Encoding.UTF8.GetBytes(JigData(j)), "application/json")));
            Add("POST", "/me/jigs/v2/(?<id>\\w+)/(?<type>\\w+)s/v1/upload/v1/offline", c => Editable(c, (a, j) => UploadAsset(c, j)));
            Add("POST", "/me/jigs/(?<id>\\w+)/models/offline", c => Editable(c, (a, j) => Enqueue(c, j.TeamId, "models-" + j.Id)));
            Add("POST", "/textures/file/offline", c => User(c, a => Enqueue(c, a.TeamId, "textures-" + a.Id)));
            Add("GET", "/me/jigs/offline/(?<q>[\\w-]+)", c => User(c, a => s.Queue.TryGetValue(c["q"], out JsonObject q) ? Reply.Json(q.DeepClone()) : Reply.Error(404, "No such queue item")));
            Add("DELETE", "/pipeline/v1/(?<q>[\\w-]+)", c => User(c, a => { if (s.Queue.TryGetValue(c["q"], out JsonObject q)) q["status"] = "aborted"; return Reply.Ok(); }));
            // Jigs as anyone with the link (or the password token, or a permission) sees them
            Add("GET", "/jigs/v2", c => Reply.Json(MetaList(s.Jigs.Values.Where(j => j.Visibility == "public"))));
            Add("GET", "/jigs/v4/(?<id>\\w+)", c => Viewable(c, j => Reply.Bytes(System.Text.Encoding.UTF8.GetBytes(JigData(j)), "application/json")));
            Add("GET", "/jigs/v2/(?<id>\\w+)/metadata/v1", c => Viewable(c, j => Reply.Json(WithCallersAccess(Meta(j), j, c))));
            // What anyone may know of a jig before opening it: its name, visibility and owning team (a password prompt's).
            Add("GET", "/jigs/v2/(?<id>\\w+)/metadatapartial/v1", c => s.Jigs.TryGetValue(c["id"], out Jig j)
                ? Reply.Json(new JsonObject { ["Id"] = j.Id, ["ProjectName"] = (string)j.Meta["ProjectName"], ["ProjectVisibility"] = j.Visibility, ["OwnerTenantID"] = j.TeamId })
                : Reply.Error(404, "No such jig"));
            Add("GET", "/jigs/v2/(?<id>\\w+)/qrcode", c => Viewable(c, j => Reply.Bytes(QrPng(Link(j)), "image/png")));
            Add("POST", "/tokens/v1/password", PasswordToken);
            Add("GET", "/links/v1", DecodeLink);
            Add("POST", "/links/v1", c => CreateLink(c));
            // Model library: the public one is team 1's, which nobody here can add to
            Add("GET", "/library", c => Reply.Json(Entries(1, c)));
            Add("GET", "/library/categories", c => Reply.Json(Categories(1)));
            Add("GET", "/library/(?<e>\\d+)", c => Entry(c, 1));
            Add("GET", "/tenants/v1/(?<t>\\d+)/library/v(1|2)", c => Team(c, t => Reply.Json(Entries(t.Id, c))));
            Add("GET", "/tenants/v1/(?<t>\\d+)/library/v2/categories", c => Team(c, t => Reply.Json(Categories(t.Id))));
            Add("POST", "/tenants/v1/(?<t>\\d+)/library/v1", c => Team(c, t => SaveEntry(c, t, s.NextId())));
            Add("PUT", "/tenants/v1/(?<t>\\d+)/library/v1/(?<e>\\d+)", c => Team(c, t => SaveEntry(c, t, int.Parse(c["e"]))));
            Add("GET", "/tenants/v1/(?<t>\\d+)/library/v1/(?<e>\\d+)", c => Team(c, t => Entry(c, t.Id)));
            Add("DELETE", "/tenants/v1/(?<t>\\d+)/library/v1/(?<e>\\d+)", c => Team(c, t => { s.Library.Remove(int.Parse(c["e"])); return Reply.Ok(); }));
            Add("POST|PUT", "/tenants/v1/(?<t>\\d+)/library/v1/(?<e>\\d+)/thumbnail", c => Team(c, t => EntryThumbnail(c, t)));
            // Files kept from uploads
            Add("GET", "/files/.+", c => s.Files.TryGetValue(c.Path, out var f) ? Reply.Bytes(f.data, f.type) : Reply.Error(404, "No such file"));
            // Plain defaults: configs, the viewer's embed template
            Add("GET", "/configs/v1", c => Reply.Json(new JsonObject { ["pricing"] = Pricing(), ["feature"] = Features(), ["fileformats"] = FileFormats() }));
            Add("GET", "/appversions/v1/supported", c => Supported(c));
            Add("POST", "/appversions/v1", c => { int id = s.NextId(); var v = c.Json; v["ID"] = id; s.AppVersions[id] = v; return Reply.Json(v.DeepClone()); });
            Add("DELETE", "/appversions/v1/(?<v>\\d+)", c => { s.AppVersions.Remove(int.Parse(c["v"])); return Reply.Ok(); });
            Add("GET", "/viewer/params-config.json", c => Reply.Json(EmbedTemplate()));
            // Invites, statistics, Segment, narration
            Add("POST", "/invites/v1/bulk/v1", c => User(c, a => Invite(c, a)));
            Add("POST", "/statistics/.+", c => Record(s.Statistics, new JsonObject { ["path"] = c.Path, ["query"] = QueryJson(c) }));
            Add("POST", "/v1/identify", c => Record(s.Identifies, c.Json));
            Add("POST", "/v1/track", c => Record(s.Tracks, c.Json));
            Add("POST", "/narration/v1", c => User(c, a => Narrate(c, a)));
        }

        void Add(string methods, string pattern, Func<Call, Reply> handler)
        {
            foreach (string method in methods.Split('|'))
                m_Table.Add((method, new Regex("^" + pattern + "$", RegexOptions.Compiled), handler));
        }

        public Reply Handle(Call call)
        {
            bool pathKnown = false;
            foreach (var (method, path, handler) in m_Table)
            {
                Match match = path.Match(call.Path);
                if (!match.Success) continue;
                pathKnown = true;
                if (method != call.Method) continue;
                call.Route = match;
                lock (s.Gate) return handler(call);
            }
            return pathKnown ? Reply.Error(405, "Method not allowed") : Reply.Error(404, "No such route");
        }

        // Access

        Reply SignIn(Call c)
        {
            JsonObject body = c.Json;
            if ((string)body["grant_type"] == "authorization_code")
                return s.Codes.Remove((string)body["code"] ?? "", out string signedIn)
                    ? Reply.Json(new JsonObject { ["access_token"] = s.SignIn(signedIn), ["token_type"] = "Bearer", ["expires_in"] = 86400 })
                    : Reply.Error(403, "The sign-in code is not valid.");
            string email = (string)body["username"] ?? (string)body["email"] ?? c.Q("username");
            string password = (string)body["password"] ?? c.Q("password");
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return Reply.Error(400, "An e-mail address is needed");
            if (string.IsNullOrEmpty(password)) return Reply.Error(403, "Wrong email or password.");
            string token = s.SignIn(email.Trim());
            return Reply.Json(new JsonObject { ["access_token"] = token, ["id_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 86400 });
        }

        // The identity provider's page, as if the user went through it with the e-mail the app prefilled (or one
        // added as `email`): a sign-up makes the account, and the redirect carries a one-time code for /oauth/token.
        Reply Authorize(Call c)
        {
            string email = (c.Q("login_hint") ?? c.Q("email"))?.Trim();
            string redirect = c.Q("redirect_uri");
            if (string.IsNullOrEmpty(redirect)) return Reply.Error(400, "A redirect_uri is needed");
            if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Reply.Error(400, "An e-mail address is needed");
            if (c.Q("screen_hint") == "signup" && s.Accounts.ContainsKey(email)) return Reply.Error(409, "The user already exists.");
            string code = Store.RandomId(16);
            s.Codes[code] = email;
            return Reply.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code);
        }

        Reply NewSession()
        {
            string id = Guid.NewGuid().ToString();
            s.Sessions.Add(id);
            return Reply.Json(new JsonObject { ["sessionId"] = id });
        }

        Reply User(Call c, Func<Account, Reply> then) =>
            c.Bearer != null && s.Tokens.TryGetValue(c.Bearer, out Account a) ? then(a) : Reply.Error(401, "Not signed in");

        Reply Team(Call c, Func<Team, Reply> then) => User(c, a =>
        {
            int id = int.Parse(c["t"]);
            if (!s.TeamsOf(a).Any(t => t.Id == id) && !(id == 1 && c.Method == "GET")) return Reply.Error(403, "Not a member of this team");
            return s.Teams.TryGetValue(id, out Team t) ? then(t) : Reply.Error(404, "No such team");
        });

        static bool Permitted(Jig j, Account a) =>
            j.Permissions.Any(p => string.Equals((string)p["AudName"], a.Email, StringComparison.OrdinalIgnoreCase));

        Reply Editable(Call c, Func<Account, Jig, Reply> then) => User(c, a =>
        {
            if (!s.Jigs.TryGetValue(c["id"], out Jig j)) return Reply.Error(404, "No such jig");
            if (j.OwnerId != a.Id && j.TeamId != a.TeamId && !Permitted(j, a)) return Reply.Error(401, "No permission for this jig");
            return then(a, j);
        });

        Reply Viewable(Call c, Func<Jig, Reply> then)
        {
            if (!s.Jigs.TryGetValue(c["id"], out Jig j)) return Reply.Error(404, "No such jig");
            Account a = c.Bearer != null && s.Tokens.TryGetValue(c.Bearer, out Account signedIn) ? signedIn : null;
            bool member = a != null && (j.OwnerId == a.Id || j.TeamId == a.TeamId || Permitted(j, a));
            if (j.Visibility == "private" && !member) return Reply.Error(401, "This jig is private");
            if (j.Visibility == "link-password" && !member &&
                !(c.Headers.TryGetValue("X-Jig-Resource-Token", out string t) && s.ResourceTokens.Contains(j.Id + ":" + t)))
                return Reply.Error(401, "This jig needs its password");
            return then(j);
        }

        // The app versions the server was sent: the one asked about (by application, platform and name), whether its
        // support has ended, and whether a newer one is out. A version it does not know is supported.
        Reply Supported(Call c)
        {
            var same = s.AppVersions.Values.Where(v => (string)v["Application"] == c.Q("application") && (string)v["Platform"] == c.Q("platform")).ToList();
            JsonObject asked = same.FirstOrDefault(v => (string)v["Name"] == c.Q("version"));
            bool ended = asked != null && DateTime.TryParse((string)asked["SupportEnd"], null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime end) && end.ToUniversalTime() < DateTime.UtcNow;
            bool newer = Version.TryParse(c.Q("version"), out Version mine) && same.Any(v => (bool?)v["Archived"] != true && Version.TryParse((string)v["Name"], out Version other) && other > mine);
            return Reply.Json(new JsonObject { ["UpdateRequired"] = ended, ["Version"] = asked?.DeepClone(), ["UpdateAvailable"] = newer });
        }

        // Jigs

        string Link(Jig j) => s.BaseUrl + "/j/" + j.Id;

        JsonObject Meta(Jig j)
        {
            var meta = (JsonObject)j.Meta.DeepClone();
            meta["Id"] = j.Id;
            meta["Version"] = j.Version;
            meta["ProjectVisibility"] = j.Visibility;
            meta["DeeplinkURL"] = Link(j);
            meta["OwnerTenantID"] = j.TeamId;
            meta["OwnerUserID"] = j.OwnerId.ToString();
            // Until a thumbnail is sent, the back end names its placeholder image (the app skips downloading it).
            if (meta["ThumbnailURL"] == null) meta["ThumbnailURL"] = s.BaseUrl + "/files/placeholder.png";
            if (meta["ProjectDescription"] == null) meta["ProjectDescription"] = "";
            meta["UserActivity"] = j.LockOwner != null && j.LockExpiry > DateTime.UtcNow
                ? new JsonObject { ["LockOwnerEmail"] = j.LockOwner.Email, ["LockExpiry"] = j.LockExpiry.ToString("o") }
                : new JsonObject();
            return meta;
        }

        // The jig's permissions as the back end lists them: its owner's full access, then each person it was shared with.
        IEnumerable<JsonNode> Access(Jig j)
        {
            if (s.Accounts.Values.FirstOrDefault(o => o.Id == j.OwnerId) is Account owner)
                yield return new JsonObject
                {
                    ["ID"] = owner.Id, ["AudID"] = owner.Id, ["AudName"] = owner.Email, ["Type"] = "user",
                    ["CRUD"] = new JsonObject { ["C"] = true, ["R"] = true, ["U"] = true, ["D"] = true },
                };
            foreach (JsonObject p in j.Permissions) yield return p.DeepClone();
        }

        // The metadata with the signed-in caller's own permission on the jig (RequestUserPermission), if it holds one.
        JsonObject WithCallersAccess(JsonObject meta, Jig j, Call c)
        {
            if (c.Bearer != null && s.Tokens.TryGetValue(c.Bearer, out Account a))
                meta["RequestUserPermission"] = Access(j).FirstOrDefault(p => string.Equals((string)p["AudName"], a.Email, StringComparison.OrdinalIgnoreCase));
            return meta;
        }

        JsonArray MetaList(IEnumerable<Jig> jigs) => new JsonArray(jigs.Select(j => (JsonNode)Meta(j)).ToArray());

        // The jig's data as it was sent, with its current metadata.
        string JigData(Jig j)
        {
            JsonObject data;
            try
            {
                data = JsonNode.Parse(j.Data) as JsonObject ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                data = new JsonObject();
            }
            data["JigMetaData"] = Meta(j);
            data["BrandingData"] = Branding(j, data);
            return data.ToJsonString();
        }

        // What the owner's team's plan lets the jig's viewers see: its step limit (a banner when the jig has more steps)
        // and whether the team is over its jig limit.
        JsonObject Branding(Jig j, JsonObject data)
        {
            Team t = s.Teams[j.TeamId];
            int steps = (data["JigStageData"]?["Stages"] as JsonArray)?.Count ?? 0;
            return new JsonObject
            {
                ["ShouldShowPreviewBanner"] = t.StepMax > 0 && steps > t.StepMax,
                ["Subscription"] = new JsonObject { ["ViewJigStepMax"] = t.StepMax },
                ["OverLimitWarning"] = OverLimit(t),
            };
        }

        JsonObject OverLimit(Team t) => new JsonObject
        {
            ["IsOverJigLimit"] = t.MaxJigs > 0 && s.Jigs.Values.Count(j => j.TeamId == t.Id) > t.MaxJigs,
            ["MaxJigs"] = t.MaxJigs,
        };

        static Reply Count(int n) => Reply.Json(new JsonObject { ["Data"] = new JsonObject { ["Count"] = n } });

        // New jig (POST without an id), save-as (POST with the original's id) or save (PUT).
        Reply SaveJig(Call c, Account a, Jig existing)
        {
            JsonObject body = c.Json;
            Jig j = existing;
            if (j == null)
            {
                j = new Jig { Id = NewJigId(), OwnerId = a.Id, TeamId = a.TeamId };
                s.Jigs[j.Id] = j;
                j.Meta["DateCreated"] = Store.Now();
                if (body["JigMetaData"] is JsonObject sentMeta && (string)sentMeta["ProjectVisibility"] is string v && v.Length > 0) j.Visibility = v;
            }
            else if (body["JigMetaData"]?["Version"] is JsonValue sent && sent.TryGetValue(out int version) && version != j.Version)
                return Reply.Json(Meta(j), 422);   // saved from an older version: a conflict
            else j.Version++;
            if (body["JigMetaData"] is JsonObject meta) MergeMeta(j, meta);
            j.Meta["DateUpdated"] = Store.Now();
            j.Data = c.Text;
            return Reply.Json(new JsonObject
            {
                ["id"] = j.Id,
                ["version"] = j.Version.ToString(),
                ["deeplinkURL"] = Link(j),
                ["JigMetadata"] = new JsonObject { ["Version"] = j.Version, ["DateUpdated"] = (string)j.Meta["DateUpdated"] },
            });
        }

        string NewJigId()
        {
            string id;
            do id = Store.RandomId(8); while (s.Jigs.ContainsKey(id));
            return id;
        }

        // Metadata the client sends is kept, but not the fields the server owns.
        static void MergeMeta(Jig j, JsonObject sent)
        {
            foreach (var (key, value) in sent)
            {
                if (key is "Id" or "Version" or "ProjectVisibility" or "DeeplinkURL" or "OwnerTenantID" or "OwnerUserID" or "UserActivity" or "DateCreated" or "OriginalId") continue;
                j.Meta[key] = value?.DeepClone();
            }
        }

        Reply SaveMeta(Call c, Jig j)
        {
            MergeMeta(j, c.Json);
            j.Version++;
            j.Meta["DateUpdated"] = Store.Now();
            return Reply.Json(Meta(j));
        }

        // A jig keeps its password while it is not password-protected: the answer names it (the app offers to keep or renew it).
        Reply SetVisibility(Call c, Jig j)
        {
            if (int.TryParse(c.Q("version"), out int version) && version != j.Version) return Reply.Json(Meta(j), 422);
            j.Visibility = c["v"];
            if (j.Visibility == "link-password" && (j.Password == null || c.Q("regenPassword") == "true")) j.Password = Store.RandomId(10);
            j.Version++;
            j.Meta["DateUpdated"] = Store.Now();
            return Reply.Json(new JsonObject { ["Password"] = j.Password ?? "", ["JigMetaData"] = Meta(j) });
        }

        Reply UpdatePermission(Call c, Jig j)
        {
            int id = int.Parse(c["p"]);
            int index = j.Permissions.FindIndex(p => (int?)p["ID"] == id);
            if (index < 0) return Reply.Error(404, "No such permission");
            JsonObject sent = c.Json;
            sent["ID"] = id;
            j.Permissions[index] = sent;
            return Reply.Json(sent.DeepClone());
        }

        // ?action=copy|lock|release-lock|refresh-lock-expiry|notify-awaiting-lock
        Reply JigAction(Call c) => c.Q("action") == "copy" ? Copy(c) : Editable(c, (a, j) =>
        {
            bool lockedByOther = j.LockOwner != null && j.LockOwner != a && j.LockExpiry > DateTime.UtcNow;
            switch (c.Q("action"))
            {
                case "lock":
                    if (lockedByOther) return Reply.Json(Meta(j), 423);
                    j.LockOwner = a;
                    j.LockExpiry = DateTime.UtcNow + LockTime;
                    return Reply.Json(Meta(j));
                case "refresh-lock-expiry":
                    if (j.LockOwner != a) return Reply.Json(Meta(j), 400);
                    j.LockExpiry = DateTime.UtcNow + LockTime;
                    return Reply.Json(Meta(j));
                case "release-lock":
                    if (j.LockOwner == a) j.LockOwner = null;
                    return Reply.Json(Meta(j));
                case "notify-awaiting-lock":
                    if (!lockedByOther) return Reply.Json(Meta(j), 400);
                    s.Notifications.Add(new JsonObject { ["jig"] = j.Id, ["to"] = j.LockOwner.Email, ["from"] = a.Email, ["medium"] = c.Q("medium") });
                    return Reply.Ok();
                default:
                    return Reply.Error(400, "Unknown action");
            }
        });

        // A copy for whom the jig's CopyableByPermission allows (its owner, its owner's team, or anyone who may view it;
        // the app sends the choice by name or by number).
        Reply Copy(Call c) => User(c, a => Viewable(c, j =>
        {
            string copyable = j.Meta["CopyableByPermission"]?.ToString() ?? "owner_tenant";
            bool allowed = j.OwnerId == a.Id || (s.TeamsOf(a).Any(t => t.Id == j.TeamId) && copyable is not ("owner_user" or "0")) || copyable is "anyone" or "2";
            if (!allowed) return Reply.Error(401, "No permission to copy this jig");
            var copy = new Jig { Id = NewJigId(), OwnerId = a.Id, TeamId = a.TeamId, Data = j.Data, Visibility = j.Visibility == "public" ? "link" : j.Visibility };
            MergeMeta(copy, j.Meta);
            if (!string.IsNullOrEmpty(c.Q("name"))) copy.Meta["ProjectName"] = c.Q("name");
            copy.Meta["DateCreated"] = Store.Now();
            copy.Meta["DateUpdated"] = Store.Now();
            copy.Meta["OriginalId"] = j.Id;
            s.Jigs[copy.Id] = copy;
            return Reply.Json(Meta(copy), 201);
        }));

        Reply Thumbnail(Call c, Jig j)
        {
            var (_, data) = c.FirstPart();
            string url = s.BaseUrl + s.KeepFile(j.TeamId, "jigs/" + j.Id, "thumbnail-" + j.Version + ".png", data);
            j.Meta["ThumbnailURL"] = url;
            j.Meta["HasThumbnail"] = true;
            j.Meta["DateUpdated"] = Store.Now();
            return Reply.Json(new JsonObject { ["ThumbnailUrl"] = url, ["JigMetaData"] = Meta(j) });
        }

        // Pipeline: the item is done at once, and its one file is the file that was sent (a .obj model for the glb
        // intent converted to .glb, as the pipeline's output is).
        Reply Enqueue(Call c, int team, string folder, JsonObject extra = null, string outputExtension = null)
        {
            var (fileName, data) = c.FirstPart();
            if (folder.StartsWith("models-") && c.Q("intent") == "jig-model-glb" && string.Equals(System.IO.Path.GetExtension(fileName), ".obj", StringComparison.OrdinalIgnoreCase))
                (fileName, data) = (System.IO.Path.ChangeExtension(fileName, ".glb"), ObjToGlb.Convert(data));
            string queueId = Guid.NewGuid().ToString("N");
            string path = s.KeepFile(team, folder + "/" + queueId, fileName ?? "upload", data);
            string extension = System.IO.Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();
            s.Queue[queueId] = new JsonObject
            {
                ["status"] = "done",
                ["dateCreated"] = Store.Now(),
                ["errorMessage"] = "",
                ["originalFileSizeInBytes"] = data.Length,
                ["files"] = new JsonArray(new JsonObject { ["fileExtension"] = outputExtension ?? extension, ["fileUrl"] = path, ["md5"] = Md5(data) }),
            };
            if (folder.StartsWith("models-") && MemeMeta.FromGlb(data) is byte[] meta)   // the model pipeline's metadata beside its output
                s.Queue[queueId]["files"].AsArray().Add(new JsonObject { ["fileExtension"] = "mememeta", ["fileUrl"] = s.KeepFile(team, folder + "/" + queueId, "model.mememeta", meta), ["md5"] = Md5(meta) });
            var reply = new JsonObject { ["status"] = "success", ["queueId"] = queueId };
            if (extra != null)
                foreach (var (key, value) in extra) reply[key] = value?.DeepClone();
            return Reply.Json(reply);
        }

        // The sound pipeline's output is its Ogg file (here holding the bytes as sent: the stand-in does not transcode).
        Reply UploadAsset(Call c, Jig j) => Enqueue(c, j.TeamId, c["type"] + "s-" + j.Id, new JsonObject
        {
            ["assetFileID"] = Guid.NewGuid().ToString("N"),
            ["languageTag"] = c.Q("languageTag") ?? "",
        }, c["type"] == "sound" ? "ogg" : null);

        static string Md5(byte[] data) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)).ToLowerInvariant();

        static byte[] QrPng(string text)
        {
            using var generator = new QRCodeGenerator();
            using QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(10);
        }

        // The body names the jig and the password; any string equal to a jig's id is the jig.
        Reply PasswordToken(Call c)
        {
            JsonObject body = c.Json;
            var values = body.Select(p => p.Value).OfType<JsonValue>().Select(v => v.TryGetValue(out string str) ? str : null).Where(v => v != null).ToList();
            Jig j = values.Select(v => s.Jigs.TryGetValue(v, out Jig found) ? found : null).FirstOrDefault(found => found != null);
            string password = body.Where(p => p.Key.Contains("password", StringComparison.OrdinalIgnoreCase)).Select(p => (string)p.Value).FirstOrDefault();
            if (j == null || j.Visibility != "link-password" || password != j.Password) return Reply.Error(401, "Wrong password");
            string token = Store.RandomId(24);
            s.ResourceTokens.Add(j.Id + ":" + token);
            return Reply.Json(new JsonObject { ["status"] = "success", ["token"] = token, ["jigId"] = j.Id });
        }

        Reply DecodeLink(Call c)
        {
            Match m = Regex.Match(c.Q("url") ?? "", "/j/(\\w+)");
            if (!m.Success || !s.Jigs.TryGetValue(m.Groups[1].Value, out Jig j)) return Reply.Error(404, "Not a jig link");
            return Reply.Json(new JsonObject { ["url"] = Link(j), ["jigId"] = j.Id, ["jigName"] = (string)j.Meta["ProjectName"] ?? "", ["visibility"] = j.Visibility });
        }

        Reply CreateLink(Call c)
        {
            string id = (string)c.Json["jigId"];
            if (id == null || !s.Jigs.TryGetValue(id, out Jig j)) return Reply.Error(404, "No such jig");
            return Reply.Json(new JsonObject { ["url"] = Link(j) });
        }

        // The step's text read out (Narration.cs), kept as a file of the caller's team.
        Reply Narrate(Call c, Account a)
        {
            string text = (string)c.Json["text"];
            string path = s.KeepFile(a.TeamId, "narration/" + Guid.NewGuid().ToString("N"), "narration.mp3", Narration.SilentMp3(text));
            return Reply.Json(new JsonObject { ["Url"] = s.BaseUrl + path, ["text"] = text });
        }

        // Sign-up makes the account (and its team of one); signing in is a separate step.
        Reply SignUp(Call c)
        {
            JsonObject body = c.Json;
            string email = ((string)body["email"])?.Trim();
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return Reply.Error(400, "The email you entered is invalid.");
            if (string.IsNullOrEmpty((string)body["password"])) return Reply.Error(400, "A password is needed.");
            if (s.Accounts.ContainsKey(email)) return Reply.Error(409, "The user already exists.");
            s.CreateAccount(email);
            return Reply.Json(new JsonObject { ["email"] = email });
        }

        // An invited member gets the creator role; one already in the team is an error.
        Reply AddUser(Call c, Team t)
        {
            string email = (string)c.Json["email"];
            if (string.IsNullOrWhiteSpace(email)) return Reply.Error(400, "An e-mail address is needed");
            if (t.Users.Any(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase)))
                return Reply.Error(409, email + " is already a user in the tenant");
            var user = Store.Member(s.NextId(), email);
            t.Users.Add(user);
            return Reply.Json(user.DeepClone());
        }

        Reply Invite(Call c, Account a)
        {
            JsonObject body = c.Json;
            s.Invites.Add((JsonObject)body.DeepClone());
            var strings = new List<string>();
            Collect(body, strings);
            var jigs = strings.Select(v => s.Jigs.TryGetValue(v, out Jig found) ? found : null).Where(found => found != null && (found.OwnerId == a.Id || found.TeamId == a.TeamId)).Distinct().ToList();
            foreach (Jig j in jigs)
                foreach (string email in strings.Where(v => v.Contains('@')).Distinct())
                    if (!j.Permissions.Any(p => (string)p["AudName"] == email))
                        j.Permissions.Add(new JsonObject
                        {
                            ["ID"] = s.NextId(), ["AudID"] = s.Accounts.TryGetValue(email, out Account invited) ? invited.Id : 0, ["AudName"] = email,
                            ["Type"] = s.Teams[j.TeamId].Users.Any(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase)) ? "user" : "guest",
                            ["CRUD"] = new JsonObject { ["C"] = false, ["R"] = true, ["U"] = false, ["D"] = false },
                        });
            return Reply.Ok();
        }

        static void Collect(JsonNode node, List<string> strings)
        {
            switch (node)
            {
                case JsonObject o: foreach (var (_, v) in o) Collect(v, strings); break;
                case JsonArray arr: foreach (JsonNode v in arr) Collect(v, strings); break;
                case JsonValue v when v.TryGetValue(out string str): strings.Add(str); break;
            }
        }

        // Library

        JsonArray Entries(int team, Call c)
        {
            IEnumerable<JsonObject> entries = s.Library.Values.Where(e => (int?)e["TenantId"] == team);
            string visibility = c.Q("visibility[eq]") ?? c.Q("visibility");
            if (!string.IsNullOrEmpty(visibility)) entries = entries.Where(e => string.Equals((string)e["Visibility"], visibility, StringComparison.OrdinalIgnoreCase));
            string like = c.Q("display_name[like]");
            if (!string.IsNullOrEmpty(like))
            {
                string word = like.Trim('*');
                entries = entries.Where(e => ((string)e["DisplayName"] ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));
            }
            string categories = c.Q("categories[intersects]");
            if (!string.IsNullOrEmpty(categories))
            {
                var wanted = categories.Split(',').ToHashSet();
                entries = entries.Where(e => e["Categories"] is JsonArray have && have.Any(x => wanted.Contains(x?.ToString())));
            }
            if (c.Q("sort") == "date_updated,desc") entries = entries.OrderByDescending(e => (string)e["DateUpdated"]);
            if (int.TryParse(c.Q("limit"), out int limit)) entries = entries.Take(limit);
            return new JsonArray(entries.Select(e => (JsonNode)e.DeepClone()).ToArray());
        }

        // The pricing config: one set of the three tiers the plan comparison shows (free, team, organization), as its admin publishes them.
        static JsonObject Pricing() => new JsonObject { ["sets"] = new JsonArray(new JsonObject
        {
            ["name"] = "2024", ["dateOfferedFrom"] = "2024-01-01",
            ["tiers"] = new JsonArray(Tier("free", "Free", 1, 50, 500, 3, 10), Tier("team", "Team", 5, 200, 10240, 100, 50), Tier("organization", "Organization", 25, 1024, 102400, 1000, 200)),
        }) };

        static JsonObject Tier(string name, string displayName, int seats, int modelMB, int storageMB, int maxJigs, int steps) => new JsonObject
        {
            ["name"] = name, ["displayName"] = displayName, ["seatsIncluded"] = seats, ["modelUploadMaxSizeMB"] = modelMB,
            ["teamStorageLimitMB"] = storageMB, ["maxJigs"] = maxJigs, ["viewJigStepMax"] = steps,
        };

        // The feature config: the one rule the app reads, the workshop's stale-jig protection (Jig/StaleProtection) from version 1.0.0 on.
        static JsonObject Features() => new JsonObject { ["categories"] = new JsonArray(new JsonObject
        {
            ["name"] = "Jig", ["enabled"] = true, ["features"] = new JsonArray(new JsonObject
            {
                ["name"] = "StaleProtection", ["enabled"] = true,
                ["clients"] = new JsonArray(new JsonObject { ["name"] = "workshop", ["versionRange"] = new JsonObject { ["min"] = "1.0.0", ["max"] = "" } }),
            }),
        }) };

        // The file-format config: the one upload type the app reads from it, sounds, up to 20 MB (the app's own FileImportSettings.SoundMaxSize).
        static JsonObject FileFormats() => new JsonObject { ["fileTypes"] = new JsonArray(new JsonObject
        {
            ["name"] = "Sounds", ["uploadType"] = "Sounds", ["enabled"] = true, ["extensions"] = new JsonArray(".mp3", ".wav", ".m4a", ".ogg"),
            ["constraints"] = new JsonObject { ["sizes"] = new JsonArray(new JsonObject { ["type"] = "max", ["sizeMaxBytes"] = 20 * 1024 * 1024 }) },
        }) };

        // Nothing sends categories: a library has those the back end is given (Host.AddLibraryCategory), in that order.
        JsonObject Categories(int team)
        {
            List<JsonObject> categories = s.LibraryCategories.TryGetValue(team, out List<JsonObject> have) ? have : new List<JsonObject>();
            return new JsonObject
            {
                ["Categories"] = new JsonArray(categories.Select(x => (JsonNode)x.DeepClone()).ToArray()),
                ["CategoryOrder"] = new JsonArray(categories.Select(x => (JsonNode)(int)x["CategoryId"]).ToArray()),
            };
        }

        Reply Entry(Call c, int team) =>
            s.Library.TryGetValue(int.Parse(c["e"]), out JsonObject e) && (int?)e["TenantId"] == team ? Reply.Json(e.DeepClone()) : Reply.Error(404, "No such library entry");

        Reply SaveEntry(Call c, Team t, int id)
        {
            s.SaveLibraryEntry(t.Id, id, c.Json);
            return Reply.Json(new JsonObject { ["id"] = id });
        }

        Reply EntryThumbnail(Call c, Team t)
        {
            int id = int.Parse(c["e"]);
            if (!s.Library.TryGetValue(id, out JsonObject entry)) return Reply.Error(404, "No such library entry");
            var (fileName, data) = c.FirstPart();
            string url = s.BaseUrl + s.KeepFile(t.Id, "library/" + id, fileName ?? "thumbnail.png", data);
            entry["ThumbnailURL"] = url;
            return Reply.Json(new JsonObject { ["thumbnailURL"] = url });
        }

        // The web viewer's embed parameters.
        JsonObject EmbedTemplate()
        {
            static JsonObject Param(string name, string displayName, string type, string value, int min = 0, int max = 0, JsonObject dependsOn = null) => new JsonObject
            {
                ["name"] = name, ["displayName"] = displayName, ["valueType"] = type, ["defaultValue"] = value,
                ["minValue"] = min, ["maxValue"] = max, ["dependsOnParam"] = dependsOn,
            };
            return new JsonObject
            {
                ["viewerUrl"] = s.BaseUrl + "/viewer",
                ["width"] = 640,
                ["height"] = 480,
                ["queryParamDocs"] = new JsonObject
                {
                    ["en-US"] = new JsonArray(
                        Param("jig", "Jig", "string", ""),
                        Param("autoplay", "Autoplay", "toggle", "0"),
                        Param("autoplayDelay", "Seconds per step", "number", "3", 1, 60, new JsonObject { ["name"] = "autoplay", ["value"] = 1 }),
                        Param("step", "Start at step", "number", "1", 1, 0),
                        Param("hideUI", "Hide controls", "toggle", "0")),
                },
            };
        }

        // Teams, records

        JsonObject TeamJson(Team t) => new JsonObject
        {
            ["ID"] = t.Id,
            ["Name"] = t.Name,
            ["Subscription"] = new JsonObject
            {
                ["Tier"] = t.Paid ? "ORG" : "FREE",
                ["TierTypeDisplayName"] = t.Paid ? "Pro" : "Free",
                ["BillingStatus"] = t.Paid ? "active" : "unpaid",
                ["TotalSeats"] = t.Seats,
                ["MaxJigs"] = t.MaxJigs,
                ["TeamStorageLimitMB"] = t.StorageMB,
                ["ViewJigStepMax"] = t.StepMax,
                ["AllowWorkshopPropertyPanel"] = t.Paid,
                ["AllowPrivateJigs"] = t.Paid,
                ["AllowPasswordJigs"] = t.Paid,
                ["AllowMovoJigs"] = t.Paid,
                ["AllowJigActions"] = new JsonObject
                {
                    ["IsGoToStepAllowed"] = t.Actions?[0] ?? true, ["IsGoToUrlAllowed"] = t.Actions?[1] ?? true, ["IsGoToJigAllowed"] = t.Actions?[2] ?? true,
                },
            },
            ["OverLimitWarning"] = OverLimit(t),
        };

        static JsonObject QueryJson(Call c)
        {
            var o = new JsonObject();
            foreach (var (key, value) in c.Query) o[key] = value;
            return o;
        }

        static Reply Record(List<JsonObject> list, JsonObject entry)
        {
            entry["receivedAt"] = Store.Now();
            list.Add(entry);
            return Reply.Json(new JsonObject { ["success"] = true });
        }
    }
}
