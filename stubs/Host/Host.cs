// Stand-in for the 3D simulation host program (the start): it loads the plug-in's assembly through MEF,
// answers IoC.Get<IMessageService>() and IoC.Get<IApplication>(), calls IPlugin.Initialize(), then reads
// typed commands, one a line, standing for what a user does in the host; exit or end of input calls
// IPlugin.Exit(). Messages print to the console.
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.UX;
using VisualComponents.UX.Shared;

namespace Host
{
    /// <summary>
    /// Every request other than IMessageService gets the one Application, whatever its type or key,
    /// so IoC.Get of any other service also yields it; the real host resolves each service type on
    /// its own.
    /// </summary>
    public class ConsoleMessages : IMessageService
    {
        public readonly List<string> Lines = new List<string>();

        public void AppendMessage(string message, MessageLevel level)
        {
            lock (Lines) Lines.Add(message);
            Console.WriteLine(level + ": " + message);
        }
    }

    public class Program
    {
        public readonly Application App = new Application();
        public readonly ConsoleMessages Messages = new ConsoleMessages();
        private readonly IActionItem[] actions;
        private readonly IPlugin[] plugins;

        public Program()
        {
            IoC.GetInstance = (type, key) => type == typeof(IMessageService) ? Messages : (object)App;
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            CompositionContainer container = new CompositionContainer(new DirectoryCatalog(folder, "VCtoPMCplugin.dll"));
            actions = container.GetExportedValues<IActionItem>().ToArray();
            plugins = container.GetExportedValues<IPlugin>().ToArray();
            foreach (IPlugin plugin in plugins) plugin.Initialize();
        }

        public static void Main()
        {
            Program host = new Program();
            string line;
            while ((line = Console.ReadLine()) != null && host.Do(line)) { }
            host.Exit();
        }

        // Runs one typed command; false when it is exit.
        public bool Do(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            try
            {
                switch (words[0])
                {
                    case "load":
                        foreach (ISimComponent c in App.LoadLayout(new Uri(Path.GetFullPath(rest)))) Console.WriteLine("Loaded " + c.Name);
                        break;
                    case "save":
                        App.SaveLayout(rest);
                        break;
                    case "run":
                        string[] run = rest.Split(new[] { ' ' }, 3);
                        actions.First(a => a.Id == run[0]).Execute(new PropertyCollection { new Property { Value = run[1] }, new Property { Value = run[2] } });
                        break;
                    case "start":
                    case "stop":
                        App.Simulation.IsRunning = words[0] == "start";
                        break;
                    case "set":
                        string[] set = rest.Split(new[] { ' ' }, 2);
                        string[] pair = set[1].Split(new[] { '=' }, 2);
                        SimComponent component = Find(set[0]);
                        if (component.GetProperty(pair[0]) == null) component.Properties.Add(new Property { Name = pair[0] });
                        component.GetProperty(pair[0]).Value = World.ParseValue(pair[1]);
                        break;
                    case "delete":
                        App.World.DeleteComponent(Find(rest));
                        break;
                    case "show":
                        Console.Write(App.World.Write());
                        break;
                    case "exit":
                        return false;
                    case "":
                        break;
                    default:
                        Console.WriteLine("Commands: load FILE | save FILE | run ID ARG1 ARG2 | start | stop | set COMPONENT PROPERTY=VALUE | delete COMPONENT | show | exit");
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
            return true;
        }

        public void Exit()
        {
            foreach (IPlugin plugin in plugins) plugin.Exit();
        }

        private SimComponent Find(string name)
        {
            return (SimComponent)App.World.FindComponent(name) ?? throw new ArgumentException("No component named " + name);
        }
    }
}
