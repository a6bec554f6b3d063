using System;
using System.Linq;
using System.Text.Json;
using Example;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpencelPlugins.Eltadex_Account;
using Xunit;

namespace Tests
{
    public class PostAccountCreateTests : HostTest
    {
        private const string Path = "api/rest/account/accountHierarchy/createOrUpdateCRMAccountHierarchy/";

        /// <summary>
        /// Builds an unsaved account whose name holds quotes, a backslash and an accented letter,
        /// so JSON escaping is exercised. Billing cycle and account type are looked up by label
        /// through Program.Choice, and a parent is set only when one is given.
        /// </summary>
        private Entity Account(string type, EntityReference parent)
        {
            Entity account = Program.Record("account", "name", "Fabrikam \"Café\" \\ Lyon", "ocl_billingcycle", Program.Choice(Host, "ocl_billingcycle", "YEARLY"),
                "ocl_customercategory", new OptionSetValue(100000001), "ocl_accounttype", Program.Choice(Host, "ocl_accounttype", type));
            if (parent != null) account["parentaccountid"] = parent;
            return account;
        }

        [Fact]
        public void SendsTypeInitialsParentCodeAndSettingsDefaultsForEmptyChoices()
        {
            // One reply answers all three creates, because Billing keeps repeating its last reply,
            // as the six-try invoice test also relies on.
            Billing.Answer(Path, "{\"status\":\"SUCCESS\"}");
            var parent = new EntityReference("account", Service.Create(Program.Record("account", "name", "Contoso")));

            // This account has a parent, yet its body is expected to carry DEFAULT_PARENT, while
            // the Billing Account below sends the parent's id.
            Host.Create(Account("Seller - Customer", parent));
            Guid child = Host.Create(Account("Billing Account", parent));
            Entity bare = Account("Billing Account", null);
            bare.Attributes.Remove("ocl_billingcycle");
            bare.Attributes.Remove("ocl_customercategory");
            Host.Create(bare);

            // Spaces are stripped so the Contains checks don't depend on how the step lays out its
            // JSON.
            string[] bodies = Billing.Requests.Select(r => r.Body.Replace(" ", "")).ToArray();
            Assert.Contains("\"crmAccountType\":\"S_C\"", bodies[0]);
            Assert.Contains("\"crmParentCode\":\"DEFAULT_PARENT\"", bodies[0]);
            Assert.Contains("\"crmAccountType\":\"BA\"", bodies[1]);
            Assert.Contains("\"crmParentCode\":\"" + parent.Id + "\"", bodies[1]);
            Assert.Contains("\"code\":\"" + child + "\"", bodies[1]);
            Assert.Contains("\"billingCycle\":\"YEARLY\"", bodies[1]);
            // The choice value 100000001 set in Account is expected to go out as this label.
            Assert.Contains("\"customerCategory\":\"Residential\"", bodies[1]);
            // The name is checked on the parsed, unstripped body, because stripping would drop its
            // spaces, and the escaped quote and backslash must come back unchanged.
            using (JsonDocument json = JsonDocument.Parse(Billing.Requests[0].Body))
                Assert.Equal("Fabrikam \"Café\" \\ Lyon", json.RootElement.GetProperty("name").GetProperty("lastName").GetString());
            Assert.Contains("\"crmParentCode\":\"DEFAULT_PARENT\"", bodies[2]);
            // With billing cycle and customer category removed, the other fields take the settings
            // defaults, and the category is sent as an empty string.
            foreach (string expected in new[] { "\"language\":\"ENG\"", "\"paymentMethod\":\"DIRECTDEBIT\"", "\"creditCategory\":\"NEWCUSTOMER\"",
                "\"currency\":\"EUR\"", "\"country\":\"US\"", "\"billingCycle\":\"MONTHLY\"", "\"customerCategory\":\"\"" })
                Assert.Contains(expected, bodies[2]);
        }

        [Fact]
        public void FailReplyFailsTheCreateWithCodeAndMessageAndSavesNothing()
        {
            Billing.Answer(Path, "{\"status\":\"FAIL\",\"errorCode\":\"E42\",\"message\":\"Duplicate account\"}");

            var error = Assert.Throws<InvalidPluginExecutionException>(() => Host.Create(Account("Seller - Customer", null)));

            Assert.Contains("Error Code: E42; Message: Duplicate account", error.Message);
            // No account is left, so a FAIL reply undoes the create instead of only raising after
            // it.
            Assert.Empty(Service.RetrieveMultiple(new QueryExpression("account")).Entities);
        }
    }

    public class PostInvoiceCreateTests : HostTest
    {
        private const string Xml = "api/rest/invoice/getXMLInvoice", Pdf = "api/rest/invoice/getPdfInvoice";

        private Entity[] Notes()
        {
            return Service.RetrieveMultiple(new QueryExpression("annotation") { ColumnSet = new ColumnSet(true) }).Entities.ToArray();
        }

        [Fact]
        public void AsksForTheXmlUntilSuccessThenAttachesThePdfAsANote()
        {
            // Replies are served in order, PENDING twice and then SUCCESS, so the step has to ask
            // three times.
            Billing.Answer(Xml, "{\"status\":\"PENDING\"}", "{\"status\":\"PENDING\"}", "{\"status\":\"SUCCESS\"}");
            Billing.Answer(Pdf, "{\"actionStatus\":{\"status\":\"SUCCESS\"},\"pdfContent\":\"JVBERi0xLjQK\"}");

            Guid invoice = Host.Create(Program.Record("invoice", "name", "INV-7"));

            Assert.Equal(3, Billing.Requests.Count(r => r.Path == Xml));
            // Every request, XML and PDF alike, sends the invoice name as its whole body.
            Assert.All(Billing.Requests, r => Assert.Equal("INV-7", r.Body));
            Entity note = Assert.Single(Notes());
            Assert.Equal(invoice, note.GetAttributeValue<EntityReference>("objectid").Id);
            Assert.Equal("INV-7_PDF.pdf", note["filename"]);
            Assert.Equal("application/pdf", note["mimetype"]);
            Assert.Equal("Invoice PDF", note["notetext"]);
            // The PDF content from the reply is stored unchanged as the note body.
            Assert.Equal("JVBERi0xLjQK", note["documentbody"]);
        }

        [Fact]
        public void StopsAfterSixXmlTriesAndMakesNoNoteWithoutPdfSuccess()
        {
            // The lone PENDING keeps answering, so polling gives up after six tries, and the PDF
            // is still asked for once.
            Billing.Answer(Xml, "{\"status\":\"PENDING\"}");
            Billing.Answer(Pdf, "{\"actionStatus\":{\"status\":\"FAIL\"}}");

            Host.Create(Program.Record("invoice", "name", "INV-8"));

            Assert.Equal(6, Billing.Requests.Count(r => r.Path == Xml));
            // The PDF request comes after all XML tries, and its FAIL status leaves no note.
            Assert.Equal(Pdf, Billing.Requests.Last().Path);
            Assert.Empty(Notes());
        }

        [Fact]
        public void GetKeyFromJsonReturnsTheKeysStringValue()
        {
            Assert.Equal("SUCCESS", PostInvoiceCreate.getKeyFromJSON("status", "{\"status\":\"SUCCESS\",\"x\":\"1\"}"));
        }
    }
}
