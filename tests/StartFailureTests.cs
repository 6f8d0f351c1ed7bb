/*
 * Checks how ConnectAsync fails when nothing answers at the service address: it makes three start
 * attempts and then throws TimeoutException, calling the connection error handler once with the
 * default options and never with OnActionHaveBeenPerformOnceErrorHandler. A token that is already
 * cancelled stops it before any attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AI.Enterprise.Contracts;
using Xunit;

namespace SignalR.Client.Tests
{
  public class StartFailureTests
  {
    private int _attempts;
    private int _errorHandlerCalls;

    [Theory]
    [InlineData(InvokeOptions.Default, 1)]
    [InlineData(InvokeOptions.OnActionHaveBeenPerformOnceErrorHandler, 0)]
    public async Task GivesUpAfterThreeAttempts(InvokeOptions options, int expectedErrorHandlerCalls)
    {
      await Assert.ThrowsAsync<TimeoutException>(() => NewClient().ConnectAsync(options: options));

      Assert.Equal(3, _attempts);
      Assert.Equal(expectedErrorHandlerCalls, _errorHandlerCalls);
    }

    [Fact]
    public async Task StopsAtOnceWhenCancelled()
    {
      // The token is cancelled from the start; ThrowsAnyAsync also accepts TaskCanceledException,
      // which derives from OperationCanceledException.
      await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NewClient().ConnectAsync(new CancellationToken(true)));

      // No handler was built, so cancellation is checked before the first attempt.
      Assert.Equal(0, _attempts);
      Assert.Equal(0, _errorHandlerCalls);
    }

    /// <summary>
    /// A client of a service where nothing listens; each start attempt builds one HTTP handler.
    /// </summary>
    private SignalRClient NewClient()
    {
      var connectParams = new SignalRConnectParams("http://127.0.0.1:1/notifications", "client", TimeSpan.FromSeconds(1),
                                                   connectionErrorHandler: _ =>
                                                   {
                                                     _errorHandlerCalls++;
                                                     return Task.CompletedTask;
                                                   },
                                                   httpMessageHandlerFactory: handler =>
                                                   {
                                                     // Returns the handler unchanged, so counting is all
                                                     // it adds.
                                                     _attempts++;
                                                     return handler;
                                                   });
      return new SignalRClient(connectParams, _ => Task.FromResult("token"));
    }
  }
}
