using System.Collections.Immutable;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.ProgramProviders;
using Finkit.ManicTime.Plugins.Sources;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Plugins.Dialogs;

namespace ClientPlugins.Timelines.GoogleCalendar;

#pragma warning disable 67

/// <summary>
/// Marks this class for plugin discovery. Source and timeline share one identifier string, so
/// changing either constant alone splits records written under the old value.
/// </summary>
[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";
}
