// Replacement for Best.HTTP's credentials and authenticators: Basic credentials become the request's
// Authorization header when it is sent.
using System;
using System.Text;

namespace Best.HTTP.Request.Authentication
{
    public enum AuthenticationTypes { Unknown, Basic }

    public class Credentials
    {
        public Credentials(string userName, string password) : this(AuthenticationTypes.Unknown, userName, password) { }

        public Credentials(AuthenticationTypes type, string userName, string password)
        {
            Type = type;
            UserName = userName;
            Password = password;
        }

        public AuthenticationTypes Type { get; }
        public string UserName { get; }
        public string Password { get; }
    }
}

namespace Best.HTTP.Request.Authenticators
{
    using Best.HTTP.Request.Authentication;

    public interface IAuthenticator
    {
        void SetupRequest(HTTPRequest request);
    }

    public class CredentialAuthenticator : IAuthenticator
    {
        public CredentialAuthenticator(Credentials credentials)
        {
            Credentials = credentials;
        }

        public Credentials Credentials { get; }

        // Basic credentials (and Unknown ones, which a server would challenge for Basic) are sent up front.
        public void SetupRequest(HTTPRequest request)
        {
            if (Credentials == null) return;
            string pair = (Credentials.UserName ?? "") + ":" + (Credentials.Password ?? "");
            request.SetHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
        }
    }
}
