using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Example;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Plugins.Quotes;
using Xunit;

namespace Tests
{
    public class QuoteTests : HostTest
    {
        private readonly Guid account;

        public QuoteTests()
        {
            account = Service.Create(Program.Record("account", "name", "Contoso"));
            foreach (string path in new[] { "orderManagement/productOrder", "billing/subscription/createOrUpdate", "billing/subscription/terminateServices", "billing/subscription/terminate" })
                Billing.Answer("api/rest/" + path, "{\"status\":\"SUCCESS\"}");
        }

        /// <summary>
        /// Always sets name and an account as customer, on top of the given attributes.
        /// </summary>
        private Guid Quote(params object[] attributes)
        {
            Entity quote = Program.Record("quote", attributes);
            quote["name"] = "Offer";
            quote["customerid"] = new EntityReference("account", account);
            return Host.Create(quote);
        }

        private Guid Subscription(string name)
        {
            // An active subscription, state 0 and status 1, created through Service so that no
            // step runs.
            return Service.Create(Program.Record("ocl_subscription", "ocl_name", name, "ocl_accountid", new EntityReference("account", account), "statecode", new OptionSetValue(0), "statuscode", new OptionSetValue(1)));
        }

        private void Close(Guid quote)
        {
            // Only statecode is sent, and its change to 1 is what the close steps react to.
            Host.Update(new Entity("quote", quote) { ["statecode"] = new OptionSetValue(1) });
        }

        private Entity Retrieve(string entity, Guid id)
        {
            return Service.Retrieve(entity, id, new ColumnSet(true));
        }

        [Fact]
        public void PreCreateNamesTheQuoteAfterTheOpportunitysAccountAndItsQuoteCount()
        {
            // One opportunity has a parent account and the other has none. The plain quote created
            // next gives the account one quote already.
            Guid opportunity = Service.Create(Program.Record("opportunity", "name", "Fiber", "parentaccountid", new EntityReference("account", account)));
            Guid orphan = Service.Create(Program.Record("opportunity", "name", "Lead"));
            Quote();

            Guid named = Quote("opportunityid", new EntityReference("opportunity", opportunity));
            Guid withoutParent = Quote("opportunityid", new EntityReference("opportunity", orphan));

            // The name is built from the account name and a count: the earlier plain quote plus
            // this one give 2.
            Assert.Equal("QU_Contoso_2", Retrieve("quote", named)["name"]);
            // Without a parent account on the opportunity, the given name stays.
            Assert.Equal("Offer", Retrieve("quote", withoutParent)["name"]);
        }

        [Fact]
        public void AnOfferCreatesTheSubscriptionLinksTheServicesAndOrdersThoseWithCriteria()
        {
            // Start and end are 23:00 UTC, and the stored subscription dates are expected on the
            // following calendar day.
            Guid quote = Quote("quotenumber", "QUO-1", "ocl_typedevis", new OptionSetValue(0), "ocl_offerid", "OFFER", "ocl_contractduration", 12,
                "ocl_sub_startdate", new DateTime(2026, 12, 31, 23, 0, 0, DateTimeKind.Utc), "ocl_endagreementdate", new DateTime(2027, 12, 31, 23, 0, 0, DateTimeKind.Utc));
            // Three service lines. The one with a null criterion value is expected to stay out of
            // the order.
            Guid[] lines = { Program.ServiceLine(Host, quote, null, "FIBRE_DÉDIÉE", "speed", "speed:1000"), Program.ServiceLine(Host, quote, null, "ROUTER", "model", null), Program.ServiceLine(Host, quote, null, "IP", "count", "2") };

            Close(quote);

            EntityReference link = Retrieve("quote", quote).GetAttributeValue<EntityReference>("ocl_subscription");
            Entity subscription = Retrieve("ocl_subscription", link.Id);
            Assert.Equal("QUO-1", subscription["ocl_name"]);
            Assert.Equal(new DateTime(2027, 1, 1), subscription["ocl_subscriptiondate"]);
            Assert.Equal(new DateTime(2028, 1, 1), subscription["ocl_terminationdate"]);
            // All three lines are linked to the new subscription, including the one left out of
            // the order.
            Assert.All(lines, l => Assert.Equal(link.Id, Retrieve("ocl_listofservices", l).GetAttributeValue<EntityReference>("ocl_subscription").Id));
            // An offer posts only the product order, none of the subscription calls.
            var request = Billing.Requests.Single();
            Assert.Equal("api/rest/orderManagement/productOrder", request.Path);
            string body = Regex.Replace(request.Body, @"\s", "");
            Assert.Contains("\"value\":\"FIBRE_DÉDIÉE\"", body);
            // The criterion value is expected wrapped in braces.
            Assert.Contains("\"name\":\"speed\",\"value\":\"{speed:1000}\"", body);
            Assert.Contains("\"value\":\"IP\"", body);
            Assert.DoesNotContain("ROUTER", body);
            // The subscription date is sent as year-month-day, shifted a day like the stored date.
            Assert.Contains("\"value\":\"2027-01-01\"", body);
        }

        [Fact]
        public void AQuoteWithoutEndAgreementDateGetsTodayOnItsSubscription()
        {
            Guid quote = Quote("quotenumber", "QUO-4", "ocl_typedevis", new OptionSetValue(0), "ocl_offerid", "OFFER", "ocl_contractduration", 12,
                "ocl_sub_startdate", new DateTime(2026, 12, 31, 23, 0, 0, DateTimeKind.Utc));

            Close(quote);

            Entity subscription = Retrieve("ocl_subscription", Retrieve("quote", quote).GetAttributeValue<EntityReference>("ocl_subscription").Id);
            // With no end agreement date on the quote, the subscription gets today's date.
            Assert.Equal(DateTime.Today, subscription.GetAttributeValue<DateTime>("ocl_endagreementdate"));
        }

        [Fact]
        public void AnOfferWithoutStartDateFailsAndSavesNothing()
        {
            // No start date or contract duration is set.
            Guid quote = Quote("quotenumber", "QUO-1", "ocl_typedevis", new OptionSetValue(0), "ocl_offerid", "OFFER");

            var error = Assert.Throws<InvalidPluginExecutionException>(() => Close(quote));

            Assert.StartsWith("Error retrieving Subscription Start Date from CRM.", error.Message);
            Assert.Empty(Service.RetrieveMultiple(new QueryExpression("ocl_subscription")).Entities);
            // The quote's statecode was never stored, so the failure also undoes the close.
            Assert.False(Retrieve("quote", quote).Contains("statecode"));
            Assert.Empty(Billing.Requests);
        }

        [Fact]
        public void ARenewalEndsTheOriginalAndPostsTheNewSubscriptionUnderItsName()
        {
            Guid original = Subscription("SUB-42");
            Guid quote = Quote("quotenumber", "QUO-2", "ocl_typedevis", new OptionSetValue(1), "ocl_offerid", "OFFER_PLUS", "ocl_contractduration", 24,
                "ocl_originalsubscription", new EntityReference("ocl_subscription", original), "ocl_sub_startdate", new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc),
                "ocl_endagreementdate", new DateTime(2029, 3, 1, 12, 0, 0, DateTimeKind.Utc));

            Close(quote);

            Entity ended = Retrieve("ocl_subscription", original);
            // The original is ended with state 1 and status 2.
            Assert.Equal(1, ended.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(2, ended.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Entity renewed = Retrieve("ocl_subscription", Retrieve("quote", quote).GetAttributeValue<EntityReference>("ocl_subscription").Id);
            Assert.NotEqual(original, renewed.Id);
            // The renewal is a new record that keeps the original's name, and billing gets that
            // name as the code.
            Assert.Equal("SUB-42", renewed["ocl_name"]);
            var request = Billing.Requests.Single();
            Assert.Equal("api/rest/billing/subscription/createOrUpdate", request.Path);
            string body = Regex.Replace(request.Body, @"\s", "");
            Assert.Contains("\"code\":\"SUB-42\"", body);
            Assert.Contains("\"userAccount\":\"" + account + "\"", body);
            // Noon UTC dates keep their calendar day.
            Assert.Contains("\"endAgreementDate\":\"2029-03-01\"", body);
        }

        [Fact]
        public void ATerminationPostsTheServicesThenTheSubscription()
        {
            Guid original = Subscription("SUB-43");
            // A termination names the original subscription and an end date. The expected
            // termination date is the following day, as with the offer dates.
            Guid quote = Quote("quotenumber", "QUO-3", "ocl_typedevis", new OptionSetValue(2), "ocl_originalsubscription", new EntityReference("ocl_subscription", original),
                "ocl_endagreementdate", new DateTime(2027, 6, 30, 22, 0, 0, DateTimeKind.Utc));
            Program.ServiceLine(Host, quote, null, "TV", "channels", "basic");
            Program.ServiceLine(Host, quote, null, "IP", "count", "2");

            Close(quote);

            var requests = Billing.Requests.Select(r => r.Path + " " + Regex.Replace(r.Body, @"\s", "")).ToArray();
            Assert.Equal(2, requests.Length);
            Assert.StartsWith("api/rest/billing/subscription/terminateServices ", requests[0]);
            // Service codes are posted in the order the lines were created, before the
            // subscription itself is terminated.
            Assert.Contains("\"services\":[\"TV\",\"IP\"]", requests[0]);
            Assert.StartsWith("api/rest/billing/subscription/terminate ", requests[1]);
            Assert.All(requests, r => Assert.Contains("\"subscriptionCode\":\"SUB-43\"", r));
            Assert.All(requests, r => Assert.Contains("\"terminationReason\":\"TERM_REASON_1\"", r));
            Assert.All(requests, r => Assert.Contains("\"terminationDate\":\"2027-07-01\"", r));
            Entity created = Retrieve("ocl_subscription", Retrieve("quote", quote).GetAttributeValue<EntityReference>("ocl_subscription").Id);
            // A new subscription is still created and linked to the quote, dated today.
            Assert.Equal(DateTime.Today, created.GetAttributeValue<DateTime>("ocl_subscriptiondate").Date);
        }

        [Fact]
        public void SendQuoteByEmailPostsTheDataAndReturnsTheReply()
        {
            // This path sits under inbound/ and the provider name instead of api/rest.
            Billing.Answer("inbound/" + Program.Provider + "/sendQuoteByEmail", "{\"result\":\"SENT\"}");

            // Called directly with its own Configurations rather than through a step, so its user
            // and password are the ones in the Basic header.
            string reply = QuoteUpdate.SendQuoteByEmail("{\"quote\":\"QUO-1\"}", Host, new Configurations { Url = Billing.Url, User = "u", Password = "p", Provider = Program.Provider });

            Assert.Equal("{\"result\":\"SENT\"}", reply);
            var request = Billing.Requests.Single();
            Assert.Equal("inbound/" + Program.Provider + "/sendQuoteByEmail", request.Path);
            Assert.Equal("{\"quote\":\"QUO-1\"}", request.Body);
            // The Basic value is the base64 of user:password in ASCII.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("u:p")), request.Authorization);
        }
    }
}
