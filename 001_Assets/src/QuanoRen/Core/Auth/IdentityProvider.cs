using System;

namespace QuanoRen.Core.Auth
{
    public enum IdentityProviderType
    {
        Unknown,
        QuanoRenDB,
        Google,
        Microsoft,
        Apple
    }

    // Who signed the user in, read from the token's subject ("provider|id").
    [Serializable]
    public class IdentityProvider
    {
        public IdentityProviderType Type;
        public string Name;
        public string UserSubject;

        public IdentityProvider()
        {
        }

        public IdentityProvider(string subject)
        {
            UserSubject = subject ?? string.Empty;
            int bar = UserSubject.IndexOf('|');
            Name = bar > 0 ? UserSubject.Substring(0, bar) : string.Empty;
            Type = Name switch
            {
                "auth0" => IdentityProviderType.QuanoRenDB,
                "google-oauth2" => IdentityProviderType.Google,
                "windowslive" or "waad" => IdentityProviderType.Microsoft,
                "apple" => IdentityProviderType.Apple,
                _ => IdentityProviderType.Unknown,
            };
        }
    }
}
