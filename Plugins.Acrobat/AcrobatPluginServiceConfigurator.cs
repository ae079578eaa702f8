using Microsoft.Extensions.DependencyInjection;


namespace Plugins.Acrobat
{
  public class AcrobatPluginServiceConfigurator : ManicTime.IServiceConfigurator
  {
    public void ConfigureServices(IServiceCollection services)
    {
      // Registered as a singleton, so the retriever's per-title cache lives across tracking calls.
      services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, AcrobatRetreiver>();
    }
  }
}
