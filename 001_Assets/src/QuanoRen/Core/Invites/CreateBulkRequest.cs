using System;

namespace QuanoRen.Core.Invites
{
    // Invites several people to a jig at once.
    [Serializable]
    public class CreateBulkRequest
    {
        public string[] emails = new string[0];
        public string permission = "view";
        public string resourceId;
        public string message;
    }
}
