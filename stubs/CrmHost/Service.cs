// Plain stand-in of the CRM organization service, bound to one user, working on an Organization
// held in memory. Only the operations and requests that the parts call are served.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    /// <summary>
    /// Serves one user's calls against an in-memory Organization. Create, Update and Delete change
    /// stored copies, and Retrieve and RetrieveMultiple pass records through Hand to add choice
    /// labels and lookup names. Execute dispatches the metadata and utility requests it knows and
    /// throws NotSupportedException for any other.
    /// </summary>
    public class Service : IOrganizationService
    {
        private readonly Organization org;
        public Guid UserId { get; }

        public Service(Organization org, Guid userId)
        {
            this.org = org;
            UserId = userId;
        }

        public Guid Create(Entity entity)
        {
            // Only the id and the primary key field are added; the server also fills createdon,
            // ownerid, statecode and the like, which a record made here lacks.
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            var record = Organization.Copy(entity);
            record.Id = id;
            record[entity.LogicalName + "id"] = id;
            org.Store(record);
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Hand(Columns(org.Get(entityName, id), columnSet));
        }

        public void Update(Entity entity)
        {
            // No modifiedon or modifiedby is set here, unlike the server.
            Entity record = org.Get(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes) record[attribute.Key] = attribute.Value;
            org.Store(record);
        }

        public void Delete(string entityName, Guid id)
        {
            org.Remove(entityName, id);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var fetch = query as FetchExpression;
            if (fetch != null) return new EntityCollection(FetchXml.Run(org, this, fetch.Query).Select(Hand).ToList());
            // Only the criteria and column set are used: LinkEntities, Orders, TopCount and
            // PageInfo are ignored, and any operator but Equal or EqualUserId throws
            // NotSupportedException, where the server honours them.
            var expression = (QueryExpression)query;
            var rows = org.All(expression.EntityName).Where(r => Matches(r, expression.Criteria)).Select(r => Hand(Columns(r, expression.ColumnSet)));
            return new EntityCollection(rows.ToList()) { EntityName = expression.EntityName };
        }

        private bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c =>
                c.Operator == ConditionOperator.EqualUserId ? Same(record.GetAttributeValue<object>(c.AttributeName), UserId)
                : c.Operator == ConditionOperator.Equal ? Same(record.GetAttributeValue<object>(c.AttributeName), c.Values.FirstOrDefault())
                : throw new NotSupportedException("Condition operator " + c.Operator))
                .Concat(filter.Filters.Select(f => Matches(record, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Any(r => r);
        }

        /// <summary>
        /// Compares a stored value with a query value: a lookup by its Id, a choice or money by its
        /// Value; text from FetchXML is read as the stored value's type, strings ignoring case.
        /// </summary>
        public static bool Same(object stored, object given)
        {
            stored = Plain(stored);
            given = Plain(given);
            if (stored == null || given == null) return false;
            var text = given as string;
            if (text != null && !(stored is string))
            {
                if (stored is Guid) return Guid.TryParse(text, out Guid guid) && guid == (Guid)stored;
                if (stored is bool) return (text == "1" || text.ToLower() == "true") == (bool)stored;
                try { given = Convert.ChangeType(text, stored.GetType(), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { return false; }
            }
            if (stored is string) return string.Equals((string)stored, Convert.ToString(given), StringComparison.OrdinalIgnoreCase);
            return stored.Equals(given);
        }

        public static object Plain(object value)
        {
            if (value is EntityReference) return ((EntityReference)value).Id;
            if (value is OptionSetValue) return ((OptionSetValue)value).Value;
            if (value is Money) return ((Money)value).Value;
            return value;
        }

        private static Entity Columns(Entity record, ColumnSet columns)
        {
            if (columns == null || columns.AllColumns) return record;
            var result = new Entity(record.LogicalName, record.Id);
            foreach (var name in columns.Columns.Concat(new[] { record.LogicalName + "id" }))
                if (record.Contains(name)) result[name] = record[name];
            return result;
        }

        /// <summary>
        /// What the server adds to a record it returns: the label of each choice in
        /// FormattedValues and the primary name of each referenced record.
        /// </summary>
        private Entity Hand(Entity record)
        {
            // Only choice labels go into FormattedValues; the server also formats money, dates,
            // yes/no values and lookups.
            foreach (var attribute in record.Attributes.ToList())
            {
                var option = attribute.Value as OptionSetValue;
                OptionSetMetadata options = option == null ? null : org.Options(org.Attribute(record.LogicalName, attribute.Key));
                OptionMetadata chosen = options == null ? null : options.Options.FirstOrDefault(o => o.Value == option.Value);
                if (chosen != null) record.FormattedValues[attribute.Key] = Localize(chosen.Label).UserLocalizedLabel.Label;
                var reference = attribute.Value as EntityReference;
                if (reference != null && reference.LogicalName != null)
                {
                    Entity target = org.Find(reference.LogicalName, reference.Id);
                    EntityMetadata metadata;
                    string primary = org.Entities.TryGetValue(reference.LogicalName, out metadata) ? metadata.PrimaryNameAttribute : "name";
                    if (target != null) reference.Name = target.GetAttributeValue<string>(primary);
                }
            }
            return record;
        }

        /// <summary>The user's language: usersettings.uilanguageid, else 1033.</summary>
        private int Language()
        {
            Entity settings = org.All("usersettings").FirstOrDefault(s => Same(s.GetAttributeValue<object>("systemuserid"), UserId));
            return settings != null && settings.Contains("uilanguageid") ? settings.GetAttributeValue<int>("uilanguageid") : 1033;
        }

        private Label Localize(Label label)
        {
            if (label == null) return null;
            int language = Language();
            label.UserLocalizedLabel = label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == language) ?? label.LocalizedLabels.FirstOrDefault();
            return label;
        }

        private OptionSetMetadata Localize(OptionSetMetadata options)
        {
            Localize(options.DisplayName);
            foreach (var option in options.Options) Localize(option.Label);
            return options;
        }

        /// <summary>A copy of an attribute's metadata as handed out: labels localized, options filled in.</summary>
        private AttributeMetadata Hand(AttributeMetadata attribute)
        {
            attribute = Organization.Copy(attribute);
            Localize(attribute.DisplayName);
            Localize(attribute.Description);
            var picklist = attribute as EnumAttributeMetadata;
            if (picklist != null && picklist.OptionSet != null)
            {
                picklist.OptionSet = Organization.Copy(org.Options(picklist));
                Localize(picklist.OptionSet);
            }
            return attribute;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;
            if (request is ExecuteMultipleRequest)
            {
                var multiple = (ExecuteMultipleRequest)request;
                var items = new ExecuteMultipleResponseItemCollection();
                for (int i = 0; i < multiple.Requests.Count; i++)
                {
                    var item = new ExecuteMultipleResponseItem { RequestIndex = i };
                    try { item.Response = Execute(multiple.Requests[i]); }
                    catch (System.ServiceModel.FaultException<OrganizationServiceFault> fault) { item.Fault = fault.Detail; }
                    if (item.Fault != null || multiple.Settings.ReturnResponses) items.Add(item);
                    if (item.Fault != null && !multiple.Settings.ContinueOnError) break;
                }
                response = new ExecuteMultipleResponse();
                response.Results["Responses"] = items;
                response.Results["IsFaulted"] = items.Any(i => i.Fault != null);
            }
            else if (request is UpdateRequest)
            {
                Update(((UpdateRequest)request).Target);
                response = new UpdateResponse();
            }
            else if (request is RetrieveAttributeRequest)
            {
                var retrieve = (RetrieveAttributeRequest)request;
                AttributeMetadata attribute = org.Attribute(retrieve.EntityLogicalName, retrieve.LogicalName);
                if (attribute == null) throw Organization.Fault("Could not find attribute " + retrieve.LogicalName + " on " + retrieve.EntityLogicalName);
                response = new RetrieveAttributeResponse();
                response.Results["AttributeMetadata"] = Hand(attribute);
            }
            else if (request is UpdateAttributeRequest)
            {
                var update = (UpdateAttributeRequest)request;
                if (org.Attribute(update.EntityName, update.Attribute.LogicalName) == null) throw Organization.Fault("Could not find attribute " + update.Attribute.LogicalName);
                org.PutAttribute(update.EntityName, update.Attribute);
                response = new UpdateAttributeResponse();
            }
            else if (request is CreateAttributeRequest)
            {
                var create = (CreateAttributeRequest)request;
                AttributeMetadata attribute = Organization.Copy(create.Attribute);
                attribute.LogicalName = attribute.SchemaName.ToLower();
                attribute.MetadataId = Guid.NewGuid();
                if (org.Attribute(org.Entity(create.EntityName).LogicalName, attribute.LogicalName) != null) throw Organization.Fault("An attribute " + attribute.LogicalName + " already exists");
                var picklist = attribute as EnumAttributeMetadata;
                if (picklist != null && picklist.OptionSet != null)
                    foreach (var option in picklist.OptionSet.Options.Where(o => o.Value == null))
                        option.Value = NextValue(picklist.OptionSet);
                org.PutAttribute(create.EntityName, attribute);
                response = new CreateAttributeResponse();
                response.Results["AttributeId"] = attribute.MetadataId.Value;
            }
            else if (request is DeleteAttributeRequest)
            {
                var delete = (DeleteAttributeRequest)request;
                org.RemoveAttribute(delete.EntityLogicalName, delete.LogicalName);
                response = new DeleteAttributeResponse();
            }
            else if (request is RetrieveEntityRequest)
            {
                response = new RetrieveEntityResponse();
                // EntityFilters is ignored, so attributes always come back and labels stay
                // unlocalized; the server returns attributes only when the filters ask for them.
                response.Results["EntityMetadata"] = Organization.Copy(org.Entity(((RetrieveEntityRequest)request).LogicalName));
            }
            else if (request is RetrieveOptionSetRequest)
            {
                response = new RetrieveOptionSetResponse();
                response.Results["OptionSetMetadata"] = Localize(Organization.Copy(GlobalOptionSet(((RetrieveOptionSetRequest)request).Name)));
            }
            else if (request is InsertOptionValueRequest)
            {
                var insert = (InsertOptionValueRequest)request;
                // Only global option sets are found here; the server also inserts into a local one
                // named by EntityLogicalName and AttributeLogicalName.
                OptionSetMetadata options = GlobalOptionSet(insert.OptionSetName);
                int value = insert.Value ?? NextValue(options);
                if (options.Options.Any(o => o.Value == value)) throw Organization.Fault("The value " + value + " is already in " + insert.OptionSetName);
                options.Options.Add(new OptionMetadata(Organization.Copy(insert.Label), value));
                response = new InsertOptionValueResponse();
                response.Results["NewOptionValue"] = value;
            }
            else if (request is DeleteOptionValueRequest)
            {
                var delete = (DeleteOptionValueRequest)request;
                OptionSetMetadata options = GlobalOptionSet(delete.OptionSetName);
                OptionMetadata option = options.Options.FirstOrDefault(o => o.Value == delete.Value);
                if (option == null) throw Organization.Fault("No value " + delete.Value + " in " + delete.OptionSetName);
                options.Options.Remove(option);
                response = new DeleteOptionValueResponse();
            }
            else if (request is PublishAllXmlRequest)
            {
                org.Publishes++;
                response = new PublishAllXmlResponse();
            }
            else if (request is LocalTimeFromUtcTimeRequest)
            {
                var local = (LocalTimeFromUtcTimeRequest)request;
                Entity zone = org.All("timezonedefinition").FirstOrDefault(z => z.GetAttributeValue<int>("timezonecode") == local.TimeZoneCode);
                if (zone == null) throw Organization.Fault("No time zone with code " + local.TimeZoneCode);
                TimeZoneInfo info = TimeZoneInfo.FindSystemTimeZoneById(zone.GetAttributeValue<string>("standardname"));
                response = new LocalTimeFromUtcTimeResponse();
                response.Results["LocalTime"] = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(local.UtcTime, DateTimeKind.Utc), info);
            }
            else throw new NotSupportedException(request.GetType().Name + " is not served by this stand-in");
            return response;
        }

        private OptionSetMetadata GlobalOptionSet(string name)
        {
            OptionSetMetadata options;
            if (name == null || !org.OptionSets.TryGetValue(name, out options)) throw Organization.Fault("Could not find option set " + name);
            return options;
        }

        private static int NextValue(OptionSetMetadata options)
        {
            return options.Options.Where(o => o.Value != null).Select(o => o.Value.Value).DefaultIfEmpty(99999999).Max() + 1;
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Throws where the server would associate the records.
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }
    }
}
