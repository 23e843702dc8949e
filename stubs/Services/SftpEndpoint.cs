// Stands in for the SFTP host that the SystemMonitor connectivity test (SFTP.ConnectToServer) dials: a plain
// TCP listener that appends every line it receives to <data>/sftp/received.txt.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServicesStandIn;

internal static class SftpEndpoint
{
    private static readonly object Gate = new();

    public static void Start(int port, string folder)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Receive(client, folder));
            }
        });
    }

    /// <summary>
    /// Unlike an SSH-based SFTP server, which first sends its version banner, this endpoint writes
    /// nothing back and only records received lines.
    /// </summary>
    private static void Receive(TcpClient client, string folder)
    {
        try
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lock (Gate)
                    {
                        Directory.CreateDirectory(folder);
                        File.AppendAllText(Path.Combine(folder, "received.txt"), line + "\n");
                    }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
    }
}
