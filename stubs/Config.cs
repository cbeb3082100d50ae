// Stand-in for the host framework's configuration service (SolleRa.Config): JSON settings files
// and the PLC settings. No registry serves the host framework.
using System.Text.Json;
using System.Text.Json.Serialization;
using NLog;
using SolleRa.S7;

namespace SolleRa.Config;

public class ConfigManager
{
    public static ConfigManager Instance { get; } = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = [];
    private string _plcSettingsPath = "plc.json";
    private PlcSettings? _plcSettings;

    /// <summary>
    /// The PLC settings file; setting it drops the loaded settings, and with them their PLCs.
    /// </summary>
    public string PlcSettingsPath
    {
        get => _plcSettingsPath;
        set
        {
            _plcSettingsPath = value;
            _plcSettings = null;
        }
    }

    public PlcSettings? GetPlcSettings() => _plcSettings ??= LoadConfig<PlcSettings>(PlcSettingsPath);

    public T? LoadConfig<T>(string path)
    {
        if (!File.Exists(path)) return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
    }

    public void SaveConfig<T>(string path, T config)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(config, Options));
    }

    public void EnableFileWatcher(string path)
    {
        var fullPath = Path.GetFullPath(path);
        lock (_watchers)
        {
            if (_watchers.ContainsKey(fullPath)) return;
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath));
            watcher.Changed += (_, e) => _logger.Info("配置文件已变更: " + e.FullPath);
            watcher.EnableRaisingEvents = true;
            _watchers[fullPath] = watcher;
        }
    }
}

public class PlcSettings
{
    public List<S7PlcConfig> Configs { get; set; } = [];

    public S7PlcConfig? Get(string name) => Configs.FirstOrDefault(c => c.Name == name);
}

public class S7PlcConfig
{
    private S7Plc? _plc;

    public string Name { get; set; } = string.Empty;
    public List<S7PlcNode> Nodes { get; set; } = [];

    public S7PlcNode? GetNode(string key) => Nodes.FirstOrDefault(n => n.Key == key);

    public S7Plc GetPlc() => _plc ??= new S7Plc();
}

public class ConfigValidationResult
{
    public List<string> Errors { get; } = [];
    public bool IsValid => Errors.Count == 0;

    public void AddError(string error) => Errors.Add(error);
}
