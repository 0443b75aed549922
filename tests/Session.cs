/*
 * Runs the start program in-process for each test. The Host field builds Host.Program, which
 * composes the plug-in through MEF and initializes it; the constructor then copies the named
 * models and PMC into a fresh temporary folder and loads PMC.vcmx. Tests type host commands
 * through Do, write plug-in configurations with Configure, and read results with With, Value, Said
 * and Until. The assembly attribute runs tests one at a time, because IoC.GetInstance and PMC_PORT
 * are set for the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VisualComponents.Create3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The start program with the plug-in loaded through MEF, in a temporary folder that holds the models.
    public class Session : IDisposable
    {
        /// <summary>
        /// Field initializers run in textual order, so the host and its plug-in exist before the
        /// folder name is chosen.
        /// </summary>
        public readonly Host.Program Host = new Host.Program();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public static readonly string Models = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models");

        public Session(params string[] models)
        {
            Directory.CreateDirectory(Folder);
            // A model name matches its own file or files named after it plus a space, so M3-06
            // copies M3-06.vcmx and any "M3-06 *.vcmx", but S3-A does not copy S3-AS.vcmx.
            // File.Copy does not overwrite, so a name given twice throws.
            foreach (string model in models.Concat(new[] { "PMC" }))
                foreach (string file in Directory.GetFiles(Models, model + ".vcmx").Concat(Directory.GetFiles(Models, model + " *.vcmx")))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Do("load " + Path.Combine(Folder, "PMC.vcmx"));
        }

        public void Do(string line) => Host.Do(line);

        // Writes a configuration with one tile a type in column i, row 1, and one mover a type at (0.1 * (i + 1), 0.2) m.
        public void Configure(int series, int[] tileTypes, int[] moverTypes, string gaps = "")
        {
            string Values(int count, Func<int, object> value) => string.Concat(Enumerable.Range(0, count).Select(i => $"<value>{value(i)}</value>"));
            // For moverTypes {0, 3} this writes max_mover 2, mover_type values 0 and 3, x values
            // 0.1 and 0.2, and y 0.2 twice. The gaps text goes inside flw, after layout. The user
            // origin is always (0.1, 0.2) with rotation 1.
            File.WriteAllText(Path.Combine(Folder, "config.xml"), $@"<planarmotorconfiguration>
  <sys><uOrigin><x>0.1</x><y>0.2</y><rotation>1</rotation></uOrigin><series>{series}</series></sys>
  <mm><max_mover>{moverTypes.Length}</max_mover><mover_type>{Values(moverTypes.Length, i => moverTypes[i])}</mover_type>
    <x>{Values(moverTypes.Length, i => 0.1 * (i + 1))}</x><y>{Values(moverTypes.Length, i => 0.2)}</y></mm>
  <flw><layout><flwCount>{tileTypes.Length}</flwCount><col>{Values(tileTypes.Length, i => i)}</col><row>{Values(tileTypes.Length, i => 1)}</row>
    <flwType>{Values(tileTypes.Length, i => tileTypes[i])}</flwType></layout>{gaps}</flw>
</planarmotorconfiguration>");
            Do("run SetConfig_command " + Path.Combine(Folder, "config.xml") + " " + Folder + "\\PMC.vcmx");
        }

        public ISimComponent[] With(string property) => Host.App.World.Components.Where(c => c.GetProperty(property) != null).ToArray();

        /// <summary>
        /// Gives null when the component lacks the property; a component name that is not found
        /// throws.
        /// </summary>
        public object Value(string component, string property) => Host.App.World.FindComponent(component).GetProperty(property)?.Value;

        /// <summary>
        /// Takes the same lock that ConsoleMessages takes when it adds a line, since messages can
        /// arrive while this reads.
        /// </summary>
        public bool Said(string message) { lock (Host.Messages.Lines) return Host.Messages.Lines.Contains(message); }

        public static bool Until(Func<bool> condition)
        {
            // Checks once at the start and then every 20 ms, giving up with false after 5 s.
            for (Stopwatch clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 5000; Thread.Sleep(20))
                if (condition()) return true;
            return false;
        }

        public virtual void Dispose()
        {
            // The plug-ins exit before the folder holding their files is deleted.
            Host.Exit();
            Directory.Delete(Folder, true);
        }
    }
}
