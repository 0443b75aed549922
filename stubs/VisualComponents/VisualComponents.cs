// Stand-in for the 3D simulation host's API (namespaces VisualComponents.Create3D, VisualComponents.UX and
// VisualComponents.UX.Shared): a plain in-memory world of components with the members that the plug-in and
// the start program (stubs/Host) call. Layout files use this stand-in's own text format:
//   [Name]              starts a component
//   .visible=True       its visibility (optional)
//   .at=X Y Z RZ        its position in mm and turn about Z in degrees (optional)
//   Property=Value      a property; a whole number is read as int, another number as double, else a string
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VisualComponents.Create3D;

namespace VisualComponents.Create3D
{
    public struct Vector3
    {
        public double X, Y, Z;
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    // A transformation kept as a position and a turn about Z.
    public struct Matrix
    {
        public Vector3 P;
        public double RotationZ;
        public void SetP(Vector3 p) { P = p; }
        public void RotateAroundZ(double degrees) { RotationZ += degrees; }
    }

    public static class MathHelper
    {
        public static double ToDegrees(double radians) { return radians * 180 / Math.PI; }
    }

    // Thrown when a deleted component is used.
    public class InvalidWrapperException : Exception { }

    public interface INamed { string Name { get; set; } }
    public interface IProperty : INamed { object Value { get; set; } }
    public interface IPropertyContainer { IProperty GetProperty(string name); }
    public enum CloningMode { VisualOnly, InstancedData }
    public interface ISharedCloneable { object Clone(CloningMode mode); }

    public interface ISimComponent : IPropertyContainer, ISharedCloneable
    {
        string Name { get; }
        bool IsVisible { get; set; }
        Matrix TransformationInWorld { get; set; }
    }

    public class Property : IProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class SimComponent : ISimComponent
    {
        private readonly World world;
        private bool visible = true;
        private Matrix transformation;
        internal bool Deleted;
        public readonly List<Property> Properties = new List<Property>();

        internal SimComponent(World world, string name) { this.world = world; Name = name; }

        public string Name { get; }
        public bool IsVisible { get => Live(visible); set => visible = Live(value); }
        public Matrix TransformationInWorld { get => Live(transformation); set => transformation = Live(value); }
        public IProperty GetProperty(string name) => Live(Properties.FirstOrDefault(p => p.Name == name));

        // Copies the component into the same world under a new unique name.
        public object Clone(CloningMode mode)
        {
            SimComponent copy = world.Add(Live(Name));
            copy.visible = visible;
            copy.transformation = transformation;
            copy.Properties.AddRange(Properties.Select(p => new Property { Name = p.Name, Value = p.Value }));
            return copy;
        }

        private T Live<T>(T value)
        {
            if (Deleted) throw new InvalidWrapperException();
            return value;
        }
    }

    public class ComponentRemovingEventArgs : EventArgs
    {
        public ComponentRemovingEventArgs(ISimComponent component) { Component = component; }
        public ISimComponent Component { get; }
    }

    public class World
    {
        private readonly List<SimComponent> components = new List<SimComponent>();
        public event EventHandler<ComponentRemovingEventArgs> ComponentRemoving;

        public IEnumerable<ISimComponent> Components { get { lock (components) return components.ToArray(); } }

        public ISimComponent FindComponent(string name) => Components.FirstOrDefault(c => c.Name == name);

        public void DeleteComponent(ISimComponent component)
        {
            ComponentRemoving?.Invoke(this, new ComponentRemovingEventArgs(component));
            lock (components) components.Remove((SimComponent)component);
            ((SimComponent)component).Deleted = true;
        }

        // Adds a component, numbering its name ("Name#2") when the name is taken.
        internal SimComponent Add(string name)
        {
            string baseName = name.Split('#')[0];
            for (int i = 2; FindComponent(name) != null; i++) name = baseName + "#" + i;
            SimComponent component = new SimComponent(this, name);
            lock (components) components.Add(component);
            return component;
        }

        public ISimComponent[] Read(string text)
        {
            List<SimComponent> read = new List<SimComponent>();
            foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => l != ""))
            {
                if (line.StartsWith("["))
                {
                    read.Add(Add(line.Trim('[', ']')));
                    continue;
                }
                string[] pair = line.Split(new[] { '=' }, 2);
                SimComponent component = read.Last();
                if (pair[0] == ".visible") component.IsVisible = bool.Parse(pair[1]);
                else if (pair[0] == ".at")
                {
                    double[] at = pair[1].Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    component.TransformationInWorld = new Matrix { P = new Vector3(at[0], at[1], at[2]), RotationZ = at[3] };
                }
                else component.Properties.Add(new Property { Name = pair[0], Value = ParseValue(pair[1]) });
            }
            return read.ToArray();
        }

        public string Write()
        {
            StringBuilder text = new StringBuilder();
            foreach (SimComponent c in Components)
            {
                Matrix m = c.TransformationInWorld;
                text.Append($"[{c.Name}]\n.visible={c.IsVisible}\n")
                    .Append(FormattableString.Invariant($".at={m.P.X} {m.P.Y} {m.P.Z} {m.RotationZ}\n"));
                foreach (Property p in c.Properties) text.Append(p.Name + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture) + "\n");
            }
            return text.ToString();
        }

        public static object ParseValue(string text)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole)) return whole;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
            return text;
        }
    }

    public class Simulation
    {
        private readonly World world;
        public Simulation(World world) { this.world = world; }
        /// <summary>
        /// Only stores the flag: no simulation time passes here, unlike the real host, where
        /// running the simulation advances its clock.
        /// </summary>
        public bool IsRunning { get; set; }
        // The world as it was at the last SaveState, in the layout format.
        public string SavedState { get; private set; }
        public void SaveState() { SavedState = world.Write(); }
    }
}

namespace VisualComponents.UX
{
    public interface IPlugin
    {
        void Initialize();
        void Exit();
    }
}

namespace VisualComponents.UX.Shared
{
    public enum MessageLevel { Warning }

    public interface IMessageService { void AppendMessage(string message, MessageLevel level); }

    public class PropertyCollection : Collection<IProperty> { }

    public interface IActionItem
    {
        string Id { get; }
        void Execute(PropertyCollection args);
    }

    public abstract class ActionItem<T1, T2> : IActionItem
    {
        protected ActionItem(string id) { Id = id; }
        public string Id { get; }
        public abstract void Execute(PropertyCollection args);
        public abstract void Execute(T1 first, T2 second);
    }

    public class LayoutSavingEventArgs : EventArgs { }

    public interface IApplication
    {
        World World { get; }
        Simulation Simulation { get; }
        ISimComponent[] LoadLayout(Uri uri);
        event EventHandler<LayoutSavingEventArgs> LayoutSaving;
    }

    public class Application : IApplication
    {
        public Application() { Simulation = new Simulation(World); }
        public World World { get; } = new World();
        public Simulation Simulation { get; }
        public event EventHandler<LayoutSavingEventArgs> LayoutSaving;

        // Adds the components of a layout file to the world; none where the file is missing.
        public ISimComponent[] LoadLayout(Uri uri)
        {
            return File.Exists(uri.LocalPath) ? World.Read(File.ReadAllText(uri.LocalPath)) : new ISimComponent[0];
        }

        public void SaveLayout(string path)
        {
            LayoutSaving?.Invoke(this, new LayoutSavingEventArgs());
            File.WriteAllText(path, World.Write());
        }
    }
}
