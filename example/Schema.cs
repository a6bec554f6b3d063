/*
 * Builds the organization metadata that the plug-ins and activities read: eight global option
 * sets, the entities with their picklist fields, and one account main form. A Global field only
 * names an option set added at the top. Local builds its options in place, numbered from 100000000
 * in label order. Program.Start calls Load before it seeds any record.
 */
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace Example
{
    /// <summary>The customizations that the parts expect, as the host's organization holds them.</summary>
    public static class Schema
    {
        /// <summary>
        /// Used as the classid of the name control in the form's Summary section.
        /// </summary>
        public const string StringClassId = "{4273EDBD-AC1D-40D3-9FB2-095C621B552D}";

        public static void Load(Organization org)
        {
            // These names are what Global's second argument refers to, and their labels are what
            // Program.Choice matches exactly.
            org.AddOptionSet("ocl_billingcycle", "MONTHLY", "QUARTERLY", "YEARLY");
            org.AddOptionSet("ocl_creditcategory", "NEWCUSTOMER", "VIP");
            org.AddOptionSet("ocl_currencycode", "EUR", "USD");
            org.AddOptionSet("ocl_language", "ENG", "FRA");
            org.AddOptionSet("ocl_paymentmethod", "CHECK", "Direct Debit");
            org.AddOptionSet("ocl_title", "MR", "MRS");
            org.AddOptionSet("ocl_country", "US", "FR");
            org.AddOptionSet("ocl_accounttype", "Seller - Customer", "Customer - Billing Account", "Billing Account");

            // Account is added with 1, the same number the form below stores as objecttypecode.
            org.AddEntity("account", 1, "name", Global("ocl_language", "ocl_language"), Global("ocl_paymentmethod", "ocl_paymentmethod"),
                Global("ocl_creditcategory", "ocl_creditcategory"), Global("ocl_billingcycle", "ocl_billingcycle"),
                Global("ocl_accounttype", "ocl_accounttype"), Global("ocl_country", "ocl_country"),
                Local("ocl_customercategory", "Business", "Residential"));
            // Field names differ from option set names here, for example ocl_defaultaccounttype
            // uses ocl_accounttype and ocl_currency uses ocl_currencycode. That is why Global
            // takes both.
            org.AddEntity("ocl_eltadex", 10000, "ocl_name", Global("ocl_title", "ocl_title"), Global("ocl_defaultaccounttype", "ocl_accounttype"),
                Global("ocl_language", "ocl_language"), Global("ocl_creditcategory", "ocl_creditcategory"), Global("ocl_currency", "ocl_currencycode"),
                Global("ocl_defaultpaymentmethod", "ocl_paymentmethod"), Global("ocl_defaultbillingcycle", "ocl_billingcycle"));
            org.AddEntity("ocl_subscription", 10001, "ocl_name");
            org.AddEntity("ocl_listofservices", 10002, "ocl_name");
            // Local numbering gives String 100000000, Integer 100000001 and Option Set 100000002,
            // and account 100000000.
            org.AddEntity("ocl_customfield", 10003, "ocl_name", Local("ocl_fieldtype", "String", "Integer", "Option Set"), Local("ocl_entity", "account"));
            org.AddEntity("opportunity", 3, "name");
            org.AddEntity("quote", 1084, "name");
            org.AddEntity("invoice", 1090, "name");
            org.AddEntity("annotation", 5, "subject");
            org.AddEntity("systemform", 1030, "name");
            org.AddEntity("systemuser", 8, "fullname");
            org.AddEntity("organization", 1019, "name");
            org.AddEntity("usersettings", 150, "systemuserid");
            org.AddEntity("timezonedefinition", 4810, "standardname");

            var form = new Entity("systemform");
            form["name"] = "Account";
            form["objecttypecode"] = 1;
            form["type"] = new OptionSetValue(2);
            form["formactivationstate"] = new OptionSetValue(1);
            // The Custom_Fields section starts with empty rows, which is what FormRows prints
            // before any custom field exists.
            form["formxml"] = "<form><tabs><tab name='general'><columns><column width='100%'><sections>"
                + "<section name='Summary'><rows><row><cell id='{6A6C1E34-43C5-4F7B-9C39-1B1D8D1F3D11}'><control id='name' classid='" + StringClassId + "' datafieldname='name' /></cell></row></rows></section>"
                + "<section name='Custom_Fields'><rows></rows></section>"
                + "</sections></column></columns></tab></tabs></form>";
            // The form is written directly through a new Service over the same organization.
            new Service(org, System.Guid.Empty).Create(form);
        }

        private static PicklistAttributeMetadata Global(string name, string optionSet)
        {
            // Carries no options of its own, only the global flag and the option set's name.
            return new PicklistAttributeMetadata { LogicalName = name, SchemaName = name, OptionSet = new OptionSetMetadata { IsGlobal = true, Name = optionSet } };
        }

        private static PicklistAttributeMetadata Local(string name, params string[] labels)
        {
            var options = new OptionSetMetadata { IsGlobal = false, OptionSetType = OptionSetType.Picklist };
            // Example: Local("ocl_customercategory", "Business", "Residential") gives Business
            // 100000000 and Residential 100000001, each labelled with language 1033.
            for (int i = 0; i < labels.Length; i++) options.Options.Add(new OptionMetadata(new Label(labels[i], 1033), 100000000 + i));
            return new PicklistAttributeMetadata { LogicalName = name, SchemaName = name, OptionSet = options };
        }
    }
}
