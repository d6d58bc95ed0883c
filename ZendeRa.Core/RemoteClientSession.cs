using System.Net.Sockets;
using P = ZendeRa.Core.RemoteDesktopProtocol;

namespace ZendeRa.Core;

/// <summary>
/// Сессия зрителя поверх соединения, на котором рукопожатие (Auth) уже выполнено:
/// читает сообщения хоста в фоновом потоке и отправляет ввод зрителя.
/// </summary>
public sealed class RemoteClientSession : IDisposable
{
    private readonly TcpClient _client;
    private readonly BinaryReader _reader;
    private readonly BinaryWriter _writer;
    private readonly object _writeLock = new();
    private volatile bool _closed;
    private int _disconnectedRaised;

    public event Action<int, int>? ScreenSizeReceived;
    public event Action<int>? MonitorCountReceived;
    public event Action<int, int, int, int, byte[]>? ChunkReceived;
    public event Action<int, int, bool>? CursorReceived;
    public event Action<string>? ClipboardTextReceived;
    public event Action<byte[]>? AudioReceived;
    public event Action<List<(string Name, byte[] Data)>>? FilesReceived;
    public event Action? Disconnected;

    private RemoteClientSession(TcpClient client)
    {
        _client = client;
        var stream = client.GetStream();
        _reader = new BinaryReader(stream);
        // Buffered so each message leaves in one flush instead of one send per field.
        _writer = new BinaryWriter(new BufferedStream(stream));
    }

    public static RemoteClientSession Create(TcpClient client) => new(client);

    /// <summary>
    /// A background thread, so an open session never keeps the process alive.
    /// </summary>
    public void Start() => new Thread(ReadLoop) { IsBackground = true, Name = "RemoteClientSession" }.Start();

    private void ReadLoop()
    {
        try
        {
            while (!_closed)
            {
                // Each message is a type byte followed by its fields. Events fire on this thread,
                // so handlers must move work to the UI thread themselves.
                switch (_reader.ReadByte())
                {
                    case P.ScreenSize:
                        ScreenSizeReceived?.Invoke(_reader.ReadInt32(), _reader.ReadInt32());
                        break;
                    case P.Chunk:
                        ChunkReceived?.Invoke(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32(), ReadBlock());
                        break;
                    case P.Cursor:
                        CursorReceived?.Invoke(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadBoolean());
                        break;
                    case P.MonitorCount:
                        MonitorCountReceived?.Invoke(_reader.ReadInt32());
                        break;
                    case P.Clipboard:
                        ClipboardTextReceived?.Invoke(P.ReadString(_reader));
                        break;
                    case P.Audio:
                        AudioReceived?.Invoke(ReadBlock());
                        break;
                    case P.Files:
                        int count = _reader.ReadInt32();
                        var files = new List<(string Name, byte[] Data)>();
                        // Each file is a string name and then a length-prefixed block, the same
                        // layout SendFiles writes.
                        for (int i = 0; i < count; i++) files.Add((P.ReadString(_reader), ReadBlock()));
                        FilesReceived?.Invoke(files);
                        break;
                    default:
                        return; // неизвестный тип — поток рассинхронизирован
                }
            }
        }
        catch { }
        finally
        {
            // Every exit (unknown type, read error or a Dispose from outside) ends here, so
            // Disconnected always follows.
            Dispose();
        }
    }

    private byte[] ReadBlock()
    {
        // A short read throws so a truncated block ends the loop instead of handing on partial
        // data.
        int length = _reader.ReadInt32();
        var data = _reader.ReadBytes(length);
        return data.Length == length ? data : throw new EndOfStreamException();
    }

    public void SendKey(byte vk, bool down) => Send(w => { w.Write(P.Key); w.Write(vk); w.Write(down); });
    public void SendMouseMove(int x, int y) => Send(w => { w.Write(P.MouseMove); w.Write(x); w.Write(y); });
    public void SendMouseButton(int button, bool down) => Send(w => { w.Write(P.MouseButton); w.Write(button); w.Write(down); });
    public void SendMouseWheel(int delta) => Send(w => { w.Write(P.MouseWheel); w.Write(delta); });
    public void SelectMonitor(int index) => Send(w => { w.Write(P.SelectMonitor); w.Write(index); });
    public void SendClipboardText(string text) => Send(w => { w.Write(P.Clipboard); P.WriteString(w, text); });
    public void SendAudioSettings(int mode, int quality) => Send(w => { w.Write(P.AudioSettings); w.Write(mode); w.Write(quality); });

    public void SendFiles(List<(string Name, byte[] Data)> files) => Send(w =>
    {
        w.Write(P.Files);
        w.Write(files.Count);
        foreach (var (name, data) in files)
        {
            P.WriteString(w, name);
            w.Write(data.Length);
            w.Write(data);
        }
    });

    /// <summary>Одно сообщение целиком под одной блокировкой; после разрыва — ничего не делает.</summary>
    private void Send(Action<BinaryWriter> write)
    {
        lock (_writeLock)
        {
            // Checked under the lock, so no message starts after Dispose has marked the session
            // closed.
            if (_closed) return;
            try
            {
                write(_writer);
                _writer.Flush();
            }
            catch
            {
                _client.Close(); // поток чтения увидит разрыв и поднимет Disconnected
            }
        }
    }

    public void Dispose()
    {
        _closed = true;
        try { _client.Close(); } catch { }
        // Disconnected fires at most once, whether the reader thread or the UI calls Dispose
        // first.
        if (Interlocked.Exchange(ref _disconnectedRaised, 1) == 0) Disconnected?.Invoke();
    }
}
