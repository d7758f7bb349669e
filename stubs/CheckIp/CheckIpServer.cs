// Stand-in for the public address service that RaceManager.GetIPAddressCheckIP asks: a tiny HTTP
// server on 127.0.0.1 that answers any GET with the caller's own address. RaceManager reaches it
// as an HTTP proxy, through the setting http_proxy=http://127.0.0.1:PORT.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CheckIp
{
    public static class CheckIpServer
    {
        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and returns the port it listens on.
        /// </summary>
        public static int Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Answer(client));
                }
            }) { IsBackground = true, Name = "check-ip" }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string requestLine = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    string address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    string body = "<html><head><title>Current IP Check</title></head><body>Current IP Address: " + address + "</body></html>";
                    string response = (requestLine != null && requestLine.StartsWith("GET ") ? "HTTP/1.1 200 OK" : "HTTP/1.1 405 Method Not Allowed") +
                        "\r\nContent-Type: text/html\r\nContent-Length: " + Encoding.ASCII.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body;
                    byte[] bytes = Encoding.ASCII.GetBytes(response);
                    stream.Write(bytes, 0, bytes.Length);
                    Console.WriteLine("check-ip stand-in: answered {0} to {1}", address, requestLine);
                }
                catch (IOException)
                {
                }
            }
        }

        public static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 8245);
            Console.WriteLine("check-ip stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
