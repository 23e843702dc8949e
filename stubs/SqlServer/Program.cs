// Stand-in for SQL Server, for this project's development and tests only (not a real SQL Server).
// Usage: dotnet SqlServerStandIn.dll <port> <sqlite-file> [script.sql ...]
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

static class Program {
  static int Main(string[] args) {
    if (args.Length < 2 || !int.TryParse(args[0], out int port)) {
      Console.Error.WriteLine("usage: dotnet SqlServerStandIn.dll <port> <sqlite-file> [script.sql ...]");
      return 2;
    }
    var engine = new Engine(args[1]);
    for (int i = 2; i < args.Length; i++) engine.RunScript(args[i]);
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    Console.WriteLine($"listening on 127.0.0.1:{port}");
    Console.Out.Flush();
    for (int spid = 51; ; spid++) { // one thread per client connection
      var client = listener.AcceptTcpClient();
      client.NoDelay = true;
      new Thread(new Session(client, engine, spid).Run) { IsBackground = true }.Start();
    }
  }
}
