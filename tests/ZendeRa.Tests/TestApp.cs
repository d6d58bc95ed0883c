using Avalonia;
using Avalonia.Headless;
using ZendeRa.Client.Linux;

[assembly: AvaloniaTestApplication(typeof(ZendeRa.Tests.TestApp))]

namespace ZendeRa.Tests;

/// <summary>The client's own App on Avalonia's headless platform, with real bitmaps (Skia).</summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The user's settings (QuanelorRemote/relay.json) go to a folder of the test run's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
