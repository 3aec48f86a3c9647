// Stand-in for Plant 3D's .NET API (Autodesk.ProcessPower.PnP3dObjects): the piping parts, their
// ports and the connections between them. Plant 3D can't run here; a host program makes the parts
// and adds the connections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    [Flags]
    public enum PortType
    {
        Static = 1,
        Dynamic = 2,
        All = Static | Dynamic,
    }

    public sealed class Port
    {
        public Port(string name, Point3d position, Vector3d direction)
        {
            Name = name;
            Position = position;
            Direction = direction;
        }

        public string Name { get; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public bool IsSymbolic { get; set; }
        public bool IsNull { get; set; }
    }

    public sealed class PortCollection : Collection<Port>
    {
    }

    /// <summary>A part's size type and its named size properties.</summary>
    public sealed class PartSizeProperties
    {
        public string? Type { get; set; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public StringCollection PropNames
        {
            get
            {
                StringCollection names = new StringCollection();
                names.AddRange(Values.Keys.ToArray());
                return names;
            }
        }

        public object? PropValue(string name) => Values.TryGetValue(name, out object? value) ? value : null;
    }

    public class Part : Entity
    {
        public Point3d Position { get; set; }
        public PartSizeProperties? PartSizeProperties { get; set; }

        /// <summary>The ports the host gives the part.</summary>
        public PortCollection Ports { get; } = new PortCollection();

        public virtual PortCollection GetPorts(PortType type) => Ports;
    }

    /// <summary>
    /// A straight pipe whose ports S1 and S2 sit at its ends, each facing out of the pipe; after them come
    /// the ports the host gave it, where branches leave it part-way along.
    /// </summary>
    public sealed class Pipe : Part
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double OuterDiameter { get; set; }
        public double InsulationDiameter { get; set; }

        public override PortCollection GetPorts(PortType type)
        {
            Vector3d along = (EndPoint - StartPoint).GetNormal();
            PortCollection ports = new PortCollection { new Port("S1", StartPoint, -along), new Port("S2", EndPoint, along) };
            foreach (Port port in Ports)
                ports.Add(port);
            return ports;
        }
    }

    public sealed class Connector : Part
    {
    }

    public sealed class Equipment : Part
    {
    }

    public sealed class Support : Part
    {
    }

    public sealed class CenterOfGravity : Part
    {
    }

    public class IsoSymbol : Part
    {
        public Matrix3d TransformMatrix { get; set; } = Matrix3d.Identity;
    }

    public sealed class IsoArrowSymbol : IsoSymbol
    {
        public Vector3d Direction { get; set; }
    }

    public sealed class Connection
    {
        public Connection(ObjectId objectId1, Port port1, ObjectId objectId2, Port port2)
        {
            ObjectId1 = objectId1;
            Port1 = port1;
            ObjectId2 = objectId2;
            Port2 = port2;
        }

        public ObjectId ObjectId1 { get; }
        public Port Port1 { get; }
        public ObjectId ObjectId2 { get; }
        public Port Port2 { get; }
        public bool IsExternal { get; set; }
    }

    public sealed class ConnectionCollection : Collection<Connection>
    {
    }

    /// <summary>Each drawing holds its own connections.</summary>
    public sealed class ConnectionManager
    {
        private static readonly ConditionalWeakTable<Database, List<Connection>> Connections = new ConditionalWeakTable<Database, List<Connection>>();

        /// <summary>For the host: adds a connection to the drawing of its first object.</summary>
        public void Add(Connection connection) => Connections.GetOrCreateValue(connection.ObjectId1.Database).Add(connection);

        public ConnectionCollection GetConnections(ObjectId objectId)
        {
            ConnectionCollection result = new ConnectionCollection();
            foreach (Connection connection in Connections.GetOrCreateValue(objectId.Database))
            {
                if (connection.ObjectId1 == objectId || connection.ObjectId2 == objectId)
                    result.Add(connection);
            }
            return result;
        }
    }
}
