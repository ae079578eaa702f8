// Stand-in for the host program's client services and helpers that the timeline plug-ins use:
// translations, logging, colours, day-start shifting, stored-password protection and saving.
using System.Drawing;
using System.Globalization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Shared
{
    using Finkit.ManicTime.Plugins;

    /// <summary>Gives every key back as its own translation.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public static class TranslationKeys
    {
        public const string SelectCalendarMessageTitle = "SelectCalendarMessageTitle";
        public const string SelectCalendarMessage = "SelectCalendarMessage";
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protection of stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string protectedText);
    }

    /// <summary>Keeps passwords as they are given.</summary>
    public class PassThroughPE : IPE
    {
        public string Decrypt(string protectedText) => protectedText;
    }
}

namespace Finkit.ManicTime.Client
{
    public enum LogVerbosityLevel
    {
        Debug,
    }

    public static class LogSystem
    {
        public static void LogEx(Exception exception, LogVerbosityLevel level, string message) =>
            Console.Error.WriteLine($"{level.ToString().ToUpperInvariant()} {message}: {exception}");
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static Color FromArgb(int argb) => Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public record SaveTimelineResult(long Timestamp);

    /// <summary>Saves timelines for the client: each save gives the timeline a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken) =>
            Task.FromResult(new SaveTimelineResult(Interlocked.Increment(ref _lastTimestamp)));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>Packs a colour as 0xRRGGBB.</summary>
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>Parses "#RRGGBB" into the packed form.</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        /// <summary>Parses "#RRGGBB" into an opaque ARGB value.</summary>
        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    public static class DateExtensions
    {
        /// <summary>The day number of a date, the form in which timelines are asked for days.</summary>
        public static int DateOfDay(this DateTime time) => DateOnly.FromDateTime(time).DayNumber;

        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>A day starts at its date's midnight plus the day-start shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);
    }

    public static class DateTimeHelper
    {
        /// <summary>The time on the unshifted clock: the time less the shift.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The date of the day that a time belongs to.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The date of a time that is given on the unshifted clock.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Local ? time : time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string text) =>
            string.IsNullOrEmpty(text) || text == displayName ? displayName : displayName + Environment.NewLine + text;

        public static string GetPluginDetailsDescription(this string displayName, string text) =>
            string.IsNullOrEmpty(text) ? displayName : text;
    }
}
