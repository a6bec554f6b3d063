/*
 * Turns the closing of a quote into a subscription and reports it to an external REST service. On
 * an Update whose Target sets statecode to 1, Execute builds a Subscription from the Target's
 * attributes, falling back to the pre-image for each one, and converts its dates to the calling
 * user's time zone. For renewals and terminations it first deactivates the original subscription.
 * It then creates the new ocl_subscription record and links the quote's ocl_listofservices rows to
 * it. Next it reads those rows back and posts JSON to one of three endpoints, chosen by the quote
 * type. The linking step must come before the read-back, because the read filters on the new
 * subscription id.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;

namespace Plugins.Quotes
{
    public class QuoteUpdate : IPlugin
    {
        /// <summary>
        /// Entry point called by the CRM pipeline. Every CRM and HTTP failure along the path ends
        /// the run with an exception, so later steps never run on a partial result.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as context.UserId. This is why RetrieveCurrentUsersSettings,
            // filtering with EqualUserId, finds that same user's time zone.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (context != null && context.MessageName.Equals("Update"))
            {
                tracingService.Trace("Context message : " + context.MessageName);
                // A pre-image registered under the name PreImage is required, and the indexer
                // throws if it is absent. The pre-image supplies every attribute that this update
                // does not change.
                Entity preImage = context.PreEntityImages["PreImage"];
                // On Update, Target holds only the attributes being changed, so each field below
                // prefers the Target and falls back to the pre-image.
                Entity contextEntity = (Entity)context.InputParameters["Target"];

                var stateCode = 1; //Closed
                var type = 0; //Offer, 1 = RenewOrUpdate , 2 = Terminate

                // Nothing happens unless this update writes statecode itself with value 1. An
                // update that leaves statecode untouched skips the whole block, even on a quote
                // that is already closed.
                if (contextEntity.Contains("statecode") && contextEntity.GetAttributeValue<OptionSetValue>("statecode").Value == stateCode)
                {
                    Subscription subs = new Subscription();
                    // The quote type must be present in the Target or the pre-image. Its value, 0,
                    // 1 or 2, picks both the deactivation step and the endpoint called further
                    // down.
                    type = contextEntity.Contains("ocl_typedevis") ? contextEntity.GetAttributeValue<OptionSetValue>("ocl_typedevis").Value : preImage.GetAttributeValue<OptionSetValue>("ocl_typedevis").Value;

                    subs.SubscriptionCode = contextEntity.Contains("quotenumber") ? contextEntity.GetAttributeValue<string>("quotenumber") : preImage.GetAttributeValue<string>("quotenumber");
                    subs.Description = contextEntity.Contains("name") ? contextEntity.GetAttributeValue<string>("name") : preImage.GetAttributeValue<string>("name");
                    subs.Customer = contextEntity.Contains("customerid") ? contextEntity.GetAttributeValue<EntityReference>("customerid").Id : preImage.GetAttributeValue<EntityReference>("customerid").Id;
                    subs.AccountName = contextEntity.Contains("customerid") ? contextEntity.GetAttributeValue<EntityReference>("customerid").Name : preImage.GetAttributeValue<EntityReference>("customerid").Name;
                    subs.OfferCode = contextEntity.Contains("ocl_offerid") ? contextEntity.GetAttributeValue<string>("ocl_offerid") : preImage.GetAttributeValue<string>("ocl_offerid");
                    subs.OfferName = contextEntity.Contains("ocl_offername") ? contextEntity.GetAttributeValue<string>("ocl_offername") : preImage.GetAttributeValue<string>("ocl_offername");
                    // GetAttributeValue on a value type returns the default when the attribute is
                    // missing. A missing duration therefore becomes 0, and a missing date becomes
                    // DateTime.MinValue, which is the sentinel the later checks compare against.
                    subs.Duration = contextEntity.Contains("ocl_contractduration") ? contextEntity.GetAttributeValue<Int32>("ocl_contractduration") : preImage.GetAttributeValue<Int32>("ocl_contractduration");
                    subs.Opportunity = contextEntity.Contains("opportunityid") ? contextEntity.GetAttributeValue<EntityReference>("opportunityid") : preImage.GetAttributeValue<EntityReference>("opportunityid");
                    subs.MRR = contextEntity.Contains("ocl_mrr") ? contextEntity.GetAttributeValue<Money>("ocl_mrr") : preImage.GetAttributeValue<Money>("ocl_mrr");
                    // The end agreement date also serves as TerminationDate below. It is used for
                    // the terminate call and for the renew call's endAgreementDate.
                    subs.EndAgreementDate = contextEntity.Contains("ocl_endagreementdate") ? contextEntity.GetAttributeValue<DateTime>("ocl_endagreementdate") : preImage.GetAttributeValue<DateTime>("ocl_endagreementdate");
                    // MinValue is kept as-is rather than converted, so "no date" survives for
                    // CreateSubscriptionRecord to replace with today.
                    if (subs.EndAgreementDate != DateTime.MinValue) subs.EndAgreementDate = RetrieveLocalTimeFromUTCTime(subs.EndAgreementDate, service);

                    // Logic for Subscription Date
                    subs.SubscriptionDate = contextEntity.Contains("ocl_sub_startdate") ? contextEntity.GetAttributeValue<DateTime>("ocl_sub_startdate") : preImage.GetAttributeValue<DateTime>("ocl_sub_startdate");
                    // The value is traced as stored in CRM, before any time zone shift.
                    tracingService.Trace("Subscription Start Date: " + subs.SubscriptionDate.ToString("yyyy-MM-dd"));
                    // A missing start date is allowed only for terminations (type 2), which are
                    // given today's date when the record is created. It is not converted below.
                    if (DateTime.Equals(subs.SubscriptionDate, DateTime.MinValue) && type != 2)
                    {
                        throw new InvalidPluginExecutionException("Error retrieving Subscription Start Date from CRM. Please make sure the field is correctly filled in.");
                    }
                    // Converting to local time can move the calendar date. A value at 22:00 UTC in
                    // a UTC+2 zone becomes 00:00 on the following day, and that later day is what
                    // gets formatted and sent.
                    if (subs.SubscriptionDate != DateTime.MinValue) subs.SubscriptionDate = RetrieveLocalTimeFromUTCTime(subs.SubscriptionDate, service);
                    tracingService.Trace("Subscription Start Date after TimeZone: " + subs.SubscriptionDate.ToString("yyyy-MM-dd"));

                    // Logic for Termination Date
                    subs.TerminationDate = subs.EndAgreementDate;

                    // Logic for RenewOrUpdate
                    EntityReference originalSub = null;
                    // Renewals and terminations need ocl_originalsubscription in the Target or the
                    // pre-image. The new record reuses that reference's Name as its subscription
                    // code. The original record is deactivated before the new one is created.
                    if (type == 1 || type == 2)
                    {
                        originalSub = contextEntity.Contains("ocl_originalsubscription") ? contextEntity.GetAttributeValue<EntityReference>("ocl_originalsubscription") : preImage.GetAttributeValue<EntityReference>("ocl_originalsubscription");
                        subs.SubscriptionCode = originalSub.Name;
                        deactivateSubscription(service, originalSub);
                    }

                    // Create Subscription on CRM
                    Guid subscriptionId = CreateSubscriptionRecord(service, subs);
                    subs.SubscriptionId = subscriptionId;

                    if (subscriptionId != Guid.Empty)
                    {
                        tracingService.Trace("get configs");
                        // The configuration is read once and passed to whichever integration
                        // method runs. With no ocl_eltadex record, Url is null, and building a Uri
                        // from the bare relative path then throws.
                        Configurations configs = GetEltaDexConfigurations(service);

                        tracingService.Trace("update services");
                        // Points every ocl_listofservices row of this quote at the new
                        // subscription. getServices below depends on this link.
                        UpdateServices(service, tracingService, contextEntity.Id, subscriptionId);

                        tracingService.Trace("update subscription");
                        // Both a lookup and the id as text are written into the Target's attribute
                        // collection.
                        contextEntity.Attributes["ocl_subscription"] = new EntityReference("ocl_subscription", subscriptionId);
                        contextEntity.Attributes["ocl_subscriptionid"] = subscriptionId.ToString();

                        tracingService.Trace("get services");
                        // Returns the service rows that UpdateServices has just linked to the new
                        // subscription.
                        EntityCollection services = getServices(service, subscriptionId);
                        tracingService.Trace("services count: " + services.Entities.Count);

                        EntityCollection servicesOld = null;
                        if (type == 1)
                        {
                            tracingService.Trace("Renew/Update");
                            servicesOld = getServices(service, originalSub.Id);
                            // Picks the original subscription's services whose ocl_name is absent
                            // from the new set. For example, old {A, B, C} and new {A, C} give
                            // {B}. The comparison is exact, case-sensitive string equality.
                            List<Entity> servicesToAdd = servicesOld.Entities.Where(oss => !services.Entities.Any(serv => serv.GetAttributeValue<string>("ocl_name") == oss.GetAttributeValue<string>("ocl_name"))).ToList();

                            servicesToAdd.ForEach((item) =>
                            {
                                tracingService.Trace("get Renewal Date");
                                // The renewal date is read again for every item, but it is the
                                // same value each time. If neither source holds it, the value is
                                // DateTime.MinValue.
                                DateTime renewalDate = contextEntity.Contains("ocl_renewaldate") ? contextEntity.GetAttributeValue<DateTime>("ocl_renewaldate") : preImage.GetAttributeValue<DateTime>("ocl_renewaldate");

                                // This changes only the in-memory entity. No Update call follows
                                // here.
                                item.Attributes["ocl_terminationdate"] = renewalDate;
                            });

                            services.Entities.AddRange(servicesToAdd);
                        }

                        tracingService.Trace("Eltadex integration");
                        // Selects the endpoint by quote type. Any type other than 0, 1 or 2
                        // creates the record and links the services, but sends nothing.
                        switch (type)
                        {
                            case 2: //Terminate
                                EltaDexIntegrationTerminate(subs, services, tracingService, configs);
                                break;
                            case 1: //RenewOrUpdate
                                EltaDexIntegrationRenew(originalSub, subs, service, tracingService, configs);
                                break;
                            case 0: //Offer
                                EltaDexIntegration(subs, services, tracingService, configs);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a stored time to the calling user's zone with LocalTimeFromUtcTimeRequest. Each
        /// call queries usersettings again, so a run that converts both dates makes two queries.
        /// </summary>
        private DateTime RetrieveLocalTimeFromUTCTime(DateTime utcTime, IOrganizationService service)
        {
            int? currentUsersTimeZoneCode = RetrieveCurrentUsersSettings(service);
            // A user with no time zone code stops the plugin here, with a plain Exception rather
            // than InvalidPluginExecutionException.
            if (currentUsersTimeZoneCode == null) throw new Exception("Can't find time zone code");

            LocalTimeFromUtcTimeRequest zoneRequest = new LocalTimeFromUtcTimeRequest
            {
                TimeZoneCode = currentUsersTimeZoneCode.Value,
                UtcTime = utcTime.ToUniversalTime()
            };

            LocalTimeFromUtcTimeResponse response = (LocalTimeFromUtcTimeResponse)service.Execute(zoneRequest);
            return response.LocalTime;
        }

        /// <summary>
        /// Reads the usersettings row of the user the service runs as. Only timezonecode is
        /// returned, even though localeid is also fetched.
        /// </summary>
        private int? RetrieveCurrentUsersSettings(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("usersettings")
            {
                ColumnSet = new ColumnSet("localeid", "timezonecode"),
                Criteria = new FilterExpression()
                {
                    Conditions =
                {
                new ConditionExpression("systemuserid", ConditionOperator.EqualUserId)
                }
                }
            };

            // Entities[0] throws if the query returns no row.
            Entity currentUserSettings = service.RetrieveMultiple(query).Entities[0];
            return currentUserSettings.GetAttributeValue<int?>("timezonecode");
        }

        /// <summary>
        /// Sends a renewal to the createOrUpdate endpoint: the code, customer id, offer and both
        /// dates. The response body is read and then ignored.
        /// </summary>
        private void EltaDexIntegrationRenew(EntityReference originalSub, Subscription subs, IOrganizationService service, ITracingService tracingService, Configurations configs)
        {
            tracingService.Trace("on EltaDexIntegrationRenew");
            string serviceUrl = configs.Url + "api/rest/billing/subscription/createOrUpdate";
            var user = configs.User;
            var pass = configs.Password;

            var subscriptionCode = JsonString(subs.SubscriptionCode);
            // Guid.ToString uses the hyphenated form, which contains nothing that needs JSON
            // escaping.
            var userAccount = subs.Customer.ToString();
            var offerTemplate = JsonString(subs.OfferCode);
            var subscriptionDate = subs.SubscriptionDate.ToString("yyyy-MM-dd");
            // A missing end date is sent as 0001-01-01, because MinValue is never replaced in this
            // path.
            var endAgreementDate = subs.EndAgreementDate.ToString("yyyy-MM-dd");

            // In a verbatim string, "" stands for one quote character. The indentation and line
            // breaks end up inside the body as JSON whitespace.
            string requestBody = @"{
                                ""code"":""" + subscriptionCode + @""",
                                ""userAccount"":""" + userAccount + @""",
                                ""offerTemplate"":""" + offerTemplate + @""",
                                ""subscriptionDate"":""" + subscriptionDate + @""",
                                ""endAgreementDate"":""" + endAgreementDate + @"""
                               }";

            var uri = new Uri(serviceUrl);
            WebRequest request = WebRequest.Create(uri);
            // Method of the request.
            request.Method = "POST";
            request.ContentType = "application/json";
            // ContentLength counts the UTF-8 bytes that the writer sends, so accented text
            // arrives intact.
            request.ContentLength = Encoding.UTF8.GetByteCount(requestBody);

            string encoded = user + ":" + pass;
            // Basic authentication over ISO-8859-1. Characters outside Latin-1 in the user or
            // password are replaced during encoding, so they do not reach the server as typed.
            encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(encoded));

            request.Headers["Authorization"] = "Basic " + encoded;

            //WRITE
            StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
            // UTF8Encoding(false) writes no byte-order mark, so the bytes sent equal
            // ContentLength. Close flushes the stream and must happen before GetResponse.
            writer.Write(requestBody);
            writer.Close();

            try
            {
                tracingService.Trace("Accessing Eltadex Webservice");
                tracingService.Trace("Service URL: " + serviceUrl);
                tracingService.Trace("Method: Post");
                tracingService.Trace("Type: application/json");
                tracingService.Trace("Request Body:");
                tracingService.Trace(requestBody);

                // GetResponse throws a WebException for an HTTP error status. The catch below
                // turns that into a message shown to the user. Failures while opening or writing
                // the request stream happen before this try and are not wrapped.
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseFromServer = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Fail service: " + ex.Message);
            }
        }

        /// <summary>
        /// Terminates in two POSTs run in order: first terminateServices with the service names,
        /// then terminate for the whole subscription. If the first fails, the second is never sent.
        /// Only the second response is traced.
        /// </summary>
        private void EltaDexIntegrationTerminate(Subscription subs, EntityCollection services, ITracingService tracingService, Configurations configs)
        {
            tracingService.Trace("on EltaDexIntegrationTerminate");
            string serviceUrl = configs.Url + "api/rest/billing/subscription/terminateServices";
            string serviceUrl2 = configs.Url + "api/rest/billing/subscription/terminate";
            var user = configs.User;
            var pass = configs.Password;

            var subscriptionCode = JsonString(subs.SubscriptionCode);
            var terminationReason = "TERM_REASON_1";
            // TerminationDate was copied from the end agreement date, so a missing end date is
            // sent as 0001-01-01.
            var terminationDate = subs.TerminationDate.ToString("yyyy-MM-dd");
            // Builds a JSON array of the escaped service names. Services A and B"x give
            // ["A","B\"x"], and an empty collection gives [].
            string json_services = string.Format("[{0}]", string.Join(",", services.Entities.Select(ma => "\"" + JsonString(ma.GetAttributeValue<string>("ocl_name")) + "\"").ToArray()));

            string requestBody = @"{
              ""services"" :" + json_services + @",
              ""subscriptionCode"" : """ + subscriptionCode + @""",
              ""terminationReason"" :""" + terminationReason + @""",
              ""terminationDate"" :""" + terminationDate + @""" 
            }";

            // Same body without the services list, for the whole-subscription call.
            string requestBody1 = @"{
              ""subscriptionCode"" : """ + subscriptionCode + @""",
              ""terminationReason"" :""" + terminationReason + @""",
              ""terminationDate"" :""" + terminationDate + @"""
            }";


            // The credentials are encoded once and used by both requests.
            string encoded = user + ":" + pass;
            encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(encoded));

            try
            {
                var uri = new Uri(serviceUrl);
                WebRequest request = WebRequest.Create(uri);
                // Method of the request.
                request.Method = "POST";
                request.ContentType = "application/json";
                // Each request gets its own ContentLength, matching its own body.
                request.ContentLength = Encoding.UTF8.GetByteCount(requestBody);
                request.Headers["Authorization"] = "Basic " + encoded;

                //WRITE
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
                writer.Write(requestBody);
                writer.Close();

                tracingService.Trace("Accessing Eltadex Webservice");
                tracingService.Trace("Service URL: " + serviceUrl);
                tracingService.Trace("Method: Post");
                tracingService.Trace("Type: application/json");
                tracingService.Trace("Request Body:");
                tracingService.Trace(requestBody);

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseFromServer = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Fail service: " + ex.Message);
            }

            try
            {
                var uri = new Uri(serviceUrl2);
                WebRequest request = WebRequest.Create(uri);
                // Method of the request.
                request.Method = "POST";
                request.ContentType = "application/json";
                // The length is taken from requestBody1, the body this request writes.
                request.ContentLength = Encoding.UTF8.GetByteCount(requestBody1);
                request.Headers["Authorization"] = "Basic " + encoded;

                //WRITE
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
                writer.Write(requestBody1);
                writer.Close();

                tracingService.Trace("Accessing Eltadex Webservice");
                tracingService.Trace("Service URL: " + serviceUrl2);
                tracingService.Trace("Method: Post");
                tracingService.Trace("Type: application/json");
                tracingService.Trace("Request Body:");
                tracingService.Trace(requestBody1);

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseFromServer = reader.ReadToEnd();
                        tracingService.Trace(responseFromServer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Fail service: " + ex.Message);
            }
        }

        protected void deactivateSubscription(IOrganizationService service, EntityReference originalSub)
        {
            // The original record is retrieved outside the try, so a missing record throws the
            // platform error unwrapped.
            Entity subscription = service.Retrieve(originalSub.LogicalName, originalSub.Id, new ColumnSet("statecode", "statuscode"));
            // Sets state 1 with status 2. The entity must accept this state and status pair, or
            // the Update below fails.
            subscription.Attributes["statecode"] = new OptionSetValue(1);
            subscription.Attributes["statuscode"] = new OptionSetValue(2);

            try
            {
                service.Update(subscription);
            }
            catch (Exception)
            {
                throw new InvalidPluginExecutionException("An error has occurred while deactivating the Subscription.");
            }
        }

        //Execute EltaDex Webservice
        public static string EltaDexIntegration(Subscription subs, EntityCollection services, ITracingService tracingService, Configurations configs)
        {
            // Posts a productOrder for a new offer. The order has one orderItem carrying the
            // customer, the offer and one productRelationship entry per service that has filter
            // criteria. The response text is returned to the caller.
            tracingService.Trace("on EltaDexIntegration");
            string serviceUrl = configs.Url + "api/rest/orderManagement/productOrder";
            var user = configs.User;
            var pass = configs.Password;

            tracingService.Trace("Services: " + services.Entities.Count);
            // serviceCodes collects the entries as comma-separated JSON objects. index is the
            // position in the full collection, counting skipped services too.
            string serviceCodes = "";
            var index = 1;
            foreach (Entity service in services.Entities)
            {
                tracingService.Trace("get filterCriteria");
                string filterCriteria = service.GetAttributeValue<string>("ocl_filtercriteria");

                // Services with empty filter criteria are left out of the order entirely. index
                // still advances, so the comma logic stays in step with the collection.
                if (string.IsNullOrEmpty(filterCriteria))
                {
                    tracingService.Trace("Skipping service: null or empty value on filter criteria");
                    index++;
                    continue;
                }

                // Only one kind of entity is decoded per value. A value holding both &lt; and &gt;
                // keeps its &gt;. JsonString also HTML-decodes later, but only for the branch that
                // passes the value through it.
                if (filterCriteria.IndexOf("&lt;") >= 0)
                {
                    tracingService.Trace("<");
                    filterCriteria = filterCriteria.Replace("&lt;", "<");
                }
                else if (filterCriteria.IndexOf("&gt;") >= 0)
                {
                    tracingService.Trace("<");
                    filterCriteria = filterCriteria.Replace("&gt;", ">");
                }

                tracingService.Trace(filterCriteria);

                // Services carrying a real termination date are sent as terminations, with their
                // stored quantity and the fixed reason code. All other services get quantity 1
                // plus a characteristic named by ocl_matrice.
                if (service.Contains("ocl_terminationdate") && service.GetAttributeValue<DateTime>("ocl_terminationdate") != DateTime.MinValue)
                {
                    serviceCodes += @"{
                                                  ""type"":""bundled"",
                                                  ""product"":{
                                                     ""productCharacteristic"":[
                                                        {
                  							                ""name"":""serviceCode"",
                 							                ""value"":""" + JsonString(service.Attributes["ocl_name"]) + @"""
                                                        },
                                                        {
                                                           ""name"":""quantity"",
                                                           ""value"":""" + JsonString(service.Attributes["ocl_quantity"]) + @"""
                                                        },
                                                        {
                                                            ""name"":""terminationDate"",
                                                            ""value"":""" + service.GetAttributeValue<DateTime>("ocl_terminationdate").ToString("yyyy-MM-dd") + @"""
                                                        },
                                                        {
                                                           ""name"":""terminationReason"",
                                                           ""value"":""TERM_REASON_1""
                                                        }
                                                     ]
                                                  }
                                               }";
                }
                else
                {
                    // Criteria containing a colon are wrapped in braces before escaping, so a:b
                    // becomes {a:b}. The whole value is then sent as one JSON string.
                    serviceCodes += @"{
                                                  ""type"":""bundled"",
                                                  ""product"":{
                                                     ""productCharacteristic"":[
                                                        {
                  							                ""name"":""serviceCode"",
                 							                ""value"":""" + JsonString(service.Attributes["ocl_name"]) + @"""
                                                        },
                                                        {
                                                           ""name"":""quantity"",
                                                           ""value"":""1""
                                                        },
                                                        {
                                                           ""name"":""" + JsonString(service.Attributes["ocl_matrice"]) + @""",
                                                           ""value"":""" + JsonString(filterCriteria.Contains(":") ? "{" + filterCriteria + "}" : filterCriteria) + @"""
                                                        }
                                                     ]
                                                  }
                                               }";
                }

                
                // No comma is added after the last position. When the last services were skipped,
                // the preceding entry has already added a comma, which the TrimEnd below removes.
                if (index != services.Entities.Count)
                {
                    serviceCodes += ",";
                }

                index++;
            }
            // Every entry ends with a closing brace, so TrimEnd can strip only stray separators.
            serviceCodes = serviceCodes.TrimEnd(',');

            DateTime now = DateTime.Now;
            // 'T' and the quoted "GMT" are literal text, and zz gives the signed hour offset. A
            // result such as 10:15:00 GMT +02 becomes 10:15:00+02 once " GMT " is removed. The
            // time comes from the server clock, not the user's zone.
            var result = now.ToString("yyyy-MM-ddTHH:mm:ss \"GMT\" zz");
            string timeString = result.Replace(" GMT ", "");

            string requestBody = @"{
                                   ""description"":""" + JsonString(subs.Description) + @""",
                                   ""orderDate"":""" + timeString + @""",
                                   ""orderItem"":[
                                      {
                                         ""id"":""01"",
                                         ""action"":""add"",
                                         ""billingAccount"":[
                                            {
                                               ""id"":""" + subs.Customer + @"""
                                            }
                                         ],
                                         ""productOffering"":{
                                            ""id"":""" + JsonString(subs.OfferCode) + @"""
                                         },
                                         ""product"":{
                                            ""productCharacteristic"":[
                                               {
                                                  ""name"":""subscriptionDate"",
                                                  ""value"":""" + subs.SubscriptionDate.ToString("yyyy-MM-dd") + @"""
                                               },
                                               {
                                                  ""name"":""subscriptionCode"",
                                                  ""value"":""" + JsonString(subs.SubscriptionCode) + @"""
                                               }
                                            ],
                                            ""productRelationship"":[" + serviceCodes + @"]
                                         }
                                      }
                                   ]
                                }";

            tracingService.Trace("Accessing Eltadex Webservice");
            tracingService.Trace("Service URL: " + serviceUrl);
            tracingService.Trace("Method: Post");
            tracingService.Trace("Type: application/json");
            tracingService.Trace("Request Body:");
            tracingService.Trace(requestBody);

            var uri = new Uri(serviceUrl);
            WebRequest request = WebRequest.Create(uri);
            // Method of the request.
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = Encoding.UTF8.GetByteCount(requestBody);

            string encoded = user + ":" + pass;
            encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(encoded));

            request.Headers["Authorization"] = "Basic " + encoded;

            //WRITE
            StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
            writer.Write(requestBody);
            writer.Close();

            // Return the response.
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseFromServer = reader.ReadToEnd();
                        // The raw response is returned. Execute ignores it, so only a failure
                        // affects the plugin.
                        return responseFromServer;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Fail service: " + ex.Message);
            }
        }

        //Execute EltaDex Webservice
        public static string SendQuoteByEmail(string data, ITracingService tracingService, Configurations configs)
        {
            // The URL inserts the configured Provider between inbound/ and the action name.
            string serviceUrl = configs.Url + "inbound/" + configs.Provider + "/sendQuoteByEmail";
            var user = configs.User;
            var pass = configs.Password;

            tracingService.Trace("Accessing Eltadex Webservice");
            tracingService.Trace("Service URL: " + serviceUrl);
            tracingService.Trace("Method: Post");
            tracingService.Trace("Type: application/json");
            tracingService.Trace("Request Body:");
            // data must already be a complete JSON document. It is sent unchanged, with no
            // escaping applied here.
            tracingService.Trace(data);

            var uri = new Uri(serviceUrl);
            WebRequest request = WebRequest.Create(uri);
            // Method of the request.
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = Encoding.UTF8.GetByteCount(data);

            string encoded = user + ":" + pass;
            encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(encoded));

            request.Headers["Authorization"] = "Basic " + encoded;

            //WRITE
            StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
            writer.Write(data);
            writer.Close();

            // Return the response.
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseFromServer = reader.ReadToEnd();
                        return responseFromServer;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Fail service: " + ex.Message);
            }
        }


        private static string JsonString(object value)
        {
            string text = WebUtility.HtmlDecode(Convert.ToString(value)) ?? "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates the ocl_subscription record. Missing dates become today, and the termination
        /// date is the start date plus Duration months. AddMonths clamps to month end, so day 31
        /// plus one month lands on the last day of a shorter month. With Duration 0, termination
        /// equals the start.
        /// </summary>
        protected Guid CreateSubscriptionRecord(IOrganizationService service, Subscription subs)
        {
            Guid idSubscription = new Guid();

            Entity subscription = new Entity();
            subscription.LogicalName = "ocl_subscription";
            // The customer id is always stored as an account reference, whatever entity type
            // customerid pointed to.
            subscription.Attributes["ocl_accountid"] = new EntityReference("account", subs.Customer);
            subscription.Attributes["ocl_name"] = subs.SubscriptionCode;
            subscription.Attributes["ocl_description"] = subs.Description;
            // DateTime.Today already has Kind Local, so ToLocalTime returns it unchanged.
            subscription.Attributes["ocl_subscriptiondate"] = subs.SubscriptionDate != DateTime.MinValue ? subs.SubscriptionDate : DateTime.Today.ToLocalTime();
            subscription.Attributes["ocl_terminationdate"] = (subs.SubscriptionDate != DateTime.MinValue ? subs.SubscriptionDate : DateTime.Today.ToLocalTime()).AddMonths(subs.Duration);
            subscription.Attributes["ocl_terminationreason"] = "";
            subscription.Attributes["ocl_endagreementdate"] = subs.EndAgreementDate != DateTime.MinValue ? subs.EndAgreementDate : DateTime.Today.ToLocalTime();
            subscription.Attributes["ocl_status"] = new OptionSetValue(1);
            subscription.Attributes["ocl_creationprocessfinished"] = true;
            subscription.Attributes["ocl_offerid"] = subs.OfferCode;
            subscription.Attributes["ocl_offre"] = subs.OfferName;
            subscription.Attributes["ocl_mrr"] = subs.MRR;

            try
            {
                // Any create failure is replaced by a fixed message, and the platform's own error
                // text is dropped.
                idSubscription = service.Create(subscription);
            }
            catch (Exception)
            {
                throw new InvalidPluginExecutionException("An error has occurred on creating Subscription.");
            }

            return idSubscription;
        }

        /// <summary>
        /// Maps one ocl_eltadex record onto Configurations, with ocl_name used as the user. If no
        /// record exists, the object is returned with null fields rather than an error.
        /// </summary>
        protected Configurations GetEltaDexConfigurations(IOrganizationService service)
        {
            Configurations configurations = new Configurations();

            // Takes the first ocl_eltadex record with no ordering. If there are several, which
            // one wins is not defined.
            var fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                              <entity name='ocl_eltadex'>
                                <attribute name='ocl_eltadexid' />
                                <attribute name='ocl_url' />
                                <attribute name='ocl_password' />
                                <attribute name='ocl_name' />
                                <attribute name='ocl_provider' />
                              </entity>
                            </fetch>";

            try
            {
                var conf = service.RetrieveMultiple(new FetchExpression(fetch)).Entities.FirstOrDefault();

                if (conf != null)
                {
                    configurations.Url = conf.GetAttributeValue<string>("ocl_url");
                    configurations.User = conf.GetAttributeValue<string>("ocl_name");
                    configurations.Password = conf.GetAttributeValue<string>("ocl_password");
                    configurations.Provider = conf.GetAttributeValue<string>("ocl_provider");
                }
            }
            catch (Exception ex)
            {
                // Concatenating the exception adds its full ToString text, including the stack
                // trace, to the message.
                throw new InvalidPluginExecutionException("An error as occured EltaDex configurations." + ex);
            }

            return configurations;
        }

        protected void UpdateServices(IOrganizationService service, ITracingService trace, Guid quoteId, Guid subId)
        {
            //Obter a lista de serviços com o mesmo id de "QuoteId"
            string fetchListOfServices = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'> 
                                          <entity name='ocl_listofservices'>
                                            <attribute name='ocl_listofservicesid' />
                                            <attribute name='ocl_name' />
                                            <filter type='and'>
                                              <condition attribute='ocl_quote' operator='eq' value='{0}' />
                                            </filter>
                                          </entity>
                                        </fetch>", quoteId);


            EntityCollection listOfServices = service.RetrieveMultiple(new FetchExpression(fetchListOfServices));

            // Rows are updated one at a time. A failure stops the loop, and rows already updated
            // keep the new link.
            foreach (Entity item in listOfServices.Entities)
            {

                item.Attributes["ocl_subscription"] = new EntityReference("ocl_subscription", subId);
                try
                {
                    service.Update(item);
                }
                catch (Exception)
                {
                    throw new InvalidPluginExecutionException("Fail in Update of Services");
                }
            }
        }

        /// <summary>
        /// Returns the service rows linked to a subscription, with the columns the integration
        /// methods read: name, quantity, matrix and filter criteria.
        /// </summary>
        protected EntityCollection getServices(IOrganizationService service, Guid subId)
        {
            var query = new QueryExpression
            {
                EntityName = "ocl_listofservices",
                NoLock = true,
                ColumnSet = new ColumnSet("ocl_listofservicesid", "ocl_name", "ocl_overriddenprice", "ocl_matrice", "ocl_filtercriteria", "ocl_quantity"),
                Criteria = { FilterOperator = LogicalOperator.And, Conditions = { new ConditionExpression("ocl_subscription", ConditionOperator.Equal, subId) } }
            };

            return service.RetrieveMultiple(query);
        }
    }
}
