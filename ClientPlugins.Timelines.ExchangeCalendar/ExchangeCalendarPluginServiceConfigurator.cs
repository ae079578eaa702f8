/*
 * Registers the calendar plugin's services with the dependency-injection container, so that
 * fetchers, loaders and the wizard receive them through constructor injection.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // A singleton lifetime gives every consumer one shared instance, so credentials and
            // authentication state persist across calls.
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<DataAccessApi>();

            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
