using System;
using System.Threading;
using System.Threading.Tasks;
using SignalR.Client;

namespace Example
{
  /// <summary>
  /// Usage: Example SERVICE_URI CLIENT_ID TOKEN. Sends each line of standard input to the service's
  /// Echo method and prints what comes back.
  /// </summary>
  public static class Program
  {
    public static async Task Main(string[] args)
    {
      var connectParams = new SignalRConnectParams(args[0], args[1], TimeSpan.FromSeconds(1));
      Func<CancellationToken, Task<string>> tokenFactory = _ => Task.FromResult(args[2]);
      var client = new SignalRClient(connectParams, tokenFactory);
      await client.ConfigureAsync(connectParams, tokenFactory);
      await client.ConnectAsync();
      // Each line waits for its echo, so the end of input doesn't cut the last answers off.
      var echoed = new SemaphoreSlim(0);
      client.On<string>("Echoed", text =>
      {
        Console.WriteLine($"echoed: {text}");
        echoed.Release();
      });

      string line;
      while ((line = Console.ReadLine()) != null)
      {
        await client.SendMessageAsync("Echo", line);
        await echoed.WaitAsync(TimeSpan.FromSeconds(10));
      }

      await client.DisconnectAsync();
    }
  }
}
