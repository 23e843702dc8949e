/*
 * Checks whether a TCP server at an IPv4 address and port accepts connections: ConnectToServer
 * opens a socket, sends a QUIT line through Close and reports true only if both succeed. Failures
 * are logged under the caller's logging source instead of thrown, and the finally block releases
 * the socket, so no connection stays open after a call. ConnectToServer sets logSrc, which Close
 * and the error logs then use.
 */
namespace Evmeria.Lornelin.IM1.SystemMonitor.Control
{
    #region using

    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.IO;

    using Evmeria.Lornelin.Service.Logging;

    #endregion

    internal class SFTP
    {
        private static int BLOCK_SIZE = 1024;
        private Byte[] buffer = new Byte[BLOCK_SIZE];
        private System.Text.Encoding UTF8 = System.Text.Encoding.UTF8;

        string logSrc;

        Socket clientSocket;
        Stream stream;

        public bool ConnectToServer(string IPAddressOfSFTPServer, int port, string loggingSource)
        {
            logSrc = loggingSource;
            bool result = false;
            // The address must be a literal IPv4 address, since the socket is InterNetwork and
            // host names are not resolved. A parse failure is thrown to the caller, not logged,
            // before the socket is made.
            IPEndPoint sftpServer = new IPEndPoint(IPAddress.Parse(IPAddressOfSFTPServer), port);
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                clientSocket.Connect(sftpServer);
                // Reached only after a successful connect; if sending QUIT throws, result stays
                // false and the error is logged.
                this.Close();
                result = true;
            }
            catch (SocketException error)
            {
                LogWriter.Log(string.Format("SFTP.Login Socket Exception: {0}", error.ToString()), logSrc, EventLogEntryType.Error);
            }
            catch (Exception error)
            {
                LogWriter.Log(string.Format("SFTP.Login threw a general exception: {0}", error.ToString()), logSrc, EventLogEntryType.Error);
            }
            finally
            {
                // Cleanup nulls clientSocket, so a later Close skips the QUIT send and only logs.
                this.Cleanup();
            }

            return result;
        }

        private void Close()
        {
            if (clientSocket != null)
            {
                this.SendCommand("QUIT");
            }

            LogWriter.Log("Closing SFTP connection.", logSrc, EventLogEntryType.Information);
        }

        private void SendCommand(String command)
        {
            // Each command ends in CRLF, so "QUIT" goes out as the six bytes "QUIT\r\n".
            Byte[] commandBytes = Encoding.UTF8.GetBytes(command + "\r\n");
            clientSocket.Send(commandBytes, commandBytes.Length, SocketFlags.None);
        }

        private void WriteMsg(string message)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteString = encoding.GetBytes(message);
            stream.Write(byteString, 0, byteString.Length);
        }

        private void Cleanup()
        {
            // The null check makes a second Cleanup call do nothing.
            if (clientSocket != null)
            {
                clientSocket.Close();
                clientSocket = null;
            }
        }
    }
}
