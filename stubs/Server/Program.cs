// The back end's plain stand-in (the game's server is not rebuilt): a small HTTP server on 127.0.0.1, port from
// the first argument (default 5080), answering only the routes the app's client builds, and keeping in memory
// what it is sent: accounts and their profiles, jigs with their data, metadata, visibility, permissions, invites
// and edit lock, uploaded files (thumbnails, steps' assets, models) and pipeline queue items, library entries,
// statistics and Segment's identify and track calls. Sign-in takes any e-mail with a non-empty password and
// answers a free-tier team of one; billing and subscription always answer unpaid. Little is processed: a
// pipeline item is done at once and its files are the file that was sent (a model's .obj
// converted to .glb). Routes.cs lists the routes. Host's
// test-only calls (no route reaches them) make a team paid, name it, set its plan's step and storage limits and seats and put a model or a category in a team's library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using QuanoRen.Server;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 5080;
string baseUrl = Host.Start(port);
Console.WriteLine($"QuanoRen back-end stand-in listening on {baseUrl} (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);

namespace QuanoRen.Server
{
    // Listens on 127.0.0.1 and answers each call on a worker; tests start it in their own process.
    public static class Host
    {
        static Store s_Store;

        // Test-only calls on the last started store (no route reaches them; a client cannot call them). A team made
        // paid (pro, billing active) shows so in its members' next sign-in token and in its subscription; an e-mail not
        // yet signed in gets its account and team of one first, as its first sign-in would make them.
        public static int SetTeamPaid(string email)
        {
            lock (s_Store.Gate)
            {
                Team team = TeamOf(email);
                team.Paid = true;
                return team.Id;
            }
        }

        // The name of the account's team, as its members' next sign-in token says (QuanoRenStaff: the app's staff team).
        public static void SetTeamName(string email, string name)
        {
            lock (s_Store.Gate) TeamOf(email).Name = name;
        }

        // The jig limit of the account's team's plan, as its subscription then says.
        public static void SetTeamJigLimit(string email, int maxJigs)
        {
            lock (s_Store.Gate) TeamOf(email).MaxJigs = maxJigs;
        }

        // The seats of the account's team's plan (TotalSeats in its subscription).
        public static void SetTeamSeats(string email, int seats)
        {
            lock (s_Store.Gate) TeamOf(email).Seats = seats;
        }

        // The storage a team's plan holds (TeamStorageLimitMB in its subscription; 0: no limit), against what its files use.
        public static int SetTeamStorageLimit(string email, int megabytes)
        {
            lock (s_Store.Gate)
            {
                Team team = TeamOf(email);
                team.StorageMB = megabytes;
                return team.Id;
            }
        }

        // The steps a team's plan lets a jig show (ViewJigStepMax in its subscription; 0: no limit).
        public static void SetTeamStepMax(string email, int steps)
        {
            lock (s_Store.Gate) TeamOf(email).StepMax = steps;
        }

        // The action kinds a team's plan lets its jigs' elements run (AllowJigActions in its subscription).
        public static void SetTeamJigActions(string email, bool goToStep, bool goToUrl, bool goToJig)
        {
            lock (s_Store.Gate) TeamOf(email).Actions = new[] { goToStep, goToUrl, goToJig };
        }

        // The account's team (under the store's gate), the account and its team of one made first for an e-mail not yet signed in.
        static Team TeamOf(string email) =>
            s_Store.Teams[(s_Store.Accounts.TryGetValue(email, out Account known) ? known : s_Store.CreateAccount(email)).TeamId];

        // A model in a team's library (team 1's is the public one), kept as an upload is and saved as an entry is.
        public static int AddLibraryModel(int team, string displayName, string visibility, string fileName, byte[] model, byte[] thumbnail, params int[] categories)
        {
            lock (s_Store.Gate)
            {
                int id = s_Store.NextId();
                string url = s_Store.KeepFile(team, "library-models/" + id, fileName, model);
                s_Store.SaveLibraryEntry(team, id, new JsonObject
                {
                    ["DisplayName"] = displayName, ["Visibility"] = visibility, ["Author"] = "QuanoRen",
                    ["Categories"] = new JsonArray(categories.Select(c => (JsonNode)c).ToArray()),
                    ["Item"] = new JsonObject { ["FileName"] = fileName, ["ItemUrl"] = url, ["ItemType"] = "QuanoRen.Library.LibraryModel", ["OriginalFileSizeInBytes"] = model.Length },
                });
                if (thumbnail != null) s_Store.Library[id]["ThumbnailURL"] = s_Store.BaseUrl + s_Store.KeepFile(team, "library/" + id, $"model-{id}.png", thumbnail);
                return id;
            }
        }

        // A category of a team's library (team 1's is the public one), active, listed after those given before it.
        public static int AddLibraryCategory(int team, string displayName)
        {
            lock (s_Store.Gate)
            {
                int id = s_Store.NextId();
                if (!s_Store.LibraryCategories.TryGetValue(team, out var categories)) s_Store.LibraryCategories[team] = categories = new List<JsonObject>();
                categories.Add(new JsonObject { ["CategoryId"] = id, ["DisplayName"] = displayName, ["CategoryOrder"] = categories.Count, ["StateName"] = "Active" });
                return id;
            }
        }

        public static string Start(int port)
        {
            string baseUrl = $"http://127.0.0.1:{port}";
            s_Store = new Store(baseUrl);
            var routes = new Routes(s_Store);
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (HttpListenerException)
                    {
                        break;
                    }
                    _ = Task.Run(() => Answer(routes, context));
                }
            });
            return baseUrl;
        }

        static void Answer(Routes routes, HttpListenerContext context)
        {
            Reply reply;
            try
            {
                reply = routes.Handle(new Call(context.Request));
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, e.Message);
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> {reply.Status}");
            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                if (reply.Location != null) context.Response.RedirectLocation = reply.Location;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (HttpListenerException)
            {
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
