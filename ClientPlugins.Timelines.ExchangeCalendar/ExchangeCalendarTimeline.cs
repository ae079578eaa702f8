/*
 * Defines a timeline type that keeps its calendar settings and token data in the base class's
 * Properties dictionary instead of in fields, so they are stored and loaded with the timeline.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            // Each getter reads the entry keyed by the property's own name through
            // GetPropertyValueOrDefault, and each setter overwrites that key. Renaming a property
            // therefore changes its key, and values saved under the old name are no longer found.
            get { return GetPropertyValueOrDefault<int>(nameof(Color)); }
            set { Properties[nameof(Color)] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>(nameof(AccessToken)); }
            set { Properties[nameof(AccessToken)] = value; }
        }

        /// <summary>
        /// The token cache bytes are held here as an int array, while the authentication code works
        /// with a byte array.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); }
            set { Properties[nameof(SerializedTokenCache)] = value; }
        }

        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); }
            set { Properties[nameof(ValidUntilUtc)] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); }
            set { Properties[nameof(SerializedTokenCacheFormat)] = value; }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId)); }
            set { Properties[nameof(ExchangeCalendarId)] = value; }
        }

        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars)); }
            set { Properties[nameof(SelectedCalendars)] = value; }
        }

        /// <summary>
        /// Only forwards its arguments, because all state lives in Properties.
        /// </summary>
        public ExchangeCalendarTimeline(
            TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
