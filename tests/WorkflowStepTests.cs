using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EltaDex.CustomWorkflowActivity.Accs;
using EltaDex.CustomWorkflowActivity.Configs;
using CrmHost;
using Example;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace Tests
{
    public class TerminateAccountTests : HostTest
    {
        private Guid Subscription(Guid account, string name)
        {
            return Service.Create(Program.Record("ocl_subscription", "ocl_name", name, "ocl_accountid", new EntityReference("account", account),
                "statecode", new OptionSetValue(0), "statuscode", new OptionSetValue(1)));
        }

        private static Dictionary<string, object> Inputs(Guid account)
        {
            // Keys must match the step's InArgument property names. The accented reason checks
            // that upper-casing keeps the accent.
            return new Dictionary<string, object> { { "Account", new EntityReference("account", account) }, { "TermReason", "Déménagé" }, { "TermDate", new DateTime(2026, 12, 31) } };
        }

        private IDictionary<string, object> Terminate(Guid account)
        {
            // The second argument is the record the workflow runs on.
            return Host.RunWorkflow(new TerminateAccount(), new EntityReference("account", account), Inputs(account));
        }

        [Fact]
        public void OkEndsEveryFetchedSubscriptionOfTheAccountOnly()
        {
            Guid account = Service.Create(Program.Record("account", "name", "Contoso"));
            Guid other = Service.Create(Program.Record("account", "name", "Northwind"));
            Guid[] own = { Subscription(account, "A"), Subscription(account, "B") };
            // A subscription of another account, which must stay active.
            Guid foreign = Subscription(other, "C");
            Billing.Answer("inbound/" + Program.Provider + "/terminateAccount", "{\"result\":\"OK\"}");

            IDictionary<string, object> outputs = Terminate(account);

            // Proceed is set to 1 on an OK result.
            Assert.Equal(1, outputs["Proceed"]);
            foreach (Guid id in own)
            {
                Entity subscription = Service.Retrieve("ocl_subscription", id, new ColumnSet(true));
                Assert.Equal(1, subscription.GetAttributeValue<OptionSetValue>("statecode").Value);
                Assert.Equal(2, subscription.GetAttributeValue<OptionSetValue>("statuscode").Value);
                Assert.Equal("Déménagé", subscription.GetAttributeValue<string>("ocl_terminationreason"));
                // Each of the account's subscriptions is ended with state 1 and status 2 and gets
                // the reason and date as given.
                Assert.Equal(new DateTime(2026, 12, 31), subscription.GetAttributeValue<DateTime>("ocl_terminationdate"));
            }
            Assert.Equal(0, Service.Retrieve("ocl_subscription", foreign, new ColumnSet("statecode")).GetAttributeValue<OptionSetValue>("statecode").Value);
            var request = Billing.Requests.Single();
            Assert.Equal("POST", request.Method);
            // The reason is upper-cased for billing, accented letter included.
            Assert.Contains("\"terminationReason\":\"DÉMÉNAGÉ\"", request.Body);
            Assert.Contains("\"accountCode\":\"" + account + "\"", request.Body);
            // Credentials come from the example's configuration values in Program.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Program.User + ":" + Program.Password)), request.Authorization);
        }

        [Fact]
        public void AnotherResultChangesNothingAndLeavesProceedUnset()
        {
            Guid account = Service.Create(Program.Record("account", "name", "Contoso"));
            Guid subscription = Subscription(account, "A");
            Billing.Answer("inbound/" + Program.Provider + "/terminateAccount", "{\"result\":\"KO\"}");

            // A KO reply leaves Proceed out of the outputs and touches no subscription.
            Assert.False(Terminate(account).ContainsKey("Proceed"));
            Entity stored = Service.Retrieve("ocl_subscription", subscription, new ColumnSet(true));
            Assert.Equal(0, stored.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.False(stored.Contains("ocl_terminationreason"));
        }

        [Fact]
        public void ASubscriptionUpdateThatFailsFailsTheStep()
        {
            Guid account = Service.Create(Program.Record("account", "name", "Contoso"));
            Guid first = Subscription(account, "A");
            Subscription(account, "B");
            Billing.Answer("inbound/" + Program.Provider + "/terminateAccount", "{\"result\":\"OK\"}");
            // The first subscription goes after the step has read it, so its update fails.
            var step = new Meanwhile(new TerminateAccount(), () => Service.Delete("ocl_subscription", first), Inputs(account));

            // The wrapper binds the inputs itself, so RunWorkflow gets null.
            var error = Assert.Throws<InvalidPluginExecutionException>(() => Host.RunWorkflow(step, new EntityReference("account", account), null));
            Assert.Contains("subscription update failed", error.Message);
        }
    }

    public class EltadexSaveDefaultsTests : HostTest
    {
        [Fact]
        public void CopiesTheSettingsChoicesOntoAccountDefaultsAndPublishes()
        {
            var settings = new EntityReference("ocl_eltadex", Program.SettingsId(Host));
            // Runs on the settings record with no inputs.
            Host.RunWorkflow(new EltadexSaveDefaults(), settings, new Dictionary<string, object>());

            Entity record = Service.Retrieve(settings.LogicalName, settings.Id, new ColumnSet(true));
            // Pairs each account choice field with the settings field its default comes from; two
            // of them are named differently.
            var pairs = new[] { ("ocl_language", "ocl_language"), ("ocl_paymentmethod", "ocl_defaultpaymentmethod"), ("ocl_creditcategory", "ocl_creditcategory"), ("ocl_billingcycle", "ocl_defaultbillingcycle") };
            foreach (var (field, source) in pairs)
            {
                // Each account picklist's default form value must equal the value chosen on the
                // settings record.
                var picklist = (PicklistAttributeMetadata)((RetrieveAttributeResponse)Service.Execute(new RetrieveAttributeRequest { EntityLogicalName = "account", LogicalName = field })).AttributeMetadata;
                Assert.Equal(record.GetAttributeValue<OptionSetValue>(source).Value, picklist.DefaultFormValue);
            }
            // One publish covers all four fields.
            Assert.Equal(1, Host.Org.Publishes);
        }

        [Fact]
        public void ARunStartedMeanwhileOnTheSameStepLeavesThisRunsConnectionAlone()
        {
            var step = new EltadexSaveDefaults();
            // A second host started the same way, with its own organization and settings record.
            Host other = Program.Start(Billing.Url);
            // The other host's run happens inside this run's first organization request. Each host
            // counting exactly one publish shows that each run used its own connection.
            Host.RunWorkflow(new Meanwhile(step, () => other.RunWorkflow(step, new EntityReference("ocl_eltadex", Program.SettingsId(other)), null)),
                new EntityReference("ocl_eltadex", Program.SettingsId(Host)), null);

            Assert.Equal(1, Host.Org.Publishes);
            Assert.Equal(1, other.Org.Publishes);
        }
    }

    public class EltadexSyncTests : HostTest
    {
        private IDictionary<string, object> Sync(string titles, string invoicing, CodeActivity step = null)
        {
            // Queues replies on all five endpoints; only titles and invoicing vary between tests.
            Billing.Answer("api/rest/account/title/list", titles);
            Billing.Answer("api/rest/provider/getTradingConfiguration", "{}");
            Billing.Answer("api/rest/provider/getCustomerAccountConfiguration", "{}");
            Billing.Answer("api/rest/provider/getInvoicingConfiguration", invoicing);
            Billing.Answer("api/rest/account/businessAccountModel/list", "{}");
            // With no step given, a fresh EltadexSync runs.
            return Host.RunWorkflow(step ?? new EltadexSync(), new EntityReference("ocl_eltadex", Program.SettingsId(Host)), new Dictionary<string, object>());
        }

        private static string Options(Host host, string name)
        {
            // Lists each option as label=value, in stored order.
            return string.Join(",", host.Org.OptionSets[name].Options.Select(o => o.Label.LocalizedLabels[0].Label + "=" + o.Value));
        }

        private string Options(string name)
        {
            return Options(Host, name);
        }

        [Fact]
        public void InsertsMissingLabelsAfterTheHighestDeletesDroppedOnesAndNamesOnlyChangedLists()
        {
            IDictionary<string, object> outputs = Sync("{\"titles\":{\"title\":[{\"code\":\"MR\"},{\"code\":\"MRS\"}]}}",
                "{\"billingCycles\":{\"billingCycle\":[{\"code\":\"MONTHLY\"},{\"code\":\"YEARLY\"},{\"code\":\"WEEKLY\"}]}}");

            // WEEKLY is new and takes 100000003, one above 100000002. The labels that remain keep
            // their values, and the one dropped from billing is gone.
            Assert.Equal("MONTHLY=100000000,YEARLY=100000002,WEEKLY=100000003", Options("ocl_billingcycle"));
            // Titles already matched billing, so this list is unchanged.
            Assert.Equal("MR=100000000,MRS=100000001", Options("ocl_title"));
            // Only the changed billing-cycle list is named in the publish XML.
            Assert.Equal("<importexportxml><optionsets><optionset>ocl_billingcycle</optionset></optionsets></importexportxml>", outputs["PublishOptionSetsXML"]);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Program.User + ":" + Program.Password)), Billing.Requests[0].Authorization);
        }

        [Fact]
        public void AFailingCallStopsTheStepBeforeAnyListChanges()
        {
            string before = Options("ocl_title");
            Billing.Answer("api/rest/account/title/list", "{\"titles\":{\"title\":[{\"code\":\"DR\"}]}}");
            // The second call fails with 500 after titles were read, before any list is written.
            Billing.Answer("api/rest/provider/getTradingConfiguration", 500, "");

            Assert.Throws<InvalidPluginExecutionException>(() => Host.RunWorkflow(new EltadexSync(), new EntityReference("ocl_eltadex", Program.SettingsId(Host)), new Dictionary<string, object>()));
            Assert.Equal(before, Options("ocl_title"));
        }

        [Fact]
        public void NothingToChangeLeavesOutputUnsetAndMissingSectionsLeaveListsAlone()
        {
            string before = Options("ocl_billingcycle");
            // The invoicing reply has no billing-cycle section and titles already match, so
            // nothing changes.
            IDictionary<string, object> outputs = Sync("{\"titles\":{\"title\":[{\"code\":\"MR\"},{\"code\":\"MRS\"}]}}", "{\"calendars\":{}}");

            Assert.False(outputs.ContainsKey("PublishOptionSetsXML"));
            Assert.Equal(before, Options("ocl_billingcycle"));
        }

        [Fact]
        public void ARunStartedMeanwhileOnTheSameStepLeavesThisRunsConnectionAlone()
        {
            var step = new EltadexSync();
            Host other = Program.Start(Billing.Url);
            // The same step instance runs for the other host inside this run. Both title lists
            // must end the same, each changed once on its own host.
            Sync("{\"titles\":{\"title\":[{\"code\":\"MR\"},{\"code\":\"DR\"}]}}", "{}",
                new Meanwhile(step, () => other.RunWorkflow(step, new EntityReference("ocl_eltadex", Program.SettingsId(other)), null)));

            // DR takes 100000002, one above MRS's 100000001, so the new value counts MRS even
            // though MRS is removed.
            Assert.Equal("MR=100000000,DR=100000002", Options("ocl_title"));
            Assert.Equal("MR=100000000,DR=100000002", Options(other, "ocl_title"));
        }
    }
}
