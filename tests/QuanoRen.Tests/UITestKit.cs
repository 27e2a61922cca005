using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuanoRen.Tests
{
    // Small helpers for driving components as the scene and the pointer do.
    static class UITestKit
    {
        public static T Add<T>(string name = null, GameObject parent = null) where T : Component
        {
            var go = new GameObject(name ?? typeof(T).Name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        public static T Child<T>(Component owner, string name) => owner.transform.Find(name).GetComponent<T>();

        public static FieldInfo FieldOf(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(type.Name, name);
        }

        public static T Get<T>(object target, string field) => (T)FieldOf(target.GetType(), field).GetValue(target);
        public static void Set(object target, string field, object value) => FieldOf(target.GetType(), field).SetValue(target, value);

        public static PointerEventData Pointer(Vector2 position = default) =>
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = position };

        public static void Send<T>(Component target, ExecuteEvents.EventFunction<T> function, Vector2 position = default) where T : IEventSystemHandler =>
            ExecuteEvents.Execute(target.gameObject, Pointer(position), function);

        public static void Frames(int n) => Runner.Frames(n);
        public static void Seconds(float s) => Runner.Frames(Mathf.CeilToInt(s * 60f) + 1);

        public static string Log(Action action)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
