using System.Text;

namespace ZendeRa.Core;

/// <summary>
/// Формат сообщений между зрителем и хостом (напрямую по TCP или внутри моста relay).
/// Сообщение: байт типа, затем поля (little-endian BinaryReader/BinaryWriter);
/// строка — int32 число байт, затем UTF-8.
/// </summary>
public static class RemoteDesktopProtocol
{
    // Рукопожатие
    public const byte Auth = 1;            // зритель → хост: string пароль
    public const byte AuthResult = 2;      // хост → зритель: bool

    // Хост → зритель
    public const byte ScreenSize = 3;      // int w, int h
    public const byte Chunk = 4;           // int x, y, w, h, int n, n байт BGRA
    public const byte Cursor = 5;          // int x, int y, bool visible
    public const byte MonitorCount = 6;    // int
    public const byte Audio = 8;           // int n, n байт PCM 16-bit mono

    // В обе стороны
    public const byte Clipboard = 7;       // string
    public const byte Files = 9;           // int count, затем (string имя, int n, n байт)

    // Зритель → хост
    public const byte MouseMove = 10;      // int x, int y
    public const byte MouseButton = 11;    // int кнопка (0 левая, 1 правая), bool нажата
    public const byte MouseWheel = 12;     // int delta
    public const byte Key = 13;            // byte virtual-key, bool нажата
    public const byte SelectMonitor = 14;  // int индекс
    public const byte AudioSettings = 15;  // int режим, int качество

    public const int AudioSampleRate = 48000;

    public static string ReadString(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }

    public static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}
