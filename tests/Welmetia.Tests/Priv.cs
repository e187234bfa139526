using System.Reflection;

// WinForms state is shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welmetia.Tests;

/// <summary>Reads and calls the forms' private members, the way their own handlers reach them.</summary>
internal static class Priv
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name) =>
        (T)(o.GetType().GetField(name, All)?.GetValue(o) ?? o.GetType().GetProperty(name, All)!.GetValue(o))!;

    public static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

    public static object? CallStatic(Type t, string name, params object?[] args) =>
        t.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);

    /// <summary>Raises a protected On* event method of a control (OnClick, OnKeyDown …).</summary>
    public static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, All)!.Invoke(c, [e]);
}
