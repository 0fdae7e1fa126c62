// Stand-in for the Xbox LIVE and System Link network: serves sessions on the loopback port that
// GameParams names, until it is stopped.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

using Engine.Net;

namespace SessionServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Content", "GameParams.json");
            string address = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("SessionServer").GetString();
            int port = int.Parse(address.Substring(address.LastIndexOf(':') + 1));
            using (CSessionServer server = new CSessionServer(port, Console.WriteLine))
            {
                Console.WriteLine("session server on loopback port " + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
