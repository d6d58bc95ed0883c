using Avalonia.Input;

namespace ZendeRa.Client.Linux;

/// <summary>Maps Avalonia keyboard keys to Windows virtual-key codes.</summary>
public static class KeyMap
{
    public static byte ToVk(Key key)
    {
        switch (key)
        {
            case Key.Back: return 0x08;
            case Key.Tab: return 0x09;
            case Key.Enter: return 0x0D;
            case Key.Escape: return 0x1B;
            case Key.Space: return 0x20;
            case Key.PageUp: return 0x21;
            case Key.PageDown: return 0x22;
            case Key.End: return 0x23;
            case Key.Home: return 0x24;
            case Key.Left: return 0x25;
            case Key.Up: return 0x26;
            case Key.Right: return 0x27;
            case Key.Down: return 0x28;
            case Key.Insert: return 0x2D;
            case Key.Delete: return 0x2E;
            case Key.OemComma: return 0xBC;
            case Key.OemPeriod: return 0xBE;
            case Key.OemMinus: return 0xBD;
            case Key.OemPlus: return 0xBB;
            case Key.OemSemicolon: return 0xBA;
            case Key.OemQuotes: return 0xDE;
            case Key.OemQuestion: return 0xBF;
            case Key.OemBackslash: return 0xDC;
            case Key.OemTilde: return 0xC0;
            case Key.OemOpenBrackets: return 0xDB;
            case Key.OemCloseBrackets: return 0xDD;
        }
        if (key >= Key.A && key <= Key.Z)
            return (byte)('A' + (key - Key.A));
        if (key >= Key.D0 && key <= Key.D9)
            return (byte)('0' + (key - Key.D0));
        if (key >= Key.F1 && key <= Key.F12)
            return (byte)(0x70 + (key - Key.F1));
        return 0;
    }
}
