using System;

namespace QuanoRen.Actions
{
    [Serializable]
    public class JigActionParameterString : JigActionParameter
    {
        public string Value;

        public JigActionParameterString(string value)
        {
            Value = value;
        }

        public override string ValueAsString => Value;
    }
}
