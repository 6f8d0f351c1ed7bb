/*
 * Holds immutable settings for SignalRClient: the constructor checks the two required strings,
 * fills in defaults and turns the retry interval into whole seconds, and the client reads the
 * properties when it builds the connection, its retry policies and its event callbacks.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SignalR.Client
{
  public sealed class SignalRConnectParams
  {
    public SignalRConnectParams(string notificationsServiceUri,
                                string clientId,
                                TimeSpan? connectionRetryInterval,
                                bool useJsonFormatter               = false,
                                int maxRetryCount                   = 10,
                                Action<SignalRClient> afterSuccessConnectHandler = null,
                                Func<SignalRClient, Task> onUnauthorizedAccessHandler = null,
                                Func<Exception, Task> connectionErrorHandler = null,
                                EventHandler<Exception> disconnectEventHandler = null,
                                Func<HttpMessageHandler, HttpMessageHandler> httpMessageHandlerFactory = null,
                                bool useServerCache = false)
    {
      // Null and empty strings both throw ArgumentNullException.
      if (string.IsNullOrEmpty(notificationsServiceUri))
        throw new ArgumentNullException(nameof(notificationsServiceUri));
      if (string.IsNullOrEmpty(clientId))
        throw new ArgumentNullException(nameof(clientId));

      ClientId = clientId;
      UseServerCache = useServerCache;
      UseJsonFormatter = useJsonFormatter;
      NotificationsServiceUri = notificationsServiceUri;
      // Stored as TimeoutErrorHandler, which the client calls when its connect attempts run out.
      TimeoutErrorHandler = connectionErrorHandler;
      // Not validated; the client uses it as the number of polls for a connected state, the number
      // of send attempts and the number of reconnect attempts.
      MaxRetryCount = maxRetryCount;
      // A null interval means 30 seconds. Otherwise TotalSeconds is rounded to the nearest integer
      // with ties to even, so 2.5 s becomes 2 and 0.4 s becomes 0, which removes the delay between
      // retries.
      ConnectionRetryIntervalSecond = connectionRetryInterval != null ? Convert.ToInt32(connectionRetryInterval.Value.TotalSeconds) : 30;
      AfterSuccessConnectHandler = afterSuccessConnectHandler;
      OnUnauthorizedAccessHandler = onUnauthorizedAccessHandler;
      OnDisconnectEventHandler = disconnectEventHandler;
      HttpMessageHandlerFactory = httpMessageHandlerFactory;
    }


    /// <summary>
    /// The properties are get-only, so a client's settings change only when a new instance is
    /// passed to ConfigureAsync.
    /// </summary>
    public string NotificationsServiceUri { get; }
    public int ConnectionRetryIntervalSecond { get; }
    public int MaxRetryCount { get; }
    public Action<SignalRClient> AfterSuccessConnectHandler { get; }
    public Func<SignalRClient, Task> OnUnauthorizedAccessHandler { get; }
    public Func<Exception, Task> TimeoutErrorHandler { get; }
    public EventHandler<Exception> OnDisconnectEventHandler { get; }
    public Func<HttpMessageHandler, HttpMessageHandler> HttpMessageHandlerFactory { get; }
    public string ClientId { get; }
    public bool UseJsonFormatter { get; }
    public bool UseServerCache { get; }
  }
}
