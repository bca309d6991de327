// Stand-in for the game's save format: public fields of the game's data, written in declaration
// order (arrays with their length, references with a null flag).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static class SaveIO
{
    public static void Write(BinaryWriter w, object v) => WriteValue(w, v, v.GetType());

    public static void Write<T>(BinaryWriter w, T[] pool, int cursor)
    {
        w.Write(cursor);
        WriteValue(w, pool, typeof(T[]));
    }

    public static T Read<T>(BinaryReader r) => (T)ReadValue(r, typeof(T));

    public static T[] Read<T>(BinaryReader r, out int cursor)
    {
        cursor = r.ReadInt32();
        return (T[])ReadValue(r, typeof(T[]));
    }

    private static FieldInfo[] Fields(Type t) => t.GetFields(BindingFlags.Public | BindingFlags.Instance);

    private static void WriteValue(BinaryWriter w, object v, Type t)
    {
        if (!t.IsValueType)
        {
            w.Write(v != null);
            if (v == null) return;
        }
        switch (v)
        {
            case int i: w.Write(i); return;
            case long l: w.Write(l); return;
            case float f: w.Write(f); return;
            case double d: w.Write(d); return;
            case bool b: w.Write(b); return;
            case byte b8: w.Write(b8); return;
            case string s: w.Write(s); return;
        }
        if (t.IsEnum) w.Write(Convert.ToInt32(v));
        else if (t.IsArray)
        {
            var a = (Array)v;
            w.Write(a.Length);
            foreach (object e in a) WriteValue(w, e, t.GetElementType());
        }
        else foreach (FieldInfo f in Fields(t)) WriteValue(w, f.GetValue(v), f.FieldType);
    }

    private static object ReadValue(BinaryReader r, Type t)
    {
        if (!t.IsValueType && !r.ReadBoolean()) return null;
        if (t == typeof(int)) return r.ReadInt32();
        if (t == typeof(long)) return r.ReadInt64();
        if (t == typeof(float)) return r.ReadSingle();
        if (t == typeof(double)) return r.ReadDouble();
        if (t == typeof(bool)) return r.ReadBoolean();
        if (t == typeof(byte)) return r.ReadByte();
        if (t == typeof(string)) return r.ReadString();
        if (t.IsEnum) return Enum.ToObject(t, r.ReadInt32());
        if (t.IsArray)
        {
            var a = Array.CreateInstance(t.GetElementType(), r.ReadInt32());
            for (int i = 0; i < a.Length; i++) a.SetValue(ReadValue(r, t.GetElementType()), i);
            return a;
        }
        object o = RuntimeHelpers.GetUninitializedObject(t);
        foreach (FieldInfo f in Fields(t)) f.SetValue(o, ReadValue(r, f.FieldType));
        return o;
    }
}
