/*
 * Tests SignalRClient against a TestService running in the same process: connecting with a token
 * over either transfer format, token refresh after a 401, the four handler forms, reconnecting
 * after a restart, connecting by hand, disconnecting, reconfiguring and disposing. Most tests
 * build their params with Params, whose handlers count connects and disconnects in the shared
 * fields and complete _disconnected on the first close. xUnit makes a new instance for each test,
 * so those fields start at zero every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SignalR.Client.Tests
{
  public class SignalRClientTests
  {
    /// <summary>
    /// The same value is passed to every TestService and returned by TokenFactory, so the service
    /// and the client agree on the token.
    /// </summary>
    private const string Token = "token";
    /// <summary>
    /// Bounds each await on a client event, so a client that never raises the event fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private static readonly Func<CancellationToken, Task<string>> TokenFactory = _ => Task.FromResult(Token);

    /// <summary>
    /// Completed by the first disconnect event raised through Params; TrySetResult lets later
    /// closes pass without throwing.
    /// </summary>
    private readonly TaskCompletionSource _disconnected = new();
    private int _connects;
    private int _disconnects;

    [Theory]
    [InlineData(false, "Binary")]
    [InlineData(true, "Text")]
    public async Task ConnectsWithTheTokenAndSendsOverEitherProtocol(bool useJsonFormatter, string format)
    {
      await using var service = await TestService.StartAsync(Token);
      var handlerFactoryCalls = 0;
      // useJsonFormatter true gives the Text transfer format and false gives Binary, as the two
      // InlineData rows and the check at the end show.
      var connectParams = new SignalRConnectParams(service.Uri, "client", TimeSpan.FromSeconds(1), useJsonFormatter,
                                                   afterSuccessConnectHandler: _ => _connects++,
                                                   httpMessageHandlerFactory: handler =>
                                                   {
                                                     handlerFactoryCalls++;
                                                     return handler;
                                                   },
                                                   useServerCache: true);
      // The service writes the query values and the transfer format of each connection it gets.
      var serviceOutput = new StringWriter();
      var console = Console.Out;
      // Console.Out is process-wide, so it is captured only around the connect and put back in the
      // finally even when an assertion fails.
      Console.SetOut(serviceOutput);
      try
      {
        await using var client = await ConnectAsync(connectParams, TokenFactory);

        Assert.True(client.IsConnected);
        Assert.Equal(1, _connects);
        Assert.NotEqual(0, handlerFactoryCalls);
        var echoed = new TaskCompletionSource<string>();
        client.On<string>("Echoed", text => echoed.TrySetResult(text));
        await client.SendMessageAsync("Echo", "hello");
        Assert.Equal("hello", await echoed.Task.WaitAsync(Wait));
      }
      finally
      {
        Console.SetOut(console);
      }
      // Checked after Console.Out is restored; cache=True comes from useServerCache and the format
      // from useJsonFormatter.
      Assert.Contains($"clientId=client cache=True format={format}", serviceOutput.ToString());
    }

    [Fact]
    public async Task RefreshesTheTokenWhenTheServiceAnswers401()
    {
      await using var service = await TestService.StartAsync(Token);
      var unauthorizedCalls = 0;
      // The first connect gets the expired token, which the service answers with a 401; the
      // handler then runs once and the retry dequeues the good token, while a third call would
      // throw on the empty queue.
      var tokens = new Queue<string>(new[] { "expired", Token });
      var connectParams = new SignalRConnectParams(service.Uri, "client", TimeSpan.FromSeconds(1),
                                                   onUnauthorizedAccessHandler: _ =>
                                                   {
                                                     unauthorizedCalls++;
                                                     return Task.CompletedTask;
                                                   });
      await using var client = await ConnectAsync(connectParams, _ => Task.FromResult(tokens.Dequeue()));

      Assert.True(client.IsConnected);
      Assert.Equal(1, unauthorizedCalls);
    }

    [Fact]
    public async Task RunsAllFourHandlerForms()
    {
      await using var service = await TestService.StartAsync(Token);
      await using var client = await ConnectAsync(Params(service.Uri), TokenFactory);
      var action = new TaskCompletionSource();
      var func = new TaskCompletionSource();
      var actionOfT = new TaskCompletionSource<string>();
      var funcOfT = new TaskCompletionSource<string>();
      // Two handlers for the same method name, one Action and one Func returning a Task; both must
      // run for the test to pass.
      client.On("Pong", () => action.TrySetResult());
      client.On("Pong", () =>
      {
        func.TrySetResult();
        return Task.CompletedTask;
      });
      client.On<string>("Echoed", text => actionOfT.TrySetResult(text));
      client.On<string>("Echoed", text =>
      {
        funcOfT.TrySetResult(text);
        return Task.CompletedTask;
      });

      await client.SendMessageAsync("Ping", null);
      await client.SendMessageAsync("Echo", "hello");

      // All four must complete within Wait, and the two typed handlers must also have received the
      // echoed text.
      await Task.WhenAll(action.Task, func.Task, actionOfT.Task, funcOfT.Task).WaitAsync(Wait);
      Assert.Equal("hello", await actionOfT.Task);
      Assert.Equal("hello", await funcOfT.Task);
    }

    [Fact]
    public async Task ReconnectsAfterTheServiceRestartsAndDeliversASendMadeMeanwhile()
    {
      await using var service = await TestService.StartAsync(Token);
      await using var client = await ConnectAsync(Params(service.Uri), TokenFactory);
      var echoed = new TaskCompletionSource<string>();
      client.On<string>("Echoed", text => echoed.TrySetResult(text));

      await service.StopAsync();
      await _disconnected.Task.WaitAsync(Wait);
      // Not awaited: the send starts while the client is disconnected and must finish once it
      // reconnects.
      var send = client.SendMessageAsync("Echo", "meanwhile");
      await service.StartAgainAsync();

      // The send itself would reconnect only after MaxRetryCount waits of a second each.
      await WaitUntilAsync(() => client.IsConnected);
      // WaitUntilAsync gives up quietly after five seconds, so the state is checked here.
      Assert.True(client.IsConnected);
      await send.WaitAsync(Wait);
      Assert.Equal("meanwhile", await echoed.Task.WaitAsync(Wait));
      // One close from the stop, and two connects: the first and the reconnect after the restart.
      Assert.Equal(1, _disconnects);
      Assert.Equal(2, _connects);
    }

    [Fact]
    public async Task ConnectingByHandDuringTheReconnectEndsWithoutATimeout()
    {
      await using var service = await TestService.StartAsync(Token);
      var timeouts = 0;
      // Set from inside the disconnect event to a connect started by hand, so it runs alongside
      // the client's own reconnect.
      Task connecting = null;
      var connectParams = new SignalRConnectParams(service.Uri, "client", TimeSpan.FromSeconds(1),
                                                   connectionErrorHandler: _ =>
                                                   {
                                                     Interlocked.Increment(ref timeouts);
                                                     return Task.CompletedTask;
                                                   },
                                                   disconnectEventHandler: (sender, _) => connecting = ((SignalRClient)sender).ConnectAsync());
      await using var client = await ConnectAsync(connectParams, TokenFactory);

      await service.StopAsync();
      // The service stays down until the handler has started its connect, so that connect overlaps
      // the reconnect.
      await WaitUntilAsync(() => connecting != null);
      await service.StartAgainAsync();

      // The close handler's reconnect comes up first; the connect made by hand retries after 5 s.
      await connecting.WaitAsync(TimeSpan.FromSeconds(15));
      Assert.True(client.IsConnected);
      // No connection error reported means the connect made by hand ended without a timeout.
      Assert.Equal(0, timeouts);
    }

    [Fact]
    public async Task HandlesOneCloseOnceAfterReconnectingByHand()
    {
      await using var service = await TestService.StartAsync(Token);
      // Not declared with await using, since the test disposes it itself and checks the counter
      // afterwards.
      var client = await ConnectAsync(Params(service.Uri), TokenFactory);
      await client.DisconnectAsync();
      await _disconnected.Task.WaitAsync(Wait);
      // The connect by hand counts as the second connect, so the reconnect after the restart makes
      // three.
      await client.ConnectAsync();

      await service.StopAsync();
      await service.StartAgainAsync();
      await WaitUntilAsync(() => _connects == 3);

      // One close came from DisconnectAsync and one from the restart.
      Assert.True(client.IsConnected);
      Assert.Equal(2, _disconnects);
      await client.DisposeAsync();
      // Gives a late disconnect event time to arrive; the unchanged count shows DisposeAsync
      // raises none.
      await Task.Delay(TimeSpan.FromSeconds(1));
      Assert.Equal(2, _disconnects);
    }

    [Fact]
    public async Task StaysDisconnectedAndDropsSendsAfterDisconnect()
    {
      await using var service = await TestService.StartAsync(Token);
      await using var client = await ConnectAsync(Params(service.Uri), TokenFactory);

      await client.DisconnectAsync();
      // The send after DisconnectAsync returns without throwing and does not reconnect; the delay
      // gives any reconnect time to show.
      await client.SendMessageAsync("Echo", "dropped");
      await Task.Delay(TimeSpan.FromSeconds(2));

      Assert.False(client.IsConnected);
      Assert.Equal(1, _connects);
    }

    [Fact]
    public async Task ReconfiguresOnlyWhileDisconnected()
    {
      const string secondToken = "second token";
      await using var first = await TestService.StartAsync(Token);
      await using var second = await TestService.StartAsync(secondToken);
      await using var client = await ConnectAsync(Params(first.Uri), TokenFactory);
      var secondParams = Params(second.Uri);

      // ConfigureAsync throws while connected; after DisconnectAsync it switches the client to the
      // second service and its token.
      await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConfigureAsync(secondParams, _ => Task.FromResult(secondToken)));
      await client.DisconnectAsync();
      await client.ConfigureAsync(secondParams, _ => Task.FromResult(secondToken));
      await client.ConnectAsync().WaitAsync(Wait);

      Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task DisposeClosesWithoutReconnect()
    {
      await using var service = await TestService.StartAsync(Token);
      var client = await ConnectAsync(Params(service.Uri), TokenFactory);

      await client.DisposeAsync();
      await Task.Delay(TimeSpan.FromSeconds(2));

      Assert.False(client.IsConnected);
      // DisposeAsync closes the connection without raising a disconnect event, and the single
      // connect shows no reconnect followed.
      Assert.Equal(0, _disconnects);
      Assert.Equal(1, _connects);
    }

    /// <summary>
    /// Builds params with a one-second retry interval and handlers that update the shared counters
    /// atomically, since they may run off the test's thread.
    /// </summary>
    private SignalRConnectParams Params(string uri)
    {
      return new SignalRConnectParams(uri, "client", TimeSpan.FromSeconds(1),
                                      afterSuccessConnectHandler: _ => Interlocked.Increment(ref _connects),
                                      disconnectEventHandler: (_, _) =>
                                      {
                                        Interlocked.Increment(ref _disconnects);
                                        _disconnected.TrySetResult();
                                      });
    }

    /// <summary>
    /// Constructs the client, configures it with the same pair, then connects, throwing
    /// TimeoutException if that takes longer than Wait.
    /// </summary>
    private static async Task<SignalRClient> ConnectAsync(SignalRConnectParams connectParams, Func<CancellationToken, Task<string>> tokenFactory)
    {
      var client = new SignalRClient(connectParams, tokenFactory);
      await client.ConfigureAsync(connectParams, tokenFactory);
      await client.ConnectAsync().WaitAsync(Wait);
      return client;
    }

    /// <summary>
    /// Polls for at most five seconds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
      // The condition is checked before each 100 ms delay, so an already true condition returns at
      // once; nothing is thrown when it stays false.
      for (var polls = 0; polls < 50 && !condition(); polls++)
        await Task.Delay(100);
    }
  }
}
