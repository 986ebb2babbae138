// Stand-in for Autodesk Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas built with SchemaBuilder, entities holding field values in internal units.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public,
        Vendor,
        Application,
    }

    public class Field
    {
        internal Field(string fieldName, Type valueType)
        {
            FieldName = fieldName;
            ValueType = valueType;
        }

        public string FieldName { get; }
        public Type ValueType { get; }

        internal ForgeTypeId Spec { get; set; }
    }

    public class FieldBuilder
    {
        private readonly Field m_field;

        internal FieldBuilder(Field field)
        {
            m_field = field;
        }

        public FieldBuilder SetSpec(ForgeTypeId specTypeId)
        {
            m_field.Spec = specTypeId;
            return this;
        }
    }

    public class Schema
    {
        // the schemas built in this session, by GUID
        private static readonly ConcurrentDictionary<Guid, Schema> s_schemas = new ConcurrentDictionary<Guid, Schema>();
        private readonly Dictionary<string, Field> m_fields;

        internal Schema(Guid guid, string name, string vendorId, AccessLevel readAccess, AccessLevel writeAccess, Dictionary<string, Field> fields)
        {
            GUID = guid;
            SchemaName = name;
            VendorId = vendorId;
            ReadAccessLevel = readAccess;
            WriteAccessLevel = writeAccess;
            m_fields = fields;
            s_schemas[guid] = this;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }

        public static Schema Lookup(Guid guid)
        {
            return s_schemas.TryGetValue(guid, out Schema schema) ? schema : null;
        }

        public Field GetField(string fieldName)
        {
            return m_fields.TryGetValue(fieldName, out Field field) ? field : null;
        }

        internal bool HasField(Field field)
        {
            return field != null && m_fields.TryGetValue(field.FieldName, out Field own) && ReferenceEquals(own, field);
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid m_guid;
        private readonly Dictionary<string, Field> m_fields = new Dictionary<string, Field>();
        private string m_name;
        private string m_vendorId;
        private AccessLevel m_readAccess;
        private AccessLevel m_writeAccess;

        public SchemaBuilder(Guid guid)
        {
            m_guid = guid;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            m_readAccess = readAccessLevel;
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            m_writeAccess = writeAccessLevel;
            return this;
        }

        public SchemaBuilder SetVendorId(string vendorId)
        {
            m_vendorId = vendorId;
            return this;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            // Any non-empty name is taken by this stub, whereas Revit's SetSchemaName throws for a
            // name that SchemaBuilder.AcceptableName rejects.
            m_name = schemaName;
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            // Only a repeated name is refused here. Revit also throws for a field name that
            // AcceptableName rejects and for a value type it does not support in a schema, while
            // this stub takes any type.
            if (m_fields.ContainsKey(fieldName))
            {
                throw new ArgumentException("The field already exists in the schema.", nameof(fieldName));
            }
            var field = new Field(fieldName, fieldType);
            m_fields.Add(fieldName, field);
            return new FieldBuilder(field);
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(m_name))
            {
                throw new InvalidOperationException("The schema has no name.");
            }
            if (m_readAccess == AccessLevel.Vendor || m_writeAccess == AccessLevel.Vendor)
            {
                if (string.IsNullOrEmpty(m_vendorId))
                {
                    throw new InvalidOperationException("A vendor schema needs a vendor id.");
                }
            }
            return new Schema(m_guid, m_name, m_vendorId, m_readAccess, m_writeAccess, new Dictionary<string, Field>(m_fields));
        }
    }

    // values of a schema's fields; values given in a unit are kept in internal units
    public class Entity
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        }

        public Schema Schema { get; }

        public bool IsValid()
        {
            return Schema != null;
        }

        public bool RecognizedField(Field field)
        {
            return Schema != null && Schema.HasField(field);
        }

        public void Set<FieldType>(Field field, FieldType value)
        {
            CheckField(field, typeof(FieldType));
            m_values[field.FieldName] = value;
        }

        /// <summary>
        /// The field's spec is never consulted here, so any unit that UnitUtils knows is applied to
        /// any double or XYZ field. Revit throws when the unit does not fit the field's spec.
        /// </summary>
        public void Set<FieldType>(Field field, FieldType value, ForgeTypeId unitTypeId)
        {
            CheckField(field, typeof(FieldType));
            m_values[field.FieldName] = Convert(value, v => UnitUtils.ConvertToInternalUnits(v, unitTypeId));
        }

        public FieldType Get<FieldType>(Field field)
        {
            CheckField(field, typeof(FieldType));
            return m_values.TryGetValue(field.FieldName, out object value) ? (FieldType)value : default;
        }

        public FieldType Get<FieldType>(Field field, ForgeTypeId unitTypeId)
        {
            CheckField(field, typeof(FieldType));
            if (!m_values.TryGetValue(field.FieldName, out object value))
            {
                return default;
            }
            return (FieldType)Convert(value, v => UnitUtils.ConvertFromInternalUnits(v, unitTypeId));
        }

        private void CheckField(Field field, Type valueType)
        {
            if (!RecognizedField(field))
            {
                throw new ArgumentException("The field does not belong to the entity's schema.", nameof(field));
            }
            if (field.ValueType != valueType)
            {
                throw new ArgumentException($"The field holds {field.ValueType.Name}, not {valueType.Name}.", nameof(field));
            }
        }

        private static object Convert(object value, Func<double, double> convert)
        {
            if (value is XYZ xyz)
            {
                return new XYZ(convert(xyz.X), convert(xyz.Y), convert(xyz.Z));
            }
            if (value is double d)
            {
                return convert(d);
            }
            return value;
        }
    }

    // Revit knows each add-in's vendor from its manifest (.addin); entities of a Vendor schema are read and written
    // only by add-ins of that vendor. Here an add-in's manifest lies beside its dll.
    internal static class AddInManifests
    {
        private static readonly ConcurrentDictionary<Assembly, string> s_vendorIds = new ConcurrentDictionary<Assembly, string>();

        public static void CheckAccess(Schema schema, AccessLevel accessLevel, string access)
        {
            if (accessLevel == AccessLevel.Vendor && !string.Equals(CallingVendorId(), schema.VendorId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"{access} of entities of schema {schema.SchemaName} is not allowed to the current add-in.");
            }
        }

        // the vendor of the first caller outside the API
        private static string CallingVendorId()
        {
            Assembly api = typeof(AddInManifests).Assembly;
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                Assembly assembly = frame.GetMethod()?.DeclaringType?.Assembly;
                if (assembly != null && assembly != api)
                {
                    return s_vendorIds.GetOrAdd(assembly, ReadVendorId);
                }
            }
            return null;
        }

        private static string ReadVendorId(Assembly assembly)
        {
            string folder = Path.GetDirectoryName(assembly.Location);
            string file = Path.GetFileName(assembly.Location);
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }
            foreach (string manifest in Directory.GetFiles(folder, "*.addin"))
            {
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn"))
                {
                    if (string.Equals(Path.GetFileName((string)addIn.Element("Assembly") ?? ""), file, StringComparison.OrdinalIgnoreCase))
                    {
                        return (string)addIn.Element("VendorId");
                    }
                }
            }
            return null;
        }
    }
}
