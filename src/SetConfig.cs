/*
 * Builds a planar motor layout from a configuration XML file. Required values are parsed and their
 * counts and ranges checked first, then optional values are read or given defaults. Only after
 * every check passes are existing components with an XBotID or FlywayID property deleted. Flyway
 * and XBot layout files are then loaded from the folder of componentpath and placed, and the
 * simulation state is saved. Any parse or validation failure posts a warning and returns before
 * the world is changed.
 */
using System;
using System.Xml.Linq;
using Caliburn.Micro;
using PMCLIB;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;

namespace VCtoPMCplugin
{
    /// <summary>
    /// Exported through MEF as an IActionItem under the command name given to the base constructor.
    /// </summary>
    [Export(typeof(IActionItem))]
    public class SetConfig : ActionItem<string, string>
    {
        public SetConfig() : base("SetConfig_command"){}

        public override void Execute(PropertyCollection args)
        {
            // The first argument must hold the XML path and the second the component path; a Value
            // that is not a string makes the cast throw.
            this.Execute((string)args[0].Value, (string)args[1].Value);
        }

        /// <summary>
        /// componentpath is only used to find the folder that holds the flyway and XBot library
        /// files.
        /// </summary>
        public override void Execute(string xmlpath, string componentpath)
        {
            IMessageService messageService = IoC.Get<IMessageService>();
            XElement xmlFile;

            try
            {
                // Any load error, including a missing file or malformed XML, is caught by the bare
                // catch and reported the same way.
                xmlFile = XElement.Load(xmlpath);
            }
            catch
            {
                messageService.AppendMessage("Configuration file is invalid. Please select another file.", MessageLevel.Warning);
                return;
            }
            // Only the local name is compared, so an XML namespace on the root element does not
            // cause a rejection.
            if (xmlFile.Name.LocalName != "planarmotorconfiguration")
            {
                messageService.AppendMessage("Configuration file is invalid. Please select another file.", MessageLevel.Warning);
                return;
            }

            // Any of these three may be null; the resulting null dereference inside the following
            // try is caught and reported as a parse failure.
            XElement sys = xmlFile.Element("sys");
            XElement mm = xmlFile.Element("mm");
            XElement flw = xmlFile.Element("flw");
            double uOriginX;
            double uOriginY;
            int uOriginRot;
            int maxMover;
            int flwCount;
            List<int> xbottype, flws_x, flws_y;
            List<double> xbotx, xboty;

            try
            {
                //parse the required values
                uOriginX = Convert.ToDouble(sys.Element("uOrigin").Element("x").Value);
                uOriginY = Convert.ToDouble(sys.Element("uOrigin").Element("y").Value);
                uOriginRot = Convert.ToInt32(sys.Element("uOrigin").Element("rotation").Value);
                // uOrigin x and y are later multiplied by 1000 for mm, and rotation is later
                // multiplied by 90 to give degrees.
                maxMover = Convert.ToInt32(mm.Element("max_mover").Value);
                flwCount = Convert.ToInt32(flw.Element("layout").Element("flwCount").Value);

                //save values parsed in list
                xbottype = mm.Descendants("value").Where(element => element.Parent.Name.LocalName == "mover_type").Select(element => Convert.ToInt32(element.Value)).ToList();
                // Values are gathered from every descendant of mm whose parent has the given name,
                // in document order. Index i of xbottype, xbotx and xboty describes the same mover
                // only if the file lists the movers in the same order.
                xbotx = mm.Descendants("value").Where(element => element.Parent.Name.LocalName == "x").Select(element => Convert.ToDouble(element.Value)).ToList();
                xboty = mm.Descendants("value").Where(element => element.Parent.Name.LocalName == "y").Select(element => Convert.ToDouble(element.Value)).ToList();
                // col and row are grid indices, not distances; they are multiplied by gridSize
                // when flyways are placed.
                flws_x = flw.Descendants("value").Where(element => element.Parent.Name.LocalName == "col").Select(element => Convert.ToInt32(element.Value)).ToList();
                flws_y = flw.Descendants("value").Where(element => element.Parent.Name.LocalName == "row").Select(element => Convert.ToInt32(element.Value)).ToList();
            }
            catch
            {
                messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                return;
            }

            //check count and ranges
            // Mover types index the 23 mover files below.
            if (maxMover == 0 || xbottype.Count != maxMover || xbottype.Count != xbotx.Count || xbottype.Count != xboty.Count || xbottype.Any(t => t < 0 || t > 22) ||
                flwCount == 0 || flws_x.Count != flwCount || flws_x.Count != flws_y.Count)
            {
                messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                return;
            }

            //check for optional values and save them
            int series = 3;
            // Series defaults to 3. Later only the value 4 selects S4 files, so any other number
            // falls back to the S3 files.
            if (sys.Element("series") != null)
            {
                try
                {
                    series = Convert.ToInt32(sys.Element("series").Value);
                }
                catch
                {
                    messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                    return;
                }

            }
            // The default pitch is 240 mm for series 3 and 320 for series 4. An explicit gridSize
            // is read in metres and truncated to whole mm, so 0.2405 becomes 240.
            int gridSize = series * 80; //mm
            if (flw.Element("layout").Element("gridSize") != null)
            {
                try
                {
                    gridSize = (int)(Convert.ToDouble(flw.Element("layout").Element("gridSize").Value) * 1000);
                }
                catch
                {
                    messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                    return;
                }
            }
            
            // Without flwType every flyway is type 0. The 0 to 2 range checked below matches the
            // three entries of flw_files.
            List<int> flwtype = new List<int>(new int[flwCount]);
            if (flw.Element("layout").Element("flwType") != null)
            {
                try
                {
                    flwtype = flw.Descendants("value").Where(element => element.Parent.Name.LocalName == "flwType").Select(element => Convert.ToInt32(element.Value)).ToList();
                }
                catch
                {
                    messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                    return;
                }
                if (flwtype.Count != flwCount || flwtype.Any(t => t < 0 || t > 2))
                {
                    messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                    return;
                }
            }

            bool gapConfigActive = false;
            // The zero-filled gap lists are only read when gapConfigActive is true.
            List<double> xGap = new List<double>(new double[flwCount]);
            List<double> yGap = new List<double>(new double[flwCount]);
            if (flw.Element("gcfg") != null) //gap flyway configuration is active
            {
                gapConfigActive = true;
                try
                {
                    // Every gap element under flw is read, not just those inside gcfg. Its first
                    // child node is taken as x and the next as y, in metres. A node that is not an
                    // element gives null and throws, which the catch reports.
                    xGap = flw.Descendants("gap").Select(element => Convert.ToDouble((element.FirstNode as XElement).Value)).ToList();
                    yGap = flw.Descendants("gap").Select(element => Convert.ToDouble((element.FirstNode.NextNode as XElement).Value)).ToList();
                }
                catch
                {
                    messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                    return;
                }
                if (xGap.Count != yGap.Count || xGap.Count != flwCount)
                {
                    messageService.AppendMessage("Unable to parse values from file. Please make sure the configuration is valid.", MessageLevel.Warning);
                    return;
                }
            }

            //load the layouts
            IApplication app = IoC.Get<IApplication>();
            // Deletion comes after all parsing, so a rejected file leaves the world untouched.
            // Later file-loading failures still leave the world cleared or partly loaded.
            List<ISimComponent> toclear = new List<ISimComponent>();
            toclear.AddRange(app.World.Components.Where(c => c.GetProperty("XBotID") != null));
            toclear.AddRange(app.World.Components.Where(c => c.GetProperty("FlywayID") != null));
            foreach (ISimComponent item in toclear) //clear existing bots and flyways
            {
                app.World.DeleteComponent(item);
            }

            //get a name to base the xbotnames
            string fullName = componentpath.Replace("+", " ");
            // Example: "C:\lib\PMC+Base.vcmx" gives fullName "C:\lib\PMC Base.vcmx" and file_name
            // "PMC Base.vcmx". Replacing file_name with "S3-AS FLYWAY.vcmx" then points to a
            // sibling file in the same folder.
            string file_name = fullName.Substring(fullName.LastIndexOf('\\') + 1);

            //loading the Flyways
            string[] flw_files;
            string flw_fileA;
            if (series == 4) //S4
            {
                // Flyway types 1 and 2 both map to the AN file.
                flw_files = new string[] { @"S4-AS FLYWAY.vcmx", @"S4-AN FLYWAY.vcmx", @"S4-AN FLYWAY.vcmx" };
                flw_fileA = @"S4-A FLYWAY.vcmx";
            }
            else //S3
            {
                flw_files = new string[] { @"S3-AS FLYWAY.vcmx", @"S3-AN FLYWAY.vcmx", @"S3-AN FLYWAY.vcmx" };
                flw_fileA = @"S3-A FLYWAY.vcmx";
            }

            int skipped_flyways = 0;
            int previous_type = -1; //by setting initial value to -1, first flyway will definitely load
            ISimComponent toClone = null;
            for (int i = 0; i < flwCount; i++) //iterate Flyway Count
            {
                // A run of flyways of the same type loads the file once, then clones the most
                // recently placed flyway. Because toClone is reassigned to each clone, the chain
                // continues. A skipped flyway does not update previous_type, so the next flyway
                // tries its file again.
                if (flwtype[i] == previous_type)//clone previous one
                {
                    toClone = (ISimComponent)toClone.Clone(CloningMode.VisualOnly);
                }//clone previous one
                else
                {
                    string fileName = fullName.Replace(file_name, flw_files[flwtype[i]]);
                    Uri file = new Uri(fileName);
                    ISimComponent[] LoadedFlw = app.LoadLayout(file);
                    // Only type 0 has a fallback, to the A flyway file of the same series.
                    if (LoadedFlw.Length == 0 && flwtype[i] == 0) //if default fails, try the analog flyway
                    {
                        fileName = fullName.Replace(file_name, flw_fileA);
                        file = new Uri(fileName);
                        LoadedFlw = app.LoadLayout(file);
                    }
                    if (LoadedFlw.Length == 0) //if flyway still not found
                    {
                        // Only a missing S3 type 0 flyway aborts. Any other missing type is
                        // skipped and counted, and flyways already placed stay in the world.
                        if (flwtype[i] == 0 && series == 3) //abort if default analog flyway doesn't exist
                        {
                            messageService.AppendMessage("Could not locate the Flyway file. Loading aborted.", MessageLevel.Warning);
                            return;
                        }
                        else //skip over this flyway
                        {
                            messageService.AppendMessage("Flyway type for FlywayID " + (i + 1) + " not available. Flyway skipped.", MessageLevel.Warning);
                            skipped_flyways++;
                            continue;
                        }                        
                    }
                    else //successfully loaded new flyway
                    {
                        toClone = LoadedFlw[0];
                        previous_type = flwtype[i];
                    }                    
                } //successfully loaded new flyway
                // In gap mode the positions are absolute, in metres. In grid mode, col 2 and row 1
                // with gridSize 240 give (480, 240, 0) mm.
                Matrix cloneTransformation = toClone.TransformationInWorld;
                if (gapConfigActive)
                {
                    cloneTransformation.SetP(new Vector3(xGap[i] * 1000, yGap[i] * 1000, 0)); //convert to mm
                }
                else
                {
                    cloneTransformation.SetP(new Vector3(flws_x[i] * gridSize, flws_y[i] * gridSize, 0)); //transform by gridsize
                }
                toClone.TransformationInWorld = cloneTransformation;                
            }

            //loading xbots
            string xbot_defaultname;
            string[] xbot_files;
            double xbot_z;
            if (series == 4) //S4
            {
                // Mover types with no model of their own map to this default file.
                xbot_defaultname = @"M4-09 XBOT.vcmx";
                // The array is indexed by the mover type from the file, checked above to be 0 to 22.
                xbot_files = new string[] { @"M4-09 XBOT.vcmx", xbot_defaultname, @"M4-11 XBOT.vcmx", @"M4-11 XBOT.vcmx", @"M4-12 XBOT.vcmx",
                    @"M4-12 XBOT.vcmx", @"M4-13 XBOT.vcmx", xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname, @"M4-16 XBOT.vcmx",
                    xbot_defaultname, @"M4-18 XBOT.vcmx", xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname,
                    xbot_defaultname, xbot_defaultname }; //respective index of XBOTs
                // A fixed Z in mm applied to every XBot of this series.
                xbot_z = 75.99;
            }
            else //S3
            {
                xbot_defaultname = @"M3-06 XBOT.vcmx";
                xbot_files = new string[] { @"M3-06 XBOT.vcmx", xbot_defaultname, @"M3-08 XBOT.vcmx", @"M3-08 XBOT.vcmx", @"M3-09 XBOT.vcmx",
                    @"M3-09 XBOT.vcmx", @"M3-10 XBOT.vcmx", xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname, xbot_defaultname, @"M3-12 XBOT.vcmx",
                    xbot_defaultname, @"M3-13 XBOT.vcmx", xbot_defaultname, @"M3-15 XBOT.vcmx", @"M3-15 XBOT.vcmx", @"M3-17 XBOT.vcmx", xbot_defaultname, @"M3-18 XBOT.vcmx",
                    xbot_defaultname, @"M3-25 XBOT.vcmx" }; //respective index of XBOTs
                xbot_z = 66.69;
            }
            
            int skipped_xbots = 0;
            // Resetting to -1 forces the first XBot to load from file, even though toClone still
            // refers to the last flyway.
            previous_type = -1;
            for (int i = 0; i < maxMover; i++)
            {
                 if (xbottype[i] == previous_type)//clone previous one
                {
                    // XBots of the same type as the previous one are cloned with instanced data
                    // rather than loaded again.
                    toClone = (ISimComponent)toClone.Clone(CloningMode.InstancedData);
                }//clone previous one
                else
                {
                    string fileName = fullName.Replace(file_name, xbot_files[xbottype[i]]);
                    Uri file = new Uri(fileName);
                    ISimComponent[] LoadedXbot = app.LoadLayout(file);
                    if (LoadedXbot.Length == 0) //if the xbot is not found
                    {                        
                        // For S3 a missing XBot file aborts, leaving the flyways and any earlier
                        // XBots in place. For S4 the mover is skipped and counted.
                        if (series == 3) //abort if the S3 xbot file doesn't exist
                        {
                            messageService.AppendMessage("Could not locate the XBot file. Loading Aborted.", MessageLevel.Warning);
                            return;
                        }
                        else //skip over this xbot
                        {
                            messageService.AppendMessage("XBot type for XBotID " + (i + 1) + " not available. XBot skipped.", MessageLevel.Warning);
                            skipped_xbots++;
                            continue;
                        }
                    }//if xbot not found
                    else //successfully loaded
                    {
                        toClone = LoadedXbot[0];
                        previous_type = xbottype[i];
                    }//successfully loaded new xbot
                }
                // Type 0 is the default model itself, so it never warns. For S3 type 7, which maps
                // to the default file, the XBot is loaded as the default model and a warning is
                // posted.
                if (xbottype[i] != 0 && xbot_files[xbottype[i]] == xbot_defaultname)
                {
                    messageService.AppendMessage("XBot type for XBotID " + (i + 1) + " not recognized. Default XBot loaded.", MessageLevel.Warning);
                }
                // Each XBot's frame sits at the user origin in mm at height xbot_z, turned by
                // uOriginRot quarter turns; rotation 1 gives 90 degrees. The mover's own position
                // goes into its X and Y properties, not into the transform.
                Matrix cloneTransformation = new Matrix();
                    cloneTransformation.SetP(new Vector3(uOriginX * 1000, uOriginY * 1000, xbot_z)); //convert to mm
                    cloneTransformation.RotateAroundZ(uOriginRot * 90); //z-axis rotation
                    toClone.TransformationInWorld = cloneTransformation;
                    toClone.GetProperty("X").Value = xbotx[i] * 1000; //convert to mm
                    toClone.GetProperty("Y").Value = xboty[i] * 1000; //convert to mm
                    // Odd mover types, such as 1, 3 and 5, start turned 90 degrees about Z.
                    if (xbottype[i] % 2 == 1)
                    {
                        toClone.GetProperty("RZ").Value = 90.0; //sets default XBot rotation to 90 degrees for odd XBot types
                    }
            }

            // The simulation state is saved after all flyways and XBots are placed.
            app.Simulation.SaveState();
            // Skipped items are subtracted from the counts: 10 flyways with 1 skipped and 4 movers
            // with none skipped report 9 Flyways and 4 XBots.
            messageService.AppendMessage("Loaded " + (flwCount - skipped_flyways) + " Flyways and " + (maxMover - skipped_xbots) + " XBots.", MessageLevel.Warning);
        }
    }
}
