// Stand-in for the equipment framework's operation center: named operations.
namespace Torrozo.Core.RT.OperationCenter;

public static class OP
{
    private static readonly Dictionary<string, Func<string, object[], bool>> _operations = new();

    public static void Subscribe(string name, Func<string, object[], bool> handler) => _operations[name] = handler;

    public static bool DoOperation(string name, params object[] args) => _operations.TryGetValue(name, out var handler) && handler(name, args);
}
