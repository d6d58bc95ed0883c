using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ZendeRa.RelayServer
{
    class Program
    {
        // Значения по умолчанию переопределяются флагами -p / -k или переменной QUANELOR_RELAY_KEY.
        static int PORT = 8080;
        static string ACCESS_KEY = ""; // Пусто = открытый relay (обратная совместимость)
        // Лимиты на ключ (если включены в keys.json).
        static readonly KeyStore _keyStore = new KeyStore();

        // Таймауты
        private const int HANDSHAKE_TIMEOUT_MS = 5000;
        private const int PING_INTERVAL_MS = 30000;
        private const int PONG_TIMEOUT_MS = 15000;

        // Keepalive для TCP
        private const int KEEPALIVE_TIME_SEC = 15;
        private const int KEEPALIVE_INTERVAL_SEC = 5;

        static ConcurrentDictionary<string, HostConnection> _hosts = new ConcurrentDictionary<string, HostConnection>();
        static ConcurrentDictionary<string, WaitingClient> _waitingClients = new ConcurrentDictionary<string, WaitingClient>();
        static long _sessionCounter = 0;

        // Неизвестные команды (мусорный трафик, сканеры) — логируем не чаще раза в 30 с.
        private static int _unknownCommandCount = 0;
        private static long _lastUnknownCommandLogTicks = 0L;

        private static long _lastConnectionErrorLogTicks = 0L;
        private static int _connectionErrorCount = 0;

        static async Task<int> Main(string[] args)
        {
            // Перебор аргументов: -p <порт>, -k <ключ>; --install/--uninstall/--service — служебные.
            for (int i = 0; i < args.Length; i++)
            {
                // -p is ignored when the next argument is not a number; a later -p or -k overrides
                // an earlier one.
                if (args[i] == "-p" && i + 1 < args.Length && int.TryParse(args[i + 1], out var p)) PORT = p;
                else if (args[i] == "-k" && i + 1 < args.Length) ACCESS_KEY = args[i + 1];
            }
            // Ключ можно задать переменной окружения.
            if (string.IsNullOrEmpty(ACCESS_KEY))
            {
                // Read only when -k gave no key.
                var envKey = Environment.GetEnvironmentVariable("QUANELOR_RELAY_KEY");
                if (!string.IsNullOrWhiteSpace(envKey)) ACCESS_KEY = envKey.Trim();
            }

            // --- Служебные режимы: установка и удаление службы, запуск в режиме службы ---
            bool Flag(string f) => args.Any(a => string.Equals(a, f, StringComparison.OrdinalIgnoreCase));

            // Install receives the port and key resolved above.
            if (Flag("--install"))
                return ServiceInstaller.Install(PORT, ACCESS_KEY) ? 0 : 1;
            if (Flag("--uninstall"))
                return ServiceInstaller.Uninstall() ? 0 : 1;
            if (Flag("--service"))
            {
                RunAsService(args);
                return 0; // возврат только после остановки службы
            }

            // Обычный консольный запуск
            await RunRelayAsync(CancellationToken.None);
            return 0;
        }

        /// <summary>
        /// Основной цикл relay-сервера. Останавливается по <paramref name="token"/> (корректная остановка службы).
        /// </summary>
        internal static async Task RunRelayAsync(CancellationToken token)
        {
            // Listens on all interfaces.
            TcpListener listener = new TcpListener(IPAddress.Any, PORT);
            listener.Start();

            // Loaded after the listener starts; a keys.json that fails to parse throws out of
            // RunRelayAsync.
            _keyStore.Load();

            Console.WriteLine($"[Relay] Server started on port {PORT} (Multi-client support enabled). " +
                              $"Access key: {(string.IsNullOrEmpty(ACCESS_KEY) ? "НЕ требуется (открытый relay)" : "ТРЕБУЕТСЯ")}. " +
                              $"Лимиты ключей (keys.json): {(_keyStore.Enabled ? $"ВКЛ ({_keyStore.KeyCount} ключей)" : "выкл")}");

            // Запускаем cleanup и ping loop
            _ = CleanupAndPingLoopAsync();

            // The cleanup loop started above is neither awaited nor tied to token; it runs for the
            // life of the process.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var client = await listener.AcceptTcpClientAsync(token);
                    // Not awaited, so a slow handshake never holds up accepting others;
                    // HandleConnectionSafe catches every error.
                    _ = HandleConnectionSafe(client);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Relay] Accept error: " + ex.Message);
                    // A short pause keeps a repeating accept error from spinning; cancellation
                    // during it ends the loop.
                    try { await Task.Delay(100, token); } catch { break; }
                }
            }

            try { listener.Stop(); } catch { }
            Console.WriteLine("[Relay] Server stopped.");
        }

        /// <summary>Запуск как Windows-службы (вызывается с флагом --service).</summary>
        private static void RunAsService(string[] args)
        {
            // Служба пишет лог в файл в общей папке данных приложений.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuanelorRemote");
                Directory.CreateDirectory(dir);
                var log = new StreamWriter(Path.Combine(dir, "relay.log"), append: true) { AutoFlush = true };
                // From here all console output goes to the log, and AutoFlush writes each line at
                // once.
                Console.SetOut(log);
            }
            catch { /* без лога */ }

            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Relay] Запуск в режиме службы (порт {PORT}).");

            // Run blocks until the service stops.
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(o => { o.ServiceName = "QuanelorRelayServer"; })
                .ConfigureServices(services =>
                {
                    services.AddHostedService<RelayBackgroundService>();
                })
                .Build()
                .Run();
        }

        private static void ConfigureSocket(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                // KeepAlive is switched on for every OS; the timing below is set only on Windows.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                if (OperatingSystem.IsWindows())
                {
                    // KeepAlive: включить, время, интервал
                    uint keepAliveTime = (uint)(KEEPALIVE_TIME_SEC * 1000);
                    uint keepAliveInterval = (uint)(KEEPALIVE_INTERVAL_SEC * 1000);

                    // Three 4-byte values in machine byte order: on flag, idle time 15000 ms,
                    // interval 5000 ms.
                    byte[] keepAliveValues = new byte[12];
                    BitConverter.GetBytes((uint)1).CopyTo(keepAliveValues, 0);
                    BitConverter.GetBytes(keepAliveTime).CopyTo(keepAliveValues, 4);
                    BitConverter.GetBytes(keepAliveInterval).CopyTo(keepAliveValues, 8);

                    client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Relay] Warning: Failed to configure socket options: " + ex.Message);
            }
        }

        static async Task CleanupAndPingLoopAsync()
        {
            while (true)
            {
                // The delay comes first, so the first ping goes out 30 s after start. A host
                // pinged at one tick is checked at the next, 30 s later, past the 15 s pong
                // timeout, so one unanswered ping removes it.
                await Task.Delay(PING_INTERVAL_MS);

                try
                {
                    var deadHosts = 0;
                    var deadClients = 0;
                    var pingsSent = 0;

                    // Проверяем хосты
                    foreach (var kvp in _hosts)
                    {
                        var hostId = kvp.Key;
                        var conn = kvp.Value;

                        // Если ожидаем pong слишком долго - считаем мертвым
                        if (conn.WaitingForPong && conn.LastPingSent < DateTime.UtcNow.AddMilliseconds(-PONG_TIMEOUT_MS))
                        {
                            Console.WriteLine($"[Relay] Host {hostId} did not respond to ping, removing");
                            if (_hosts.TryRemove(hostId, out var removedConn))
                            {
                                removedConn.Close();
                                deadHosts++;
                            }
                            continue;
                        }

                        // Проверяем сокет напрямую
                        if (!conn.IsConnected)
                        {
                            if (_hosts.TryRemove(hostId, out var removedConn))
                            {
                                removedConn.Close();
                                deadHosts++;
                            }
                        }
                        else if (conn.SendPing())
                        {
                            pingsSent++;
                        }
                        else
                        {
                            // Не удалось отправить ping - соединение мертво
                            if (_hosts.TryRemove(hostId, out var removedConn))
                            {
                                Console.WriteLine($"[Relay] Failed to ping host {hostId}, removing");
                                removedConn.Close();
                                deadHosts++;
                            }
                        }
                    }

                    // Очистка ожидающих клиентов: старше 60с или уже отвалившихся.
                    var now = DateTime.UtcNow;
                    // Viewers older than 60 s are dropped here even though HandleClientConnect
                    // stops waiting after 30 s; this catches entries its loop did not remove.
                    foreach (var kvp in _waitingClients)
                    {
                        if (kvp.Value.CreatedAt < now.AddSeconds(-60) || !kvp.Value.Client.Connected)
                        {
                            if (_waitingClients.TryRemove(kvp.Key, out var removed))
                            {
                                try { removed.Client.Close(); } catch { }
                                deadClients++;
                            }
                        }
                    }

                    // Не логируем каждый ping — логируем только когда удалены мёртвые хосты/клиенты.
                    if (deadHosts > 0 || deadClients > 0)
                    {
                        Console.WriteLine($"[Relay] Cleanup: removed {deadHosts} dead hosts, {deadClients} stale clients. Active hosts: {_hosts.Count}");
                    }

                    // Сводка по мусорному трафику (неизвестные команды).
                    var junk = Interlocked.Exchange(ref _unknownCommandCount, 0);
                    // The counter was read and reset in one step, so counts from concurrent
                    // connections are not lost between ticks.
                    if (junk > 0)
                    {
                        Console.WriteLine($"[Relay] Stats: {junk} unknown commands in last 30s (likely garbage/scan traffic)");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Relay] Cleanup error: " + ex.Message);
                }
            }
        }

        static async Task HandleConnectionSafe(TcpClient client)
        {
            try
            {
                await HandleConnection(client);
            }
            catch (Exception ex)
            {
                if (!IsExpectedDisconnectError(ex))
                {
                    // Дедупликация ошибок соединений — иначе лог переполняется.
                    Interlocked.Increment(ref _connectionErrorCount);
                    var now = DateTime.UtcNow;
                    var lastLog = Interlocked.Read(ref _lastConnectionErrorLogTicks);
                    // 100,000,000 ticks of 100 ns is 10 s.
                    if (now.Ticks - lastLog >= 100_000_000L) // раз в 10 секунд
                    {
                        // Only the thread that wins the compare-exchange logs, and cnt covers
                        // every error counted since the last line.
                        if (Interlocked.CompareExchange(ref _lastConnectionErrorLogTicks, now.Ticks, lastLog) == lastLog)
                        {
                            var cnt = Interlocked.Exchange(ref _connectionErrorCount, 0);
                            Console.WriteLine($"[Relay] Connection error: {ex.Message} (x{cnt} in last period)");
                        }
                    }
                }
                SafeClose(client);
            }
        }

        static async Task HandleConnection(TcpClient client)
        {
            ConfigureSocket(client);

            // Таймаут на начальную инициализацию
            client.ReceiveTimeout = HANDSHAKE_TIMEOUT_MS;
            // Socket timeouts cover the synchronous key and ID reads; the async first read below
            // needs the token, because these timeouts do not apply to async reads.
            client.SendTimeout = HANDSHAKE_TIMEOUT_MS;

            var stream = client.GetStream();

            // Читаем первый байт с таймаутом.
            using var cts = new CancellationTokenSource(HANDSHAKE_TIMEOUT_MS);
            byte[] cmdBuffer = new byte[1];
            try
            {
                int r = await stream.ReadAsync(cmdBuffer, 0, 1, cts.Token);
                // Zero bytes means the peer closed before sending a command.
                if (r == 0) { SafeClose(client); return; }
            }
            catch (OperationCanceledException)
            {
                // Таймаут
                SafeClose(client);
                return;
            }

            byte cmd = cmdBuffer[0];

            // Убираем таймаут отправки после первого байта. Таймаут чтения остаётся: ключ и ID дальше
            // читаются синхронно, а асинхронное чтение после handshake он не затрагивает.
            client.SendTimeout = 0;

            var reader = new BinaryReader(stream);
            var writer = new BinaryWriter(stream);

            // Совместимость: у команд регистрации и подключения есть вариант БЕЗ ключа (ключ "")
            // и вариант С ключом (ключ передаётся строкой перед ID).
            switch (cmd)
            {
                // команда хоста: зарегистрироваться
                case 0x10:
                    // Keyless commands pass an empty key, which CheckAccessKey accepts only when
                    // no relay key is set.
                    if (!CheckAccessKey(client, "")) return;
                    await HandleHostRegistration(client, reader, writer, "");
                    break;
                case 0x12:
                {
                    var key = ReadString(reader);
                    if (!CheckAccessKey(client, key)) return;
                    await HandleHostRegistration(client, reader, writer, key);
                    break;
                }
                // команда хоста: принял зрителя, установка готова
                case 0x11:
                    // No access key is read here; the connection is only matched against the
                    // session IDs of waiting viewers.
                    HandleHostSessionReady(client, reader, writer);
                    break;
                // команда зрителя: хочет подключиться к хосту
                case 0x20:
                    if (!CheckAccessKey(client, "")) return;
                    await HandleClientConnect(client, reader, writer, "");
                    break;
                case 0x22:
                {
                    var key = ReadString(reader);
                    if (!CheckAccessKey(client, key)) return;
                    await HandleClientConnect(client, reader, writer, key);
                    break;
                }
                default:
                {
                    // Неизвестная первая команда — не наш протокол (мусорный трафик, сканеры). Лог не чаще раза в 30с.
                    Interlocked.Increment(ref _unknownCommandCount);
                    var now = DateTime.UtcNow;
                    var lastLog = Interlocked.Read(ref _lastUnknownCommandLogTicks);
                    // 300,000,000 ticks of 100 ns is 30 s.
                    if (now.Ticks - lastLog >= 300_000_000L) // раз в 30 с
                    {
                        if (Interlocked.CompareExchange(ref _lastUnknownCommandLogTicks, now.Ticks, lastLog) == lastLog)
                            Console.WriteLine($"[Relay] Unknown command: {cmd} from {client.Client.RemoteEndPoint} (suppressing further for 30s)");
                    }
                    SafeClose(client);
                    break;
                }
            }
        }

        static async Task HandleHostRegistration(TcpClient client, BinaryReader reader, BinaryWriter writer, string accessKey)
        {
            string hostId = ReadString(reader);

            // The ID must be 1 to 100 characters; ReadString already caps the byte length at
            // 10000.
            if (string.IsNullOrEmpty(hostId) || hostId.Length > 100)
            {
                Console.WriteLine("[Relay] Invalid host ID received");
                SafeClose(client);
                return;
            }

            // keys.json — лимиты на стороне реле по таблице ключей; проверка ключа доступа выполнена ранее.
            if (_keyStore.Enabled)
            {
                // The host ID matters only for MaxHosts; a host already counted under this key
                // passes even at the limit.
                var d = _keyStore.Check(accessKey, isHost: true, hostId);
                if (d != KeyStore.Decision.Allowed)
                {
                    Console.WriteLine($"[Relay] Хост {hostId} отклонён: {KeyStore.Describe(d)}.");
                    SafeClose(client);
                    return;
                }
            }
            // Counted whether or not limits are enabled, and paired with HostDisconnected in
            // finally.
            _keyStore.HostConnected(accessKey, hostId);

            var hostConn = new HostConnection(client, writer, reader);
            // A re-registration closes the old socket; the old handler's finally then removes only
            // its own entry.
            _hosts.AddOrUpdate(hostId, hostConn, (key, oldConn) =>
            {
                Console.WriteLine("[Relay] Replacing old connection for host " + key);
                oldConn.Close();
                return hostConn;
            });

            Console.WriteLine($"[Relay] Host registered: {hostId} ({client.Client.RemoteEndPoint})");

            // Keep-alive loop: читаем pong ответы
            try
            {
                var stream = client.GetStream();
                byte[] buf = new byte[1];

                // On this connection the host only sends pongs (0x41); other bytes are ignored,
                // and the read exists mainly to notice the host leaving.
                while (true)
                {
                    int read;
                    try
                    {
                        read = await stream.ReadAsync(buf, 0, 1);
                    }
                    catch (IOException)
                    {
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    if (read == 0)
                        break;

                    if (buf[0] == 0x41)
                    {
                        hostConn.HandlePong();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Удаляем только своё соединение: при повторной регистрации там уже новое.
                _hosts.TryRemove(new KeyValuePair<string, HostConnection>(hostId, hostConn));
                _keyStore.HostDisconnected(accessKey, hostId);
                Console.WriteLine("[Relay] Host disconnected: " + hostId);
                hostConn.Close();
            }
        }

        static void HandleHostSessionReady(TcpClient hostSessionClient, BinaryReader reader, BinaryWriter writer)
        {
            string sessionId;
            try
            {
                sessionId = ReadString(reader);
            }
            catch
            {
                SafeClose(hostSessionClient);
                return;
            }

            if (string.IsNullOrEmpty(sessionId))
            {
                SafeClose(hostSessionClient);
                return;
            }

            ConfigureSocket(hostSessionClient);

            Console.WriteLine("[Relay] Host session ready for: " + sessionId);

            // Ищем ожидающего клиента
            if (_waitingClients.TryRemove(sessionId, out var waitingClient))
            {
                // Сообщаем клиенту что хост готов
                try
                {
                    // TryRemove above claims the viewer, so only one of this path and the viewer's
                    // timeout path answers it. This true is the boolean the viewer reads after its
                    // request.
                    waitingClient.Writer.Write(true);
                    waitingClient.Writer.Flush();
                }
                catch
                {
                    Console.WriteLine("[Relay] Failed to notify client for session " + sessionId);
                    SafeClose(hostSessionClient);
                    SafeClose(waitingClient.Client);
                    return;
                }

                // Мост запускается с ключом клиента — для учёта сессий этого ключа.
                Console.WriteLine("[Relay] Bridging session " + sessionId + "...");
                // Not awaited; from here the bridge owns both sockets.
                _ = BridgeConnections(waitingClient.Client, hostSessionClient, sessionId, waitingClient.AccessKey);
            }
            else
            {
                Console.WriteLine("[Relay] No waiting client for session " + sessionId);
                SafeClose(hostSessionClient);
            }
        }

        static async Task HandleClientConnect(TcpClient client, BinaryReader reader, BinaryWriter writer, string accessKey)
        {
            string hostId;
            try
            {
                hostId = ReadString(reader);
            }
            catch
            {
                SafeClose(client);
                return;
            }

            if (string.IsNullOrEmpty(hostId))
            {
                try { writer.Write(false); } catch { }
                SafeClose(client);
                return;
            }

            // keys.json до поиска хоста — иначе отказ приходил бы уже после ожидания 30 с.
            if (_keyStore.Enabled)
            {
                // For viewers hostId is ignored and only the key's session count is checked.
                var d = _keyStore.Check(accessKey, isHost: false, hostId);
                if (d != KeyStore.Decision.Allowed)
                {
                    Console.WriteLine($"[Relay] Клиент ({client.Client.RemoteEndPoint}) отклонён: {KeyStore.Describe(d)}.");
                    try { writer.Write(false); } catch { }
                    SafeClose(client);
                    return;
                }
            }

            Console.WriteLine($"[Relay] Client ({client.Client.RemoteEndPoint}) wants to connect to {hostId}");

            ConfigureSocket(client);

            // Ищем хоста
            if (!_hosts.TryGetValue(hostId, out var hostConn))
            {
                Console.WriteLine("[Relay] Host " + hostId + " not found");
                try { writer.Write(false); } catch { }
                SafeClose(client);
                return;
            }

            // Проверяем что хост еще жив
            if (!hostConn.IsConnected)
            {
                Console.WriteLine("[Relay] Host " + hostId + " connection is dead");
                // Removed by ID alone, so the next lookup for this ID reports not found instead of
                // reaching the dead connection again.
                _hosts.TryRemove(hostId, out _);
                try { writer.Write(false); } catch { }
                SafeClose(client);
                return;
            }

            // Генерируем уникальный ID сессии
            Interlocked.Increment(ref _sessionCounter);
            // The 32-character random hex suffix keeps IDs distinct even for repeated connects to
            // the same host.
            string sessionId = $"{hostId}:{RandomNumberGenerator.GetHexString(32)}";

            // Сохраняем клиента и ключ, чтобы после bridging снять счётчик сессий этого ключа
            var waitingClient = new WaitingClient(client, writer, accessKey);
            // Stored before the host is asked, so a fast 0x11 reply finds the entry.
            _waitingClients[sessionId] = waitingClient;

            // Просим хоста открыть новую сессию
            try
            {
                // WriteLock keeps this message from interleaving with a ping written by the
                // cleanup loop.
                lock (hostConn.WriteLock)
                {
                    hostConn.Writer.Write((byte)0x30);
                    WriteString(hostConn.Writer, sessionId);
                    hostConn.Writer.Flush();
                }
                Console.WriteLine($"[Relay] Notified host {hostId} about waiting client (session: {sessionId})");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Relay] Failed to notify host " + hostId + ": " + ex.Message);
                _waitingClients.TryRemove(sessionId, out _);
                try { writer.Write(false); } catch { }
                SafeClose(client);
                return;
            }

            // Ждём 30 секунд пока хост подключится

            DateTime timeout = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < timeout)
            {
                await Task.Delay(100);
                // HandleHostSessionReady has removed the entry and already answered the viewer.
                if (!_waitingClients.ContainsKey(sessionId))
                {
                    // Сессия была создана (хост подключился), выходим
                    return;
                }

                if (!IsSocketConnected(client))
                {
                    _waitingClients.TryRemove(sessionId, out _);
                    SafeClose(client);
                    return;
                }
            }

            // Таймаут
            if (!_waitingClients.TryRemove(sessionId, out _)) return; // хост успел в последний момент — мост уже запущен
            Console.WriteLine("[Relay] Timeout waiting for host session " + sessionId);
            try { writer.Write(false); } catch { }
            SafeClose(client);
        }

        /// <summary>
        /// Проверка ключа доступа. false = соединение закрыто, в доступе отказано.
        /// Сравнение ординальное.
        /// </summary>
        private static bool CheckAccessKey(TcpClient client, string providedKey)
        {
            if (string.IsNullOrEmpty(ACCESS_KEY))
                return true; // ключ не задан — открытый relay (обратная совместимость)

            // Ordinal comparison: no difference in case or culture ever makes two keys equal.
            if (string.Equals(providedKey, ACCESS_KEY, StringComparison.Ordinal))
                return true;

            Console.WriteLine($"[Relay] Отказано в доступе ({client.Client.RemoteEndPoint}): неверный или отсутствующий ключ.");
            SafeClose(client);
            return false;
        }

        static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Lengths outside 0..10000 throw InvalidDataException, which HandleConnectionSafe
            // treats as an expected disconnect and does not log.
            if (length < 0 || length > 10000)
                throw new InvalidDataException($"Invalid string length: {length}");

            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException("Incomplete string data");

            return Encoding.UTF8.GetString(bytes);
        }

        static void WriteString(BinaryWriter writer, string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Counted when the bridge starts, not at the limit check, so a viewer still waiting for
        /// its host holds no session slot.
        /// </summary>
        static async Task BridgeConnections(TcpClient clientConn, TcpClient hostConn, string sessionId, string accessKey = "")
        {
            // Засчитываем этот мост ключу как сессию.
            _keyStore.SessionStarted(accessKey);
            try
            {
                // Буферы по 64 КБ
                clientConn.ReceiveBufferSize = 65536;
                clientConn.SendBufferSize = 65536;
                hostConn.ReceiveBufferSize = 65536;
                hostConn.SendBufferSize = 65536;

                var clientStream = clientConn.GetStream();
                var hostStream = hostConn.GetStream();

                // Copy streams both directions
                Task c2h = CopyStreamAsync(clientStream, hostStream, sessionId + ":C->H");
                Task h2c = CopyStreamAsync(hostStream, clientStream, sessionId + ":H->C");
                // When either direction ends, finally closes both sockets, which also ends the
                // other copy.
                await Task.WhenAny(c2h, h2c);
            }
            catch
            {
            }
            finally
            {
                // Снимаем счётчик сессий этого ключа и закрываем обе стороны.
                _keyStore.SessionEnded(accessKey);
                SafeClose(clientConn);
                SafeClose(hostConn);
                Console.WriteLine("[Relay] Session ended: " + sessionId);
            }
        }

        static async Task CopyStreamAsync(NetworkStream source, NetworkStream dest, string direction)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await dest.WriteAsync(buffer, 0, read);
                    await dest.FlushAsync();
                }
            }
            catch
            {
            }
        }

        static bool IsSocketConnected(TcpClient client)
        {
            try
            {
                if (client == null || client.Client == null) return false;

                // Readable with nothing available means the peer has closed; Poll waits at most 1
                // µs.
                return !(client.Client.Poll(1, SelectMode.SelectRead) && client.Client.Available == 0);
            }
            catch
            {
                return false;
            }
        }

        static void SafeClose(TcpClient client)
        {
            try
            {
                client?.Close();
                client?.Dispose();
            }
            catch
            {
            }
        }

        static bool IsExpectedDisconnectError(Exception ex)
        {
            var msg = ex.Message.ToLower();
            return msg.Contains("end of the stream") ||
                   msg.Contains("connection was forcibly closed") ||
                   msg.Contains("existing connection was forcibly closed") ||
                   msg.Contains("connection reset") ||
                   msg.Contains("socket closed") ||
                   ex is OperationCanceledException ||
                   ex is EndOfStreamException ||
                   ex is InvalidDataException;
        }
    }

    /// <summary>
    /// A registered host's control connection. Pings and session requests are written to it under
    /// WriteLock, while the registration loop reads the pongs.
    /// </summary>
    class HostConnection
    {
        public TcpClient Client { get; }
        public BinaryWriter Writer { get; }
        public BinaryReader Reader { get; }
        public DateTime LastPingSent { get; private set; }
        public bool WaitingForPong { get; private set; }
        public DateTime LastPongReceived { get; private set; }
        public object WriteLock { get; } = new object();

        public bool IsConnected
        {
            get { return (Client?.Connected ?? false) && IsSocketAlive(); }
        }

        public HostConnection(TcpClient client, BinaryWriter writer, BinaryReader reader)
        {
            Client = client;
            Writer = writer;
            Reader = reader;
            LastPongReceived = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns false when the write fails, which the cleanup loop takes as a dead host.
        /// </summary>
        public bool SendPing()
        {
            try
            {
                lock (WriteLock)
                {
                    // Флаг ставим до отправки: быстрый pong может прийти раньше, чем закончится Flush.
                    LastPingSent = DateTime.UtcNow;
                    WaitingForPong = true;
                    Writer.Write((byte)0x40);
                    Writer.Flush();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void HandlePong()
        {
            WaitingForPong = false;
            LastPongReceived = DateTime.UtcNow;
        }

        public void Close()
        {
            try { Client?.Close(); } catch { }
            try { Client?.Dispose(); } catch { }
        }

        private bool IsSocketAlive()
        {
            try
            {
                if (Client?.Client == null) return false;

                // Проверяем состояние сокета без вызова Receive (который консумирует байты)
                if (!Client.Client.Connected) return false;

                // Короткий Poll на чтение: readable без доступных данных означает закрытое соединение
                return !(Client.Client.Poll(1, SelectMode.SelectRead) && Client.Client.Available == 0);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A viewer held until its host opens the session connection; AccessKey goes on to the bridge
    /// so the session counts against that key.
    /// </summary>
    class WaitingClient
    {
        public TcpClient Client { get; }
        public BinaryWriter Writer { get; }
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public string AccessKey { get; } // ключ, с которым клиент подключился (для учёта в keys.json)

        public WaitingClient(TcpClient client, BinaryWriter writer, string accessKey = "")
        {
            Client = client;
            Writer = writer;
            AccessKey = accessKey ?? "";
        }
    }
}
