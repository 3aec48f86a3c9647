// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): a drawing database that
// holds its objects by handle, with the tables, entities and transactions that the plug-in calls.
// AutoCAD can't run here; its solid modeller is not rebuilt, so solids, polylines and regions hold
// no geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
    }

    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
    }

    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
    }

    public enum BlockScaling
    {
        Any = 0,
        Uniform = 1,
    }

    public enum BooleanOperationType
    {
        BoolUnite = 0,
        BoolIntersect = 1,
        BoolSubtract = 2,
    }

    public readonly struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = new Handle(handle);
        }

        public static ObjectId Null => default;

        public Database Database { get; }
        public Handle Handle { get; }
        public bool IsNull => Database == null;
        public bool IsValid => !IsNull && Database.Objects.ContainsKey(Handle.Value);
        public bool IsErased => IsValid && Database.Get(this).IsErased;
        public RXClass ObjectClass => RXObject.GetClass(Database.Get(this).GetType());

        public bool Equals(ObjectId other) => Database == other.Database && Handle.Value == other.Handle.Value;
        public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.Value.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public sealed class ObjectIdCollection : Collection<ObjectId>
    {
    }

    public sealed class TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IDisposable, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = new List<TypedValue>(values);
        }

        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public abstract class DBObject : RXObject, IDisposable
    {
        /// <summary>XData by application name, in the order the applications were first attached.</summary>
        private readonly List<KeyValuePair<string, TypedValue[]>> xdata = new List<KeyValuePair<string, TypedValue[]>>();

        public Database Database { get; internal set; } = null!;
        public ObjectId ObjectId { get; internal set; }
        public bool IsErased { get; private set; }

        /// <summary>
        /// Erases without any open-mode check, unlike AutoCAD, which throws when the object is open
        /// only for read.
        /// </summary>
        public void Erase() => IsErased = true;

        /// <summary>
        /// Does nothing here, since GetObject hands out the live object in any mode; AutoCAD
        /// switches an object opened for read to write.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        /// <summary>Setting XData replaces the groups of the applications it names and keeps the others.</summary>
        public ResultBuffer? XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.SelectMany(group => group.Value).ToArray());
            // There is no registered-application check here: AutoCAD throws when a group names an
            // application missing from the RegAppTable, while this stub stores it.
            set
            {
                if (value == null)
                    return;
                foreach (TypedValue[] group in SplitByApplication(value.AsArray()))
                {
                    xdata.RemoveAll(existing => existing.Key == (string)group[0].Value);
                    xdata.Add(new KeyValuePair<string, TypedValue[]>((string)group[0].Value, group));
                }
            }
        }

        public ResultBuffer? GetXDataForApplication(string applicationName)
        {
            foreach (KeyValuePair<string, TypedValue[]> group in xdata)
            {
                if (string.Equals(group.Key, applicationName, StringComparison.OrdinalIgnoreCase))
                    return new ResultBuffer(group.Value);
            }
            return null;
        }

        private static IEnumerable<TypedValue[]> SplitByApplication(TypedValue[] values)
        {
            int start = 0;
            for (int i = 1; i <= values.Length; i++)
            {
                if (i == values.Length || values[i].TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    yield return values[start..i];
                    start = i;
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public abstract class Entity : DBObject
    {
        private string? layer;

        public Color Color { get; set; } = Color.FromRgb(255, 255, 255);
        public ObjectId LayerId { get; set; }

        public string Layer
        {
            get => LayerId.IsValid ? ((LayerTableRecord)Database.Get(LayerId)).Name : layer ?? "0";
            set
            {
                layer = value;
                LayerId = ObjectId.Null;
            }
        }

        public Matrix3d Ecs => Matrix3d.Identity;

        /// <summary>
        /// Empty in this stub, so entities never move, unlike AutoCAD, which applies the matrix to
        /// the entity.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform)
        {
        }

        /// <summary>On joining a database, a layer named before then is looked up, else the current layer is taken.</summary>
        internal void ResolveLayer(Database database)
        {
            if (LayerId.IsNull)
            {
                LayerTable layers = (LayerTable)database.Get(database.LayerTableId);
                LayerId = layer != null && layers.Has(layer) ? layers[layer] : database.Clayer;
            }
        }
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromRgb(255, 255, 255);
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsPlottable { get; set; } = true;
        public string Description { get; set; } = string.Empty;
    }

    public sealed class RegAppTableRecord : SymbolTableRecord
    {
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> entities = new List<ObjectId>();

        public const string ModelSpace = "*Model_Space";

        public Point3d Origin { get; set; }
        public BlockScaling BlockScaling { get; set; }
        public string Comments { get; set; } = string.Empty;

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.Add(entity);
            entity.ResolveLayer(Database);
            entities.Add(id);
            return id;
        }

        /// <summary>The block references anywhere in the drawing that insert this block.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // Both arguments are ignored and every unerased reference to this record is returned;
            // AutoCAD with directOnly false also counts references nested in other blocks.
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (DBObject item in Database.Objects.Values)
            {
                if (item is BlockReference reference && !reference.IsErased && reference.BlockTableRecord == ObjectId)
                    ids.Add(reference.ObjectId);
            }
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Names match ignoring case; an erased record no longer holds its name.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        private SymbolTableRecord? Find(string name) => records
            .Select(id => (SymbolTableRecord)Database.Get(id))
            .FirstOrDefault(record => !record.IsErased && string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new KeyNotFoundException(name);

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
                throw new ArgumentException("Duplicate record name: " + record.Name);
            ObjectId id = Database.Add(record);
            records.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public sealed class RegAppTable : SymbolTable
    {
    }

    public sealed class Database
    {
        private long nextHandle = 1;

        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();

        /// <summary>A new drawing: a block table with model space, a layer table with layer 0 (current) and a regapp table.</summary>
        public Database()
        {
            BlockTableId = Add(new BlockTable());
            LayerTableId = Add(new LayerTable());
            RegAppTableId = Add(new RegAppTable());
            ((BlockTable)Get(BlockTableId)).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            Clayer = ((LayerTable)Get(LayerTableId)).Add(new LayerTableRecord { Name = "0" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId Clayer { get; set; }
        public UnitsValue Insunits { get; set; }
        public TransactionManager TransactionManager => new TransactionManager(this);

        internal DBObject Get(ObjectId id) => Objects[id.Handle.Value];

        internal ObjectId Add(DBObject item)
        {
            ObjectId id = new ObjectId(this, nextHandle++);
            item.Database = this;
            item.ObjectId = id;
            Objects.Add(id.Handle.Value, item);
            return id;
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database database;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction() => new Transaction(database);
    }

    /// <summary>Objects are changed in place, so there is nothing to undo: Commit and Dispose only end it.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly Database database;

        internal Transaction(Database database)
        {
            this.database = database;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>
        /// Mode and openErased are ignored, so an erased object is returned; AutoCAD throws for an
        /// erased object unless openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.Database != database || !id.IsValid)
                throw new ArgumentException("Invalid object id.");
            return database.Get(id);
        }

        public void AddNewlyCreatedDBObject(DBObject item, bool add)
        {
        }

        public void Commit()
        {
        }

        /// <summary>
        /// Disposing without Commit keeps every change here; AutoCAD aborts the transaction and
        /// rolls the changes back.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database)
            => ((BlockTable)database.Get(database.BlockTableId))[BlockTableRecord.ModelSpace];
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    }

    public sealed class DBObjectCollection : Collection<DBObject>
    {
    }

    public sealed class Polyline : Entity
    {
        public bool Closed { get; set; }
        public double Elevation { get; set; }

        /// <summary>
        /// Ignores every argument and stores no vertex, unlike AutoCAD, which inserts the vertex at
        /// the index.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
        }
    }

    public sealed class Region : Entity
    {
        /// <summary>One region for each closed polyline given.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            DBObjectCollection regions = new DBObjectCollection();
            foreach (DBObject item in curves)
            {
                if (item is Polyline { Closed: true })
                    regions.Add(new Region());
            }
            return regions;
        }
    }

    public sealed class Solid3d : Entity
    {
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
        }

        public void Extrude(Region region, double height, double taperAngle)
        {
        }

        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
        }
    }
}
