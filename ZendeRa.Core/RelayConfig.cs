using System.Text.Json;

namespace ZendeRa.Core;

/// <summary>
/// Настройки relay и прямого подключения: общий relay.json рядом с программой
/// (его может положить установленный пакет) и пользовательский QuanelorRemote/relay.json.
/// </summary>
public class RelayConfig
{
    public string RelayServer { get; set; } = "";
    public int RelayPort { get; set; } = 8080;
    public string AccessKey { get; set; } = "";
    public int DirectPort { get; set; }

    private static string UserPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuanelorRemote", "relay.json");

    /// <summary>
    /// Both loaders return null on a missing, unreadable or malformed file instead of throwing.
    /// </summary>
    public static RelayConfig? Load() => Read(Path.Combine(AppContext.BaseDirectory, "relay.json"));

    public static RelayConfig? LoadUser() => Read(UserPath);

    /// <summary>
    /// Rewrites the whole per-user file; directory and write errors reach the caller.
    /// </summary>
    public static void SaveUser(string server, int port, string key, int directPort)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserPath)!);
        var cfg = new RelayConfig { RelayServer = server, RelayPort = port, AccessKey = key, DirectPort = directPort };
        File.WriteAllText(UserPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static RelayConfig? Read(string path)
    {
        if (!File.Exists(path)) return null;
        // Malformed JSON is treated like a missing file.
        try { return JsonSerializer.Deserialize<RelayConfig>(File.ReadAllText(path)); }
        catch { return null; }
    }
}
