// Plain stand-in of a Dynamics CRM organization's data: records, entity metadata and global
// option sets held in memory. It is not the CRM server; it serves only what the parts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmHost
{
    /// <summary>
    /// Keeps records as copies in per-entity tables and metadata in dictionaries, so callers never
    /// hold a stored object. Snapshot and Restore cover records only; metadata and option sets are
    /// not included.
    /// </summary>
    public class Organization
    {
        private Dictionary<string, Dictionary<Guid, Entity>> records = new Dictionary<string, Dictionary<Guid, Entity>>();
        public Dictionary<string, EntityMetadata> Entities { get; } = new Dictionary<string, EntityMetadata>();
        public Dictionary<string, OptionSetMetadata> OptionSets { get; } = new Dictionary<string, OptionSetMetadata>();
        public int Publishes { get; set; }

        public void AddEntity(string logicalName, int objectTypeCode, string primaryName, params AttributeMetadata[] attributes)
        {
            var metadata = new EntityMetadata { LogicalName = logicalName };
            SetHidden(metadata, "ObjectTypeCode", (int?)objectTypeCode);
            SetHidden(metadata, "PrimaryNameAttribute", primaryName);
            SetHidden(metadata, "Attributes", new AttributeMetadata[0]);
            Entities[logicalName] = metadata;
            foreach (var attribute in attributes) PutAttribute(logicalName, attribute);
        }

        /// <summary>A global option set whose values start at 100000000.</summary>
        public void AddOptionSet(string name, params string[] labels)
        {
            var set = new OptionSetMetadata { Name = name, IsGlobal = true, OptionSetType = OptionSetType.Picklist };
            for (int i = 0; i < labels.Length; i++) set.Options.Add(new OptionMetadata(new Label(labels[i], 1033), 100000000 + i));
            OptionSets[name] = set;
        }

        public EntityMetadata Entity(string logicalName)
        {
            EntityMetadata metadata;
            if (logicalName == null || !Entities.TryGetValue(logicalName, out metadata)) throw Fault("Could not find entity " + logicalName);
            return metadata;
        }

        public AttributeMetadata Attribute(string entity, string logicalName)
        {
            EntityMetadata metadata;
            if (!Entities.TryGetValue(entity ?? "", out metadata)) return null;
            return metadata.Attributes.FirstOrDefault(a => a.LogicalName == logicalName);
        }

        public void PutAttribute(string entity, AttributeMetadata attribute)
        {
            EntityMetadata metadata = Entity(entity);
            attribute = Copy(attribute);
            SetHidden(attribute, "EntityLogicalName", entity);
            SetHidden(metadata, "Attributes", metadata.Attributes.Where(a => a.LogicalName != attribute.LogicalName).Concat(new[] { attribute }).ToArray());
        }

        public void RemoveAttribute(string entity, string logicalName)
        {
            EntityMetadata metadata = Entity(entity);
            if (Attribute(entity, logicalName) == null) throw Fault("Could not find attribute " + logicalName + " on " + entity);
            SetHidden(metadata, "Attributes", metadata.Attributes.Where(a => a.LogicalName != logicalName).ToArray());
        }

        /// <summary>The options of a picklist: its global option set's when it names one.</summary>
        public OptionSetMetadata Options(AttributeMetadata attribute)
        {
            var picklist = attribute as EnumAttributeMetadata;
            if (picklist == null || picklist.OptionSet == null) return null;
            OptionSetMetadata global;
            if (picklist.OptionSet.Name != null && OptionSets.TryGetValue(picklist.OptionSet.Name, out global)) return global;
            return picklist.OptionSet;
        }

        public IEnumerable<Entity> All(string entity)
        {
            Dictionary<Guid, Entity> table;
            return records.TryGetValue(entity, out table) ? table.Values.Select(Copy).ToList() : new List<Entity>();
        }

        public Entity Find(string entity, Guid id)
        {
            Dictionary<Guid, Entity> table;
            Entity record;
            if (records.TryGetValue(entity, out table) && table.TryGetValue(id, out record)) return Copy(record);
            return null;
        }

        public Entity Get(string entity, Guid id)
        {
            Entity record = Find(entity, id);
            if (record == null) throw Fault(entity + " With Id = " + id + " Does Not Exist");
            return record;
        }

        public void Store(Entity record)
        {
            Dictionary<Guid, Entity> table;
            if (!records.TryGetValue(record.LogicalName, out table)) records[record.LogicalName] = table = new Dictionary<Guid, Entity>();
            table[record.Id] = Copy(record);
        }

        public void Remove(string entity, Guid id)
        {
            Get(entity, id);
            records[entity].Remove(id);
        }

        /// <summary>The records as they are now; stored records are never changed in place.</summary>
        public object Snapshot()
        {
            return records.ToDictionary(t => t.Key, t => new Dictionary<Guid, Entity>(t.Value));
        }

        public void Restore(object snapshot)
        {
            records = (Dictionary<string, Dictionary<Guid, Entity>>)snapshot;
        }

        public static FaultException<OrganizationServiceFault> Fault(string message)
        {
            // The fault carries only a message and its ErrorCode stays 0, where the server gives
            // each fault its own error code.
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        public static Entity Copy(Entity entity)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes) copy[attribute.Key] = CopyValue(attribute.Value);
            foreach (var formatted in entity.FormattedValues) copy.FormattedValues[formatted.Key] = formatted.Value;
            return copy;
        }

        public static object CopyValue(object value)
        {
            var reference = value as EntityReference;
            if (reference != null) return new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name };
            var option = value as OptionSetValue;
            if (option != null) return new OptionSetValue(option.Value);
            var money = value as Money;
            if (money != null) return new Money(money.Value);
            return value;
        }

        /// <summary>A deep copy of metadata, through its data contract.</summary>
        public static T Copy<T>(T metadata) where T : class
        {
            if (metadata == null) return null;
            var serializer = new DataContractSerializer(metadata.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, metadata);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>Sets a metadata property whose setter the SDK keeps for the server.</summary>
        public static void SetHidden(object target, string property, object value)
        {
            target.GetType().GetProperty(property).SetValue(target, value);
        }
    }
}
