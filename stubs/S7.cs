// Stand-in for the Siemens S7 PLC (a device): node values are held in memory, and the machine is
// played by writing them with WriteNode.
namespace SolleRa.S7;

public class S7PlcNode
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public class S7Plc
{
    private readonly Dictionary<string, object> _values = [];
    private readonly Dictionary<string, List<Action<object>>> _watchers = [];

    /// <summary>
    /// False plays a lost connection: reads throw.
    /// </summary>
    public bool IsConnected { get; set; } = true;

    public void Watch(S7PlcNode node, Action<object> onChange)
    {
        lock (_values)
        {
            if (!_watchers.TryGetValue(node.Key, out var list)) _watchers[node.Key] = list = [];
            list.Add(onChange);
        }
    }

    /// <summary>
    /// Stores the value; when it differs from the one held, calls the node's watchers.
    /// </summary>
    public void WriteNode(S7PlcNode node, object value)
    {
        Action<object>[] watchers;
        lock (_values)
        {
            if (_values.TryGetValue(node.Key, out var old) && Equals(old, value)) return;
            _values[node.Key] = value;
            watchers = _watchers.TryGetValue(node.Key, out var list) ? [.. list] : [];
        }
        foreach (var watcher in watchers) watcher(value);
    }

    /// <summary>
    /// Values keyed by node Title; a node never written reads null.
    /// </summary>
    public Dictionary<string, object> ReadNodes(List<S7PlcNode> nodes)
    {
        if (!IsConnected) throw new IOException("PLC未连接");
        lock (_values)
        {
            return nodes.ToDictionary(n => n.Title, n => _values.GetValueOrDefault(n.Key)!);
        }
    }
}
