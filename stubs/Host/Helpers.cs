// Stand-in for the host program's shared helpers and its log.
using System.IO;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("ERROR " + exception);

        public static void WriteInfo(string format, params object[] args) =>
            Console.Error.WriteLine("INFO " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ValueConverter
    {
        /// <summary>
        /// Gives a stored value as T; a value read from JSON or typed as text is converted.
        /// </summary>
        public static T ConvertTo<T>(object value) => value switch
        {
            null => default,
            T typed => typed,
            _ => JToken.FromObject(value).ToObject<T>(),
        };
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// Keeps at most capacity entries (no bound when null), dropping the least recently used, and
    /// forgets an entry once its lifetime has passed since it was set.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _lifetime;
        private readonly Dictionary<TKey, (TValue Value, DateTime SetAt, long LastUse)> _entries = new();
        private long _uses;

        public LruCache(int? capacity, TimeSpan? lifetime)
        {
            _capacity = capacity;
            _lifetime = lifetime;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
            {
                return default;
            }
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry))
                {
                    return default;
                }
                if (DateTime.UtcNow - entry.SetAt > _lifetime)
                {
                    _entries.Remove(key);
                    return default;
                }
                _entries[key] = entry with { LastUse = ++_uses };
                return entry.Value;
            }
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                {
                    _entries[key] = (value, DateTime.UtcNow, ++_uses);
                    if (_entries.Count > _capacity)
                    {
                        _entries.Remove(_entries.MinBy(e => e.Value.LastUse).Key);
                    }
                }
            }
        }
    }
}
