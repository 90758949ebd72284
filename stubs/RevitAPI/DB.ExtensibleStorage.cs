// Stand-in for the host's API (Autodesk.Revit.DB.ExtensibleStorage): schemas, their builder and the entities
// that elements keep. Schemas live for the session, as in the host.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();

        internal Schema(Guid guid, string name, Dictionary<string, Type> fields)
        {
            GUID = guid;
            SchemaName = name;
            Fields = fields;
        }

        public Guid GUID { get; }

        public string SchemaName { get; }

        internal Dictionary<string, Type> Fields { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (schemas) return schemas.TryGetValue(guid, out Schema schema) ? schema : null;
        }

        internal static Schema Register(Schema schema)
        {
            lock (schemas)
            {
                if (schemas.ContainsKey(schema.GUID)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                return schemas[schema.GUID] = schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();
        private string name = string.Empty;

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }

        public SchemaBuilder SetDocumentation(string documentation) => this;

        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;

        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type type)
        {
            fields.Add(fieldName, type);
            return new FieldBuilder();
        }

        public Schema Finish() => Schema.Register(new Schema(guid, name, new Dictionary<string, Type>(fields)));
    }

    public class FieldBuilder
    {
    }

    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public void Set<T>(string fieldName, T value)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(fieldName, out Type type) || type != typeof(T))
                throw new Exceptions.ArgumentException("The schema has no field of this name and type.");
            values[fieldName] = value;
        }

        public T Get<T>(string fieldName)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(fieldName, out Type type) || type != typeof(T))
                throw new Exceptions.ArgumentException("The schema has no field of this name and type.");
            return values.TryGetValue(fieldName, out object value) ? (T)value : default;
        }

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (KeyValuePair<string, object> pair in values) copy.values[pair.Key] = pair.Value;
            return copy;
        }
    }
}
