/*
 * Registers the plugin's services by building one shared instance of each retriever by hand. The
 * title retriever receives the plugin's assembly and content directories and the same jump-list
 * retriever that the plugin later switches on or off.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

using ManicTime;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator {

  private readonly PluginContext pluginContext;

  public CustomTitlePluginServiceConfigurator (PluginContext pluginContext) {
    this.pluginContext = pluginContext;
  }

  public void ConfigureServices (IServiceCollection services) {
    var jumpListRecentFileRetriever = new JumpListRecentFileRetriever ();
    var customTitleRetreiver = new CustomTitleRetreiver (pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);

    services.AddSingleton<JumpListRecentFileRetriever> (jumpListRecentFileRetriever);
    // The same object is registered under both the interface and the concrete type, so either
    // lookup returns one shared instance.
    services.AddSingleton<IDocumentRetreiver> (customTitleRetreiver);
    services.AddSingleton<CustomTitleRetreiver> (customTitleRetreiver);
  }
}
