// Stand-in for the host program's timelines: timeline and source types, the registries that the
// plug-ins fill, timelines with their stored properties, and the entities shown on them.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getDisplayName)
            : this(typeName, getDisplayName, null)
        {
        }

        public TimelineType(string typeName, Func<string> getDisplayName, Func<Activity> createActivity)
        {
            TypeName = typeName;
            _getDisplayName = getDisplayName;
            CreateActivity = createActivity;
        }

        public string TypeName { get; }

        public Func<Activity> CreateActivity { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    /// <summary>A timeline keeps its settings in Properties, the form in which they are stored.</summary>
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
        }

        public ConcurrentDictionary<string, object> Properties { get; } = new();

        public TimelineType TimelineType { get; }

        public string DisplayName { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public string TimelineKey { get; set; }

        public long Timestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) ? ValueConverter.ConvertTo<T>(value) : default;
    }

    /// <summary>The collection form of timeline type registration.</summary>
    public class TimelineTypes(ITimelineTypeRegistry registry)
    {
        public void Add(TimelineType timelineType) => registry.RegisterTimeline(timelineType);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; } = Guid.NewGuid().ToString();
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string timelineTypeName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public enum SourceTypeCapability
    {
        CanAddTimeline = 1,
    }

    public static class SourceTypeTranslationKeys
    {
        public const string DescriptionKey = "SourceType.Description";
        public const string DetailsKey = "SourceType.Details";
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int capabilities)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Capabilities = capabilities;
        }

        public SourceType(string name, Func<string> getDisplayName, Func<string> getDescription, TimelineType[] timelineTypes,
            Func<Timeline> createTimeline, string addTimelineView, bool isHidden)
            : this(name, getDisplayName, (int)SourceTypeCapability.CanAddTimeline)
        {
            GetDescription = getDescription;
            TimelineTypes = timelineTypes;
            CreateTimeline = createTimeline;
            AddTimelineView = addTimelineView;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public Func<string> GetDescription { get; private set; }
        public int Capabilities { get; }
        public TimelineType[] TimelineTypes { get; } = [];
        public Func<Timeline> CreateTimeline { get; }
        public string AddTimelineView { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> create);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
    }

    /// <summary>The collection form of source type registration.</summary>
    public interface ISourceTypes
    {
        void Add(SourceType sourceType);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }

    /// <summary>
    /// Keeps what the plug-ins register, in either form, and makes timelines and their entities from it.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ISourceTypes, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentQueue<(string TypeName, Type Type, Func<object> Create)> _entityFactories = new();

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterTimeline(TimelineType timelineType)
        {
            TimelineTypes[timelineType.TypeName] = timelineType;
            if (timelineType.CreateActivity != null)
            {
                RegisterTimelineEntityFactory(timelineType.TypeName, timelineType.CreateActivity);
            }
        }

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline =>
            _timelineFactories[timelineTypeName] = create;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) =>
            _entityFactories.Enqueue((timelineTypeName, typeof(T), () => create()));

        public void RegisterSourceType(SourceType sourceType)
        {
            SourceTypes[sourceType.Name] = sourceType;
            if (sourceType.CreateTimeline != null)
            {
                _timelineFactories[sourceType.Name] = sourceType.CreateTimeline;
            }
        }

        public void Add(SourceType sourceType) => RegisterSourceType(sourceType);

        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> create) =>
            AddTimelineViewModelFactories[sourceTypeName] = () => create();

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) =>
            ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) =>
            DayViewLoaders[sourceTypeName] = loader;

        /// <summary>A timeline of the given type, or, with no type named, of the source's own type.</summary>
        public Timeline Create(string sourceTypeName, string timelineTypeName)
            => _timelineFactories[string.IsNullOrEmpty(timelineTypeName) ? sourceTypeName : timelineTypeName]();

        public T Create<T>(Timeline timeline) where T : new()
        {
            var factory = _entityFactories.FirstOrDefault(f =>
                f.TypeName == timeline.TimelineType?.TypeName && typeof(T).IsAssignableFrom(f.Type));
            return factory.Create != null ? (T)factory.Create() : new T();
        }
    }
}
