using Caliburn.Micro;
using PMCLIB;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using VisualComponents.Create3D;
using VisualComponents.UX;
using VisualComponents.UX.Shared;

namespace VCtoPMCplugin
{
    [Export(typeof(IActionItem))]
    [Export(typeof(IPlugin))]
    public class PlanarMotorPlugin : ActionItem<string, string>, IPlugin
    {
        private SystemCommands sys = new SystemCommands();
        private Thread TCP_thread;
        private string currentIP;
        private string currentPMC;
        private IMessageService ms;
        private IApplication app;

        void IPlugin.Exit()
        {
            TerminateConnectionToPMC();
        }

        void IPlugin.Initialize()
        {
            ms = IoC.Get<IMessageService>();
            app = IoC.Get<IApplication>();
            app.World.ComponentRemoving += this.DisconnectPMCwhenComponentRemoved;
            app.LayoutSaving += this.RenamePMCButtonwhenSaving;
        }
        //If the simulation is on the component properties show connect while the class members show disconnect, that break the logic to close the thread.
        //this function renames the buttton in the component properties to show they should be abel to connect.
        private void RenamePMCButtonwhenSaving(object sender, LayoutSavingEventArgs e)
        {
            ISimComponent PMC = app.World.FindComponent(currentPMC);
            if (PMC != null)
            {
                // Saving stops the connection so that the saved button name and the plugin state
                // both end up as "Connect".
                TerminateConnectionToPMC();
                PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
            }
        }

        //If the component is removed abort the current thread 
        //this function renames the buttton in the component properties to show they should be abel to connect.
        private void DisconnectPMCwhenComponentRemoved(object sender, ComponentRemovingEventArgs e)
        {
            ISimComponent PMC = app.World.FindComponent(currentPMC);
            // Removing any mover or the controller component ends the link, because the mover list
            // read by the thread would otherwise hold a deleted component.
            if (PMC != null && (e.Component.GetProperty("XBotID") != null || e.Component == PMC))
            {
                TerminateConnectionToPMC();
                PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
            }

        }

        //action item constructor
        public PlanarMotorPlugin() : base("ConnectToPMC_command")
        {
        }

        //connection to Pmc function
        public override void Execute(string ipaddr, string PMCName)
        {
            ISimComponent PMC = app.World.FindComponent(PMCName);
            // The property holds the literal "Disconnect" instead of an address when the button
            // label has already been switched.
            if (ipaddr == "Disconnect")
            {
                TerminateConnectionToPMC();
                PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
            }
            else if (sys.CheckTCPConnection() == TriState.True)
            {
                ms.AppendMessage("PMC is already connected at " + currentIP + " through component: " + currentPMC, MessageLevel.Warning);
                ms.AppendMessage("Please end current connection before continuing", MessageLevel.Warning);
            }
            else
            {
                bool success = sys.ConnectToSpecificPMC(ipaddr);
                if (success)
                {
                    ms.AppendMessage("Connected to PMC at " + ipaddr + " through component: " + PMCName, MessageLevel.Warning);
                    PMC.GetProperty("Connect to PMC").Name = "Disconnect from PMC";
                    currentIP = ipaddr;
                    currentPMC = PMCName;
                    // The address and component are recorded before the thread starts, because the
                    // thread's disconnect check relies on currentIP being set.
                    this.TCP_thread = new Thread(new ThreadStart(SendAndReceive));
                    this.TCP_thread.Start();
                }
                else
                {
                    ms.AppendMessage("Failed to connect to PMC at " + ipaddr, MessageLevel.Warning);
                }
            }

        }

        //other neccessary function
        public override void Execute(PropertyCollection args)
        {
            // The two properties arrive in order: the address or "Disconnect" first, then the
            // controller component name.
            this.Execute((string)args[0].Value, (string)args[1].Value);
        }

        //the Method that communicates with the PMC.
        private void SendAndReceive()
        {
            XBotCommands xbotcomms = new XBotCommands();
            // Slots are indexed by mover ID minus one. The array is reused across reads, so a slot
            // keeps its last value until it is overwritten or cleared.
            XBotInfo[] MoverInfoInMoverIdOrder = new XBotInfo[150]; //150 being the maximum number of movers a PMC can take- to be ordered in mover ID
            AllXBotInfo curInfo;
            int prev_len = 0;
            List<ISimComponent> movers = new List<ISimComponent>();
            // The mover list is built once when the thread starts. Movers added to the scene after
            // connecting are not updated until the next connection.
            movers.AddRange(app.World.Components.Where(c => c.GetProperty("XBotID") != null));

            while (true)
            {
                if (app.Simulation.IsRunning)
                {
                    //read
                    curInfo = xbotcomms.GetAllXbotInfo(ALLXBOTSFEEDBACKOPTION.ALL_XBOT_AXIS_INFO);
                    //if the length of the list size has changed since the last read, clear the info in the array to get rid of old data
                    if (curInfo.AllXbotInfoList.Count() != prev_len)
                    {
                        prev_len = curInfo.AllXbotInfoList.Count();
                        for (int i = 0; i < MoverInfoInMoverIdOrder.Length; i++)
                        {
                            // Setting only the ID to zero marks a slot as empty. A mover whose
                            // slot stays zero is hidden on the next write, so movers that left the
                            // controller stop showing stale data.
                            MoverInfoInMoverIdOrder[i].XbotID = 0;
                        }
                    }
                    //rearrange the XBot info into a mover id order (instead of set the pmc tcp connection was made in)
                    foreach (XBotInfo info in curInfo.AllXbotInfoList)
                    {
                        // Controller IDs start at 1, so ID 5 lands in slot 4. An ID above 150 has
                        // no slot in the array.
                        int index = info.XbotID - 1;
                        MoverInfoInMoverIdOrder[index] = info;
                    }
                    //write
                    Caliburn.Micro.Execute.OnUIThread(() =>
                    {
                        foreach (ISimComponent mover in movers)
                        {
                            try
                            {
                                // The XBotID property is 1-based like the controller IDs, so
                                // subtracting one gives the same slot that the read loop filled.
                                int moverid = (int)mover.GetProperty("XBotID").Value - 1;
                                if (MoverInfoInMoverIdOrder[moverid].XbotID == 0)
                                {
                                    mover.IsVisible = false;
                                }
                                else
                                {
                                    mover.IsVisible = true;
                                }
                                //converting to mm
                                mover.GetProperty("X").Value = MoverInfoInMoverIdOrder[moverid].XPos * 1000;
                                mover.GetProperty("Y").Value = MoverInfoInMoverIdOrder[moverid].YPos * 1000;
                                mover.GetProperty("Z").Value = MoverInfoInMoverIdOrder[moverid].ZPos * 1000;
                                //converting to degrees
                                mover.GetProperty("RX").Value = MathHelper.ToDegrees(MoverInfoInMoverIdOrder[moverid].RxPos);
                                mover.GetProperty("RY").Value = MathHelper.ToDegrees(MoverInfoInMoverIdOrder[moverid].RyPos);
                                mover.GetProperty("RZ").Value = MathHelper.ToDegrees(MoverInfoInMoverIdOrder[moverid].RzPos);
                                if (mover.GetProperty("PartType") != null)
                                {
                                    //converting part type using VC direct valuing 
                                    mover.GetProperty("PartType").Value = (Int32)MoverInfoInMoverIdOrder[moverid].partType;
                                }
                            }
                            catch (InvalidWrapperException)
                            {
                                // This leaves the whole UI callback, so the movers after this one
                                // are skipped for this cycle. The outer loop keeps running.
                                return;
                            }
                        }
                    });
                    // The write runs on the UI thread while the array is refilled here. The short
                    // sleep paces the reads.
                    Thread.Sleep(10);
                }
                // currentIP is null after a deliberate disconnect, so the warning and button reset
                // happen only when the link drops while a connection is recorded.
                if (sys.CheckTCPConnection() != TriState.True && currentIP != null)
                {
                    ms.AppendMessage("PMC at " + currentIP + " disconnected. Please connect again.", MessageLevel.Warning);
                    ISimComponent pmc = app.World.FindComponent(currentPMC);
                    Caliburn.Micro.Execute.OnUIThread(() =>
                    {
                        pmc.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
                    });
                    this.currentIP = null;
                    this.currentPMC = null;
                    return;
                }

            }

        }

        //Terminating the connection and cleaning up the threads
        private void TerminateConnectionToPMC()
        {
            // The fields are cleared before the disconnect, so the thread's drop check sees a null
            // address and stays silent.
            if (sys.CheckTCPConnection() == TriState.True)
            {
                ms.AppendMessage("Ended connection to PMC at " + currentIP, MessageLevel.Warning);
                this.currentIP = null;
                this.currentPMC = null;
                sys.DisconnectFromPMC();
            }
            if (TCP_thread != null && TCP_thread.IsAlive)
            {
                // The thread has no stop signal and loops forever, so aborting it is the only way
                // it ends here.
                TCP_thread.Abort();
                TCP_thread = null;
            }
        }

    }
}
