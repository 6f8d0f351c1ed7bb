// Stand-in for the real notifications service, which can't be had here: one SignalR hub at
// /notifications that speaks MessagePack and Newtonsoft JSON and accepts only the bearer token
// given in its --token setting.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace NotificationsService
{
  public static class NotificationsServiceHost
  {
    /// <summary>
    /// Builds the service from command-line settings such as --urls and --token.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
      var builder = WebApplication.CreateBuilder(args);
      builder.Services.AddSignalR().AddMessagePackProtocol().AddNewtonsoftJsonProtocol();
      var app = builder.Build();
      var expectedAuthorization = $"Bearer {app.Configuration["token"]}";
      app.Use(async (context, next) =>
      {
        // While stopping it takes no new connection, so a client reconnects to the next start.
        if (app.Lifetime.ApplicationStopping.IsCancellationRequested)
          context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        else if (context.Request.Headers.Authorization != expectedAuthorization)
          context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        else
          await next();
      });
      app.MapHub<NotificationsHub>("/notifications");
      return app;
    }
  }

  public class NotificationsHub : Hub
  {
    public override Task OnConnectedAsync()
    {
      // The format is Binary over MessagePack and Text over JSON.
      var query = Context.GetHttpContext().Request.Query;
      var format = Context.Features.Get<ITransferFormatFeature>().ActiveFormat;
      Console.WriteLine($"connected: clientId={query["clientId"]} cache={query["cache"]} format={format}");
      return base.OnConnectedAsync();
    }

    /// <summary>
    /// Sends the data back to the caller as "Echoed".
    /// </summary>
    public Task Echo(object data)
    {
      return Clients.Caller.SendAsync("Echoed", data);
    }

    /// <summary>
    /// Calls the caller back with "Pong", which has no arguments. The client always sends one
    /// argument, so it is taken and left unused.
    /// </summary>
    public Task Ping(object data)
    {
      return Clients.Caller.SendAsync("Pong");
    }
  }
}
