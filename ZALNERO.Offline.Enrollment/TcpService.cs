using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZALNERO.Offline.Enrollment
{
    /// <summary>
    /// The client of the DataWriter service on 127.0.0.1:5000: one "command|payload" line out, one answer line back.
    /// </summary>
    public class TcpService
    {
        public static TcpService Instance { get; } = new TcpService();

        public string SendRequest(string command, string payload)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 5000))
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
            {
                writer.WriteLine(command + "|" + payload);
                return reader.ReadLine();
            }
        }
    }
}
