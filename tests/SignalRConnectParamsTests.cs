/*
 * Checks that SignalRConnectParams throws ArgumentNullException for a null or empty uri or client
 * id, and keeps the retry interval in whole seconds, defaulting to 30 when none is given.
 */
using System;
using SignalR.Client;
using Xunit;

namespace SignalR.Client.Tests
{
  public class SignalRConnectParamsTests
  {
    [Fact]
    public void RejectsMissingUriOrClientIdAndRoundsRetryInterval()
    {
      Assert.Throws<ArgumentNullException>(() => new SignalRConnectParams(null, "client", null));
      Assert.Throws<ArgumentNullException>(() => new SignalRConnectParams("", "client", null));
      Assert.Throws<ArgumentNullException>(() => new SignalRConnectParams("http://127.0.0.1/notifications", null, null));
      Assert.Throws<ArgumentNullException>(() => new SignalRConnectParams("http://127.0.0.1/notifications", "", null));

      // 1.4 seconds becomes 1, the fraction being dropped.
      Assert.Equal(1, new SignalRConnectParams("http://127.0.0.1/notifications", "client", TimeSpan.FromSeconds(1.4)).ConnectionRetryIntervalSecond);
      Assert.Equal(30, new SignalRConnectParams("http://127.0.0.1/notifications", "client", null).ConnectionRetryIntervalSecond);
    }
  }
}
