using System.Runtime.Serialization;

namespace QuanoRen.Core.ServerResponse.EmbedTemplate
{
    // One query parameter of the embed: a "toggle" (0/1) or a "number", its default, its range, the parameter it
    // depends on, and the value the user chose in the sharing panel.
    [DataContract]
    public class EmbedJigResponse
    {
        [DataContract]
        public class Dependency
        {
            [DataMember] public string name;
            [DataMember] public int value;
        }

        [DataContract]
        public class Tooltip
        {
            [DataMember] public string text;
            // Shown only while the parameter has this value; empty: while it is set at all.
            [DataMember] public string showForValue;

            public bool IsVisibleFor(string value) =>
                string.IsNullOrEmpty(showForValue) ? !string.IsNullOrEmpty(value) : value == showForValue;
        }

        [DataMember] public string name;
        [DataMember] public string displayName;
        [DataMember] public string valueType;
        [DataMember] public string defaultValue;
        [DataMember] public int minValue;
        [DataMember] public int maxValue;
        [DataMember] public Dependency dependsOnParam;
        [DataMember] public Tooltip tooltip;

        string _currentValue;

        public bool IsSwitchedOn;

        public string CurrentValue
        {
            get => _currentValue ?? defaultValue;
            set => _currentValue = value;
        }

        // What goes into the embed's address: the chosen value while switched on (the jig's id always), else nothing.
        public string EmbedValue => IsSwitchedOn || name == "jig" ? CurrentValue : null;
    }
}
