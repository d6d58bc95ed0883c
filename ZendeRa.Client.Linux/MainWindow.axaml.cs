using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZendeRa.Core;
using ZendeRa.Core.Services;
using System.Net.Sockets;

namespace ZendeRa.Client.Linux;

public partial class MainWindow : Window
{
    private RemoteClientSession? _session;
    private WriteableBitmap? _bitmap;
    private int _screenW, _screenH;
    private string? _updateDeb; // путь к скачанному .deb (если есть обновление)
    private LinuxAudioPlayer? _audioPlayer;

    private DispatcherTimer? _clipTimer;
    private string _lastClip = "";

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing sees keys before the focused control does, so during a session keystrokes
        // go to the host instead of into text boxes or focus navigation.
        AddHandler(InputElement.KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyUpEvent, OnKeyUpTunnel, RoutingStrategies.Tunnel);
        LoadRelaySettings();

        // Автоподключение из окружения
        if (Environment.GetEnvironmentVariable("KRD_AUTOCONNECT") == "1")
        {
            // Waits for Opened so the window is shown and its controls exist before
            // ConnectBtn_Click runs.
            Opened += (_, _) => AutoConnectFromEnv();
        }

        // Not awaited: every failure is swallowed inside, so a missing manifest or network never
        // blocks startup.
        _ = CheckUpdateAsync();
    }

    private async Task CheckUpdateAsync()
    {
        try
        {
            var man = await UpdateService.FetchManifestAsync(15);
            var cur = UpdateService.GetLinuxCurrentVersion(
                typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "1.0.0");
            var deb = await UpdateService.CheckLinuxUpdateAsync(man?.LinuxDeb, cur);
            if (deb != null)
            {
                // Posted so the field and the button change on the UI thread wherever the awaits
                // resumed.
                Dispatcher.UIThread.Post(() =>
                {
                    _updateDeb = deb;
                    UpdateBtn.IsVisible = true;
                });
            }
        }
        catch { }
    }

    private void UpdateBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_updateDeb)) return;
        // The app shuts down only when the package install reports success; otherwise the window
        // stays open.
        if (UpdateService.ApplyDebUpdate(_updateDeb))
        {
            if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime dt)
                dt.Shutdown();
        }
    }

    private void LoadRelaySettings()
    {
        // The shared file beside the program wins; the per-user file is read only when the shared
        // one is absent, unreadable or has no relay server.
        var cfg = RelayConfig.Load();
        if (cfg == null || string.IsNullOrEmpty(cfg.RelayServer))
            cfg = RelayConfig.LoadUser() ?? cfg;
        if (cfg == null) return;
        if (!string.IsNullOrEmpty(cfg.RelayServer)) RelayServerBox.Text = cfg.RelayServer;
        RelayPortBox.Text = cfg.RelayPort.ToString();
        RelayKeyBox.Text = cfg.AccessKey;
        // Zero means no direct port was saved, so the box keeps its default.
        if (cfg.DirectPort > 0) PortBox.Text = cfg.DirectPort.ToString();
    }

    private void SaveSettingsBtn_Click(object? sender, RoutedEventArgs e)
    {
        var server = RelayServerBox.Text?.Trim() ?? "";
        // Empty, non-numeric or non-positive entries fall back to 8080 for the relay and 5000 for
        // direct, and PortBox is rewritten to show the value actually saved.
        if (!int.TryParse(RelayPortBox.Text?.Trim(), out var port) || port <= 0) port = 8080;
        var key = RelayKeyBox.Text?.Trim() ?? "";
        if (!int.TryParse(PortBox.Text?.Trim(), out var directPort) || directPort <= 0) directPort = 5000;
        PortBox.Text = directPort.ToString();
        try
        {
            RelayConfig.SaveUser(server, port, key, directPort);
            SettingsStatus.Foreground = Brushes.LightGreen;
            SettingsStatus.Text = string.IsNullOrEmpty(server)
                ? $"Сохранено. Порт прямого подключения: {directPort}. Для Relay укажите адрес сервера."
                : $"Сохранено: Relay {server}:{port}, прямой порт {directPort}";
        }
        catch (Exception ex)
        {
            SettingsStatus.Foreground = Brushes.OrangeRed;
            SettingsStatus.Text = "Ошибка сохранения: " + ex.Message;
        }
    }

    private void AutoConnectFromEnv()
    {
        HostBox.Text = Environment.GetEnvironmentVariable("KRD_HOST") ?? "";
        PortBox.Text = Environment.GetEnvironmentVariable("KRD_PORT") ?? "5000";
        PasswordBox.Text = Environment.GetEnvironmentVariable("KRD_PWD") ?? "";
        RelayCheck.IsChecked = Environment.GetEnvironmentVariable("KRD_RELAY") == "1";
        ConnectBtn_Click(this, new RoutedEventArgs());
    }

    private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        if (_session == null) return;
        var vk = KeyMap.ToVk(e.Key);
        if (vk != 0)
        {
            _session.SendKey(vk, true);
            e.Handled = true;
        }
    }

    private void OnKeyUpTunnel(object? sender, KeyEventArgs e)
    {
        if (_session == null) return;
        var vk = KeyMap.ToVk(e.Key);
        if (vk != 0)
        {
            _session.SendKey(vk, false);
            e.Handled = true;
        }
    }

    private async void ConnectBtn_Click(object? sender, RoutedEventArgs e)
    {
        var host = HostBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(host)) { StatusLabel.Text = "Укажите IP/ID"; return; }
        // Only unparsable text falls back to 5000 here; a zero or negative number is passed on as
        // typed.
        if (!int.TryParse(PortBox.Text?.Trim(), out var port)) port = 5000;
        var password = PasswordBox.Text ?? "";
        bool useRelay = RelayCheck.IsChecked == true;
        ConnectBtn.IsEnabled = false;
        StatusLabel.Text = "Подключение...";

        TcpClient? client = null;
        try
        {
            client = new TcpClient { NoDelay = true };
            if (useRelay)
            {
                var relayServer = RelayServerBox.Text?.Trim() ?? "";
                if (!int.TryParse(RelayPortBox.Text?.Trim(), out var rport) || rport <= 0) rport = 8080;
                var accessKey = RelayKeyBox.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(relayServer)) { Fail("Relay не настроен — укажите адрес на вкладке «Настройки»"); return; }
                // Best effort: a failed save must not stop the connection attempt.
                try { RelayConfig.SaveUser(relayServer, rport, accessKey, port); } catch { }

                await client.ConnectAsync(relayServer, rport);
                var ns = client.GetStream();
                var relayWriter = new BinaryWriter(ns);
                var relayReader = new BinaryReader(ns);
                // 34 (0x22) matches the relay's keyed connect command, with the key before the
                // host ID; 32 (0x20) is the keyless form. Each string is a 4-byte length and then
                // UTF-8 bytes, the layout the relay's ReadString expects.
                if (!string.IsNullOrEmpty(accessKey))
                {
                    relayWriter.Write((byte)34);
                    var kb = System.Text.Encoding.UTF8.GetBytes(accessKey);
                    relayWriter.Write(kb.Length); relayWriter.Write(kb);
                }
                else relayWriter.Write((byte)32);
                var hostBytes = System.Text.Encoding.UTF8.GetBytes(host);
                relayWriter.Write(hostBytes.Length);
                relayWriter.Write(hostBytes);
                relayWriter.Flush();

                // The relay answers with one boolean: true once the host has opened its side,
                // false for an unknown host, a key limit or a 30 s timeout. A wrong access key
                // closes the socket instead, so this read throws and the catch reports it.
                if (!relayReader.ReadBoolean()) { Fail("Хост '" + host + "' не найден на Relay"); return; }
            }
            else
            {
                await client.ConnectAsync(host, port);
            }

            // From here the bytes reach the host directly or through the relay bridge, so
            // authentication is the same on both paths.
            var stream = client.GetStream();
            var writer = new BinaryWriter(stream);
            var reader = new BinaryReader(stream);
            writer.Write(RemoteDesktopProtocol.Auth);
            var pwd = System.Text.Encoding.UTF8.GetBytes(password);
            writer.Write(pwd.Length); writer.Write(pwd);
            writer.Flush();
            // The first reply byte is discarded; only the boolean after it decides access.
            reader.ReadByte();
            if (!reader.ReadBoolean()) { Fail("Доступ отклонён (неверный пароль или отказ пользователя)"); return; }

            // From here the session owns the socket; finally disposes it only when no session was
            // created.
            StartSession(client, host);
        }
        catch (Exception ex)
        {
            Fail("Ошибка подключения: " + ex.Message);
        }
        finally
        {
            if (_session == null) client?.Dispose(); // не подключились — сокет больше не нужен
        }
    }

    private void Fail(string msg)
    {
        StatusLabel.Text = msg;
        ConnectBtn.IsEnabled = true;
    }

    private void StartSession(TcpClient client, string hostLabel)
    {
        // Handlers are attached before Start so nothing the background thread reads is missed.
        _session = RemoteClientSession.Create(client);
        _session.ScreenSizeReceived += OnScreenSize;
        _session.MonitorCountReceived += OnMonitorCount;
        _session.ChunkReceived += OnChunk;
        _session.CursorReceived += OnCursor;
        _session.ClipboardTextReceived += OnClipboardText;
        _session.AudioReceived += OnAudio;
        _session.FilesReceived += OnFilesReceived;
        _session.Disconnected += OnDisconnected;
        _session.Start();

        ConnectPanel.IsVisible = false;
        ViewerPanel.IsVisible = true;
        ConnInfo.Text = "Подключено к: " + hostLabel;

        // The clipboard is polled because changes are found only by comparing with the last text
        // sent or received.
        _clipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _clipTimer.Tick += async (_, _) => await PollClipboardAsync();
        _clipTimer.Start();

        // The player exists before audio settings are sent, so the first audio block has somewhere
        // to play.
        _audioPlayer = new LinuxAudioPlayer();
        _session.SendAudioSettings(0, 0);
    }

    /// <summary>
    /// Runs on the session's read thread; after disconnect the null player drops the data.
    /// </summary>
    private void OnAudio(byte[] pcm) => _audioPlayer?.Play(pcm);

    private void OnFilesReceived(List<(string Name, byte[] Data)> files)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var dir = Path.Combine(home, "Downloads");
                // Falls back to the home folder when Downloads cannot be created.
                try { Directory.CreateDirectory(dir); } catch { dir = home; }
                int n = 0;
                foreach (var (name, data) in files)
                {
                    // Directory parts of the sent name are dropped, so every file lands directly
                    // in dir; names that reduce to blank are skipped.
                    var safe = Path.GetFileName(name);
                    if (string.IsNullOrWhiteSpace(safe)) continue;
                    // A file that fails to write is skipped and not counted in n.
                    try { File.WriteAllBytes(UniquePath(Path.Combine(dir, safe)), data); n++; } catch { }
                }
                ConnInfo.Text = $"Принято файлов: {n} → {dir}";
            }
            catch { }
        });
    }

    /// <summary>
    /// Adds " (1)", " (2)" … before the extension: report.pdf becomes report (1).pdf. When all 9999
    /// numbered names are taken it returns the original path, and the write replaces that file.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; i < 10000; i++)
        {
            var cand = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(cand)) return cand;
        }
        return path;
    }

    private async void SendFileBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            var picker = top.StorageProvider;
            var files = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Отправить файл(ы) на хост", AllowMultiple = true
            });
            if (files == null || files.Count == 0) return;
            var list = new List<(string, byte[])>();
            long total = 0;
            foreach (var f in files)
            {
                try
                {
                    await using var s = await f.OpenReadAsync();
                    using var ms = new MemoryStream();
                    await s.CopyToAsync(ms);
                    var bytes = ms.ToArray();
                    // The 100 MiB cap (104,857,600 bytes) is on the running total; a file that
                    // would pass it is skipped, and later smaller files can still fit.
                    if (total + bytes.Length > 100L * 1024 * 1024) { ConnInfo.Text = "Файлы > 100 МБ пропущены"; continue; }
                    total += bytes.Length;
                    list.Add((f.Name, bytes));
                }
                catch { }
            }
            if (list.Count > 0) { _session.SendFiles(list); ConnInfo.Text = $"Отправлено файлов: {list.Count}"; }
        }
        catch (Exception ex) { ConnInfo.Text = "Ошибка отправки: " + ex.Message; }
    }

    private async Task PollClipboardAsync()
    {
        if (_session == null) return;
        try
        {
            var top = TopLevel.GetTopLevel(this);
            var clip = top?.Clipboard;
            if (clip == null) return;
            var text = await clip.GetTextAsync();
            // Empty text is never sent, and text equal to _lastClip is not sent again.
            if (!string.IsNullOrEmpty(text) && text != _lastClip)
            {
                _lastClip = text;
                _session.SendClipboardText(text);
            }
        }
        catch { }
    }

    private void OnClipboardText(string text)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            // Recording the remote text as _lastClip before setting it keeps the next poll from
            // sending it back to the host.
            _lastClip = text;
            try
            {
                var top = TopLevel.GetTopLevel(this);
                var clip = top?.Clipboard;
                if (clip != null) await clip.SetTextAsync(text);
            }
            catch { }
        });
    }

    private void OnScreenSize(int w, int h)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The bitmap is rebuilt only when the size changes, so a repeated size message keeps
            // the pixels already drawn.
            if (_bitmap == null || _screenW != w || _screenH != h)
            {
                _screenW = w; _screenH = h;
                _bitmap?.Dispose();
                _bitmap = new WriteableBitmap(new Avalonia.PixelSize(w, h), new Avalonia.Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
                ScreenImage.Source = _bitmap;
            }
        });
    }

    private void OnMonitorCount(int count)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // With one monitor the panel is hidden and its children are left alone; otherwise
            // every child after the first is removed before new buttons are added.
            MonitorPanel.IsVisible = count > 1;
            if (count <= 1) return;
            while (MonitorPanel.Children.Count > 1) MonitorPanel.Children.RemoveAt(MonitorPanel.Children.Count - 1);
            for (int i = 0; i < count; i++)
            {
                // idx copies i so each button's handler keeps its own index.
                int idx = i;
                var btn = new Button { Content = (i + 1).ToString(), Margin = new Avalonia.Thickness(2, 0, 0, 0), Padding = new Avalonia.Thickness(8, 2), Background = Brushes.DimGray, Foreground = Brushes.White };
                btn.Click += (_, _) => _session?.SelectMonitor(idx);
                MonitorPanel.Children.Add(btn);
            }
        });
    }

    private unsafe void OnChunk(int x, int y, int w, int h, byte[] bgra)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_bitmap == null) return;
            try
            {
                using var fb = _bitmap.Lock();
                int fbW = fb.Size.Width, fbH = fb.Size.Height;
                // Columns are checked once for the whole chunk, e.g. fbW 1920 and w 64 allow x up
                // to 1856; rows are checked one by one below, so a chunk partly outside the top or
                // bottom still draws its visible rows.
                if (x < 0 || w <= 0 || h <= 0 || x > fbW - w) return;
                // A payload shorter than w*h*4 bytes is dropped; the long product cannot overflow
                // for large chunks.
                if ((long)w * h * 4 > bgra.Length) return;
                int row = fb.RowBytes;
                int lineBytes = w * 4;
                byte* dst = (byte*)fb.Address;
                fixed (byte* src = bgra)
                {
                    for (int r = 0; r < h; r++)
                    {
                        int dy = y + r;
                        if (dy < 0 || dy >= _screenH || dy >= fbH) continue;
                        // Source rows are packed at w*4 bytes; destination rows step by RowBytes,
                        // which can be wider than the pixel data.
                        Buffer.MemoryCopy(src + r * lineBytes, dst + dy * row + x * 4, lineBytes, lineBytes);
                    }
                }
                ScreenImage.InvalidateVisual();
            }
            catch { }
        });
    }

    private int _curX, _curY;
    private bool _curVisible;
    private bool _hasCursor;

    private void OnCursor(int x, int y, bool visible)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _curX = x; _curY = y; _curVisible = visible; _hasCursor = true;
            PositionCursor();
        });
    }

    private void OnDisconnected()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The timer stops before the session is cleared, so no poll runs against a closed
            // session.
            _clipTimer?.Stop();
            _clipTimer = null;
            _session = null; // иначе клавиши уходят в закрытую сессию, а не в поля панели подключения
            _audioPlayer?.Dispose();
            _audioPlayer = null;
            ConnInfo.Text = "Соединение разорвано";
            ViewerPanel.IsVisible = false;
            ConnectPanel.IsVisible = true;
            ConnectBtn.IsEnabled = true;
            StatusLabel.Text = "Отключено";
        });
    }

    private void DisconnectBtn_Click(object? sender, RoutedEventArgs e)
    {
        // Dispose raises Disconnected, and OnDisconnected then restores the connect panel.
        _session?.Dispose();
        _session = null;
    }

    // ---- cursor positioning ----

    private void PositionCursor()
    {
        // The cursor stays hidden until a cursor message arrives, while the host reports it
        // hidden, and before layout gives the image a size.
        if (!_hasCursor || !_curVisible || _bitmap == null || ScreenImage.Bounds.Width <= 0 || ScreenImage.Bounds.Height <= 0)
        {
            RemoteCursor.IsVisible = false;
            return;
        }
        var (s, ox, oy) = LetterBox();
        Canvas.SetLeft(RemoteCursor, ox + _curX * s);
        Canvas.SetTop(RemoteCursor, oy + _curY * s);
        RemoteCursor.IsVisible = true;
    }

    /// <summary>Geometry of the image (Stretch=Uniform) inside the Image control on screen.</summary>
    private (double Scale, double OffsetX, double OffsetY) LetterBox()
    {
        double cw = ScreenImage.Bounds.Width, ch = ScreenImage.Bounds.Height;
        // Example: an 800x600 control showing 1920x1080 gives scale = min(0.4167, 0.5556) =
        // 0.4167, an 800x450 picture, ox 0 and oy 75.
        double scale = Math.Min(cw / _screenW, ch / _screenH);
        double ox = (cw - _screenW * scale) / 2;
        double oy = (ch - _screenH * scale) / 2;
        return (scale, ox, oy);
    }

    private bool TryMapToRemote(Avalonia.Point p, out int imgX, out int imgY)
    {
        imgX = imgY = 0;
        if (_bitmap == null || _screenW <= 0 || _screenH <= 0) return false;
        var (scale, ox, oy) = LetterBox();
        if (scale <= 0) return false;
        double px = p.X - ox, py = p.Y - oy;
        // Points in the letterbox bars map to nothing, so no move or click is sent for them.
        if (px < 0 || py < 0 || px > _screenW * scale || py > _screenH * scale) return false;
        // Clamping keeps a point exactly on the right or bottom edge (px == width*scale) on the
        // last pixel.
        imgX = Math.Clamp((int)(px / scale), 0, _screenW - 1);
        imgY = Math.Clamp((int)(py / scale), 0, _screenH - 1);
        return true;
    }

    // ---- mouse handling ----

    private void Screen_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_session == null) return;
        if (TryMapToRemote(e.GetPosition(ScreenImage), out int rx, out int ry))
            _session.SendMouseMove(rx, ry);
    }

    private void Screen_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_session == null) return;
        if (!TryMapToRemote(e.GetPosition(ScreenImage), out int rx, out int ry)) return;
        // Moving first makes the press happen at the clicked point.
        _session.SendMouseMove(rx, ry);
        var props = e.GetCurrentPoint(ScreenImage).Properties;
        // Only 0 and 1 are sent: right is 1, and every other button is sent as 0.
        int button = props.IsRightButtonPressed ? 1 : 0;
        _session.SendMouseButton(button, true);
    }

    private void Screen_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_session == null) return;
        // Release uses the button that began the press, so it matches what the press sent.
        int button = e.InitialPressMouseButton == MouseButton.Right ? 1 : 0;
        _session.SendMouseButton(button, false);
    }

    private void Screen_PointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_session == null) return;
        // Scaled so one wheel notch becomes 120 units.
        _session.SendMouseWheel((int)(e.Delta.Y * 120));
    }
}
