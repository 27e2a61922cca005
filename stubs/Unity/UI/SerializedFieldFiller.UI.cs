// The uGUI part of the filling of serialized fields: a field of an abstract UI type holds what a scene would put there.
using System;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static partial class SerializedFieldFiller
    {
        static partial void ConcreteComponent(Type type, ref Type concrete)
        {
            if (type == typeof(Graphic) || type == typeof(MaskableGraphic)) concrete = typeof(Image);
            else if (type == typeof(TMP_Text)) concrete = typeof(TextMeshProUGUI);
        }
    }
}
