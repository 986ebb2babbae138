// Stand-in for Autodesk Revit API (Autodesk.Revit.DB documents): Document with an in-memory element store, Element, ElementId, parameters, transactions, collectors and filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit
    {
        METRIC,
        IMPERIAL,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Doors = -2001,
        OST_Windows = -2002,
        OST_GenericModel = -2003,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        FAMILY_WIDTH_PARAM = -3001,
        FAMILY_HEIGHT_PARAM = -3002,
        FAMILY_DEPTH_PARAM = -3003,
        GENERIC_WIDTH = -3004,
        GENERIC_HEIGHT = -3005,
        VIEWER_BOUND_OFFSET_NEAR = -3006,
        VIEWER_BOUND_OFFSET_FAR = -3007,
        WALL_USER_HEIGHT_PARAM = -3008,
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId,
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
    }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory category)
        {
            Value = (long)category;
        }

        public long Value { get; }

        public static ElementId InvalidElementId => new ElementId(-1L);

        public bool Equals(ElementId other)
        {
            return !ReferenceEquals(other, null) && other.Value == Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ElementId);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class ElementSet
    {
    }

    public class Definition
    {
        internal Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Parameter
    {
        private readonly object m_value;

        internal Parameter(BuiltInParameter id, StorageType storageType, object value)
        {
            Definition = new Definition(id.ToString());
            StorageType = storageType;
            m_value = value;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => m_value != null;

        public double AsDouble()
        {
            return StorageType == StorageType.Double && m_value != null ? (double)m_value : 0;
        }

        public int AsInteger()
        {
            return StorageType == StorageType.Integer && m_value != null ? (int)m_value : 0;
        }

        public ForgeTypeId GetTypeId()
        {
            return new ForgeTypeId("parameter:" + Definition.Name);
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> m_parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            m_parameters = parameters.ToList();
        }

        public int Size => m_parameters.Count;

        public IEnumerator GetEnumerator()
        {
            return m_parameters.GetEnumerator();
        }
    }

    public abstract class Location
    {
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; set; }
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point)
        {
            Point = point;
        }

        public XYZ Point { get; set; }
    }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> m_parameters = new Dictionary<BuiltInParameter, Parameter>();
        private readonly Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();
        private string m_name = "";
        private bool m_pinned;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual Location Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public bool IsValidObject { get; internal set; } = true;

        public virtual string Name
        {
            get => m_name;
            set
            {
                // A name can be set here with no open transaction, and the change is then simply
                // not recorded. Revit instead throws when an element is changed outside a
                // transaction.
                string old = m_name;
                Changing(() => m_name = old);
                m_name = value;
            }
        }

        public bool Pinned
        {
            get => m_pinned;
            set
            {
                bool old = m_pinned;
                Changing(() => m_pinned = old);
                m_pinned = value;
            }
        }

        public ParameterSet Parameters => new ParameterSet(m_parameters.Values);

        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        internal ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        internal List<ElementId> MaterialIds { get; } = new List<ElementId>();
        internal List<GeometryObject> Shape { get; set; }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return m_parameters.TryGetValue(parameterId, out Parameter parameter) ? parameter : null;
        }

        internal void SetParameter(BuiltInParameter parameterId, double value)
        {
            m_parameters[parameterId] = new Parameter(parameterId, StorageType.Double, value);
        }

        // a change of this element: recorded by the open transaction of its document, with how to undo it
        internal void Changing(Action undo)
        {
            Document?.OpenTransaction?.Changes.Modify(this, undo);
        }

        public ElementId GetTypeId()
        {
            return TypeId;
        }

        public Entity GetEntity(Schema schema)
        {
            if (schema == null)
            {
                throw new ArgumentNullException(nameof(schema));
            }
            AddInManifests.CheckAccess(schema, schema.ReadAccessLevel, "Reading");
            return m_entities.TryGetValue(schema.GUID, out Entity entity) ? entity : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
            {
                throw new ArgumentException("The entity is not valid.", nameof(entity));
            }
            AddInManifests.CheckAccess(entity.Schema, entity.Schema.WriteAccessLevel, "Writing");
            Guid guid = entity.Schema.GUID;
            bool had = m_entities.TryGetValue(guid, out Entity old);
            Changing(() =>
            {
                if (had)
                {
                    m_entities[guid] = old;
                }
                else
                {
                    m_entities.Remove(guid);
                }
            });
            m_entities[guid] = entity;
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            return reference?.GeometryObject;
        }

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            // The returnPaintMaterials argument is ignored in this stub, so both values give the
            // same list. In Revit, true gives the materials painted onto faces and false gives the
            // others.
            return new List<ElementId>(MaterialIds);
        }

        public bool IsHidden(View view)
        {
            return view != null && view.IsElementHidden(Id);
        }

        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            // In this stub a base Element never has a box, even when it has a Shape. In Revit, an
            // element with geometry gives the box around that geometry.
            return null;
        }

        public GeometryElement get_Geometry(Options options)
        {
            return Shape == null ? null : new GeometryElement(Shape);
        }

        public static ChangeType GetChangeTypeAny()
        {
            return ChangeType.Any;
        }

        public static ChangeType GetChangeTypeElementDeletion()
        {
            return ChangeType.ElementDeletion;
        }
    }

    public class Document
    {
        private readonly SortedDictionary<long, Element> m_elements = new SortedDictionary<long, Element>();
        private readonly Units m_units = new Units();
        private long m_nextId = 100000;

        public Document() : this("")
        {
        }

        public Document(string pathName)
        {
            PathName = pathName;
            CreationGUID = Guid.NewGuid();
            Application = new ApplicationServices.Application();
            Create = new Creation.Document(this);
        }

        public string PathName { get; }
        public Guid CreationGUID { get; }
        public ApplicationServices.Application Application { get; }
        public Creation.Document Create { get; }
        public View ActiveView { get; set; }
        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;

        internal Transaction OpenTransaction { get; set; }
        public bool IsModifiable => OpenTransaction != null;
        // what is selected in the document, shared by the Selection of every UIDocument of it
        internal HashSet<ElementId> SelectedIds { get; } = new HashSet<ElementId>();

        internal IList<Element> Elements
        {
            get
            {
                lock (m_elements)
                {
                    return m_elements.Values.ToList();
                }
            }
        }

        // Stand-in only: puts an element into the document's store and gives it an id, as Revit's creation calls do.
        public T Add<T>(T element) where T : Element
        {
            lock (m_elements)
            {
                element.Id = new ElementId(m_nextId++);
                element.Document = this;
                element.IsValidObject = true;
                m_elements.Add(element.Id.Value, element);
            }
            OpenTransaction?.Changes.Added.Add(element);
            return element;
        }

        public Units GetUnits()
        {
            return m_units;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            lock (m_elements)
            {
                return m_elements.TryGetValue(id.Value, out Element element) ? element : null;
            }
        }

        public Element GetElement(Reference reference)
        {
            return reference == null ? null : GetElement(reference.ElementId);
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            return Delete(new List<ElementId> { elementId });
        }

        // deletes the elements and what depends on them (the elements on a deleted level, the elements hosted by a deleted one)
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            // This stub deletes even when no transaction is open, and then records nothing to
            // undo. Revit throws when the document is not modifiable.
            var deleted = new List<ElementId>();
            lock (m_elements)
            {
                var queue = new Queue<Element>();
                foreach (ElementId id in elementIds)
                {
                    if (!m_elements.TryGetValue(id.Value, out Element element))
                    {
                        throw new ArgumentException($"The element {id} does not exist in the document.", nameof(elementIds));
                    }
                    queue.Enqueue(element);
                }
                while (queue.Count > 0)
                {
                    Element element = queue.Dequeue();
                    if (!m_elements.Remove(element.Id.Value))
                    {
                        continue;
                    }
                    element.IsValidObject = false;
                    deleted.Add(element.Id);
                    OpenTransaction?.Changes.Deleted.Add(element);
                    foreach (Element dependent in m_elements.Values.Where(e => e.LevelId == element.Id || (e as FamilyInstance)?.Host == element || (e as Opening)?.Host == element).ToList())
                    {
                        queue.Enqueue(dependent);
                    }
                }
            }
            return deleted;
        }

        // puts back elements a rolled-back transaction had deleted, and takes out those it had added
        internal void Restore(IEnumerable<Element> deleted, IEnumerable<Element> added)
        {
            lock (m_elements)
            {
                foreach (Element element in added)
                {
                    m_elements.Remove(element.Id.Value);
                    element.IsValidObject = false;
                }
                foreach (Element element in deleted)
                {
                    m_elements[element.Id.Value] = element;
                    element.IsValidObject = true;
                }
            }
        }

        // writes <folder>/<name>.obj and its .mtl
        public bool Export(string folder, string name, OBJExportOptions options)
        {
            if (!Directory.Exists(folder))
            {
                return false;
            }
            ObjExport.Write(this, Path.Combine(folder, name), options);
            return true;
        }

        public ElementId Import(string file, OBJImportOptions options, View pDBView)
        {
            // This stub never reads the file's contents: it only adds an empty import instance at
            // the reference point, or at the origin when options or the point is null. Revit
            // brings the file's geometry into the document.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("The file to import does not exist.", file);
            }
            var instance = Add(new ImportInstance());
            instance.Location = new LocationPoint(options?.ReferencePoint ?? XYZ.Zero);
            return instance.Id;
        }

        public void Save()
        {
            // Apart from this check, Save writes nothing in this stub. Revit writes the document
            // to its file at PathName.
            if (string.IsNullOrEmpty(PathName))
            {
                throw new InvalidOperationException("The document has never been saved: use SaveAs.");
            }
        }
    }

    // what a transaction changed: reported when it commits, undone when it rolls back
    internal class TransactionChanges
    {
        private readonly List<Action> m_undo = new List<Action>();

        public List<Element> Added { get; } = new List<Element>();
        public List<Element> Deleted { get; } = new List<Element>();
        public List<Element> Modified { get; } = new List<Element>();

        public void Modify(Element element, Action undo)
        {
            m_undo.Add(undo);
            if (!Added.Contains(element) && !Modified.Contains(element))
            {
                Modified.Add(element);
            }
        }

        // an element added and deleted in the same transaction is reported as neither
        public ICollection<ElementId> AddedIds => Added.Except(Deleted).Select(e => e.Id).ToList();
        public ICollection<ElementId> DeletedIds => Deleted.Except(Added).Select(e => e.Id).ToList();
        public ICollection<ElementId> ModifiedIds => Modified.Except(Deleted).Select(e => e.Id).ToList();

        public void Undo(Document document)
        {
            for (int i = m_undo.Count - 1; i >= 0; i--)
            {
                m_undo[i]();
            }
            document.Restore(Deleted.Except(Added), Added);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document m_document;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            m_document = document ?? throw new ArgumentNullException(nameof(document));
            Name = name;
        }

        public string Name { get; }

        internal TransactionChanges Changes { get; private set; }

        public TransactionStatus GetStatus()
        {
            return m_status;
        }

        public TransactionStatus Start()
        {
            if (m_status == TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has already been started.");
            }
            if (m_document.OpenTransaction != null)
            {
                throw new InvalidOperationException("Another transaction is already open in the document.");
            }
            Changes = new TransactionChanges();
            m_document.OpenTransaction = this;
            m_status = TransactionStatus.Started;
            return m_status;
        }

        // the registered updaters run inside the transaction; once it is closed the application raises DocumentChanged
        public TransactionStatus Commit()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
            UpdaterRegistry.ExecuteUpdaters(m_document, Changes);
            End();
            m_status = TransactionStatus.Committed;
            if (Changes.Added.Count + Changes.Deleted.Count + Changes.Modified.Count > 0)
            {
                ApplicationServices.ControlledApplication.Session?.RaiseDocumentChanged(
                    new Events.DocumentChangedEventArgs(m_document, Changes.AddedIds, Changes.DeletedIds, Changes.ModifiedIds));
            }
            return m_status;
        }

        public TransactionStatus RollBack()
        {
            End();
            Changes.Undo(m_document);
            m_status = TransactionStatus.RolledBack;
            return m_status;
        }

        private void End()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
            m_document.OpenTransaction = null;
        }

        // a transaction still open when disposed is rolled back
        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool PassesElement(Element element);

        // the axis-aligned model box of an element's bounding box, or false when it has none
        internal static bool TryGetModelBox(Element element, out XYZ min, out XYZ max)
        {
            min = max = null;
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box == null)
            {
                return false;
            }
            var corners = new List<XYZ>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        corners.Add(box.Transform.OfPoint(new XYZ(x, y, z)));
                    }
                }
            }
            min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
            max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
            return true;
        }
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;

        public ElementClassFilter(Type type)
        {
            m_type = type;
        }

        internal override bool PassesElement(Element element)
        {
            return m_type.IsInstanceOfType(element);
        }
    }

    public class BoundingBoxContainsPointFilter : ElementFilter
    {
        private readonly XYZ m_point;
        private readonly double m_tolerance;

        public BoundingBoxContainsPointFilter(XYZ point) : this(point, 0)
        {
        }

        public BoundingBoxContainsPointFilter(XYZ point, double tolerance)
        {
            m_point = point;
            m_tolerance = tolerance;
        }

        internal override bool PassesElement(Element element)
        {
            return TryGetModelBox(element, out XYZ min, out XYZ max)
                && m_point.X >= min.X - m_tolerance && m_point.X <= max.X + m_tolerance
                && m_point.Y >= min.Y - m_tolerance && m_point.Y <= max.Y + m_tolerance
                && m_point.Z >= min.Z - m_tolerance && m_point.Z <= max.Z + m_tolerance;
        }
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline m_outline;

        public BoundingBoxIntersectsFilter(Outline outline)
        {
            m_outline = outline;
        }

        internal override bool PassesElement(Element element)
        {
            XYZ a = m_outline.MinimumPoint;
            XYZ b = m_outline.MaximumPoint;
            return TryGetModelBox(element, out XYZ min, out XYZ max)
                && min.X <= b.X && max.X >= a.X && min.Y <= b.Y && max.Y >= a.Y && min.Z <= b.Z && max.Z >= a.Z;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document m_document;
        private readonly List<Func<Element, bool>> m_filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            m_document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return WherePasses(new ElementClassFilter(type));
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            var categoryId = new ElementId(category);
            m_filters.Add(e => e.CategoryId == categoryId);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            m_filters.Add(filter.PassesElement);
            return this;
        }

        public IList<Element> ToElements()
        {
            return this.ToList();
        }

        public IEnumerator<Element> GetEnumerator()
        {
            // A collector with no filter added yields every element of the document in this stub.
            // In Revit, iterating a collector that has no filter applied throws.
            return m_document.Elements.Where(e => m_filters.All(f => f(e))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // casts a ray against the bounding boxes of the elements of the view's document
    public class ReferenceIntersector
    {
        private readonly View3D m_view;

        public ReferenceIntersector(View3D view3d)
        {
            m_view = view3d ?? throw new ArgumentNullException(nameof(view3d));
        }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var hits = new List<ReferenceWithContext>();
            if (m_view.Document == null)
            {
                return hits;
            }
            XYZ dir = direction.Normalize();
            // Every element of the document is tested, whether or not the view hides it. In Revit,
            // intersection follows the view's visible geometry faces rather than boxes.
            foreach (Element element in m_view.Document.Elements)
            {
                if (!ElementFilter.TryGetModelBox(element, out XYZ min, out XYZ max))
                {
                    continue;
                }
                double near = double.NegativeInfinity;
                double far = double.PositiveInfinity;
                bool missed = false;
                double[] o = { origin.X, origin.Y, origin.Z };
                double[] d = { dir.X, dir.Y, dir.Z };
                double[] lo = { min.X, min.Y, min.Z };
                double[] hi = { max.X, max.Y, max.Z };
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    if (Math.Abs(d[axis]) < 1e-12)
                    {
                        missed = o[axis] < lo[axis] || o[axis] > hi[axis];
                        continue;
                    }
                    double t0 = (lo[axis] - o[axis]) / d[axis];
                    double t1 = (hi[axis] - o[axis]) / d[axis];
                    near = Math.Max(near, Math.Min(t0, t1));
                    far = Math.Min(far, Math.Max(t0, t1));
                    missed = near > far;
                }
                if (!missed && far >= 0)
                {
                    hits.Add(new ReferenceWithContext(new Reference(element.Id), Math.Max(near, 0)));
                }
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }
    }

    public class ModelPath : IDisposable
    {
        public ModelPath(string userVisiblePath)
        {
            UserVisiblePath = userVisiblePath ?? "";
        }

        internal string UserVisiblePath { get; }

        public bool Empty => UserVisiblePath.Length == 0;

        public void Dispose()
        {
        }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            return path.UserVisiblePath;
        }
    }
}
