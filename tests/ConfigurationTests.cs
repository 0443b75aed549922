/*
 * Drives the plug-in's SetConfig_command through Session.Configure and checks the world it leaves
 * behind: which tile (FlywayID) and mover (XBotID) components are loaded from the copied model
 * files, where they stand, and which warning is logged when the file or a model is wrong. Each
 * test gets its own Session, and with it its own host and temporary folder; Dispose exits the host
 * and deletes the folder.
 */
using System.IO;
using System.Linq;
using VisualComponents.Create3D;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void LoadsTilesOnTheGridAndMoversAtTheUserOrigin()
        {
            using (Session s = new Session("S3-AS", "S3-AN", "M3-06", "M3-08"))
            {
                // Tile types 0, 0 and 1 go to columns 0 to 2 of row 1, and mover types 0 and 3 go
                // to (0.1, 0.2) and (0.2, 0.2) m. Running the same configuration a second time
                // must still leave three tiles and two movers, as the asserts below count them.
                s.Configure(3, new[] { 0, 0, 1 }, new[] { 0, 3 });
                s.Configure(3, new[] { 0, 0, 1 }, new[] { 0, 3 });

                Assert.True(s.Said("Loaded 3 Flyways and 2 XBots."));
                // The second tile of type 0 is named S3-AS#2, because World.Add numbers a name
                // that is already taken.
                Assert.Equal(new[] { "S3-AS", "S3-AS#2", "S3-AN" }, s.With("FlywayID").Select(c => c.Name));
                // Columns 0, 1 and 2 are expected at X 0, 240 and 480 mm, and row 1 at Y 240 mm,
                // so one grid step is 240 mm.
                Assert.Equal(new[] { 0.0, 240, 480 }, s.With("FlywayID").Select(c => c.TransformationInWorld.P.X));
                Assert.All(s.With("FlywayID"), c => Assert.Equal(240, c.TransformationInWorld.P.Y));
                Assert.Equal(new[] { "M3-06", "M3-08" }, s.With("XBotID").Select(c => c.Name));
                // The second mover's transformation is expected at the user origin (0.1, 0.2) m,
                // that is 100 and 200 mm, turned 90 degrees for the origin rotation of 1. Its X
                // and Y properties, checked below, keep its own configured place instead: 0.2 m
                // becomes 200.0.
                Matrix origin = s.With("XBotID")[1].TransformationInWorld;
                Assert.Equal(new[] { 100, 200, 66.69, 90 }, new[] { origin.P.X, origin.P.Y, origin.P.Z, origin.RotationZ });
                // The array holds boxed values, so the type matters: M3-06's RZ must be the int 0
                // and the others must be doubles, since a boxed int 200 does not equal 200.0.
                Assert.Equal(new object[] { 200.0, 200.0, 0, 90.0 }, new[] { s.Value("M3-08", "X"), s.Value("M3-08", "Y"), s.Value("M3-06", "RZ"), s.Value("M3-08", "RZ") });
                // The saved simulation state must already list the movers once configuring ends.
                Assert.Contains("[M3-08]", s.Host.App.Simulation.SavedState);
            }
        }

        [Fact]
        public void WarnsAndLoadsNothingForABadFile()
        {
            using (Session s = new Session("S3-AS", "M3-06"))
            {
                string path = Path.Combine(s.Folder, "config.xml");
                // Each pair is a file body and the message it must log: text that is not XML, a
                // document with another root element, and the right root element without the
                // values.
                foreach (string[] bad in new[]
                {
                    new[] { "not xml", "Configuration file is invalid. Please select another file." },
                    new[] { "<other/>", "Configuration file is invalid. Please select another file." },
                    new[] { "<planarmotorconfiguration><sys/></planarmotorconfiguration>", "Unable to parse values from file. Please make sure the configuration is valid." },
                })
                {
                    File.WriteAllText(path, bad[0]);
                    s.Do($"run SetConfig_command {path} {s.Folder}\\PMC.vcmx");
                    Assert.True(s.Said(bad[1]), bad[0]);
                }
                // Clearing the log makes the next Said see only what this Configure logs.
                s.Host.Messages.Lines.Clear();
                // A gap section that holds no gap entries must fail the parse and leave only the
                // PMC component from the session's layout.
                s.Configure(3, new[] { 0 }, new[] { 0 }, "<gcfg/>");
                Assert.True(s.Said("Unable to parse values from file. Please make sure the configuration is valid."));
                Assert.Single(s.Host.App.World.Components);

                // A tile or mover type with no model file is refused before the loaded layout is cleared.
                s.Configure(3, new[] { 0 }, new[] { 0 });
                // Neither tile type 3 nor mover type 23 has a copied model file, so these two
                // calls must leave unchanged the three components loaded by the line above.
                s.Configure(3, new[] { 3 }, new[] { 0 });
                s.Configure(3, new[] { 0 }, new[] { 23 });
                Assert.Equal(new[] { "PMC", "S3-AS", "M3-06" }, s.Host.App.World.Components.Select(c => c.Name));
                Assert.Equal("Unable to parse values from file. Please make sure the configuration is valid.", s.Host.Messages.Lines.Last());
            }
        }

        /// <summary>
        /// Each row gives the series, the model names copied into the session, the expected message
        /// and the expected component count, PMC included. In series 3, a file named only S3-A
        /// still lets both tiles load, and a missing tile or mover file aborts the load; the tiles
        /// stay after an XBot abort, giving 3. In series 4 only the missing item is skipped.
        /// </summary>
        [Theory]
        [InlineData(3, "S3-A,S3-AN,M3-06", "Loaded 2 Flyways and 1 XBots.", 4)]
        [InlineData(3, "S3-AN,M3-06", "Could not locate the Flyway file. Loading aborted.", 1)]
        [InlineData(3, "S3-AS,S3-AN", "Could not locate the XBot file. Loading Aborted.", 3)]
        [InlineData(4, "S4-AN,M4-09", "Flyway type for FlywayID 1 not available. Flyway skipped.", 3)]
        [InlineData(4, "S4-AS,S4-AN", "XBot type for XBotID 1 not available. XBot skipped.", 3)]
        public void MissingModelsFallBackAbortOrSkip(int series, string models, string message, int components)
        {
            using (Session s = new Session(models.Split(',')))
            {
                s.Configure(series, new[] { 0, 1 }, new[] { 0 });
                Assert.True(s.Said(message));
                Assert.Equal(components, s.Host.App.World.Components.Count());
            }
        }

        [Fact]
        public void PlacesTilesAtTheGapPositions()
        {
            using (Session s = new Session("S4-AS", "M4-09"))
            {
                // Each gap entry places one tile in metres, in place of its grid position: (0.5,
                // 0.25) becomes 500 and 250 mm, and (1.5, -0.25) becomes 1500 and -250 mm.
                s.Configure(4, new[] { 0, 0 }, new[] { 0 }, "<gcfg/><gap><x>0.5</x><y>0.25</y></gap><gap><x>1.5</x><y>-0.25</y></gap>");
                Assert.Equal(new[] { 500.0, 250, 1500, -250 }, s.With("FlywayID").SelectMany(c => new[] { c.TransformationInWorld.P.X, c.TransformationInWorld.P.Y }));
            }
        }
    }
}
