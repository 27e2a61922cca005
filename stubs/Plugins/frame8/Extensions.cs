// frame8 (OSA's utilities) replacement: looking a component up by a path below a transform.
using UnityEngine;

namespace frame8.Logic.Misc.Other.Extensions
{
    public static class TransformExtensions
    {
        // The component T on the object at the path ("A/B") below the transform ("" is the transform itself); null if none.
        public static T GetComponentAtPath<T>(this Transform transform, string path, out T component) where T : Component
        {
            Transform target = string.IsNullOrEmpty(path) ? transform : transform.Find(path);
            component = target != null ? target.GetComponent<T>() : null;
            return component;
        }
    }
}
