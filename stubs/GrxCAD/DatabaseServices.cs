// Stand-in for the CAD host's drawing database (GrxCAD.DatabaseServices): a plain in-memory
// model with only the members the plug-in calls. Transactions apply changes at once and roll
// nothing back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GrxCAD.Geometry;

namespace GrxCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public enum FileOpenMode { OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndAllShare }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Target;

        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        /// <summary>Only the null id can be made from a pointer here.</summary>
        public ObjectId(IntPtr unmanagedPointer)
        {
            Target = null;
        }

        public bool IsNull => Target == null;

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);

        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            if (Target == null)
                throw new InvalidOperationException("eNullObjectId");
            if (Target.IsErased && !openErased)
                throw new InvalidOperationException("eWasErased");
            Target.IsWriteEnabled = mode == OpenMode.ForWrite;
            return Target;
        }

        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Target == null ? 0 : Target.Handle.GetHashCode();
        public override string ToString() => "(" + (Target == null ? 0 : Target.Handle) + ")";
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> ids;

        internal ObjectIdCollection(IEnumerable<ObjectId> ids)
        {
            this.ids = ids.ToList();
        }

        public IEnumerator<ObjectId> GetEnumerator() => ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBObjectCollection
    {
        private readonly List<DBObject> items = new List<DBObject>();

        public int Count => items.Count;
        public DBObject this[int index] => items[index];
        public void Add(DBObject value) => items.Add(value);
    }

    public class DBObject : IDisposable
    {
        internal long Handle;

        public Database Database { get; internal set; }
        public ObjectId ObjectId => Handle == 0 ? new ObjectId() : new ObjectId(this);
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; }
        public ResultBuffer XData { get; set; }

        public void UpgradeOpen() => IsWriteEnabled = true;

        /// <summary>A copy outside the database.</summary>
        public object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Handle = 0;
            return copy;
        }

        /// <summary>
        /// Erases even when the object is not open for write; AutoCAD throws eNotOpenForWrite then.
        /// </summary>
        public void Erase() => IsErased = true;
        public void Dispose() { }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0)
                return null;
            return new Extents3d(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                                 new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }
    }

    public class Entity : DBObject
    {
        /// <summary>
        /// Here only Line and BlockReference give extents, so text gives null, while AutoCAD gives
        /// text its extents too.
        /// </summary>
        public virtual Extents3d? Bounds => null;
        internal virtual IEnumerable<Point3d> Points => Enumerable.Empty<Point3d>();
    }

    public class Line : Entity
    {
        public Line(Point3d start, Point3d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public override Extents3d? Bounds => Extents3d.Of(Points);
        internal override IEnumerable<Point3d> Points => new[] { StartPoint, EndPoint };
    }

    /// <summary>Text with the style properties that attribute definitions and references share.</summary>
    public class DBText : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Rotation { get; set; }
        public double Thickness { get; set; }
        public int Color { get; set; }
        public string Layer { get; set; } = "0";
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public int LineWeight { get; set; }
        public string Material { get; set; } = "ByLayer";
        public bool Invisible { get; set; }
        public int FieldLength { get; set; }
        internal override IEnumerable<Point3d> Points => new[] { Position };

        internal void CopyStyleFrom(DBText other)
        {
            Tag = other.Tag;
            TextString = other.TextString;
            Height = other.Height;
            WidthFactor = other.WidthFactor;
            Oblique = other.Oblique;
            Rotation = other.Rotation;
            Thickness = other.Thickness;
            Color = other.Color;
            Layer = other.Layer;
            Linetype = other.Linetype;
            LinetypeScale = other.LinetypeScale;
            LineWeight = other.LineWeight;
            Material = other.Material;
            Invisible = other.Invisible;
            FieldLength = other.FieldLength;
        }
    }

    public class AttributeDefinition : DBText
    {
    }

    public class AttributeReference : DBText
    {
        /// <summary>Takes the definition's tag, default text and style, placed by the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            CopyStyleFrom(definition);
            Height = definition.Height * blockTransform.Scale.Y;
            Position = definition.Position.TransformBy(blockTransform);
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        private readonly List<AttributeReference> items = new List<AttributeReference>();

        internal AttributeCollection(BlockReference owner)
        {
            this.owner = owner;
        }

        /// <summary>The owning reference must already be in a database.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            owner.Database.Add(attribute);
            attribute.OwnerId = owner.ObjectId;
            items.Add(attribute);
            return attribute.ObjectId;
        }

        internal IEnumerable<AttributeReference> Live => items.Where(a => !a.IsErased);
        public IEnumerator<ObjectId> GetEnumerator() => Live.Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            ScaleFactors = new Scale3d(1, 1, 1);
            AttributeCollection = new AttributeCollection(this);
        }

        public ObjectId BlockTableRecord { get; }
        public Point3d Position { get; set; }
        public Scale3d ScaleFactors { get; set; }
        public AttributeCollection AttributeCollection { get; }

        /// <summary>The name of the block this references.</summary>
        public string Name => Definition.Name;

        /// <summary>The name of the space that owns this reference.</summary>
        public string BlockName => (OwnerId.Target as BlockTableRecord)?.Name ?? "";

        /// <summary>
        /// Scale and position only, since this BlockReference has no rotation or normal; AutoCAD's
        /// block transform includes both.
        /// </summary>
        public Matrix3d BlockTransform => new Matrix3d(ScaleFactors, Position.GetAsVector());

        internal BlockTableRecord Definition => (BlockTableRecord)BlockTableRecord.Target;

        public override Extents3d? Bounds =>
            Extents3d.Of(Definition.Live.SelectMany(e => e.Points).Select(p => p.TransformBy(BlockTransform)));

        /// <summary>Adds placed copies of the block's lines and attribute definitions.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            // Entities of any other kind are dropped here; AutoCAD explodes every kind.
            foreach (var entity in Definition.Live)
            {
                if (entity is Line line)
                {
                    entitySet.Add(new Line(line.StartPoint.TransformBy(BlockTransform), line.EndPoint.TransformBy(BlockTransform)));
                }
                else if (entity is AttributeDefinition definition)
                {
                    var copy = new AttributeDefinition();
                    copy.CopyStyleFrom(definition);
                    copy.Position = definition.Position.TransformBy(BlockTransform);
                    entitySet.Add(copy);
                }
            }
        }
    }

    public class BlockTableRecordEnumerator : IEnumerator
    {
        private readonly IEnumerator<ObjectId> inner;

        internal BlockTableRecordEnumerator(IEnumerable<ObjectId> ids)
        {
            inner = ids.ToList().GetEnumerator();
        }

        public ObjectId Current => inner.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<Entity> entities = new List<Entity>();

        public string Name { get; set; }

        internal IEnumerable<Entity> Live => entities.Where(e => !e.IsErased);

        public bool HasAttributeDefinitions => Live.Any(e => e is AttributeDefinition);

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Add(entity);
            entity.OwnerId = ObjectId;
            entities.Add(entity);
            return entity.ObjectId;
        }

        /// <summary>The live references to this block, in every space.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // directOnly and forceValidity are ignored; in AutoCAD, directOnly false also returns
            // references nested inside other blocks.
            var table = (BlockTable)Database.BlockTableId.Target;
            return new ObjectIdCollection(table.Records.SelectMany(r => r.Live).OfType<BlockReference>()
                .Where(br => br.BlockTableRecord.Equals(ObjectId)).Select(br => br.ObjectId));
        }

        /// <summary>Enumerates the entities live when it is made.</summary>
        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(Live.Select(e => e.ObjectId));
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<BlockTableRecord> records = new List<BlockTableRecord>();

        internal IEnumerable<BlockTableRecord> Records => records.Where(r => !r.IsErased);

        public bool Has(string name) => Records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId this[string name] =>
            (Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
             ?? throw new ArgumentException("eKeyNotFound: " + name)).ObjectId;

        /// <summary>
        /// No check that the table is open for write or that the name is new; AutoCAD throws in
        /// both cases.
        /// </summary>
        public ObjectId Add(BlockTableRecord record)
        {
            Database.Add(record);
            record.OwnerId = ObjectId;
            records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBDictionary : DBObject
    {
        internal readonly Dictionary<string, DBObject> Entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) => Entries.ContainsKey(entryName);

        public ObjectId GetAt(string entryName) => Entries[entryName].ObjectId;

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Database.Add(newValue);
            newValue.OwnerId = ObjectId;
            Entries[searchKey] = newValue;
            return newValue.ObjectId;
        }
    }

    public class Xrecord : DBObject
    {
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = values;
        }

        public TypedValue[] AsArray() => (TypedValue[])values.Clone();

        /// <summary>The host's text form, e.g. ((1001,HC_BOMRECORDER)(1000,名称)).</summary>
        public override string ToString() => "(" + string.Concat(values.Select(v => "(" + v.TypeCode + "," + v.Value + ")")) + ")";
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
        /// <summary>
        /// Does nothing here, as the object is already in the database; in AutoCAD it hands a new
        /// object to the transaction, which closes it when the transaction ends.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Database : IDisposable
    {
        private long lastHandle;

        /// <summary>Always an empty drawing: model space, paper space and the named-object dictionary.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            var table = new BlockTable();
            Add(table);
            BlockTableId = table.ObjectId;
            CurrentSpaceId = table.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            table.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var named = new DBDictionary();
            Add(named);
            NamedObjectsDictionaryId = named.ObjectId;
        }

        public ObjectId BlockTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        internal void Add(DBObject obj)
        {
            obj.Handle = ++lastHandle;
            obj.Database = this;
        }

        /// <summary>Adds the drawing file's content (see DrawingFile) to this empty database.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            DrawingFile.Read(this, fileName);
        }

        /// <summary>
        /// Does nothing here; in AutoCAD it reads the rest of the file into memory and releases the
        /// file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>Writes the drawing file; the host's _qsave calls it.</summary>
        public void SaveAs(string fileName) => DrawingFile.Write(this, fileName);

        public void Dispose() { }
    }
}
