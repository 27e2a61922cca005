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

    // Who signed the user in.
    [Serializable]
    public class IdentityProvider
    {
        public IdentityProviderType Type;
        public string Name;
    }
}
