using Controller;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    // A loaded layout with movers M3-06 (XBotID 1) and M3-08 (XBotID 2), and the controller stand-in on a free port.
    public class LinkSession : Session
    {
        public readonly int Port;
        public PmcController Controller;
        public readonly string MoversFile;

        public LinkSession() : base("S3-AS", "M3-06", "M3-08")
        {
            // Binding port 0 lets the system pick a free port; the listener stops at once so that
            // PmcController can bind the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // PMCLIB reads PMC_PORT on each connect, so this host and any child process started
            // later both reach this controller.
            Environment.SetEnvironmentVariable("PMC_PORT", Port.ToString());
            MoversFile = Path.Combine(Folder, "movers.txt");
            // Mover 1 is at (0.5, 0.25, 0.002) m with RY 0.5 rad, RZ π/2 rad and part type 7;
            // mover 2 is at (0.1, 0.1) m with part type 0.
            Movers("1 0.5 0.25 0.002 0 0.5 1.5707963267948966 7\n2 0.1 0.1 0 0 0 0 0");
            Controller = new PmcController(Port, MoversFile);
            Configure(3, new[] { 0 }, new[] { 0, 2 });
            // Host.Do parses the value with World.ParseValue, so XBotID becomes the int 2,
            // matching controller mover 2.
            Do("set M3-08 XBotID=2");
        }

        public void Movers(string lines) => File.WriteAllText(MoversFile, lines);

        public void Connect() => Do("run ConnectToPMC_command 127.0.0.1 PMC");

        /// <summary>
        /// The button is a property of the PMC component named after its label, so a label counts
        /// as shown when a property of that name exists.
        /// </summary>
        public bool Button(string name) => Value("PMC", name) != null;

        public override void Dispose()
        {
            // The host's plug-ins exit while the controller is still running; the controller stops
            // only afterwards.
            base.Dispose();
            Controller.Stop();
        }
    }

    public class ControllerLinkTests
    {
        [Fact]
        public void ConnectRenamesTheButton()
        {
            using (LinkSession s = new LinkSession())
            {
                s.Connect();
                Assert.True(s.Said("Connected to PMC at 127.0.0.1 through component: PMC"));
                Assert.True(s.Button("Disconnect from PMC"));
            }
        }

        [Fact]
        public void RunningSimulationFollowsTheControllersMovers()
        {
            using (LinkSession s = new LinkSession())
            {
                // Setting PartType to 0 first means the wait below ends only once a reading from
                // the controller has written 7.
                s.Do("set M3-06 PartType=0");
                s.Connect();
                s.Do("start");
                Assert.True(Session.Until(() => Equals(s.Value("M3-06", "PartType"), 7)));
                Assert.Equal(new object[] { 500.0, 250.0, 2.0, 0.0, 7 }, new[] { s.Value("M3-06", "X"), s.Value("M3-06", "Y"), s.Value("M3-06", "Z"), s.Value("M3-06", "RX"), s.Value("M3-06", "PartType") });
                // Metres become millimetres (0.5 m gives 500.0) and radians become degrees: RZ π/2
                // gives 90, and RY 0.5 gives 0.5 × 180 / π ≈ 28.647889757. Both angles are checked
                // to 9 decimals.
                Assert.Equal(90, (double)s.Value("M3-06", "RZ"), 9);
                Assert.Equal(28.647889757, (double)s.Value("M3-06", "RY"), 9);
                // The controller re-reads the file on each request, so the new X of 0.75 m shows
                // up after a later reading as 750.0.
                s.Movers("1 0.75 0.25 0 0 0 0 7\n2 0.1 0.1 0 0 0 0 0");
                Assert.True(Session.Until(() => Equals(s.Value("M3-06", "X"), 750.0)));
                // Mover 2 reports part type 0, and M3-08 is expected to have no PartType property
                // at all.
                Assert.Null(s.Value("M3-08", "PartType"));
            }
        }

        [Fact]
        public void DisconnectOnRequestRenamesTheButtonBack()
        {
            using (LinkSession s = new LinkSession())
            {
                s.Connect();
                s.Do("run ConnectToPMC_command Disconnect PMC");
                Assert.True(s.Said("Ended connection to PMC at 127.0.0.1"));
                Assert.True(s.Button("Connect to PMC"));
                s.Connect();
                Assert.True(s.Button("Disconnect from PMC"));
            }
        }

        [Fact]
        public void DroppedLinkWarnsAndResetsTheButton()
        {
            using (LinkSession s = new LinkSession())
            {
                s.Connect();
                // Stopping closes the open connection, which the plug-in must notice by itself,
                // without any command being given.
                s.Controller.Stop();
                Assert.True(Session.Until(() => s.Button("Connect to PMC")));
                Assert.True(s.Said("PMC at 127.0.0.1 disconnected. Please connect again."));
                s.Controller = new PmcController(s.Port, s.MoversFile);
                s.Connect();
                Assert.True(s.Button("Disconnect from PMC"));
            }
        }

        [Fact]
        public void SavingWhileConnectedEndsTheLink()
        {
            using (LinkSession s = new LinkSession())
            {
                s.Connect();
                string saved = Path.Combine(s.Folder, "saved.vcmx");
                s.Do("save " + saved);
                Assert.True(s.Said("Ended connection to PMC at 127.0.0.1"));
                // SaveLayout raises LayoutSaving, which must end the link, before it writes the
                // file. World.Write puts each property on its own line, so this finds the button
                // property under its Connect label.
                Assert.Contains("\nConnect to PMC=", File.ReadAllText(saved));
            }
        }

        [Theory]
        [InlineData("M3-08")]
        [InlineData("PMC")]
        public void DeletingAMoverOrTheControllerEndsTheLink(string component)
        {
            using (LinkSession s = new LinkSession())
            {
                s.Connect();
                // DeleteComponent raises ComponentRemoving before it removes the component;
                // removing either a mover or the PMC component must end the link.
                s.Do("delete " + component);
                Assert.True(s.Said("Ended connection to PMC at 127.0.0.1"));
            }
        }

        [Fact]
        public void ExitEndsTheLinkAndTheProgram()
        {
            using (LinkSession s = new LinkSession())
            {
                // A separate Host.exe run under mono shows that exit lets the whole process end.
                // The child inherits PMC_PORT, so it reaches this test's controller.
                ProcessStartInfo start = new ProcessStartInfo("mono", '"' + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe") + '"')
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                using (Process host = Process.Start(start))
                {
                    host.StandardInput.WriteLine("load " + Path.Combine(s.Folder, "PMC.vcmx"));
                    host.StandardInput.WriteLine("run ConnectToPMC_command 127.0.0.1 PMC");
                    host.StandardInput.WriteLine("exit");
                    // A host that hangs is killed so the test can finish; the assert then fails.
                    bool ended = host.WaitForExit(20000);
                    if (!ended) host.Kill();
                    Assert.True(ended);
                    Assert.Contains("Ended connection to PMC at 127.0.0.1", host.StandardOutput.ReadToEnd());
                }
            }
        }

        [Fact]
        public void FailedAndSecondConnectionsWarn()
        {
            using (LinkSession s = new LinkSession())
            {
                // With the controller stopped, connecting must fail. Connecting a second time
                // while linked must warn rather than reconnect.
                s.Controller.Stop();
                s.Connect();
                Assert.True(s.Said("Failed to connect to PMC at 127.0.0.1"));
                s.Controller = new PmcController(s.Port, s.MoversFile);
                s.Connect();
                s.Connect();
                Assert.True(s.Said("PMC is already connected at 127.0.0.1 through component: PMC"));
                Assert.True(s.Said("Please end current connection before continuing"));
            }
        }

        [Fact]
        public void MoverThatIsNotReportedIsHiddenUntilItReturns()
        {
            using (LinkSession s = new LinkSession())
            {
                s.Connect();
                s.Do("start");
                // Mover 2 is left out of the report, so M3-08 must become hidden while M3-06 stays
                // shown; putting its line back must show it again.
                s.Movers("1 0.5 0.25 0 0 0 0 7");
                Assert.True(Session.Until(() => !s.Host.App.World.FindComponent("M3-08").IsVisible && s.Host.App.World.FindComponent("M3-06").IsVisible));
                s.Movers("1 0.5 0.25 0 0 0 0 7\n2 0.1 0.1 0 0 0 0 0");
                Assert.True(Session.Until(() => s.Host.App.World.FindComponent("M3-08").IsVisible));
            }
        }
    }
}
