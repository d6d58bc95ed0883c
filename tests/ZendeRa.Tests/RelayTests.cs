using System.Text;
using Xunit;
using ZendeRa.Core;

namespace ZendeRa.Tests;

[Collection("relay")]
public class RelayTests
{
    /// <summary>Plays the host's side of one session: answers 0x30 with a new 0x11 connection.</summary>
    private static Peer AcceptSession(RelayProcess relay, Peer host)
    {
        Assert.Equal(0x30, host.Reader.ReadByte());
        var sessionId = RemoteDesktopProtocol.ReadString(host.Reader);
        return relay.Connect(0x11, sessionId);
    }

    private static void AssertBridged(Peer viewer, Peer hostSession)
    {
        Assert.True(viewer.Reader.ReadBoolean());
        viewer.Writer.Write(Encoding.UTF8.GetBytes("to-host")); viewer.Writer.Flush();
        Assert.Equal("to-host", Encoding.UTF8.GetString(hostSession.Reader.ReadBytes(7)));
        hostSession.Writer.Write(Encoding.UTF8.GetBytes("to-viewer")); hostSession.Writer.Flush();
        Assert.Equal("to-viewer", Encoding.UTF8.GetString(viewer.Reader.ReadBytes(9)));
    }

    [Fact]
    public void RelaysASessionBothWaysWithKey()
    {
        using var relay = new RelayProcess("-k", "SECRET");
        using var host = relay.Connect(0x12, "SECRET", "HOST-1");
        relay.WaitForLog("Host registered: HOST-1");
        using var viewer = relay.Connect(0x22, "SECRET", "HOST-1");
        using var session = AcceptSession(relay, host);
        AssertBridged(viewer, session);
    }

    [Fact]
    public void RefusesWrongKeyUnknownHostAndUnknownCommand()
    {
        using var relay = new RelayProcess("-k", "SECRET");
        using (var wrongKey = relay.Connect(0x22, "WRONG", "HOST-1")) Assert.True(wrongKey.IsClosed());
        using (var noKey = relay.Connect(0x10, "HOST-1")) Assert.True(noKey.IsClosed());
        using (var unknownHost = relay.Connect(0x22, "SECRET", "NOBODY")) Assert.False(unknownHost.Reader.ReadBoolean());
        using (var junk = relay.Connect(0x99)) Assert.True(junk.IsClosed());
        // Only the command byte, then silence: the relay gives up after its handshake timeout.
        using (var silent = relay.Connect(0x22)) Assert.True(silent.IsClosed());
    }

    [Fact]
    public void KeysJsonRefusesUnknownKeyAndLimits()
    {
        var keys = Path.Combine(AppContext.BaseDirectory, "keys.json");
        File.WriteAllText(keys, "{\"KEY-A\": {\"MaxHosts\": 1, \"MaxSessions\": 1}, \"KEY-B\": {}}");
        try
        {
            using var relay = new RelayProcess();
            relay.WaitForLog("ВКЛ (2 ключей)");
            using (var unknown = relay.Connect(0x12, "KEY-C", "HOST-C")) Assert.True(unknown.IsClosed());
            using var host = relay.Connect(0x12, "KEY-A", "HOST-1");
            relay.WaitForLog("Host registered: HOST-1");
            using (var second = relay.Connect(0x12, "KEY-A", "HOST-2")) Assert.True(second.IsClosed());

            using var viewer = relay.Connect(0x22, "KEY-A", "HOST-1");
            using var session = AcceptSession(relay, host);
            AssertBridged(viewer, session);
            using (var overLimit = relay.Connect(0x22, "KEY-A", "HOST-1")) Assert.False(overLimit.Reader.ReadBoolean());
        }
        finally { File.Delete(keys); }
    }

    [Fact]
    public void HostRegisteringTwiceStaysReachable()
    {
        using var relay = new RelayProcess();
        // The old connection's end races with the new registration, so several hosts take their turn.
        for (int i = 0; i < 10; i++)
        {
            var id = "HOST-" + i;
            using var oldHost = relay.Connect(0x10, id);
            relay.WaitForLog("Host registered: " + id);
            using var newHost = relay.Connect(0x10, id);
            relay.WaitForLog("Host disconnected: " + id);
            using var viewer = relay.Connect(0x20, id);
            using var session = AcceptSession(relay, newHost);
            AssertBridged(viewer, session);
        }
    }

    [Fact]
    public void InstallAndUninstallThroughServiceManager()
    {
        var scDir = Directory.CreateTempSubdirectory().FullName;
        var env = new Dictionary<string, string>
        {
            ["PATH"] = Path.Combine(RelayProcess.RepoRoot(), "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["SC_EXE_DIR"] = scDir,
        };
        var port = RelayProcess.FreePort();
        var cmdFile = Path.Combine(scDir, "QuanelorRelayServer.cmd");
        try
        {
            using (var install = RelayProcess.Start(new[] { "--install", "-p", port.ToString(), "-k", "SECRET" }, env))
            {
                install.WaitForExit();
                Assert.Equal(0, install.ExitCode);
            }
            Assert.Equal($"\"{RelayProcess.AppHost}\" --service -p {port} -k SECRET", File.ReadAllText(cmdFile).Trim());
            // The started service is the relay itself, listening on its port.
            RelayProcess.ConnectWithRetry(port).Dispose();

            using (var uninstall = RelayProcess.Start(new[] { "--uninstall" }, env))
            {
                uninstall.WaitForExit();
                Assert.Equal(0, uninstall.ExitCode);
            }
            Assert.False(File.Exists(cmdFile));
        }
        finally { Directory.Delete(scDir, true); }
    }
}
