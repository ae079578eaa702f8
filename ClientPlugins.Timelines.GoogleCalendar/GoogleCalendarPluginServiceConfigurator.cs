/*
 * Registers the Google Calendar plugin's services with the dependency injection container,
 * building the calendar service from the plugin's content directory and letting the container
 * construct the rest.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Immutable;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(
        PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built by hand because it needs the content directory from the plugin context; the
        // container hands out this one instance.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();

        // Transient, so each opening of the add-timeline wizard gets a fresh view model.
        services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
    }
}
