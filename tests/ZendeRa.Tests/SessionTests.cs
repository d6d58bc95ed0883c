using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using ZendeRa.Core;
using ZendeRa.Core.Services;
using P = ZendeRa.Core.RemoteDesktopProtocol;

namespace ZendeRa.Tests;

[Collection("client")]
public class SessionTests
{
    /// <summary>A session on one end of a loopback connection, and the host's end.</summary>
    private static (RemoteClientSession Session, TcpClient Host) Connect()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var viewer = new TcpClient();
        viewer.Connect((IPEndPoint)listener.LocalEndpoint);
        var host = listener.AcceptTcpClient();
        listener.Stop();
        host.ReceiveTimeout = 10000;
        return (RemoteClientSession.Create(viewer), host);
    }

    [Fact]
    public void DecodesEachHostMessageThenDisconnectsWhenTheStreamEnds()
    {
        var (session, host) = Connect();
        var got = new BlockingCollection<string>();
        session.ScreenSizeReceived += (w, h) => got.Add($"size {w}x{h}");
        session.MonitorCountReceived += n => got.Add($"monitors {n}");
        session.ChunkReceived += (x, y, w, h, bgra) => got.Add($"chunk {x},{y} {w}x{h} {string.Join(".", bgra)}");
        session.CursorReceived += (x, y, v) => got.Add($"cursor {x},{y} {v}");
        session.ClipboardTextReceived += t => got.Add($"clipboard {t}");
        session.AudioReceived += pcm => got.Add($"audio {pcm.Length}");
        session.FilesReceived += files => got.Add("files " + string.Join(" ", files.Select(f => $"{f.Name}={Encoding.UTF8.GetString(f.Data)}")));
        session.Disconnected += () => got.Add("disconnected");
        session.Start();

        using (var w = new BinaryWriter(host.GetStream()))
        {
            w.Write(P.ScreenSize); w.Write(800); w.Write(600);
            w.Write(P.MonitorCount); w.Write(2);
            w.Write(P.Chunk); w.Write(8); w.Write(4); w.Write(1); w.Write(1); w.Write(4); w.Write(new byte[] { 1, 2, 3, 4 });
            w.Write(P.Cursor); w.Write(10); w.Write(20); w.Write(true);
            w.Write(P.Clipboard); P.WriteString(w, "привет");
            w.Write(P.Audio); w.Write(6); w.Write(new byte[6]);
            w.Write(P.Files); w.Write(2); P.WriteString(w, "a.txt"); w.Write(1); w.Write((byte)'A'); P.WriteString(w, "b.txt"); w.Write(2); w.Write("BB"u8.ToArray());
        }
        host.Dispose();

        var expected = new[]
        {
            "size 800x600", "monitors 2", "chunk 8,4 1x1 1.2.3.4", "cursor 10,20 True", "clipboard привет",
            "audio 6", "files a.txt=A b.txt=BB", "disconnected",
        };
        foreach (var line in expected)
        {
            Assert.True(got.TryTake(out var actual, 10000), "missing: " + line);
            Assert.Equal(line, actual);
        }
    }

    [Fact]
    public void EncodesEachViewerMessage()
    {
        var (session, host) = Connect();
        session.Start();
        session.SendKey(0x41, true);
        session.SendMouseMove(5, 6);
        session.SendMouseButton(1, false);
        session.SendMouseWheel(-120);
        session.SelectMonitor(1);
        session.SendClipboardText("текст");
        session.SendAudioSettings(0, 0);
        session.SendFiles(new List<(string, byte[])> { ("f.bin", new byte[] { 7, 8 }) });

        var r = new BinaryReader(host.GetStream());
        Assert.Equal((P.Key, (byte)0x41, true), (r.ReadByte(), r.ReadByte(), r.ReadBoolean()));
        Assert.Equal((P.MouseMove, 5, 6), (r.ReadByte(), r.ReadInt32(), r.ReadInt32()));
        Assert.Equal((P.MouseButton, 1, false), (r.ReadByte(), r.ReadInt32(), r.ReadBoolean()));
        Assert.Equal((P.MouseWheel, -120), (r.ReadByte(), r.ReadInt32()));
        Assert.Equal((P.SelectMonitor, 1), (r.ReadByte(), r.ReadInt32()));
        Assert.Equal((P.Clipboard, "текст"), (r.ReadByte(), P.ReadString(r)));
        Assert.Equal((P.AudioSettings, 0, 0), (r.ReadByte(), r.ReadInt32(), r.ReadInt32()));
        Assert.Equal((P.Files, 1, "f.bin", 2), (r.ReadByte(), r.ReadInt32(), P.ReadString(r), r.ReadInt32()));
        Assert.Equal(new byte[] { 7, 8 }, r.ReadBytes(2));
        host.Dispose();
    }

    [Fact]
    public void DisposeRaisesDisconnectedOnceAndLaterSendsDoNothing()
    {
        var (session, host) = Connect();
        int disconnected = 0;
        session.Disconnected += () => Interlocked.Increment(ref disconnected);
        session.Start();
        session.Dispose();
        Assert.Equal(0, host.GetStream().Read(new byte[1])); // the connection is closed
        session.SendKey(0x41, true);
        session.Dispose();
        Thread.Sleep(200);
        Assert.Equal(1, disconnected);
        host.Dispose();
    }

    [Fact]
    public async Task OffersAnUpdateOnlyForANewerVersion()
    {
        using var http = new HttpListener();
        var prefix = $"http://127.0.0.1:{RelayProcess.FreePort()}/";
        http.Prefixes.Add(prefix);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var body = ctx.Request.Url!.AbsolutePath.EndsWith(".json")
                    ? Encoding.UTF8.GetBytes($"{{\"LinuxDeb\": {{\"Version\": \"1.2.0\", \"Url\": \"{prefix}quanelor-remote_1.2.0_all.deb\"}}}}")
                    : "deb"u8.ToArray();
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("QUANELOR_UPDATE_URL", prefix + "manifest.json");
        try
        {
            var manifest = await UpdateService.FetchManifestAsync(15);
            Assert.Null(await UpdateService.CheckLinuxUpdateAsync(manifest!.LinuxDeb, "1.2.0"));
            var deb = await UpdateService.CheckLinuxUpdateAsync(manifest.LinuxDeb, "1.1.9");
            Assert.Equal("deb", File.ReadAllText(deb!));
        }
        finally { Environment.SetEnvironmentVariable("QUANELOR_UPDATE_URL", null); }
    }
}
