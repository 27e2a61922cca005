using System;
using Newtonsoft.Json.Linq;
using static QuanoRen.Core.Sharing.LinkManager;

namespace QuanoRen.Core.Sharing
{
    // A jig that a link asked to open, waiting until the app can open it.
    public class PendingJigLoad
    {
        public string JigId;
        public string Visibility;
        public string RoomName;
        public SharingOrigin Origin;
        public Mode Mode;
        public Environments DesiredEnvironment = ServerIOCore.CurrentEnvironment;

        public PendingJigLoad(string jigId, string visibility, string roomName, SharingOrigin origin, Mode mode)
        {
            JigId = jigId;
            Visibility = visibility;
            RoomName = roomName;
            Origin = origin;
            Mode = mode;
        }

        public bool Exists()
        {
            return !string.IsNullOrEmpty(JigId) && Mode != Mode.invalid;
        }

        public void Clear()
        {
            JigId = "";
            Visibility = "unlisted";
            RoomName = "";
            Origin = SharingOrigin.None;
            Mode = Mode.invalid;
        }

        // Reads a link's launch data ({"jig", "visibility", "mode", "origin", "roomName"}); answers the error, or null.
        public static string CreateFromJson(string json, out PendingJigLoad pendingJigLoad)
        {
            pendingJigLoad = new PendingJigLoad("", "unlisted", "", SharingOrigin.None, Mode.invalid);
            JObject launch;
            try
            {
                launch = JObject.Parse(json);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            pendingJigLoad.JigId = (string)launch["jig"] ?? "";
            if (pendingJigLoad.JigId.Length == 0)
            {
                return "No jig in the link's data";
            }

            pendingJigLoad.Visibility = (string)launch["visibility"] ?? "unlisted";
            pendingJigLoad.RoomName = (string)launch["roomName"] ?? "";
            pendingJigLoad.Mode = Enum.TryParse((string)launch["mode"], out Mode mode) ? mode : Mode.view;
            pendingJigLoad.Origin = Enum.TryParse((string)launch["origin"], out SharingOrigin origin) ? origin : SharingOrigin.Link;
            return null;
        }
    }
}
