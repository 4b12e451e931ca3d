using System;
using System.Reflection;

namespace WelteNia.Compat;

/// <summary>
/// Reflection over game objects whose members differ between game builds: a field in one build is a
/// property in another, and names may be private. A miss answers false or null and never throws,
/// so a caller can try the next name or fall back.
/// </summary>
internal static class GameCompat
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Reads the first of names that the target has as a field or readable property. True when one
    /// was read, even if it holds null; false when none exists or its value is no T.
    /// </summary>
    internal static bool TryGet<T>(object target, out T value, string[] names)
    {
        value = default;
        if (target == null || names == null) return false;
        foreach (string name in names) {
            try {
                MemberInfo m = Member(target.GetType(), name, false);
                if (m == null) continue;
                object v = m is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target);
                if (v == null) return true;
                if (v is T t) { value = t; return true; }
                return false;
            }
            catch (Exception) { }
        }
        return false;
    }

    /// <summary>Writes value into the first of names the target has as a field or writable property.</summary>
    internal static bool Set(object target, object value, string[] names)
    {
        if (target == null || names == null) return false;
        foreach (string name in names) {
            try {
                MemberInfo m = Member(target.GetType(), name, true);
                if (m is FieldInfo f) { f.SetValue(target, value); return true; }
                if (m is PropertyInfo p) { p.SetValue(target, value); return true; }
            }
            catch (Exception) { }
        }
        return false;
    }

    /// <summary>A type by its full name from any loaded assembly, or null.</summary>
    internal static Type FindType(string fullName)
    {
        if (string.IsNullOrEmpty(fullName)) return null;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
            try {
                Type t = a.GetType(fullName, false);
                if (t != null) return t;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// The first method of type or its bases with one of names and parameterCount parameters, or
    /// null.
    /// </summary>
    internal static MethodInfo FindMethod(Type type, string[] names, int parameterCount, BindingFlags flags)
    {
        if (names == null) return null;
        try {
            for (Type t = type; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(flags | BindingFlags.DeclaredOnly))
                    if (Array.IndexOf(names, m.Name) >= 0 && m.GetParameters().Length == parameterCount)
                        return m;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Calls the first instance method of the target with one of names that takes args. False when
    /// there is none, or when the call failed (logged).
    /// </summary>
    internal static bool Call(object target, string[] names, object[] args)
    {
        if (target == null) return false;
        args ??= Array.Empty<object>();
        MethodInfo m = FindMethod(target.GetType(), names, args.Length, Any);
        if (m == null) return false;
        try {
            m.Invoke(target, args);
            return true;
        }
        catch (Exception e) {
            MelonLoader.MelonLogger.Warning($"[Compat] {target.GetType().Name}.{m.Name} failed: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
            return false;
        }
    }

    /// <summary>
    /// A field, or a property that can be read (or written, when forWrite), declared on the type or
    /// any base, public or not; indexers are skipped.
    /// </summary>
    private static MemberInfo Member(Type type, string name, bool forWrite)
    {
        for (Type t = type; t != null; t = t.BaseType) {
            FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
            if (f != null && !(forWrite && f.IsInitOnly)) return f;
            foreach (PropertyInfo p in t.GetProperties(Any | BindingFlags.DeclaredOnly))
                if (p.Name == name && p.GetIndexParameters().Length == 0 && (forWrite ? p.CanWrite : p.CanRead))
                    return p;
        }
        return null;
    }
}
