using System.IO;
using Microsoft.AspNetCore.Builder;

namespace Tests;

/// <summary>The stand-in calendar server on a free loopback port, with the tests' data file.</summary>
public sealed class CalendarServerFixture : IDisposable
{
    private readonly WebApplication _server;

    public CalendarServerFixture()
    {
        _server = CalendarServer.StandInServer.Create(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"), "http://127.0.0.1:0");
        _server.StartAsync().GetAwaiter().GetResult();
        Address = _server.Urls.First() + "/";
    }

    public string Address { get; }

    /// <summary>Stops at once, without waiting for the clients' kept-alive connections.</summary>
    public void Dispose() => _server.StopAsync(new CancellationToken(true)).GetAwaiter().GetResult();
}
