using System;

namespace QuanoRen.Actions
{
    // One argument of an action, as its text.
    [Serializable]
    public abstract class JigActionParameter
    {
        public abstract string ValueAsString { get; }
    }
}
