using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZendeRa.RelayServer
{
    /// <summary>
    /// Таблица ключей доступа из keys.json рядом с исполняемым файлом и лимиты каждого ключа.
    /// Формат: { "KEY-A": { "MaxHosts": 2, "MaxSessions": 1 }, "KEY-B": {} }; 0 или отсутствие — без лимита.
    /// </summary>
    class KeyStore
    {
        public enum Decision { Allowed, UnknownKey, HostLimit, SessionLimit }

        public class KeyLimits
        {
            public int MaxHosts { get; set; }
            public int MaxSessions { get; set; }
        }

        private readonly object _lock = new object();
        private Dictionary<string, KeyLimits> _keys = new Dictionary<string, KeyLimits>(StringComparer.Ordinal);
        // Ключ -> (ID хоста -> число его соединений); ключ -> число активных сессий.
        private readonly Dictionary<string, Dictionary<string, int>> _hosts = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _sessions = new Dictionary<string, int>(StringComparer.Ordinal);

        public bool Enabled { get; private set; }
        public int KeyCount => _keys.Count;

        public void Load()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "keys.json");
            if (!File.Exists(path)) return;
            // Without keys.json, Enabled stays false and no limits apply. A file that fails to
            // parse throws out of Load; a file holding null gives an empty table with Enabled
            // true, so every key is unknown.
            var keys = JsonSerializer.Deserialize<Dictionary<string, KeyLimits>>(File.ReadAllText(path));
            lock (_lock)
            {
                _keys = new Dictionary<string, KeyLimits>(keys ?? new Dictionary<string, KeyLimits>(), StringComparer.Ordinal);
                Enabled = true;
            }
        }

        public Decision Check(string accessKey, bool isHost, string hostId)
        {
            lock (_lock)
            {
                // The key must be in the table even when it sets no limits; a null entry ("KEY":
                // null) counts as unlimited.
                if (!_keys.TryGetValue(accessKey ?? "", out var limits)) return Decision.UnknownKey;
                if (isHost)
                {
                    _hosts.TryGetValue(accessKey, out var ids);
                    int count = ids?.Count ?? 0;
                    // An ID already counted under this key may reconnect at the limit: with
                    // MaxHosts 2 and A and B registered, A is admitted again but C is rejected.
                    if (limits?.MaxHosts > 0 && ids?.ContainsKey(hostId) != true && count >= limits.MaxHosts)
                        return Decision.HostLimit;
                }
                else if (limits?.MaxSessions > 0 && _sessions.GetValueOrDefault(accessKey) >= limits.MaxSessions)
                {
                    return Decision.SessionLimit;
                }
                return Decision.Allowed;
            }
        }

        public static string Describe(Decision decision) => decision switch
        {
            Decision.Allowed => "разрешено",
            Decision.UnknownKey => "неизвестный ключ доступа",
            Decision.HostLimit => "превышен лимит хостов для ключа",
            Decision.SessionLimit => "превышен лимит сессий для ключа",
            _ => decision.ToString()
        };

        public void HostConnected(string accessKey, string hostId)
        {
            lock (_lock)
            {
                if (!_hosts.TryGetValue(accessKey, out var ids))
                    _hosts[accessKey] = ids = new Dictionary<string, int>(StringComparer.Ordinal);
                // Counts connections per ID, so a re-registration followed by the old connection's
                // disconnect leaves the count at 1.
                ids[hostId] = ids.GetValueOrDefault(hostId) + 1;
            }
        }

        public void HostDisconnected(string accessKey, string hostId)
        {
            lock (_lock)
            {
                if (!_hosts.TryGetValue(accessKey, out var ids) || !ids.TryGetValue(hostId, out var n)) return;
                // The ID leaves the table only when its last connection ends, which frees its
                // place under MaxHosts.
                if (n > 1) ids[hostId] = n - 1;
                else ids.Remove(hostId);
            }
        }

        public void SessionStarted(string accessKey)
        {
            lock (_lock) _sessions[accessKey] = _sessions.GetValueOrDefault(accessKey) + 1;
        }

        public void SessionEnded(string accessKey)
        {
            lock (_lock)
            {
                // The count never goes below zero.
                if (_sessions.GetValueOrDefault(accessKey) > 0) _sessions[accessKey]--;
            }
        }
    }
}
