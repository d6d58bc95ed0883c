using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Xunit;
using ZendeRa.Client.Linux;
using P = ZendeRa.Core.RemoteDesktopProtocol;

namespace ZendeRa.Tests;

// One collection with SessionTests: the update test sets QUANELOR_UPDATE_URL, which a new MainWindow reads.
[Collection("client")]
public class ClientTests
{
    private static void WaitUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    private static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Type(Window window, string box, string text) => window.FindControl<TextBox>(box)!.Text = text;

    /// <summary>Plays the host's side of each accepted connection: checks the password, sends a 2×1 frame, ends on a key.</summary>
    private static async Task ServeHostAsync(TcpListener listener, string password)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var reader = new BinaryReader(client.GetStream());
            var writer = new BinaryWriter(client.GetStream());
            Assert.Equal(P.Auth, reader.ReadByte());
            bool ok = P.ReadString(reader) == password;
            writer.Write(P.AuthResult); writer.Write(ok);
            if (ok)
            {
                writer.Write(P.ScreenSize); writer.Write(2); writer.Write(1);
                writer.Write(P.Chunk); writer.Write(0); writer.Write(0); writer.Write(2); writer.Write(1);
                writer.Write(8); writer.Write(new byte[] { 1, 2, 3, 255, 10, 20, 30, 255 });
                writer.Flush();
                Assert.Equal(P.AudioSettings, reader.ReadByte()); // the viewer asks for sound,
                reader.ReadBytes(8);
                Assert.Equal((P.Key, (byte)0x41, true), (reader.ReadByte(), reader.ReadByte(), reader.ReadBoolean()));
            }
            writer.Flush(); // then, on the key, the host ends the connection
        }
    }

    [AvaloniaFact]
    public void ConnectsDirectlyShowsTheScreenAndReturnsWhenTheHostEnds()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(() => ServeHostAsync(listener, "right"));
        var window = new MainWindow();
        window.Show();
        Type(window, "HostBox", "127.0.0.1");
        Type(window, "PortBox", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());

        Type(window, "PasswordBox", "wrong");
        Click(window, "ConnectBtn");
        var status = window.FindControl<TextBlock>("StatusLabel")!;
        WaitUntil(() => status.Text!.StartsWith("Доступ отклонён"));

        Type(window, "PasswordBox", "right");
        Click(window, "ConnectBtn");
        var image = window.FindControl<Image>("ScreenImage")!;
        WaitUntil(() => window.FindControl<Grid>("ViewerPanel")!.IsVisible && image.Source is WriteableBitmap && Pixel(image, 1) != 0);
        Assert.Equal(unchecked((int)0xFF030201), Pixel(image, 0));
        Assert.Equal(unchecked((int)0xFF1E140A), Pixel(image, 1));

        window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.None);
        WaitUntil(() => window.FindControl<Border>("ConnectPanel")!.IsVisible);
        Assert.Equal("Отключено", status.Text);

        // Keys reach the connect panel's fields again.
        var hostBox = window.FindControl<TextBox>("HostBox")!;
        hostBox.Focus();
        hostBox.CaretIndex = hostBox.Text!.Length;
        window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
        Assert.Equal("127.0.0.", hostBox.Text);
        listener.Stop();
    }

    private static int Pixel(Image image, int x)
    {
        using var fb = ((WriteableBitmap)image.Source!).Lock();
        return Marshal.ReadInt32(fb.Address + x * 4);
    }

    [AvaloniaFact]
    public void SettingsAreSavedAndRestoredByANewWindow()
    {
        var window = new MainWindow();
        Type(window, "RelayServerBox", "relay.test");
        Type(window, "RelayPortBox", "9001");
        Type(window, "RelayKeyBox", "KEY-A");
        Type(window, "PortBox", "5100");
        Click(window, "SaveSettingsBtn");
        Assert.StartsWith("Сохранено: Relay relay.test:9001", window.FindControl<TextBlock>("SettingsStatus")!.Text);

        var restored = new MainWindow();
        Assert.Equal("relay.test", restored.FindControl<TextBox>("RelayServerBox")!.Text);
        Assert.Equal("9001", restored.FindControl<TextBox>("RelayPortBox")!.Text);
        Assert.Equal("KEY-A", restored.FindControl<TextBox>("RelayKeyBox")!.Text);
        Assert.Equal("5100", restored.FindControl<TextBox>("PortBox")!.Text);
    }
}
