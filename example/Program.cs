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
        public const string Provider = "ACME", User = "crmuser", Password = "secret";

        /// <summary>A host with the schema, the steps and the seed: the calling user and the billing settings record.</summary>
        public static Host Start(string billingUrl)
        {
            var host = new Host();
            Schema.Load(host.Org);
            Steps.Register(host);
            IOrganizationService service = host.Service;
            Guid organization = service.Create(Record("organization", "name", "Example", "localeid", 1033));
            service.Create(new Entity("systemuser", host.UserId) { ["fullname"] = "Example User", ["organizationid"] = new EntityReference("organization", organization) });
            service.Create(new Entity("usersettings", host.UserId) { ["systemuserid"] = host.UserId, ["uilanguageid"] = 1033, ["localeid"] = 1033, ["timezonecode"] = 110 });
            service.Create(Record("timezonedefinition", "timezonecode", 110, "standardname", "W. Europe Standard Time"));
            service.Create(Record("ocl_eltadex", "ocl_name", User, "ocl_password", Password, "ocl_url", billingUrl, "ocl_provider", Provider,
                "ocl_language", Choice(host, "ocl_language", "ENG"), "ocl_defaultpaymentmethod", Choice(host, "ocl_paymentmethod", "Direct Debit"),
                "ocl_creditcategory", Choice(host, "ocl_creditcategory", "NEWCUSTOMER"), "ocl_defaultbillingcycle", Choice(host, "ocl_billingcycle", "QUARTERLY"),
                "ocl_title", Choice(host, "ocl_title", "MR"), "ocl_defaultaccounttype", Choice(host, "ocl_accounttype", "Customer - Billing Account"),
                "ocl_currency", Choice(host, "ocl_currencycode", "EUR"), "ocl_accountparentcode", "ROOT", "ocl_defaultparentaccountid", "DEFAULT_PARENT"));
            return host;
        }

        /// <summary>A record of the given attribute names and values.</summary>
        public static Entity Record(string entity, params object[] attributes)
        {
            var record = new Entity(entity);
            for (int i = 0; i < attributes.Length; i += 2) record[(string)attributes[i]] = attributes[i + 1];
            return record;
        }

        /// <summary>The value of a global option set's label.</summary>
        public static OptionSetValue Choice(Host host, string optionSet, string label)
        {
            return new OptionSetValue(host.Org.OptionSets[optionSet].Options.First(o => o.Label.LocalizedLabels[0].Label == label).Value.Value);
        }

        public static Guid SettingsId(Host host)
        {
            return host.Service.RetrieveMultiple(new QueryExpression("ocl_eltadex")).Entities[0].Id;
        }

        public static void Main()
        {
            using (var billing = new Billing())
            {
                Host host = Start(billing.Url);
                IOrganizationService service = host.Service;
                Guid contoso = service.Create(Record("account", "name", "Contoso"));
                service.Create(Record("quote", "name", "First offer", "customerid", new EntityReference("account", contoso)));
                service.Create(Record("quote", "name", "Second offer", "customerid", new EntityReference("account", contoso)));
                Guid opportunity = service.Create(Record("opportunity", "name", "Fiber for Contoso", "parentaccountid", new EntityReference("account", contoso)));

                Console.WriteLine("== J9 PreCreate: a new quote of Contoso's opportunity");
                Guid quote = host.Create(Record("quote", "name", "New quote", "opportunityid", new EntityReference("opportunity", opportunity), "customerid", new EntityReference("account", contoso)));
                Console.WriteLine("quote name: " + service.Retrieve("quote", quote, new ColumnSet("name")).GetAttributeValue<string>("name"));
            }
        }

        private static string Compact(string text)
        {
            return Regex.Replace(text ?? "", @"\s+", " ");
        }
    }
}
