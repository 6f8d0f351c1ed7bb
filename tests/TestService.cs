/*
 * Hosts the notifications service in-process with the given token. It first listens on port 0 so
 * the OS picks a free loopback port, then reads the bound address back from Urls; StartAgainAsync
 * listens again at that address after StopAsync, so a client sees a restart at the same URI.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using NotificationsService;

namespace SignalR.Client.Tests
{
  /// <summary>
  /// The stand-in notifications service, started in-process on a free loopback port.
  /// </summary>
  internal sealed class TestService : IAsyncDisposable
  {
    private readonly string _token;
    private WebApplication _app;

    private TestService(string token)
    {
      _token = token;
    }

    public string Address { get; private set; }
    public string Uri => $"{Address}/notifications";

    public static async Task<TestService> StartAsync(string token)
    {
      var service = new TestService(token);
      await service.ListenAsync("http://127.0.0.1:0");
      return service;
    }

    public Task StopAsync()
    {
      return _app.StopAsync();
    }

    /// <summary>
    /// Starts the service again on the port it had.
    /// </summary>
    public Task StartAgainAsync()
    {
      return ListenAsync(Address);
    }

    public async ValueTask DisposeAsync()
    {
      await _app.DisposeAsync();
    }

    private async Task ListenAsync(string urls)
    {
      // A stopped app is disposed before a new one is built for the same address.
      if (_app != null)
        await _app.DisposeAsync();
      _app = NotificationsServiceHost.Build(new[] { "--urls", urls, "--token", _token });
      await _app.StartAsync();
      Address = _app.Urls.First();
    }
  }
}
