// Stand-in for the planar-motor controller's client library (PMCLIB): a TCP client for the controller
// stand-in (stubs/Controller), with the members the plug-in calls. The port is the environment variable
// PMC_PORT (1100 when unset). The process has one link, shared by SystemCommands and XBotCommands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace PMCLIB
{
    public enum TriState { False, True }

    public enum ALLXBOTSFEEDBACKOPTION { ALL_XBOT_AXIS_INFO }

    public struct XBotInfo
    {
        public int XbotID;
        public double XPos, YPos, ZPos, RxPos, RyPos, RzPos;
        public int partType;
    }

    public class AllXBotInfo
    {
        public List<XBotInfo> AllXbotInfoList = new List<XBotInfo>();
    }

    internal static class Link
    {
        internal static readonly object Gate = new object();
        internal static TcpClient Client;
        internal static StreamReader Reader;
    }

    public class SystemCommands
    {
        public bool ConnectToSpecificPMC(string address)
        {
            lock (Link.Gate)
            {
                Link.Client?.Close();
                Link.Client = new TcpClient { ReceiveTimeout = 3000 };
                try
                {
                    int port = int.Parse(Environment.GetEnvironmentVariable("PMC_PORT") ?? "1100");
                    if (Link.Client.ConnectAsync(address, port).Wait(3000))
                    {
                        Link.Reader = new StreamReader(Link.Client.GetStream());
                        return true;
                    }
                }
                catch (AggregateException) { }
                Link.Client.Close();
                Link.Client = null;
                return false;
            }
        }

        // A peer that has closed the link reads as readable with nothing to read.
        public TriState CheckTCPConnection()
        {
            lock (Link.Gate)
            {
                Socket socket = Link.Client?.Client;
                return socket != null && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) ? TriState.True : TriState.False;
            }
        }

        public void DisconnectFromPMC()
        {
            lock (Link.Gate)
            {
                Link.Client?.Close();
                Link.Client = null;
            }
        }
    }

    public class XBotCommands
    {
        // Asks for every mover; the answer is a line a mover ("ID X Y Z RX RY RZ PartType") and then an empty
        // line. A broken link gives an empty list.
        public AllXBotInfo GetAllXbotInfo(ALLXBOTSFEEDBACKOPTION option)
        {
            AllXBotInfo info = new AllXBotInfo();
            lock (Link.Gate)
            {
                try
                {
                    byte[] request = Encoding.ASCII.GetBytes(option + "\n");
                    Link.Client.GetStream().Write(request, 0, request.Length);
                    string line;
                    while ((line = Link.Reader.ReadLine()) != "")
                    {
                        if (line == null) throw new IOException("The controller closed the link.");
                        double[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        info.AllXbotInfoList.Add(new XBotInfo { XbotID = (int)f[0], XPos = f[1], YPos = f[2], ZPos = f[3], RxPos = f[4], RyPos = f[5], RzPos = f[6], partType = (int)f[7] });
                    }
                }
                catch (Exception)
                {
                    info.AllXbotInfoList.Clear();
                }
            }
            return info;
        }
    }
}
