// Stand-in for the ArcGIS Pro SDK's geodatabase API (ArcGIS.Core.Data and ArcGIS.Core.Data.DDL),
// which can't be had here: an in-memory file geodatabase per path, with feature classes built by a
// schema builder, rows written through row buffers and insert cursors, and counts.
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    public enum FieldType
    {
        Integer,
        Double,
        String,
        Date,
        OID,
        Geometry,
        GlobalID
    }

    public enum SpatialRelationship
    {
        Intersects
    }

    public class Field
    {
        internal Field(string name, FieldType fieldType, int length)
        {
            Name = name;
            FieldType = fieldType;
            Length = length;
        }

        public string Name { get; }
        public FieldType FieldType { get; }
        public int Length { get; }
    }

    public class FileGeodatabaseConnectionPath
    {
        public FileGeodatabaseConnectionPath(Uri path)
        {
            Path = path;
        }

        public Uri Path { get; }
    }

    public class QueryFilter
    {
    }

    public class SpatialQueryFilter : QueryFilter
    {
        public Geometry.Geometry FilterGeometry { get; set; }
        public SpatialRelationship SpatialRelationship { get; set; }
    }

    /// <summary>
    /// A file geodatabase, kept in memory for the life of the process and found again by its path.
    /// </summary>
    public class Geodatabase : IDisposable
    {
        private static readonly Dictionary<string, Dictionary<string, FeatureClassStore>> Stores =
            new Dictionary<string, Dictionary<string, FeatureClassStore>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Any path opens here, with an empty in-memory store made on first use and shared by later
        /// opens of the same path, ignoring case; the SDK opens an existing file geodatabase on
        /// disk and throws when there is none.
        /// </summary>
        public Geodatabase(FileGeodatabaseConnectionPath connectionPath)
        {
            string key = connectionPath.Path.IsAbsoluteUri ? connectionPath.Path.LocalPath : connectionPath.Path.OriginalString;
            lock (Stores)
            {
                if (!Stores.TryGetValue(key, out Dictionary<string, FeatureClassStore> classes))
                {
                    classes = new Dictionary<string, FeatureClassStore>(StringComparer.OrdinalIgnoreCase);
                    Stores[key] = classes;
                }
                FeatureClasses = classes;
            }
        }

        internal Dictionary<string, FeatureClassStore> FeatureClasses { get; }

        /// <summary>Opens a dataset; throws when the geodatabase holds none of that name.</summary>
        public T OpenDataset<T>(string name) where T : Dataset
        {
            // Every dataset opens as a feature class here, whatever T names, whereas the SDK opens
            // plain tables and other dataset kinds as their own types.
            return (T)(Dataset)new FeatureClass(Find(name));
        }

        /// <summary>The definition of a dataset; throws when the geodatabase holds none of that name.</summary>
        public T GetDefinition<T>(string name) where T : Definition
        {
            return (T)(Definition)new FeatureClassDefinition(Find(name));
        }

        /// <summary>Runs the edits; they apply at once, so this always reports success.</summary>
        public bool ApplyEdits(Action editOperation)
        {
            editOperation();
            return true;
        }

        public void Dispose()
        {
        }

        private FeatureClassStore Find(string name)
        {
            if (!FeatureClasses.TryGetValue(name, out FeatureClassStore store))
                throw new ArgumentException("The table " + name + " was not found.");
            return store;
        }
    }

    /// <summary>The schema and rows of one feature class.</summary>
    internal class FeatureClassStore
    {
        public string Name;
        public List<Field> Fields = new List<Field>();
        public GeometryType ShapeType;
        public SpatialReference SpatialReference;
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        public long NextObjectId = 1;

        public string ShapeField => Fields.First(f => f.FieldType == FieldType.Geometry).Name;
        public string ObjectIdField => Fields.First(f => f.FieldType == FieldType.OID).Name;

        public Field FindField(string name)
        {
            Field field = Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new ArgumentException("The field " + name + " does not exist in " + Name + ".");
            return field;
        }
    }

    public abstract class Definition : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public abstract class Dataset : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class TableDefinition : Definition
    {
        internal TableDefinition(FeatureClassStore store)
        {
            Store = store;
        }

        internal FeatureClassStore Store { get; }

        public string GetName() => Store.Name;

        public IReadOnlyList<Field> GetFields() => Store.Fields;
    }

    public class FeatureClassDefinition : TableDefinition
    {
        internal FeatureClassDefinition(FeatureClassStore store)
            : base(store)
        {
        }

        public string GetShapeField() => Store.ShapeField;

        public GeometryType GetShapeType() => Store.ShapeType;

        /// <summary>The field a file geodatabase adds to polygon classes; null for other shapes.</summary>
        public string GetAreaField() => Store.ShapeType == GeometryType.Polygon ? "Shape_Area" : null;

        /// <summary>The field a file geodatabase adds to polygon and polyline classes.</summary>
        public string GetLengthField() => Store.ShapeType == GeometryType.Polygon || Store.ShapeType == GeometryType.Polyline ? "Shape_Length" : null;
    }

    public class Table : Dataset
    {
        internal Table(FeatureClassStore store)
        {
            Store = store;
        }

        internal FeatureClassStore Store { get; }

        public RowBuffer CreateRowBuffer() => new RowBuffer(Store);

        public InsertCursor CreateInsertCursor() => new InsertCursor(this);

        /// <summary>How many rows match the filter: a spatial filter counts the rows whose shape's extent meets the filter geometry's.</summary>
        public long GetCount(QueryFilter queryFilter = null) => Matching(queryFilter).Count();

        public void DeleteRows(QueryFilter queryFilter)
        {
            foreach (Dictionary<string, object> row in Matching(queryFilter).ToList())
                Store.Rows.Remove(row);
        }

        internal Dictionary<string, object> Insert(RowBuffer rowBuffer)
        {
            var row = new Dictionary<string, object>(rowBuffer.Values, StringComparer.OrdinalIgnoreCase)
            {
                [Store.ObjectIdField] = Store.NextObjectId++
            };
            if (row.TryGetValue(Store.ShapeField, out object shape) && shape is Geometry.Geometry geometry)
            {
                if (geometry.SpatialReference != null && Store.SpatialReference != null && geometry.SpatialReference.Wkid != Store.SpatialReference.Wkid)
                    row[Store.ShapeField] = GeometryEngine.Instance.Project(geometry, Store.SpatialReference);
            }
            Store.Rows.Add(row);
            return row;
        }

        private IEnumerable<Dictionary<string, object>> Matching(QueryFilter queryFilter)
        {
            // Without a spatial geometry every row matches; the SDK's QueryFilter can also narrow
            // rows with a WhereClause, which this stub does not have.
            if (!(queryFilter is SpatialQueryFilter spatialFilter) || spatialFilter.FilterGeometry == null)
                return Store.Rows;
            Geometry.Geometry filter = spatialFilter.FilterGeometry;
            if (filter.SpatialReference != null && Store.SpatialReference != null && filter.SpatialReference.Wkid != Store.SpatialReference.Wkid)
                filter = GeometryEngine.Instance.Project(filter, Store.SpatialReference);
            // Rows match when their extents overlap, unlike the SDK, which tests the shapes
            // themselves, so counts and deletions here can include rows the SDK would leave out.
            return Store.Rows.Where(row => row.TryGetValue(Store.ShapeField, out object shape)
                && shape is Geometry.Geometry geometry && GeometryEngine.Instance.Intersects(geometry, filter));
        }
    }

    public class FeatureClass : Table
    {
        internal FeatureClass(FeatureClassStore store)
            : base(store)
        {
        }

        public FeatureClassDefinition GetDefinition() => new FeatureClassDefinition(Store);

        public Feature CreateRow(RowBuffer rowBuffer) => new Feature(Insert(rowBuffer));
    }

    /// <summary>The values of a row to be written, by field name (case-insensitive).</summary>
    public class RowBuffer : IDisposable
    {
        private readonly FeatureClassStore _store;

        internal RowBuffer(FeatureClassStore store)
        {
            _store = store;
        }

        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string fieldName]
        {
            get => Values.TryGetValue(_store.FindField(fieldName).Name, out object value) ? value : null;
            set => Values[_store.FindField(fieldName).Name] = value;
        }

        public void Dispose()
        {
        }
    }

    public class Row : IDisposable
    {
        internal Row(Dictionary<string, object> values)
        {
            Values = values;
        }

        internal Dictionary<string, object> Values { get; }

        public object this[string fieldName] => Values.TryGetValue(fieldName, out object value) ? value : null;

        public void Dispose()
        {
        }
    }

    public class Feature : Row
    {
        internal Feature(Dictionary<string, object> values)
            : base(values)
        {
        }
    }

    public class InsertCursor : IDisposable
    {
        private readonly Table _table;

        internal InsertCursor(Table table)
        {
            _table = table;
        }

        public long Insert(RowBuffer rowBuffer) => (long)_table.Insert(rowBuffer)[_table.Store.ObjectIdField];

        /// <summary>
        /// Insert already stores the row, so Flush has nothing to write; the SDK's insert cursor
        /// buffers rows until Flush.
        /// </summary>
        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace ArcGIS.Core.Data.DDL
{
    public class FieldDescription
    {
        public FieldDescription(string name, FieldType fieldType)
        {
            Name = name;
            FieldType = fieldType;
        }

        public string Name { get; set; }
        public FieldType FieldType { get; set; }
        public int Length { get; set; }

        public static FieldDescription CreateObjectIDField() => new FieldDescription("OBJECTID", FieldType.OID);

        public static FieldDescription CreateStringField(string fieldName, int length) => new FieldDescription(fieldName, FieldType.String) { Length = length };
    }

    public class ShapeDescription
    {
        public ShapeDescription(GeometryType geometryType, SpatialReference spatialReference)
        {
            GeometryType = geometryType;
            SpatialReference = spatialReference;
        }

        public GeometryType GeometryType { get; }
        public SpatialReference SpatialReference { get; }
    }

    public class FeatureClassDescription
    {
        public FeatureClassDescription(string name, IEnumerable<FieldDescription> fieldDescriptions, ShapeDescription shapeDescription)
        {
            Name = name;
            FieldDescriptions = fieldDescriptions.ToList();
            ShapeDescription = shapeDescription;
        }

        /// <summary>
        /// Only the name is taken from the definition, unlike the SDK, which also copies its fields
        /// and shape; such a description serves Delete, which reads only the name, while Create
        /// would meet a null shape description.
        /// </summary>
        public FeatureClassDescription(FeatureClassDefinition definition)
        {
            Name = definition.GetName();
        }

        public string Name { get; }
        public IReadOnlyList<FieldDescription> FieldDescriptions { get; }
        public ShapeDescription ShapeDescription { get; }
    }

    /// <summary>Collects creations and deletions of feature classes and applies them on Build.</summary>
    public class SchemaBuilder
    {
        private readonly Geodatabase _geodatabase;
        private readonly List<Action> _operations = new List<Action>();
        private readonly List<string> _errors = new List<string>();

        public SchemaBuilder(Geodatabase geodatabase)
        {
            _geodatabase = geodatabase;
        }

        public IReadOnlyList<string> ErrorMessages => _errors;

        public void Create(FeatureClassDescription description)
        {
            _operations.Add(() =>
            {
                if (_geodatabase.FeatureClasses.ContainsKey(description.Name))
                {
                    _errors.Add("The feature class " + description.Name + " already exists.");
                    return;
                }
                var store = new FeatureClassStore
                {
                    Name = description.Name,
                    ShapeType = description.ShapeDescription.GeometryType,
                    SpatialReference = description.ShapeDescription.SpatialReference
                };
                store.Fields.AddRange(description.FieldDescriptions.Select(f => new Field(f.Name, f.FieldType, f.Length)));
                store.Fields.Add(new Field("SHAPE", FieldType.Geometry, 0));
                if (store.ShapeType == GeometryType.Polygon || store.ShapeType == GeometryType.Polyline)
                    store.Fields.Add(new Field("Shape_Length", FieldType.Double, 0));
                if (store.ShapeType == GeometryType.Polygon)
                    store.Fields.Add(new Field("Shape_Area", FieldType.Double, 0));
                _geodatabase.FeatureClasses[description.Name] = store;
            });
        }

        public void Delete(FeatureClassDescription description)
        {
            _operations.Add(() =>
            {
                if (!_geodatabase.FeatureClasses.Remove(description.Name))
                    _errors.Add("The feature class " + description.Name + " does not exist.");
            });
        }

        /// <summary>Applies the collected operations; false when any of them failed.</summary>
        public bool Build()
        {
            _errors.Clear();
            foreach (Action operation in _operations)
                operation();
            _operations.Clear();
            return _errors.Count == 0;
        }
    }
}
