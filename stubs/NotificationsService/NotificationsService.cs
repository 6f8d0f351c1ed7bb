// Stand-in for the real notifications service, which can't be had here: one SignalR hub at
// /notifications that speaks MessagePack and Newtonsoft JSON and accepts only the bearer token
// given in its --token setting.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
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
        if (context.Request.Headers.Authorization != expectedAuthorization)
        {
          context.Response.StatusCode = StatusCodes.Status401Unauthorized;
          return;
        }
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
      var query = Context.GetHttpContext().Request.Query;
      Console.WriteLine($"connected: clientId={query["clientId"]} cache={query["cache"]}");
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
    /// Calls the caller back with "Pong", which has no arguments.
    /// </summary>
    public Task Ping()
    {
      return Clients.Caller.SendAsync("Pong");
    }
  }
}
