// Stand-in for the host program's application settings: named values, snapshots and change callbacks.
using System.Collections.Immutable;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);
    }

    public class GlobalAppSettings
    {
        public const string DataDirName = "DataDir";
        public const string DayStartShiftName = "DayStartShift";

        private readonly object _lock = new();
        private ImmutableDictionary<string, object> _values = ImmutableDictionary<string, object>.Empty;
        private ImmutableList<Action<IGlobalAppSettingsSnapshot>> _subscribers = ImmutableList<Action<IGlobalAppSettingsSnapshot>>.Empty;

        public IGlobalAppSettingsSnapshot GetSnapshot(string scope = null, bool refresh = false) => new Snapshot(_values);

        /// <summary>Changes a setting and calls every subscriber with the new snapshot.</summary>
        public void Set(string name, object value)
        {
            lock (_lock)
            {
                _values = _values.SetItem(name, value);
            }
            var snapshot = GetSnapshot();
            foreach (var subscriber in _subscribers)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (_lock)
            {
                _subscribers = _subscribers.Add(onChanged);
            }
            return new Subscription(() => { lock (_lock) { _subscribers = _subscribers.Remove(onChanged); } });
        }

        private sealed class Snapshot(ImmutableDictionary<string, object> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string name) => ValueConverter.ConvertTo<T>(values.GetValueOrDefault(name));
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<string>(GlobalAppSettings.DataDirName);

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<TimeSpan?>(GlobalAppSettings.DayStartShiftName) ?? TimeSpan.Zero;
    }
}
