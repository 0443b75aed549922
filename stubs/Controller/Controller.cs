// Stand-in for the planar-motor controller (a device on the network): listens on 127.0.0.1 at the port in
// PMC_PORT (1100 when unset) and answers each request line with the movers in a text file that it re-reads
// every time, one mover a line: "ID X Y Z RX RY RZ PartType" in metres and radians; then an empty line.
// Stopping it drops the link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Controller
{
    public class PmcController
    {
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly string moversFile;

        public PmcController(int port, string moversFile)
        {
            this.moversFile = moversFile;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("PMC_PORT") ?? "1100");
            new PmcController(port, args[0]);
            Console.WriteLine("Controller stand-in on 127.0.0.1:" + port + " with the movers in " + args[0] + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } // stopped
        }

        private void Serve(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\n" };
                while (reader.ReadLine() != null)
                {
                    foreach (string line in File.ReadAllLines(moversFile).Where(l => l.Trim() != "")) writer.WriteLine(line.Trim());
                    writer.WriteLine();
                    writer.Flush();
                }
            }
            catch (Exception) { } // the link is closed
            client.Close();
        }
    }
}
