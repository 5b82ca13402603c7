using System;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using log4net;

// Sends one message over TCP to the console server peer and returns its answer.
public class ConsoleServerClient
{
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private const int TIMEOUT_MS = 5000;

    public static string SocketSendReceive(string server, int port, string message)
    {
        StringBuilder answer = new StringBuilder();
        try
        {
            using (TcpClient client = new TcpClient())
            {
                // The wait gives up after TIMEOUT_MS (5 s) and returns null without connecting;
                // the using block still disposes the client.
                if (!client.ConnectAsync(server, port).Wait(TIMEOUT_MS))
                {
                    log.Error("Connection to " + server + ":" + port + " timed out");
                    return null;
                }
                // Without this, a peer that never sends a newline or closes the link would block
                // Read forever; after 5 s of silence Read throws and the catch below runs.
                client.ReceiveTimeout = TIMEOUT_MS;
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes(message);
                stream.Write(request, 0, request.Length);
                byte[] buffer = new byte[4096];
                Decoder decoder = Encoding.UTF8.GetDecoder();   // keeps a character split across two reads
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                int read;
                // The loop ends when the peer closes the connection (Read returns 0) or at the
                // first chunk whose decoded text ends in "\n".
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    answer.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                    if (answer.ToString().EndsWith("\n"))
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            log.Error("SocketSendReceive to " + server + ":" + port + " failed: " + e.Message);
            // Text received before a failure is still returned; null only when nothing arrived.
            if (answer.Length == 0)
            {
                return null;
            }
        }
        // The line ending is stripped, so "ok\r\n" becomes "ok".
        return answer.ToString().TrimEnd('\r', '\n');
    }
}
