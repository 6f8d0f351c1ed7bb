/*
 * Builds the notifications service host from the arguments and runs it.
 */
namespace NotificationsService
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      NotificationsServiceHost.Build(args).Run();
    }
  }
}
