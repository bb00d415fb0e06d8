using System.Dynamic;

namespace NorraLio.Tests;

/// <summary>Stands in for an Office object reached late-bound: just the named members.</summary>
static class Com
{
    public static dynamic Obj(params (string Name, object? Value)[] members)
    {
        IDictionary<string, object?> o = new ExpandoObject();
        foreach (var (name, value) in members) o[name] = value;
        return o;
    }
}

/// <summary>Stands in for an Office collection: Count and a 1-based index.</summary>
public sealed class Items(params object[] items)
{
    public int Count => items.Length;
    public object this[int i] => items[i - 1];
}
