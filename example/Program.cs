// Does AutoCAD's part for the plug-in, as AutoCAD's core console does: opens a drawing described in
// JSON, loads the plug-in, raises Idle and runs the commands typed on standard input. AutoCAD and
// Plant 3D can't run here; the drawing is built on the stand-in in stubs/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PnP3dObjects;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlreNex.FlowArrows.Example
{
    /// <summary>
    /// Root object of the drawing JSON that Main reads; every member is a public field, so it is
    /// filled only because Main's options set IncludeFields, and JSON names match the fields
    /// ignoring case.
    /// </summary>
    public sealed class DrawingFile
    {
        /// <summary>
        /// Parsed by Enum.Parse ignoring case, so "millimeters" and "4" both give Millimeters; a
        /// name that UnitsValue lacks throws before anything is built.
        /// </summary>
        public string Insunits = nameof(UnitsValue.Undefined);
        public List<PartEntry> Parts = new List<PartEntry>();
        public List<ConnectionEntry> Connections = new List<ConnectionEntry>();
    }

    /// <summary>
    /// One entity to add to model space; Class picks what Open builds: Pipe reads Start, End and
    /// both diameters, IsoArrowSymbol reads Direction, and any other name is created from its bare
    /// type name.
    /// </summary>
    public sealed class PartEntry
    {
        public string Name = string.Empty;
        public string Class = nameof(Part);
        /// <summary>
        /// Coordinates are read at index 0 to 2, so an array shorter than three throws and extra
        /// values are ignored.
        /// </summary>
        public double[]? Start, End, Position, Direction;
        public double OuterDiameter, InsulationDiameter;
        public List<PortEntry> Ports = new List<PortEntry>();
        /// <summary>
        /// Giving either SizeType or Properties creates PartSizeProperties, and Properties are
        /// copied into its Values by key.
        /// </summary>
        public string? SizeType;
        public Dictionary<string, string>? Properties;
    }

    /// <summary>
    /// Ports are added to their part in file order; a port without Position or Direction keeps the
    /// origin or a zero vector.
    /// </summary>
    public sealed class PortEntry
    {
        public string Name = string.Empty;
        public double[] Position = new double[3], Direction = new double[3];
    }

    /// <summary>
    /// From and To name parts by PartEntry.Name; FromPort and ToPort must equal a port name
    /// exactly, case included, because Open compares with ==.
    /// </summary>
    public sealed class ConnectionEntry
    {
        public string From = string.Empty, FromPort = string.Empty, To = string.Empty, ToPort = string.Empty;
        public bool IsExternal;
    }

    public static class Program
    {
        /// <summary>
        /// Keyed by CommandMethodAttribute.GlobalName and matched ignoring case; when two methods
        /// share a name, the one found later wins.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lazily created instance per declaring type, reused by every later command of that
        /// type, so its instance fields carry over between commands.
        /// </summary>
        private static readonly Dictionary<Type, object> CommandObjects = new Dictionary<Type, object>();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- DRAWING.json");
                return 2;
            }

            // IncludeFields is needed because the drawing classes use fields; without it every
            // entry would keep its defaults.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };
            Database database = Open(JsonSerializer.Deserialize<DrawingFile>(File.ReadAllText(args[0]), options)!);
            var document = new Document(database, Console.In, Console.Out);
            // The document is made active before the plug-in loads, so Initialize and the commands
            // find it through Application.DocumentManager; its Editor gets the same standard
            // input.
            Application.DocumentManager.MdiActiveDocument = document;

            // The windows' WPF types can't load here; the types that can are still the plug-in's.
            Type[] types;
            try
            {
                types = Assembly.Load("FlowArrows").GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The exception's array holds a null for each type that failed to load; OfType
                // drops those.
                types = e.Types.OfType<Type>().ToArray();
            }

            // GetMethods returns public methods only, static and instance, so a command on a
            // non-public method is not registered.
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods()))
            {
                foreach (CommandMethodAttribute command in method.GetCustomAttributes<CommandMethodAttribute>())
                    Commands[command.GlobalName] = method;
            }
            // Each concrete type implementing IExtensionApplication is created through its public
            // parameterless constructor and initialized in type order.
            List<IExtensionApplication> applications = types
                .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)!).ToList();
            applications.ForEach(a => a.Initialize());
            // One Idle before the first command lets handlers attached in Initialize run.
            Application.RaiseIdle();

            string? line;
            // Each non-blank line names one command: the whole trimmed line is the name, so "NAME
            // arg" is reported as unknown.
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                Run(document, line.Trim());
                // Queued strings are split at spaces and each word runs as a command, e.g. "A B"
                // runs A then B; strings queued by those commands are run in this same loop until
                // the queue is empty.
                while (document.QueuedStrings.Count > 0)
                {
                    foreach (string queued in document.QueuedStrings.Dequeue().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        Run(document, queued);
                }
                // Idle is raised once per input line, after its queued commands.
                Application.RaiseIdle();
            }

            applications.ForEach(a => a.Terminate());
            Print(database);
            return 0;
        }

        /// <summary>
        /// Prints a header, runs one command by name and prints the handles it left selected; an
        /// exception is reported and does not end the program.
        /// </summary>
        private static void Run(Document document, string name)
        {
            Console.WriteLine();
            Console.WriteLine("Command: " + name);
            if (!Commands.TryGetValue(name, out MethodInfo? method))
            {
                Console.WriteLine("Unknown command \"" + name + "\".");
                return;
            }

            // Cleared first so that a selection printed afterwards is the one this command set.
            document.Editor.ImpliedSelection = null;
            try
            {
                object? target = null;
                // Static commands get a null target; for an instance method the declaring type's
                // object is created once, which needs a public parameterless constructor.
                if (!method.IsStatic && !CommandObjects.TryGetValue(method.DeclaringType!, out target))
                    CommandObjects[method.DeclaringType!] = target = Activator.CreateInstance(method.DeclaringType!)!;
                method.Invoke(target, null);
            }
            catch (System.Exception e)
            {
                // Invoke wraps what the command throws in TargetInvocationException; the inner
                // exception is reported so that the message is the command's own.
                System.Exception error = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
                Console.WriteLine();
                Console.WriteLine("Exception in " + name + ": " + error.GetType().FullName + ": " + error.Message);
            }

            if (document.Editor.ImpliedSelection != null)
            {
                Console.WriteLine();
                // Handles print in hexadecimal, e.g. handle 26 as 1A.
                Console.WriteLine("Selected: " + string.Join(" ", document.Editor.ImpliedSelection.Select(id => id.Handle.ToString())));
            }
        }

        private static Point3d Point(double[] xyz) => new Point3d(xyz[0], xyz[1], xyz[2]);

        private static Vector3d Vector(double[] xyz) => new Vector3d(xyz[0], xyz[1], xyz[2]);

        /// <summary>
        /// Builds the parts in one transaction in file order, then connects them once all have
        /// ObjectIds; a new database already holds its tables, so parts take the handles after
        /// those.
        /// </summary>
        private static Database Open(DrawingFile drawing)
        {
            var database = new Database { Insunits = Enum.Parse<UnitsValue>(drawing.Insunits, true) };
            var parts = new Dictionary<string, Part>();
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                foreach (PartEntry entry in drawing.Parts)
                {
                    // Any other class name resolves to typeof(Part).Namespace plus "." plus the
                    // name, looked up in Part's assembly; an unknown name throws because
                    // throwOnError is true.
                    Part part = entry.Class switch
                    {
                        nameof(Pipe) => new Pipe
                        {
                            StartPoint = Point(entry.Start!), EndPoint = Point(entry.End!),
                            OuterDiameter = entry.OuterDiameter, InsulationDiameter = entry.InsulationDiameter,
                        },
                        nameof(IsoArrowSymbol) => new IsoArrowSymbol { Direction = Vector(entry.Direction!) },
                        _ => (Part)Activator.CreateInstance(typeof(Part).Assembly.GetType(typeof(Part).Namespace + "." + entry.Class, true)!)!,
                    };
                    // Position is set after construction for any class, so it is applied on top of
                    // whatever the class sets.
                    if (entry.Position != null)
                        part.Position = Point(entry.Position);
                    foreach (PortEntry port in entry.Ports)
                        part.Ports.Add(new Port(port.Name, Point(port.Position), Vector(port.Direction)));
                    // Without SizeType or Properties the part keeps the PartSizeProperties it was
                    // created with.
                    if (entry.SizeType != null || entry.Properties != null)
                    {
                        part.PartSizeProperties = new PartSizeProperties { Type = entry.SizeType };
                        foreach (KeyValuePair<string, string> property in entry.Properties ?? new Dictionary<string, string>())
                            part.PartSizeProperties.Values[property.Key] = property.Value;
                    }
                    // Appending gives the part its ObjectId and handle and resolves its layer.
                    modelSpace.AppendEntity(part);
                    transaction.AddNewlyCreatedDBObject(part, true);
                    // A duplicate Name throws ArgumentException here.
                    parts.Add(entry.Name, part);
                }
                transaction.Commit();
            }

            var connections = new ConnectionManager();
            foreach (ConnectionEntry entry in drawing.Connections)
            {
                // An unknown part name throws KeyNotFoundException; a port name missing on the
                // part makes First throw InvalidOperationException.
                Part from = parts[entry.From], to = parts[entry.To];
                connections.Add(new Connection(
                    from.ObjectId, from.GetPorts(PortType.All).First(p => p.Name == entry.FromPort),
                    to.ObjectId, to.GetPorts(PortType.All).First(p => p.Name == entry.ToPort)) { IsExternal = entry.IsExternal });
            }
            return database;
        }

        /// <summary>
        /// Formats with the invariant culture and at most four decimals, dropping trailing zeros:
        /// (1.23456, 0, -2.5) gives "(1.2346,0,-2.5)".
        /// </summary>
        private static string Text(double x, double y, double z)
            => string.Format(CultureInfo.InvariantCulture, "({0:0.####},{1:0.####},{2:0.####})", x, y, z);

        /// <summary>
        /// Prints model space in append order, then layers and block definitions, skipping erased
        /// objects; block references also show their block, placement and XData.
        /// </summary>
        private static void Print(Database database)
        {
            Console.WriteLine();
            Console.WriteLine("Model space:");
            using Transaction transaction = database.TransactionManager.StartTransaction();
            foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead))
            {
                var entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
                if (entity.IsErased)
                    continue;
                string line = id.Handle + " " + entity.GetType().Name + " layer=" + entity.Layer;
                if (entity is BlockReference reference)
                {
                    var block = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                    // XData values of all applications are joined with commas, application names
                    // included; a reference without XData prints "xdata=" with nothing after it.
                    line += " block=" + block.Name
                        + " position=" + Text(reference.Position.X, reference.Position.Y, reference.Position.Z)
                        + " normal=" + Text(reference.Normal.X, reference.Normal.Y, reference.Normal.Z)
                        + " rotation=" + reference.Rotation.ToString("0.####", CultureInfo.InvariantCulture)
                        + " scale=" + Text(reference.ScaleFactors.X, reference.ScaleFactors.Y, reference.ScaleFactors.Z)
                        + " xdata=" + string.Join(",", reference.XData?.AsArray().Select(v => v.Value) ?? Array.Empty<object>());
                }
                Console.WriteLine(line);
            }

            Console.WriteLine("Layers:");
            foreach (ObjectId id in (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead))
            {
                var layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                if (!layer.IsErased)
                    Console.WriteLine(layer.Name + " IsLocked=" + layer.IsLocked);
            }

            Console.WriteLine("Block definitions:");
            // The list includes *Model_Space, which every new database has.
            foreach (ObjectId id in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            {
                var block = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                if (!block.IsErased)
                    Console.WriteLine(block.Name);
            }
        }
    }
}
