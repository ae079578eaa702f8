// Stand-in for the host program's plug-in loading: it registers the host services, runs the
// configurators of the loaded parts, creates their [Plugin] classes and calls their [Plugin] methods.
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        /// <summary>The part's name.</summary>
        public string Spec { get; }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }

    /// <summary>
    /// Loads the given part assemblies into one container, the way the host does at start.
    /// </summary>
    public sealed class PluginLoader : IDisposable
    {
        private readonly ServiceProvider _provider;
        private readonly List<object> _plugins = new();

        public PluginLoader(string dataDir, IEnumerable<Assembly> parts)
        {
            Settings.Set(GlobalAppSettings.DataDirName, dataDir);
            var services = new ServiceCollection();
            services.AddSingleton(Settings);
            services.AddSingleton<ITimelineTypeRegistry>(Timelines);
            services.AddSingleton<ISourceTypeRegistry>(Timelines);
            services.AddSingleton<ISourceTypes>(Timelines);
            services.AddSingleton<ITimelineFactory>(Timelines);
            services.AddSingleton<ITimelineEntityFactory>(Timelines);
            services.AddSingleton<TimelineTypes>();
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE, PassThroughPE>();
            services.AddSingleton<TimelinesMessageClient>();

            var contexts = parts.Select(a => (Types: LoadableTypes(a), Context: new PluginContext(
                a.GetName().Name, Path.GetDirectoryName(a.Location), Path.Combine(dataDir, "Plugins", a.GetName().Name)))).ToList();
            foreach (var (types, context) in contexts)
            {
                foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    ((IServiceConfigurator)Create(type, context)).ConfigureServices(services);
                }
            }

            _provider = services.BuildServiceProvider();
            foreach (var (types, context) in contexts)
            {
                foreach (var type in types.Where(t => t.IsDefined(typeof(PluginAttribute), false)))
                {
                    var plugin = Create(type, context);
                    _plugins.Add(plugin);
                    foreach (var method in type.GetMethods().Where(m => m.IsDefined(typeof(PluginAttribute), false)))
                    {
                        method.Invoke(plugin, Arguments(method.GetParameters(), context));
                    }
                }
            }

            DocumentRetreivers = _provider.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToList();
            StatusProviders = _provider.GetServices<IApplicationStatusProvider>()
                .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority ?? 0).ToList();
        }

        public GlobalAppSettings Settings { get; } = new();

        public TimelineRegistry Timelines { get; } = new();

        public IReadOnlyList<IDocumentRetreiver> DocumentRetreivers { get; }

        public IReadOnlyList<IApplicationStatusProvider> StatusProviders { get; }

        /// <summary>The first document that a retriever finds, asked in call order.</summary>
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            DocumentRetreivers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);

        /// <summary>The first status that a provider gives, asked by priority.</summary>
        public ApplicationStatus? GetStatus(ActiveProcess process) =>
            StatusProviders.Select(p => p.GetApplicationStatus(process, IntPtr.Zero)).FirstOrDefault(s => s != null);

        /// <summary>
        /// Makes a timeline by its source's registered factory from its stored form: JSON with
        /// sourceType, displayName, timelineKey and properties.
        /// </summary>
        public Timeline LoadTimeline(string json)
        {
            var stored = JObject.Parse(json);
            var timeline = Timelines.Create((string)stored["sourceType"], "");
            timeline.SourceTypeName = (string)stored["sourceType"];
            timeline.DisplayName = (string)stored["displayName"];
            timeline.TimelineKey = (string)stored["timelineKey"];
            foreach (var property in (stored["properties"] as JObject)?.Properties() ?? [])
            {
                timeline.Properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;
            }
            return timeline;
        }

        /// <summary>The timeline's activities for the days from..to, by its source's fetcher.</summary>
        public IEnumerable<Activity> FetchActivities(Timeline timeline, DateOnly from, DateOnly to) =>
            Timelines.ActivityFetchers[timeline.SourceTypeName]
                .Enumerate(timeline, from.DayNumber, to.DayNumber, null, DefaultNodeBehavior.Include);

        /// <summary>
        /// Asks the timelines' day-view loader for the days from..to and gives every callback it
        /// makes until each timeline is reported or a minute has passed.
        /// </summary>
        public List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)> LoadDayView(
            IReadOnlyCollection<Timeline> timelines, DateOnly from, DateOnly to)
        {
            var callbacks = new BlockingCollection<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
            Timelines.DayViewLoaders[timelines.First().SourceTypeName].BeginLoad(
                timelines.ToDictionary(t => t, _ => (object)null), from.ToDateTime(TimeOnly.MinValue),
                to.AddDays(1).ToDateTime(TimeOnly.MinValue), (results, error) => callbacks.Add((results, error)));

            var received = new List<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
            var reported = new HashSet<Timeline>();
            while (!reported.SetEquals(timelines) && callbacks.TryTake(out var callback, TimeSpan.FromMinutes(1)))
            {
                received.Add(callback);
                reported.UnionWith(callback.Item1?.Keys ?? (IEnumerable<Timeline>)timelines);
            }
            return received;
        }

        public void Dispose()
        {
            foreach (var plugin in _plugins.OfType<IDisposable>())
            {
                plugin.Dispose();
            }
            _provider.Dispose();
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that need a framework this platform lacks (WPF views) are left out.
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        private object Create(Type type, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(Arguments(constructor.GetParameters(), context));
        }

        private object[] Arguments(ParameterInfo[] parameters, PluginContext context) =>
            parameters.Select(p => p.ParameterType == typeof(PluginContext) ? context
                : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? GetType().GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)
                        .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(this, null)
                    : _provider.GetRequiredService(p.ParameterType)).ToArray();

        private Func<T> Factory<T>() => () => _provider.GetRequiredService<T>();
    }
}
