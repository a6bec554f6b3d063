// Plain stand-in of the CRM server's FetchXML reader: count, entity, attribute (with alias),
// all-attributes, filter (and/or of eq conditions), order and nested inner link-entity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    internal static class FetchXml
    {
        public static List<Entity> Run(Organization org, Service service, string fetchXml)
        {
            XElement fetch = XElement.Parse(fetchXml);
            XElement entity = fetch.Element("entity");
            string name = (string)entity.Attribute("name");
            var rows = new List<Entity>();
            IEnumerable<Entity> records = org.All(name).Where(r => entity.Elements("filter").All(f => Matches(r, f)));
            foreach (XElement order in entity.Elements("order").Reverse())
            {
                string attribute = (string)order.Attribute("attribute");
                Func<Entity, object> key = r => Service.Plain(r.GetAttributeValue<object>(attribute));
                records = (string)order.Attribute("descending") == "true" ? records.OrderByDescending(key) : records.OrderBy(key);
            }
            foreach (Entity record in records)
            {
                var row = new Entity(name, record.Id);
                Pick(entity, record, row, null);
                if (Join(org, entity, record, row)) rows.Add(row);
            }
            string count = (string)fetch.Attribute("count");
            return count == null ? rows : rows.Take(int.Parse(count)).ToList();
        }

        private static bool Matches(Entity record, XElement filter)
        {
            var results = filter.Elements("condition").Select(c =>
            {
                // Any operator other than eq throws here, unlike the CRM server, which also
                // accepts operators such as ne, like, in and null.
                if ((string)c.Attribute("operator") != "eq") throw new NotSupportedException("FetchXML operator " + c.Attribute("operator"));
                return Service.Same(record.GetAttributeValue<object>((string)c.Attribute("attribute")), (string)c.Attribute("value"));
            }).Concat(filter.Elements("filter").Select(f => Matches(record, f)));
            return (string)filter.Attribute("type") == "or" ? results.Any(r => r) : results.All(r => r);
        }

        /// <summary>Copies the asked attributes; those of a link-entity, or aliased ones, as AliasedValue.</summary>
        private static void Pick(XElement entity, Entity record, Entity row, string alias)
        {
            bool all = entity.Element("all-attributes") != null;
            foreach (var attribute in record.Attributes)
            {
                XElement asked = entity.Elements("attribute").FirstOrDefault(a => (string)a.Attribute("name") == attribute.Key);
                if (!all && asked == null) continue;
                string rename = asked == null ? null : (string)asked.Attribute("alias");
                if (alias == null && rename == null) row[attribute.Key] = attribute.Value;
                else row[rename ?? alias + "." + attribute.Key] = new AliasedValue(record.LogicalName, attribute.Key, attribute.Value);
            }
            if (alias == null) row[record.LogicalName + "id"] = record.Id;
        }

        /// <summary>Inner joins every link-entity of the element; false when one finds no record.</summary>
        private static bool Join(Organization org, XElement entity, Entity record, Entity row)
        {
            foreach (XElement link in entity.Elements("link-entity"))
            {
                // An outer link-entity throws here, unlike the CRM server, which supports
                // link-type outer.
                if (((string)link.Attribute("link-type") ?? "inner") != "inner") throw new NotSupportedException("Outer link-entity");
                object to = record.GetAttributeValue<object>((string)link.Attribute("to"));
                string from = (string)link.Attribute("from");
                Entity linked = org.All((string)link.Attribute("name")).FirstOrDefault(l =>
                    Service.Same(l.GetAttributeValue<object>(from), to)
                    && link.Elements("filter").All(f => Matches(l, f)));
                if (linked == null) return false;
                Pick(link, linked, row, (string)link.Attribute("alias") ?? (string)link.Attribute("name"));
                if (!Join(org, link, linked, row)) return false;
            }
            return true;
        }
    }
}
