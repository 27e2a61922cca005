using System;

namespace QuanoRen.Actions
{
    [Serializable]
    public class JigActionParameterInt : JigActionParameter
    {
        public int Value;

        public JigActionParameterInt(int value)
        {
            Value = value;
        }

        public override string ValueAsString => Value.ToString();
    }
}
