/*
 * Adapts the base timeline to hold a group color and the calendars to show, keeping both in the
 * inherited property store under decoded keys instead of in fields of its own.
 */
using System;
using System.IO.Packaging;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(StringDecoder.GetString(39298));
            set => Properties[StringDecoder.GetString(39073)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(StringDecoder.GetString(39470));
            // The getter and setter decode the same key, so an assigned array is read back from
            // that entry.
            set => Properties[StringDecoder.GetString(39470)] = value;
        }

        public GoogleCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }
    }
}
