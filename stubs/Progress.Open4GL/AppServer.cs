// Stand-in for a Progress AppServer, which can't be had here: it runs no server procedure. It listens on 127.0.0.1,
// prints each connection and procedure call it receives, keeps them in Received, and answers each with success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Progress.Open4GL
{
    public class AppServer
    {
        private TcpListener _listener;

        /// <summary>Every message in the order it came: a connection (user, password, info, service) or a call (proc, params).</summary>
        public List<JsonElement> Received = new List<JsonElement>();

        public AppServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = Accept();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            AppServer server = new AppServer(int.Parse(args[0]));
            Console.WriteLine("Stand-in AppServer listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task Accept()
        {
            while (true)
            {
                _ = Serve(await _listener.AcceptTcpClientAsync());
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    JsonElement message = JsonDocument.Parse(line).RootElement;
                    lock (Received)
                    {
                        Received.Add(message);
                    }
                    Console.WriteLine(Describe(message));
                    await writer.WriteLineAsync("ok");
                }
            }
            Console.WriteLine("client gone");
        }

        private static string Describe(JsonElement message)
        {
            if (!message.TryGetProperty("proc", out JsonElement proc))
            {
                return "client connected: user " + message.GetProperty("user").GetRawText() + ", info "
                    + message.GetProperty("info").GetRawText() + ", service " + message.GetProperty("service").GetRawText();
            }
            IEnumerable<string> parameters = message.GetProperty("params").EnumerateArray().Select(p =>
                p.ValueKind != JsonValueKind.Object ? p.GetRawText()
                    : "table " + p.GetProperty("table") + ": " + p.GetProperty("rows").GetArrayLength() + " rows ("
                        + string.Join(", ", p.GetProperty("rows").EnumerateArray()
                            .Select(row => row.EnumerateObject().Sum(field => field.Value.ToString().Length))) + ")");
            return "run " + proc + "(" + string.Join(", ", parameters) + ")";
        }
    }
}
