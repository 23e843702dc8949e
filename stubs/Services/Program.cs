// Stands in for the remote servers Evmeria.Lornelin calls: starts the logging service, the configuration
// service, the what-is-my-IP page and the SFTP connectivity endpoint on 127.0.0.1, then prints "listening".
// Usage: dotnet ServicesStandIn.dll <data-folder> <logging-port> <config-port> <ip-page-port> <sftp-port>
using System.Net;

namespace ServicesStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: ServicesStandIn <data-folder> <logging-port> <config-port> <ip-page-port> <sftp-port>");
            return 2;
        }
        string data = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(data);
        var logging = new LoggingService(Path.Combine(data, "logging"));
        var config = new ConfigurationService(Path.Combine(data, "configuration"));
        try
        {
            Http.Start(int.Parse(args[1]), logging.Handle);
            Http.Start(int.Parse(args[2]), config.Handle);
            Http.Start(int.Parse(args[3]), IpPage);
            SftpEndpoint.Start(int.Parse(args[4]), Path.Combine(data, "sftp"));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("cannot start: " + ex.Message);
            return 1;
        }
        Console.WriteLine("listening");
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>The what-is-my-IP page: reports the caller's address as seen on the connection.</summary>
    private static Reply IpPage(HttpListenerRequest request)
    {
        IPAddress caller = request.RemoteEndPoint.Address;
        if (caller.IsIPv4MappedToIPv6) caller = caller.MapToIPv4();
        return new Reply(200, "text/html; charset=utf-8",
            "<html><head><title>Current IP Check</title></head><body>Current IP Address: " + caller + "</body></html>");
    }
}
