using System.Diagnostics;
using System.Net.Http.Json;

namespace ZendeRa.Core.Services;

/// <summary>Манифест обновлений: для Linux — .deb-пакет quanelor-remote.</summary>
public class UpdateManifest
{
    public UpdatePackage? LinuxDeb { get; set; }
}

public class UpdatePackage
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Проверка и установка обновлений. Адрес манифеста — переменная окружения QUANELOR_UPDATE_URL;
/// без неё обновления не проверяются.
/// </summary>
public static class UpdateService
{
    private const string PackageName = "quanelor-remote";

    public static async Task<UpdateManifest?> FetchManifestAsync(int timeoutSeconds)
    {
        var url = Environment.GetEnvironmentVariable("QUANELOR_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(url)) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        return await http.GetFromJsonAsync<UpdateManifest>(url);
    }

    /// <summary>Установленная версия пакета quanelor-remote (dpkg-query), иначе <paramref name="fallback"/>.</summary>
    public static string GetLinuxCurrentVersion(string fallback)
    {
        try
        {
            var psi = new ProcessStartInfo("dpkg-query", ["-W", "-f=${Version}", PackageName])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var proc = Process.Start(psi)!;
            var version = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit();
            return proc.ExitCode == 0 && version.Length > 0 ? version : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>Скачивает .deb во временную папку, если его версия новее текущей; иначе null.</summary>
    public static async Task<string?> CheckLinuxUpdateAsync(UpdatePackage? package, string current)
    {
        if (package == null || !Version.TryParse(package.Version, out var offered)
            || !Version.TryParse(current, out var installed) || offered <= installed)
            return null;
        using var http = new HttpClient();
        var path = Path.Combine(Path.GetTempPath(), $"{PackageName}_{package.Version}.deb");
        await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(package.Url));
        return path;
    }

    /// <summary>Устанавливает .deb через pkexec apt-get; true при коде выхода 0.</summary>
    public static bool ApplyDebUpdate(string path)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo("pkexec", ["apt-get", "install", "-y", path]) { UseShellExecute = false })!;
            proc.WaitForExit();
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
