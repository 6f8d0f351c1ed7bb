/*
 * Wraps a SignalR hub connection that the first ConnectAsync builds and starts under retry
 * policies. The connection restarts itself from its Closed event unless DisconnectAsync has set
 * the intentional-disconnect flag. ConnectAsync and ReconnectAsync both lead to ConnectInnerAsync,
 * which starts the connection while holding a semaphore that DisconnectAsync also takes. Each
 * start attempt runs inside two Polly policies: an outer one that retries forever on 401 responses
 * after refreshing the token, and an inner one that retries other failures a fixed number of times
 * and then raises TimeoutException. SendMessageAsync waits for a connected state, then sends,
 * reconnecting when the link drops during a send.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AI.Enterprise.Contracts;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MessagePack;
using MessagePack.Resolvers;
using Polly;
using Polly.Retry;
using Utilities.Common.Extensions;

namespace SignalR.Client
{
  public sealed class SignalRClient : IAsyncDisposable
  {
    /// <summary>
    /// Attempts for the initial start in ConnectAsync only; later reconnects use MaxRetryCount from
    /// the connect params.
    /// </summary>
    private const int StartConnectRetryCount = 3;

    private static readonly TimeSpan StartConnectRetryInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Matches text such as "401 (Unauthorized)." in an exception message; both policies use it to
    /// tell token failures from other errors.
    /// </summary>
    private static readonly Regex UnauthorizedErrorMessageRegex = new Regex(@"401\s*\(Unauthorized\)\.?", RegexOptions.Compiled | RegexOptions.RightToLeft);
    /// <summary>
    /// Static, so this one gate serializes connection starts and stops across every SignalRClient
    /// instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim SemaphoreConnection = new(1, 1);

    private Func<CancellationToken, Task<string>> _accessTokenFactory;
    private SignalRConnectParams _connectParams;
    private HubConnection _connection;
    private string _currentAccessToken;
    private AsyncPolicy _reconnectPolicy;
    private AsyncPolicy _tokenExpiredPolicy;
    /// <summary>
    /// Set by DisconnectAsync and cleared after a successful start; while set, Closed does not
    /// trigger a reconnect and SendMessageAsync returns without sending.
    /// </summary>
    private bool _isDisconnected;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked so that only one ConnectAsync call runs at a
    /// time.
    /// </summary>
    private int _isConnecting;

    public SignalRClient(SignalRConnectParams connectParams, Func<CancellationToken, Task<string>> accessTokenFactory)
    {
      _connectParams = connectParams ?? throw new ArgumentNullException(nameof(connectParams));
      _accessTokenFactory = accessTokenFactory ?? throw new ArgumentNullException(nameof(accessTokenFactory));
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;
    public string ClientId => _connectParams.ClientId;

    public async Task ConfigureAsync(SignalRConnectParams connectParams, Func<CancellationToken, Task<string>> accessTokenFactory, CancellationToken cancellationToken = default)
    {
      if (IsConnected)
        throw new InvalidOperationException("can't configure started service");

      // The old connection is unhooked before disposal so that its Closed event does not start a
      // reconnect on a connection being discarded.
      if (_connection != null)
      {
        _connection.Closed -= OnDisconnectedAsync;
        await _connection.DisposeAsync();
        _connection = null;
      }

      _connectParams = connectParams ?? throw new ArgumentNullException(nameof(connectParams));
      _accessTokenFactory = accessTokenFactory ?? throw new ArgumentNullException(nameof(accessTokenFactory));

      // ConnectAsync builds the connection without refreshing the token, so the token loaded here
      // is the one the first connection sends.
      _currentAccessToken = await accessTokenFactory(cancellationToken);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default, InvokeOptions options = InvokeOptions.Default)
    {
      // Exchange returns the previous value, so only the caller that changes 0 to 1 proceeds; an
      // overlapping call returns at once without waiting for that start to finish.
      if (Interlocked.Exchange(ref _isConnecting, 1) == 0)
      {
        try
        {
          if (_connection == null)
          {
            await BuildConnectionAsync(false, cancellationToken, options);
          }
          if (_connection.State == HubConnectionState.Disconnected)
          {
            // The first start gets 3 attempts 5 seconds apart inside the 401 policy, whatever the
            // reconnect settings are.
            await GetReconnectPolicy(StartConnectRetryCount, StartConnectRetryInterval, options).ExecuteAsync(() => ConnectInnerAsync(cancellationToken));
          }
        }
        finally
        {
          Interlocked.Exchange(ref _isConnecting, 0);
        }
      }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
      await SemaphoreConnection.WaitAsync(cancellationToken);
      try
      {
        // The flag is set before StopAsync so that the Closed event raised by stopping sees it and
        // skips the reconnect.
        _isDisconnected = true;
        if (_connection != null)
          await _connection.StopAsync(cancellationToken);
      }
      finally
      {
        SemaphoreConnection.Release();
      }
    }

    /// <summary>
    /// Every On overload needs _connection, which ConnectAsync creates, so handlers are registered
    /// after ConnectAsync has built it.
    /// </summary>
    public void On(string methodName, Action handler)
    {
      _connection.On(methodName, handler);
    }

    public void On<T>(string methodName, Action<T> handler)
    {
      _connection.On(methodName, handler);
    }

    public void On(string methodName, Func<Task> handler)
    {
      _connection.On(methodName, Array.Empty<Type>(), async _ => await handler());
    }

    public void On<T>(string methodName, Func<T, Task> handler)
    {
      // Registers through the untyped overload with T as the only parameter type, and casts the
      // first received argument to T.
      _connection.On(methodName, new[] { typeof(T) }, async arg => await handler((T)arg.First()));
    }

    public async Task SendMessageAsync(string methodName, object data, CancellationToken cancellationToken = default)
    {
      var sended = false;
      var currentAtempt = 0;

      // After DisconnectAsync nothing is sent until a later successful start clears the flag.
      if (_isDisconnected)
        return;
      // Polls for a connected state up to MaxRetryCount times; with the defaults of 10 and 30
      // seconds that is up to 300 seconds, after which sending is tried whatever the state.
      while (_connection.State != HubConnectionState.Connected && currentAtempt < _connectParams.MaxRetryCount)
      {
        await Task.Delay(TimeSpan.FromSeconds(_connectParams.ConnectionRetryIntervalSecond), cancellationToken);
        currentAtempt++;
      }
      currentAtempt = 0;
      // Each failed send counts as an attempt, including one that is followed by a successful
      // reconnect.
      while (!sended && currentAtempt < _connectParams.MaxRetryCount)
      {
        try
        {
          currentAtempt++;
          await _connection.SendAsync(methodName, data, cancellationToken);
          sended = true;
        }
        catch (Exception ex)
        {
          // Only an unintended drop is repaired by reconnecting; failures on a live connection,
          // failures after cancellation and failures whose inner exception is a TimeoutException
          // go back to the caller.
          if (_connection.State == HubConnectionState.Disconnected && !_isDisconnected)
          {
            if (!cancellationToken.IsCancellationRequested && ex.InnerException is not TimeoutException)
              await ReconnectAsync(cancellationToken);
            else
              throw;
          }
          else
            throw;
        }
      }
    }

    public async ValueTask DisposeAsync()
    {
      if (_connection != null)
      {
        // Unhooked first so that disposing does not fire a reconnect.
        _connection.Closed -= OnDisconnectedAsync;
        await _connection.DisposeAsync();
      }
    }

    private async Task BuildConnectionAsync(bool needRefreshToken, CancellationToken cancellationToken, InvokeOptions options)
    {
      if (needRefreshToken)
        _currentAccessToken = await _accessTokenFactory(cancellationToken);

      // The client id and the cache flag reach the hub as query-string values.
      var builder = new HubConnectionBuilder().WithUrl($"{_connectParams.NotificationsServiceUri}?clientId={_connectParams.ClientId}&cache={_connectParams.UseServerCache}", httpOptions =>
      {
        // The provider reads the field on each request, so a token replaced by the 401 policy is
        // used on the next start attempt without rebuilding the connection.
        httpOptions.AccessTokenProvider = () => Task.FromResult(_currentAccessToken);
        if (_connectParams.HttpMessageHandlerFactory != null)
          httpOptions.HttpMessageHandlerFactory = _connectParams.HttpMessageHandlerFactory;
      });

      // JSON uses the Newtonsoft protocol; otherwise MessagePack is used with the standard
      // resolver.
      if (_connectParams.UseJsonFormatter)
        builder.AddNewtonsoftJsonProtocol();
      else
        builder.AddMessagePackProtocol(msgOptions =>
        {
          msgOptions.SerializerOptions = MessagePackSerializerOptions.Standard.WithResolver(StandardResolver.Instance);
        });
      _connection = builder.Build();
      _connection.Closed += OnDisconnectedAsync;
      // Built once from the params in force at the first build, then reused by every
      // ReconnectAsync.
      _reconnectPolicy ??= GetReconnectPolicy(_connectParams.MaxRetryCount, TimeSpan.FromSeconds(_connectParams.ConnectionRetryIntervalSecond), options);
    }

    private AsyncPolicy GetReconnectPolicy(int maxRetryCount, TimeSpan sleepInterval, InvokeOptions options)
    {
      // Created once per client. The delay is ln(n)/ln(1.3) seconds, so attempt 1 waits 0 s,
      // attempt 2 about 2.6 s and attempt 10 about 8.8 s. Before each retry the unauthorized
      // handler runs and a new token is fetched within 60 seconds; when no handler is set, the
      // same token is retried forever.
      _tokenExpiredPolicy ??= Policy.Handle<HttpRequestException>(x => UnauthorizedErrorMessageRegex.IsMatch(x.Message))
                                    .WaitAndRetryForeverAsync(retryAttempt => TimeSpan.FromSeconds(Math.Log(retryAttempt, 1.3)), async (_, _) =>
                                                                                                               {
                                                                                                                 if (_connectParams.OnUnauthorizedAccessHandler != null)
                                                                                                                 {
                                                                                                                   await _connectParams.OnUnauthorizedAccessHandler(this);
                                                                                                                   using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                                                                                                                   _currentAccessToken = await _accessTokenFactory(ct.Token);
                                                                                                                 }
                                                                                                               });
      // The inner policy handles everything except 401 and cancellation. Its callback runs after
      // each failure, and on the maxRetryCount-th failure it throws TimeoutException instead of
      // allowing another try, so maxRetryCount is the total number of attempts: with 3, attempts 1
      // to 3 fail and the third callback throws.
      var asyncPolicy = Policy.Handle<Exception>(x => !UnauthorizedErrorMessageRegex.IsMatch(x.Message) && !x.IsCanceledException())
                              .WaitAndRetryAsync(maxRetryCount, _ => sleepInterval, async (exception, _, retryCount, _) =>
                                                                                    {
                                                                                      if (retryCount == maxRetryCount)
                                                                                      {
                                                                                        var ex = new TimeoutException();
                                                                                        var timeoutErrorHandler = _connectParams.TimeoutErrorHandler;
                                                                                        // The timeout handler is skipped when options
                                                                                        // contain OnActionHaveBeenPerformOnceErrorHandler.
                                                                                        if (!options.Contains(InvokeOptions.OnActionHaveBeenPerformOnceErrorHandler) && timeoutErrorHandler != null)
                                                                                          await timeoutErrorHandler(ex);
                                                                                        throw ex;
                                                                                      }
                                                                                    });

      // The 401 policy is outermost, so a 401 passes the inner policy untouched and each outer
      // retry runs the inner policy with a fresh count; the TimeoutException is not an
      // HttpRequestException and leaves both policies.
      return _tokenExpiredPolicy.WrapAsync(asyncPolicy);
    }

    private Task OnDisconnectedAsync(Exception ex)
    {
      // The disconnect handler is raised on every close, intended or not.
      _connectParams.OnDisconnectEventHandler?.Invoke(this, ex);

      return !_isDisconnected ? ReconnectAsync() : Task.CompletedTask;
    }

    private async Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
      // Does nothing until a connection has been built, because that is where the policy is
      // created.
      if (_reconnectPolicy != null)
        await _reconnectPolicy.ExecuteAsync(() => ConnectInnerAsync(cancellationToken));
    }

    private async Task ConnectInnerAsync(CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      await SemaphoreConnection.WaitAsync(cancellationToken);
      try
      {
        // Another connect or reconnect may have started the connection while this one waited.
        if (_connection.State == HubConnectionState.Connected)
          return;
        await _connection.StartAsync(cancellationToken);
        // The handler runs before the flag is cleared, so after an earlier DisconnectAsync,
        // SendMessageAsync called inside it still returns early.
        _connectParams.AfterSuccessConnectHandler?.Invoke(this);
        // Clearing the flag here lets a ConnectAsync after DisconnectAsync restore automatic
        // reconnects and sending.
        _isDisconnected = false;
      }
      finally
      {
        SemaphoreConnection.Release();
      }
    }
  }
}
