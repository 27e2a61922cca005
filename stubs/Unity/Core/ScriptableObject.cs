// Stand-in for Unity's ScriptableObject: a data asset whose serialized fields are filled as loading would fill them.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = type.Name;
            SerializedFieldFiller.FillAsset(so);
            PlayerLoop.InvokeAssetMessage(so, "Awake");
            PlayerLoop.InvokeAssetMessage(so, "OnEnable");
            return so;
        }
    }
}
