/*
 * Builds a drawing database of pipes, arrows and port connections for the tests, makes it the
 * active document with the editor reading the given input and writing into Output, then reads back
 * what the plug-in produced. Each helper opens its own transaction and disposes it before
 * returning. Graph passes Database, that transaction and the given or default settings to
 * IsoGraphBuilder.BuildGraph. Markers and Layer read results back and skip erased objects. Because
 * the active document and the settings file are process-wide, the assembly turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AlreNex.FlowArrows.Model;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreNex.FlowArrows.Tests
{
    /// <summary>
    /// A stand-in drawing made the active document, as AutoCAD joins the plug-in to one, with the
    /// editor reading the given input. Each starts from no saved settings.
    /// </summary>
    internal sealed class Plant
    {
        /// <summary>
        /// Shorthand axis vectors for port and arrow directions in test drawings.
        /// </summary>
        public static readonly Vector3d X = Vector3d.XAxis, Y = Vector3d.YAxis;

        public readonly Database Database = new Database();
        /// <summary>
        /// Collects everything the editor writes, so tests can assert on messages.
        /// </summary>
        public readonly StringWriter Output = new StringWriter();
        public readonly Document Document;

        /// <summary>
        /// Runs once when the test assembly loads, before any test, pointing XDG_CONFIG_HOME at a
        /// newly created temporary directory for the whole process.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporarySettingsFolder()
            => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

        public Plant(string input = "")
        {
            // Deleting any saved settings file makes each Plant start from defaults, so a test
            // that writes settings must do so after constructing its Plant.
            if (File.Exists(MarkerSettings.GetSettingsPath()))
                File.Delete(MarkerSettings.GetSettingsPath());
            Document = new Document(Database, new StringReader(input), Output);
            // Replaces whatever document an earlier Plant made active.
            Application.DocumentManager.MdiActiveDocument = Document;
        }

        public static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        /// <summary>
        /// Ports are attached before the part is appended to model space; the same part is returned
        /// so callers can keep using it.
        /// </summary>
        public T Add<T>(T part, params (string Name, Point3d Position, Vector3d Direction)[] ports) where T : Part
        {
            foreach (var port in ports)
                part.Ports.Add(new Port(port.Name, port.Position, port.Direction));
            using Transaction transaction = Database.TransactionManager.StartTransaction();
            ((BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForWrite)).AppendEntity(part);
            return part;
        }

        /// <summary>
        /// Pipes default to an outer diameter of 100 unless a test needs another.
        /// </summary>
        public Pipe Pipe(Point3d start, Point3d end, double outerDiameter = 100)
            => Add(new Pipe { StartPoint = start, EndPoint = end, OuterDiameter = outerDiameter });

        public IsoArrowSymbol Arrow(Point3d position, Vector3d direction)
            => Add(new IsoArrowSymbol { Position = position, Direction = direction });

        /// <summary>
        /// First throws when the part has no port with that name.
        /// </summary>
        public static Port PortOf(Part part, string name) => part.GetPorts(PortType.All).First(p => p.Name == name);

        /// <summary>
        /// Call only after Add, since the connection records each part's ObjectId along with the
        /// named ports.
        /// </summary>
        public void Connect(Part first, string firstPort, Part second, string secondPort)
            => new ConnectionManager().Add(new Connection(first.ObjectId, PortOf(first, firstPort), second.ObjectId, PortOf(second, secondPort)));

        public PipelineNetwork Graph(MarkerSettings? settings = null)
        {
            using Transaction transaction = Database.TransactionManager.StartTransaction();
            // A null argument falls back to a freshly constructed MarkerSettings.
            return IsoGraphBuilder.BuildGraph(Database, transaction, settings ?? new MarkerSettings());
        }

        public T Get<T>(ObjectId id) where T : DBObject
        {
            using Transaction transaction = Database.TransactionManager.StartTransaction();
            // The object is returned and used after its transaction is disposed.
            return (T)transaction.GetObject(id, OpenMode.ForRead);
        }

        /// <summary>
        /// Treats the table object as a sequence of ids and loads each one with Get, each in its
        /// own transaction, then drops erased entries.
        /// </summary>
        public List<T> All<T>(ObjectId tableId) where T : DBObject
            => ((IEnumerable<ObjectId>)Get<DBObject>(tableId)).Select(Get<T>).Where(o => !o.IsErased).ToList();

        /// <summary>
        /// Returns every block reference in model space, whatever its block name.
        /// </summary>
        public List<BlockReference> Markers()
            => All<Entity>(SymbolUtilityServices.GetBlockModelSpaceId(Database)).OfType<BlockReference>().ToList();

        /// <summary>
        /// Single throws when no layer, or more than one, has that name.
        /// </summary>
        public LayerTableRecord Layer(string name) => All<LayerTableRecord>(Database.LayerTableId).Single(l => l.Name == name);
    }
}
