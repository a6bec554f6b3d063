/*
 * Runs a console walk-through of the CRM plug-ins and custom workflow activities against an
 * in-process Host and a local Billing listener. Main gets a host from Start, which loads the
 * schema, registers the steps and seeds the organization, user and settings records. It then runs
 * each job under its printed J label, starting with J9, first setting the billing replies the job
 * will read and then triggering the job. Seed records are written straight through host.Service.
 * Records meant to exercise a step go through host.Create, Update, SetState or Delete, and
 * activities run through host.RunWorkflow. Jobs share state: the first account, the J9 quote and
 * the organization's option sets, which Choice reads by label each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Example
{
    /// <summary>The host's part: loads the schema, registers the steps, seeds a little data and fires every job once.</summary>
    public static class Program
    {
        /// <summary>
        /// Written into the settings record by Start; the terminateAccount and sendQuoteByEmail
        /// paths embed Provider, and J13 passes all three again through Configurations.
        /// </summary>
        public const string Provider = "ACME", User = "crmuser", Password = "secret";

        /// <summary>A host with the schema, the steps and the seed: the calling user and the billing settings record.</summary>
        public static Host Start(string billingUrl)
        {
            // Schema.Load has to come before the seeding because Choice below looks up option sets
            // that Load adds to host.Org.
            var host = new Host();
            Schema.Load(host.Org);
            Steps.Register(host);
            IOrganizationService service = host.Service;
            // The seed forms a chain: the user points at the organization, the user settings share
            // the user's id, and their timezonecode 110 is repeated on the time zone definition so
            // the two match by code.
            Guid organization = service.Create(Record("organization", "name", "Example", "localeid", 1033));
            service.Create(new Entity("systemuser", host.UserId) { ["fullname"] = "Example User", ["organizationid"] = new EntityReference("organization", organization) });
            service.Create(new Entity("usersettings", host.UserId) { ["systemuserid"] = host.UserId, ["uilanguageid"] = 1033, ["localeid"] = 1033, ["timezonecode"] = 110 });
            service.Create(Record("timezonedefinition", "timezonecode", 110, "standardname", "W. Europe Standard Time"));
            // This is the one place the demo creates an ocl_eltadex record, and SettingsId later
            // takes the first record of that entity. Each choice field gets its number by label
            // through Choice, and billingUrl points the settings at the Billing listener.
            service.Create(Record("ocl_eltadex", "ocl_name", User, "ocl_password", Password, "ocl_url", billingUrl, "ocl_provider", Provider,
                "ocl_language", Choice(host, "ocl_language", "ENG"), "ocl_defaultpaymentmethod", Choice(host, "ocl_paymentmethod", "Direct Debit"),
                "ocl_creditcategory", Choice(host, "ocl_creditcategory", "NEWCUSTOMER"), "ocl_defaultbillingcycle", Choice(host, "ocl_billingcycle", "MONTHLY"),
                "ocl_title", Choice(host, "ocl_title", "MR"), "ocl_defaultaccounttype", Choice(host, "ocl_accounttype", "Customer - Billing Account"),
                "ocl_currency", Choice(host, "ocl_currencycode", "EUR"), "ocl_accountparentcode", "ROOT", "ocl_defaultparentaccountid", "DEFAULT_PARENT"));
            return host;
        }

        /// <summary>A record of the given attribute names and values.</summary>
        public static Entity Record(string entity, params object[] attributes)
        {
            // Arguments come as name, value pairs: Record("account", "name", "X") sets one
            // attribute. An odd count makes attributes[i + 1] throw IndexOutOfRangeException, a
            // non-string name throws InvalidCastException, and a repeated name keeps the last
            // value because the indexer overwrites.
            var record = new Entity(entity);
            for (int i = 0; i < attributes.Length; i += 2) record[(string)attributes[i]] = attributes[i + 1];
            return record;
        }

        /// <summary>The value of a global option set's label.</summary>
        public static OptionSetValue Choice(Host host, string optionSet, string label)
        {
            // Matches the first localized label exactly and case-sensitively, and returns the
            // first option that matches. A label that no option carries makes First throw
            // InvalidOperationException, so callers must use labels that the option set holds at
            // that moment.
            return new OptionSetValue(host.Org.OptionSets[optionSet].Options.First(o => o.Label.LocalizedLabels[0].Label == label).Value.Value);
        }

        public static Guid SettingsId(Host host)
        {
            // Takes the first ocl_eltadex record with no filter or order; with none, Entities[0]
            // throws ArgumentOutOfRangeException.
            return host.Service.RetrieveMultiple(new QueryExpression("ocl_eltadex")).Entities[0].Id;
        }

        public static void Main()
        {
            // Every job runs inside this block; Dispose closes the listener's HttpListener at the
            // end.
            using (var billing = new Billing())
            {
                Host host = Start(billing.Url);
                IOrganizationService service = host.Service;
                // These are seeded directly through the service: two quotes of the account and an
                // opportunity. J9's quote then has earlier quotes of the same customer beside it.
                Guid contoso = service.Create(Record("account", "name", "Contoso"));
                service.Create(Record("quote", "name", "First offer", "customerid", new EntityReference("account", contoso)));
                service.Create(Record("quote", "name", "Second offer", "customerid", new EntityReference("account", contoso)));
                Guid opportunity = service.Create(Record("opportunity", "name", "Fiber for Contoso", "parentaccountid", new EntityReference("account", contoso)));

                Console.WriteLine("== J9 PreCreate: a new quote of Contoso's opportunity");
                // Goes through host.Create, not service.Create. The name is read back to show it
                // as stored after the create.
                Guid quote = host.Create(Record("quote", "name", "New quote", "opportunityid", new EntityReference("opportunity", opportunity), "customerid", new EntityReference("account", contoso)));
                Console.WriteLine("quote name: " + service.Retrieve("quote", quote, new ColumnSet("name")).GetAttributeValue<string>("name"));

                Console.WriteLine("== J1 TerminateAccount: Contoso leaves");
                // A second account with its own subscription shows the termination's reach: the
                // printout lists all four subscriptions, three of the first account and one of the
                // other.
                Guid other = service.Create(Record("account", "name", "Northwind"));
                foreach (string name in new[] { "SUB-0001", "SUB-0002", "SUB-0003" })
                    service.Create(Record("ocl_subscription", "ocl_name", name, "ocl_accountid", new EntityReference("account", contoso), "statecode", new OptionSetValue(0), "statuscode", new OptionSetValue(1)));
                service.Create(Record("ocl_subscription", "ocl_name", "SUB-0100", "ocl_accountid", new EntityReference("account", other), "statecode", new OptionSetValue(0), "statuscode", new OptionSetValue(1)));
                // The reply path is built from the provider code, the same one the settings record
                // carries.
                billing.Answer("inbound/" + Provider + "/terminateAccount", "{\"result\":\"OK\"}");
                // RunWorkflow takes the activity, the primary record and the input arguments by
                // name. The dictionary it returns holds output arguments, so a missing Proceed
                // prints as (unset).
                IDictionary<string, object> outputs = host.RunWorkflow(new EltaDex.CustomWorkflowActivity.Accs.TerminateAccount(), new EntityReference("account", contoso),
                    new Dictionary<string, object> { { "Account", new EntityReference("account", contoso) }, { "TermReason", "Moved away" }, { "TermDate", new DateTime(2026, 12, 31) } });
                Console.WriteLine("Proceed: " + (outputs.ContainsKey("Proceed") ? outputs["Proceed"] : "(unset)"));
                Console.WriteLine("request: " + billing.Requests.Last().Path + " " + Compact(billing.Requests.Last().Body));
                // The subscriptions are sorted by name. A subscription without ocl_accountid would
                // make .Name throw NullReferenceException. An absent ocl_terminationdate prints as
                // an empty field because String.Format writes null as empty.
                foreach (Entity subscription in service.RetrieveMultiple(new QueryExpression("ocl_subscription") { ColumnSet = new ColumnSet(true) }).Entities.OrderBy(s => s.GetAttributeValue<string>("ocl_name")))
                    Console.WriteLine("  {0} of {1}: statecode {2}, statuscode {3}, reason '{4}', date {5:yyyy-MM-dd}", subscription["ocl_name"], subscription.GetAttributeValue<EntityReference>("ocl_accountid").Name,
                        subscription.GetAttributeValue<OptionSetValue>("statecode").Value, subscription.GetAttributeValue<OptionSetValue>("statuscode").Value,
                        subscription.GetAttributeValue<string>("ocl_terminationreason"), subscription.GetAttributeValue<DateTime?>("ocl_terminationdate"));

                Console.WriteLine("== J2 EltadexSaveDefaults: the settings record's choices become account's form defaults");
                // The settings record is the primary record, and no input arguments are passed.
                var settings = new EntityReference("ocl_eltadex", SettingsId(host));
                host.RunWorkflow(new EltaDex.CustomWorkflowActivity.Configs.EltadexSaveDefaults(), settings, new Dictionary<string, object>());
                foreach (string field in new[] { "ocl_language", "ocl_paymentmethod", "ocl_creditcategory", "ocl_billingcycle" })
                {
                    // The cast holds because Schema defines all four account fields as picklists.
                    // A DefaultFormValue that matches no option, or is null, makes First throw
                    // InvalidOperationException.
                    var picklist = (PicklistAttributeMetadata)((RetrieveAttributeResponse)service.Execute(new RetrieveAttributeRequest { EntityLogicalName = "account", LogicalName = field })).AttributeMetadata;
                    Console.WriteLine("  account.{0}: DefaultFormValue {1} ({2})", field, picklist.DefaultFormValue, picklist.OptionSet.Options.First(o => o.Value == picklist.DefaultFormValue).Label.UserLocalizedLabel.Label);
                }
                // The organization's publish count, printed to show whether the job published.
                Console.WriteLine("publishes: " + host.Org.Publishes);

                Console.WriteLine("== J3 EltadexSync: the global choice lists follow billing's code lists");
                // The codes differ from Schema's option sets on purpose: titles MR and DR against
                // MR and MRS, currencies add GBP, and billing cycles lack QUARTERLY. The printed
                // lists then show what the sync changed.
                billing.Answer("api/rest/account/title/list", "{\"titles\":{\"title\":[{\"code\":\"MR\"},{\"code\":\"DR\"}]}}");
                billing.Answer("api/rest/provider/getTradingConfiguration", "{\"countries\":{\"country\":[{\"countryCode\":\"US\"},{\"countryCode\":\"FR\"}]},"
                    + "\"currencies\":{\"currency\":[{\"code\":\"EUR\"},{\"code\":\"USD\"},{\"code\":\"GBP\"}]},\"languages\":{\"language\":[{\"code\":\"ENG\"},{\"code\":\"FRA\"}]}}");
                billing.Answer("api/rest/provider/getCustomerAccountConfiguration", "{\"paymentMethods\":[\"CHECK\",\"Direct Debit\"],\"creditCategories\":{\"creditCategory\":[{\"code\":\"NEWCUSTOMER\"},{\"code\":\"VIP\"}]}}");
                billing.Answer("api/rest/provider/getInvoicingConfiguration", "{\"billingCycles\":{\"billingCycle\":[{\"code\":\"MONTHLY\"},{\"code\":\"YEARLY\"}]}}");
                billing.Answer("api/rest/account/businessAccountModel/list", "{\"modules\":[{\"businessAccountModel\":{\"code\":\"Seller - Customer\"}},"
                    + "{\"businessAccountModel\":{\"code\":\"Customer - Billing Account\"}},{\"businessAccountModel\":{\"code\":\"Billing Account\"}}]}");
                // PublishOptionSetsXML prints as (unset) when the activity leaves it out. Every
                // option set is then listed as label=value from its first localized label.
                outputs = host.RunWorkflow(new EltaDex.CustomWorkflowActivity.Configs.EltadexSync(), settings, new Dictionary<string, object>());
                Console.WriteLine("PublishOptionSetsXML: " + (outputs.ContainsKey("PublishOptionSetsXML") ? outputs["PublishOptionSetsXML"] : "(unset)"));
                foreach (OptionSetMetadata optionSet in host.Org.OptionSets.Values)
                    Console.WriteLine("  {0}: {1}", optionSet.Name, string.Join(", ", optionSet.Options.Select(o => o.Label.LocalizedLabels[0].Label + "=" + o.Value)));

                Console.WriteLine("== J4 PostAccountCreate: a new account goes to billing");
                // The path keeps its trailing slash. Answer and the listener trim only leading
                // slashes, so the request must end in the same slash to match.
                billing.Answer("api/rest/account/accountHierarchy/createOrUpdateCRMAccountHierarchy/", "{\"status\":\"SUCCESS\"}");
                // The new account's parent is the first account. ocl_customercategory 100000000 is
                // Business, the first label of its local option set, since Schema.Local numbers
                // labels from 100000000.
                Guid fabrikam = host.Create(Record("account", "name", "Fabrikam", "parentaccountid", new EntityReference("account", contoso),
                    "ocl_accounttype", Choice(host, "ocl_accounttype", "Seller - Customer"), "ocl_billingcycle", Choice(host, "ocl_billingcycle", "MONTHLY"),
                    "ocl_customercategory", new OptionSetValue(100000000), "address1_city", "Lyon", "emailaddress1", "billing@fabrikam.example"));
                Console.WriteLine("request: " + billing.Requests.Last().Path + " " + Compact(billing.Requests.Last().Body));

                Console.WriteLine("== J5 PostInvoiceCreate: the invoice PDF becomes a note");
                // Clear empties only the recorded requests, so the count below covers this job
                // alone; replies set earlier stay.
                billing.Clear();
                // The first getXMLInvoice call gets PENDING and every later one SUCCESS, because
                // the listener dequeues while more than one reply is left and then repeats the
                // last. The printed call count shows how often it was polled.
                billing.Answer("api/rest/invoice/getXMLInvoice", "{\"actionStatus\":{\"status\":\"PENDING\"}}", "{\"actionStatus\":{\"status\":\"SUCCESS\"}}");
                billing.Answer("api/rest/invoice/getPdfInvoice", "{\"actionStatus\":{\"status\":\"SUCCESS\",\"errorCode\":null},\"pdfContent\":\"JVBERi0xLjQK\"}");
                // The invoice's customer is the account created in J4.
                Guid invoice = host.Create(Record("invoice", "name", "INV-0001", "customerid", new EntityReference("account", fabrikam)));
                Console.WriteLine("getXMLInvoice calls: " + billing.Requests.Count(r => r.Path == "api/rest/invoice/getXMLInvoice"));
                // The indexers need filename, mimetype, notetext and documentbody on each note,
                // and objectid must carry a name.
                foreach (Entity note in service.RetrieveMultiple(new QueryExpression("annotation") { ColumnSet = new ColumnSet(true) }).Entities)
                    Console.WriteLine("note on {0}: {1}, {2}, '{3}', documentbody {4}", note.GetAttributeValue<EntityReference>("objectid").Name,
                        note["filename"], note["mimetype"], note["notetext"], note["documentbody"]);

                Console.WriteLine("== J6 CustomFieldsPreValidation: a custom String field on account");
                // Both option values 100000000 are first labels in Schema.Local: String for
                // ocl_fieldtype and account for ocl_entity. ShowField then looks on account for
                // ocl_regioncode.
                Guid customField = host.Create(Record("ocl_customfield", "ocl_name", "Region code", "ocl_schemaname", "RegionCode",
                    "ocl_fieldtype", new OptionSetValue(100000000), "ocl_entity", new OptionSetValue(100000000), "ocl_maxlength", 20));
                ShowField(host, "ocl_regioncode");
                Console.WriteLine("== J8 deactivate the field");
                // Statecode 1 with statuscode 2 deactivates here, and 0 with 1 below activates
                // again. Steps registers the SetStateDynamicEntity step of ocl_customfield with a
                // pre-image.
                host.SetState(new EntityReference("ocl_customfield", customField), 1, 2);
                ShowField(host, "ocl_regioncode");
                Console.WriteLine("== J8 activate the field");
                host.SetState(new EntityReference("ocl_customfield", customField), 0, 1);
                ShowField(host, "ocl_regioncode");
                Console.WriteLine("== J7 delete the field");
                // After the delete, ShowField prints "field: none" when Attribute returns null.
                host.Delete("ocl_customfield", customField);
                ShowField(host, "ocl_regioncode");

                Console.WriteLine("== J10 QuoteUpdate: the quote closes as an offer (ocl_typedevis 0)");
                // SUB-0042 is an existing subscription with two service lines of its own. J11
                // names it as ocl_originalsubscription.
                Guid original = service.Create(Record("ocl_subscription", "ocl_name", "SUB-0042", "ocl_accountid", new EntityReference("account", contoso), "statecode", new OptionSetValue(0), "statuscode", new OptionSetValue(1)));
                ServiceLine(host, null, original, "FIBER_1G", "speed", "speed:1000");
                ServiceLine(host, null, original, "TV_PACK", "channels", "basic");
                // The offer fields go through service.Update. The state change that closes the
                // quote comes later, in CloseQuote through host.Update.
                service.Update(new Entity("quote", quote) { ["quotenumber"] = "QUO-1001", ["ocl_typedevis"] = new OptionSetValue(0), ["ocl_offerid"] = "OFFER_FIBER", ["ocl_offername"] = "Fiber",
                    ["ocl_sub_startdate"] = new DateTime(2026, 12, 31, 23, 0, 0, DateTimeKind.Utc), ["ocl_contractduration"] = 12, ["ocl_endagreementdate"] = new DateTime(2027, 12, 31, 23, 0, 0, DateTimeKind.Utc) });
                // The quote gets three lines. ROUTER has a null filter criteria, which is stored
                // as a null value.
                ServiceLine(host, quote, null, "FIBER_1G", "speed", "speed:1000");
                ServiceLine(host, quote, null, "ROUTER", "model", null);
                ServiceLine(host, quote, null, "STATIC_IP", "count", "2");
                // With no original subscription, CloseQuote skips printing one.
                CloseQuote(host, billing, quote, null);

                Console.WriteLine("== J11 QuoteUpdate: a renewal of SUB-0042 closes (ocl_typedevis 1)");
                // The renewal is created through host.Create, matching the Create step registered
                // for quote, and it carries the original subscription and the new contract dates.
                Guid renewal = host.Create(Record("quote", "name", "Renewal", "opportunityid", new EntityReference("opportunity", opportunity), "customerid", new EntityReference("account", contoso),
                    "quotenumber", "QUO-1002", "ocl_typedevis", new OptionSetValue(1), "ocl_originalsubscription", new EntityReference("ocl_subscription", original), "ocl_offerid", "OFFER_FIBER_PLUS",
                    "ocl_sub_startdate", new DateTime(2027, 2, 28, 23, 0, 0, DateTimeKind.Utc), "ocl_contractduration", 24, "ocl_endagreementdate", new DateTime(2029, 2, 28, 23, 0, 0, DateTimeKind.Utc), "ocl_renewaldate", new DateTime(2027, 2, 28)));
                ServiceLine(host, renewal, null, "FIBER_10G", "speed", "speed:10000");
                // With the original given, CloseQuote also prints SUB-0042's state and status
                // after the close.
                CloseQuote(host, billing, renewal, original);

                Console.WriteLine("== J12 QuoteUpdate: a termination of SUB-0043 closes (ocl_typedevis 2)");
                Guid ending = service.Create(Record("ocl_subscription", "ocl_name", "SUB-0043", "ocl_accountid", new EntityReference("account", contoso), "statecode", new OptionSetValue(0), "statuscode", new OptionSetValue(1)));
                // A termination quote sets only the original subscription and an end date, with no
                // offer fields.
                Guid termination = host.Create(Record("quote", "name", "Termination", "customerid", new EntityReference("account", contoso), "quotenumber", "QUO-1003",
                    "ocl_typedevis", new OptionSetValue(2), "ocl_originalsubscription", new EntityReference("ocl_subscription", ending), "ocl_endagreementdate", new DateTime(2027, 6, 30, 22, 0, 0, DateTimeKind.Utc)));
                ServiceLine(host, termination, null, "TV_PACK", "channels", "basic");
                ServiceLine(host, termination, null, "STATIC_IP", "count", "2");
                CloseQuote(host, billing, termination, ending);

                Console.WriteLine("== J13 SendQuoteByEmail");
                billing.Clear();
                billing.Answer("inbound/" + Provider + "/sendQuoteByEmail", "{\"result\":\"SENT\"}");
                // Called directly as a static method with a JSON request. Its Configurations
                // repeat the values Start wrote into the settings record.
                string reply = Plugins.Quotes.QuoteUpdate.SendQuoteByEmail("{\"quoteNumber\":\"QUO-1001\",\"email\":\"buyer@contoso.example\"}", host,
                    new Plugins.Quotes.Configurations { Url = billing.Url, User = User, Password = Password, Provider = Provider });
                // The body is printed as received, not compacted.
                Console.WriteLine("request: " + billing.Requests.Last().Path + " " + billing.Requests.Last().Body);
                Console.WriteLine("reply: " + reply);
            }
        }

        /// <summary>A quote line (ocl_listofservices) of a quote or of a subscription.</summary>
        public static Guid ServiceLine(Host host, Guid? quote, Guid? subscription, string name, string matrice, string filterCriteria)
        {
            // Every line has quantity 1, and a null filterCriteria is set as a null attribute
            // value rather than left out. Either parent link, both or neither is set, depending on
            // which ids are given.
            Entity line = Record("ocl_listofservices", "ocl_name", name, "ocl_matrice", matrice, "ocl_filtercriteria", filterCriteria, "ocl_quantity", 1);
            if (quote != null) line["ocl_quote"] = new EntityReference("quote", quote.Value);
            if (subscription != null) line["ocl_subscription"] = new EntityReference("ocl_subscription", subscription.Value);
            return host.Service.Create(line);
        }

        /// <summary>Closes a quote through the host, then prints the original and the new subscription, the services' links and the billing requests.</summary>
        private static void CloseQuote(Host host, Billing billing, Guid quote, Guid? original)
        {
            // Clears the recorded requests and sets all four order and subscription paths to
            // SUCCESS, so the close can reach any of them and only its own requests are printed.
            billing.Clear();
            billing.Answer("api/rest/orderManagement/productOrder", "{\"status\":\"SUCCESS\"}");
            billing.Answer("api/rest/billing/subscription/createOrUpdate", "{\"status\":\"SUCCESS\"}");
            billing.Answer("api/rest/billing/subscription/terminateServices", "{\"status\":\"SUCCESS\"}");
            billing.Answer("api/rest/billing/subscription/terminate", "{\"status\":\"SUCCESS\"}");
            // Only statecode 1 is sent, through host.Update, matching the quote Update step that
            // Steps registers with a pre-image.
            host.Update(new Entity("quote", quote) { ["statecode"] = new OptionSetValue(1) });
            IOrganizationService service = host.Service;
            if (original != null)
            {
                Entity ended = service.Retrieve("ocl_subscription", original.Value, new ColumnSet(true));
                Console.WriteLine("  original subscription {0}: statecode {1}, statuscode {2}", ended["ocl_name"],
                    ended.GetAttributeValue<OptionSetValue>("statecode").Value, ended.GetAttributeValue<OptionSetValue>("statuscode").Value);
            }
            // The closed quote must carry ocl_subscription, or GetAttributeValue returns null and
            // .Id throws NullReferenceException. The created record's indexers likewise need both
            // dates present.
            Entity closed = service.Retrieve("quote", quote, new ColumnSet("name", "ocl_subscription"));
            Entity created = service.Retrieve("ocl_subscription", closed.GetAttributeValue<EntityReference>("ocl_subscription").Id, new ColumnSet(true));
            Console.WriteLine("  quote {0}: ocl_subscription {1}, a new record with subscriptiondate {2:yyyy-MM-dd HH:mm}, terminationdate {3:yyyy-MM-dd HH:mm}",
                closed["name"], created["ocl_name"], created["ocl_subscriptiondate"], created["ocl_terminationdate"]);
            // Lines are filtered in memory by quote id. Lines that belong to a subscription only
            // have no ocl_quote, so ?. gives null and they drop out. A line with no subscription
            // link prints an empty name.
            foreach (Entity line in service.RetrieveMultiple(new QueryExpression("ocl_listofservices") { ColumnSet = new ColumnSet(true) }).Entities.Where(l => l.GetAttributeValue<EntityReference>("ocl_quote")?.Id == quote))
                Console.WriteLine("  service {0}: ocl_subscription {1}", line["ocl_name"], line.GetAttributeValue<EntityReference>("ocl_subscription")?.Name);
            foreach (Billing.Request request in billing.Requests)
                Console.WriteLine("  request: " + request.Path + " " + Compact(request.Body));
        }

        /// <summary>Prints a field's metadata on account, the Custom_Fields rows of account's main form and the publish count.</summary>
        private static void ShowField(Host host, string logicalName)
        {
            // Attribute gives null when account has no such field, which prints as none. MaxLength
            // is added only for string attributes.
            AttributeMetadata attribute = host.Org.Attribute("account", logicalName);
            Console.WriteLine(attribute == null ? "  field: none" : "  field: " + attribute.LogicalName + " " + attribute.AttributeType + " '"
                + attribute.DisplayName.LocalizedLabels[0].Label + "'" + (attribute is StringAttributeMetadata ? " MaxLength " + ((StringAttributeMetadata)attribute).MaxLength : ""));
            Console.WriteLine("  Custom_Fields rows: " + FormRows(host));
            Console.WriteLine("  publishes: " + host.Org.Publishes);
        }

        /// <summary>The rows of the Custom_Fields section of account's main form.</summary>
        public static string FormRows(Host host)
        {
            // Takes the first systemform record, the account form that Schema.Load creates. The
            // rows print unindented so each state fits on one line. A form without a Custom_Fields
            // section makes First throw.
            string formXml = host.Service.RetrieveMultiple(new QueryExpression("systemform") { ColumnSet = new ColumnSet("formxml") }).Entities[0].GetAttributeValue<string>("formxml");
            return System.Xml.Linq.XElement.Parse(formXml).Descendants("section").First(s => (string)s.Attribute("name") == "Custom_Fields").Element("rows").ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        private static string Compact(string text)
        {
            // Collapses each run of whitespace, line breaks included, into one space so a JSON
            // body prints on one line; null prints as empty.
            return Regex.Replace(text ?? "", @"\s+", " ");
        }
    }
}
