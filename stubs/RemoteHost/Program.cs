// Stand-in for the remote desktop host, which is not part of this project: not the real program.
// It speaks the viewer–host protocol (ZendeRa.Core.RemoteDesktopProtocol) for real, directly or through the relay:
// checks the password, sends a picture it computes for each monitor and the cursor, prints each input message,
// plays a 440 Hz tone on request, and passes clipboard text and files both ways.
//   dotnet run --project stubs/RemoteHost -- --password PWD [--port 5000] [--monitors 2]
//       [--relay HOST:PORT --id ID [--key KEY]] [--clipboard TEXT] [--send-file PATH]... [--save-dir DIR]
using System.Net;
using System.Net.Sockets;
using P = ZendeRa.Core.RemoteDesktopProtocol;

const int Width = 800, Height = 600;

string password = "", relay = "", id = "", key = "", clipboard = "", saveDir = Directory.GetCurrentDirectory();
int port = 5000, monitors = 2;
var sendFiles = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    switch (args[i])
    {
        case "--password": password = value; break;
        case "--port": port = int.Parse(value); break;
        case "--monitors": monitors = int.Parse(value); break;
        case "--relay": relay = value; break;
        case "--id": id = value; break;
        case "--key": key = value; break;
        case "--clipboard": clipboard = value; break;
        case "--send-file": sendFiles.Add(value); break;
        case "--save-dir": saveDir = value; break;
        default: Console.WriteLine("[Host] unknown option " + args[i]); return 1;
    }
}

if (relay.Length > 0)
    RunThroughRelay();
else
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    Console.WriteLine($"[Host] listening on 127.0.0.1:{port}");
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => Serve(client));
    }
}
return 0;

void RunThroughRelay()
{
    var (relayHost, relayPort) = (relay[..relay.LastIndexOf(':')], int.Parse(relay[(relay.LastIndexOf(':') + 1)..]));
    using var control = new TcpClient(relayHost, relayPort);
    var reader = new BinaryReader(control.GetStream());
    var writer = new BinaryWriter(control.GetStream());
    if (key.Length > 0) { writer.Write((byte)0x12); P.WriteString(writer, key); }
    else writer.Write((byte)0x10);
    P.WriteString(writer, id);
    writer.Flush();
    Console.WriteLine($"[Host] registered on relay {relay} as {id}");
    try
    {
        while (true)
        {
            byte cmd = reader.ReadByte();
            if (cmd == 0x40) { writer.Write((byte)0x41); writer.Flush(); }
            else if (cmd == 0x30)
            {
                var sessionId = P.ReadString(reader);
                var session = new TcpClient(relayHost, relayPort);
                var sw = new BinaryWriter(session.GetStream());
                sw.Write((byte)0x11);
                P.WriteString(sw, sessionId);
                sw.Flush();
                Console.WriteLine("[Host] viewer through relay, session " + sessionId);
                _ = Task.Run(() => Serve(session));
            }
        }
    }
    catch (EndOfStreamException) { }
    Console.WriteLine("[Host] relay closed the connection");
}

void Serve(TcpClient client)
{
    using var connection = client;
    var stream = client.GetStream();
    var reader = new BinaryReader(stream);
    var writer = new BinaryWriter(new BufferedStream(stream));
    var writeLock = new object();
    void Send(Action<BinaryWriter> write) { lock (writeLock) { write(writer); writer.Flush(); } }

    try
    {
        if (reader.ReadByte() != P.Auth) return;
        bool ok = P.ReadString(reader) == password;
        Console.WriteLine("[Host] viewer authenticated: " + ok);
        Send(w => { w.Write(P.AuthResult); w.Write(ok); });
        if (!ok) return;

        int monitor = 0;
        Send(w => { w.Write(P.MonitorCount); w.Write(monitors); });
        Send(w => WriteScreen(w, monitor));
        Send(w => { w.Write(P.Cursor); w.Write(Width / 2); w.Write(Height / 2); w.Write(true); });
        if (clipboard.Length > 0) Send(w => { w.Write(P.Clipboard); P.WriteString(w, clipboard); });
        if (sendFiles.Count > 0)
            Send(w =>
            {
                w.Write(P.Files);
                w.Write(sendFiles.Count);
                foreach (var path in sendFiles)
                {
                    var data = File.ReadAllBytes(path);
                    P.WriteString(w, Path.GetFileName(path));
                    w.Write(data.Length);
                    w.Write(data);
                }
            });

        while (true)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case P.Key:
                    byte vk = reader.ReadByte();
                    Console.WriteLine($"[Host] key 0x{vk:X2} {(reader.ReadBoolean() ? "down" : "up")}");
                    break;
                case P.MouseMove:
                    int x = reader.ReadInt32(), y = reader.ReadInt32();
                    Console.WriteLine($"[Host] mouse move {x},{y}");
                    Send(w => { w.Write(P.Cursor); w.Write(x); w.Write(y); w.Write(true); });
                    break;
                case P.MouseButton:
                    int button = reader.ReadInt32();
                    Console.WriteLine($"[Host] mouse {(button == 1 ? "right" : "left")} {(reader.ReadBoolean() ? "down" : "up")}");
                    break;
                case P.MouseWheel:
                    Console.WriteLine($"[Host] mouse wheel {reader.ReadInt32()}");
                    break;
                case P.SelectMonitor:
                    monitor = reader.ReadInt32();
                    Console.WriteLine($"[Host] monitor {monitor}");
                    if (monitor >= 0 && monitor < monitors) Send(w => WriteScreen(w, monitor));
                    break;
                case P.Clipboard:
                    Console.WriteLine("[Host] clipboard: " + P.ReadString(reader));
                    break;
                case P.AudioSettings:
                    int mode = reader.ReadInt32(), quality = reader.ReadInt32();
                    Console.WriteLine($"[Host] audio settings {mode},{quality}");
                    if (mode == 0 && quality == 0) _ = Task.Run(() => PlayTone(Send));
                    break;
                case P.Files:
                    int count = reader.ReadInt32();
                    Directory.CreateDirectory(saveDir);
                    for (int i = 0; i < count; i++)
                    {
                        var name = Path.GetFileName(P.ReadString(reader));
                        var data = reader.ReadBytes(reader.ReadInt32());
                        File.WriteAllBytes(Path.Combine(saveDir, name), data);
                        Console.WriteLine($"[Host] file {name}, {data.Length} bytes → {saveDir}");
                    }
                    break;
                default:
                    Console.WriteLine($"[Host] unknown message type {type}, closing");
                    return;
            }
        }
    }
    catch (Exception ex) when (ex is EndOfStreamException or IOException)
    {
    }
    finally
    {
        Console.WriteLine("[Host] viewer disconnected");
    }
}

// The screen of one monitor: a gradient, blue on even monitors and red on odd ones, with a grid.
static void WriteScreen(BinaryWriter w, int monitor)
{
    w.Write(P.ScreenSize); w.Write(Width); w.Write(Height);
    const int rows = 50;
    var bgra = new byte[Width * rows * 4];
    for (int top = 0; top < Height; top += rows)
    {
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < Width; x++)
            {
                int i = (y * Width + x) * 4;
                bool grid = x % 100 == 0 || (top + y) % 100 == 0;
                byte ramp = (byte)(x * 255 / Width);
                bgra[i] = grid ? (byte)255 : monitor % 2 == 0 ? ramp : (byte)40;
                bgra[i + 1] = grid ? (byte)255 : (byte)((top + y) * 255 / Height);
                bgra[i + 2] = grid ? (byte)255 : monitor % 2 == 1 ? ramp : (byte)40;
                bgra[i + 3] = 255;
            }
        w.Write(P.Chunk); w.Write(0); w.Write(top); w.Write(Width); w.Write(rows);
        w.Write(bgra.Length); w.Write(bgra);
    }
}

// 2 seconds of a 440 Hz tone, as Audio messages of 100 ms each, sent at the pace they play.
static void PlayTone(Action<Action<BinaryWriter>> send)
{
    const int samples = P.AudioSampleRate / 10;
    for (int block = 0; block < 20; block++)
    {
        var pcm = new byte[samples * 2];
        for (int s = 0; s < samples; s++)
        {
            double t = (double)(block * samples + s) / P.AudioSampleRate;
            BitConverter.TryWriteBytes(pcm.AsSpan(s * 2), (short)(Math.Sin(2 * Math.PI * 440 * t) * 8000));
        }
        try { send(w => { w.Write(P.Audio); w.Write(pcm.Length); w.Write(pcm); }); }
        catch { return; }
        Thread.Sleep(100);
    }
}
