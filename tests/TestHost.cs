using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads parts through the host stand-in's loader into a data folder of their own.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(params Assembly[] parts) : this(null, parts)
    {
    }

    /// <param name="prepare">Runs on the data folder before the parts are loaded.</param>
    public TestHost(Action<string> prepare, params Assembly[] parts)
    {
        DataDir = Directory.CreateTempSubdirectory("plugins-test").FullName;
        prepare?.Invoke(DataDir);
        Loader = new PluginLoader(DataDir, parts);
    }

    public string DataDir { get; }

    public PluginLoader Loader { get; }

    public static void WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
    }

    /// <summary>Times in the tests are written for a machine whose clock is on UTC.</summary>
    [ModuleInitializer]
    internal static void UseUtcClock()
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
    }

    public void Dispose()
    {
        Loader.Dispose();
        Directory.Delete(DataDir, true);
    }
}
