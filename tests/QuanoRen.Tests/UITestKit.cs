using System;
using System.IO;
using System.Reflection;

namespace QuanoRen.Tests
{
    // Small helpers for reading components and making test files.
    static class UITestKit
    {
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

        // A .glb built by hand: the JSON chunk, then the BIN chunk of the indices and the positions, each padded to 4 bytes.
        public static byte[] Glb(string json, ushort[] indices, float[] positions)
        {
            while (json.Length % 4 != 0) json += " ";
            var bin = new MemoryStream();
            var w = new BinaryWriter(bin);
            foreach (ushort i in indices) w.Write(i);
            if (indices.Length % 2 != 0) w.Write((ushort)0);
            foreach (float f in positions) w.Write(f);
            byte[] jsonBytes = System.Text.Encoding.ASCII.GetBytes(json), binBytes = bin.ToArray();
            var glb = new MemoryStream();
            var g = new BinaryWriter(glb);
            g.Write(0x46546C67u); g.Write(2u); g.Write((uint)(12 + 8 + jsonBytes.Length + 8 + binBytes.Length));
            g.Write((uint)jsonBytes.Length); g.Write(0x4E4F534Au); g.Write(jsonBytes);
            g.Write((uint)binBytes.Length); g.Write(0x004E4942u); g.Write(binBytes);
            return glb.ToArray();
        }
    }
}
