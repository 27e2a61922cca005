using System;
using System.Collections.Generic;

namespace QuanoRen.Core.Invites
{
    // Invites several people at once: one request a person, each naming the role and what they may do to which jigs.
    [Serializable]
    public class CreateBulkRequest
    {
        [Serializable]
        public class Request
        {
            public string email;
            public int inviterUserID;
            public int tenantID;
            public string roleName;
            public List<Resource> resources = new List<Resource>();
            public string appName;
        }

        public List<Request> requests = new List<Request>();

        public void AddRequest(string email, int inviterUserId, int tenantId, string roleName, List<Resource> resources, string appName)
        {
            requests.Add(new Request
            {
                email = email,
                inviterUserID = inviterUserId,
                tenantID = tenantId,
                roleName = roleName,
                resources = resources ?? new List<Resource>(),
                appName = appName,
            });
        }
    }

    // A thing an invite opens (resourceType 0: a jig, by its id) and the actions allowed on it.
    [Serializable]
    public class Resource
    {
        public string resourceHashID;
        public int resourceType;
        public List<string> permActions = new List<string>();
    }
}
