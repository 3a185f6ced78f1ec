// Stand-in for the equipment framework's system config: named items.
namespace Torrozo.Core.RT.SCCore;

public static class SC
{
    private static readonly Dictionary<string, object> _items = new();

    public static void AddItem(string name, object value) => _items[name] = value;

    public static bool ContainsItem(string name) => _items.ContainsKey(name);

    public static void SetItemValue(string name, object value) => _items[name] = value;

    public static object GetItemValue(string name) => _items.TryGetValue(name, out var value) ? value : null;
}
