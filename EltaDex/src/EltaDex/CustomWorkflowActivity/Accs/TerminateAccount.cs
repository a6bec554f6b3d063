/*
 * Custom workflow step that terminates an account with the external EltaDex service and then
 * closes the account's subscriptions in the platform. Execute loads the connection settings
 * through Configurations, posts a JSON body with the account id, upper-cased reason and date using
 * Basic authentication, and parses the reply into WSResponse. Only a result of exactly "OK" sets
 * Proceed to 1 and starts the subscription updates. getSubscriptions supplies the records, the
 * updates are sent in ExecuteMultiple batches, and ThrowOnFault turns a faulted batch into an
 * error. JsonEscape keeps the reason from breaking the hand-built JSON.
 */
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;
using EltaDex.CustomWorkflowActivity.Accs.Helper;

namespace EltaDex.CustomWorkflowActivity.Accs
{
    public class TerminateAccount : CodeActivity
    {
        [Input("Account")]
        [ReferenceTarget("account")]
        public InArgument<EntityReference> Account { get; set; }

        [Input("TermReason")]
        public InArgument<string> TermReason { get; set; }

        [Input("TermDate")]
        public InArgument<DateTime> TermDate { get; set; }

        /// <summary>
        /// Set to 1 only after an OK reply; on any other result the step ends without error and
        /// Proceed is never assigned.
        /// </summary>
        [Output("Proceed")]
        public OutArgument<int> Proceed { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            //Create the tracing service
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();
            tracingService.Trace("Got Tracing Service");
            //Create the context
            Cyvator.CrmConnector crmConn;
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            try
            {
                crmConn = new Cyvator.CrmConnector(context, executionContext);
                
            }
            catch (Exception ec)
            {
                // Only the inner message is kept here, unlike the configuration helper, which
                // appends the whole exception.
                throw new InvalidPluginExecutionException("TerminateAccount.Execute(), CRM connection error. Message: " + ec.Message);
            }

            Helper.Configurations ocConf = Helper.Configurations.GetEltaDexConfigurations(crmConn);
            String opCellUser = ocConf.User;
            String opCellPassword = ocConf.Password;
            String opCellProvider = ocConf.Provider;
            // Null configuration values concatenate as empty text, so an unconfigured provider
            // yields a path such as "/inbound//terminateAccount".
            String wsUri = ocConf.Url + "/inbound/" + opCellProvider + "/terminateAccount";

            //Getting inputs
            Guid accountId = this.Account.Get(executionContext).Id;
            DateTime accTerminationDate = this.TermDate.Get(executionContext);
            // A missing reason stops the step before any request is sent.
            String terminationReason = this.TermReason.Get(executionContext);
            if (terminationReason == null) throw new InvalidPluginExecutionException("TerminateAccount.Execute(), TermReason is missing.");
            

            //building the request
            string postRequest= "{"+@"
""accountCode"":""" + accountId.ToString() + @""",
""terminationReason"":""" + JsonEscape(terminationReason.ToUpper()) + @""",
""terminationDate"":""" + accTerminationDate.ToString("yyyy-MM-ddTHH:mm:ss") + @"""
}";
            // The body is built by hand: the Guid prints in its hyphenated form, and the date has
            // no time zone or offset. Only the reason is escaped and upper-cased; the
            // subscriptions later receive the reason as entered.
            tracingService.Trace(postRequest);

            //webRequest configuration
            Uri uri = new Uri(wsUri);
            WebRequest request = WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/json";
            // Length counts the UTF-8 bytes written below, so accented reasons arrive intact.
            request.ContentLength = Encoding.UTF8.GetByteCount(postRequest);
            //Authentification
            String authStr = opCellUser + ":" + opCellPassword;
            // The credentials are encoded as ISO-8859-1 before Base64, so characters outside that
            // set are not carried as entered.
            authStr = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(authStr));
            request.Headers["Authorization"] = "Basic " + authStr;

            //The request command
            StreamWriter stOut = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
            stOut.Write(postRequest);
            // Closing the writer flushes the body into the request stream; this must happen before
            // GetResponse sends the request.
            stOut.Close();

            // Do the request to get the response
            try
            {
                //Getting the response
                String responseString;
                // Network and HTTP errors surface here as WebException, which the catch below does
                // not match, so they leave Execute unwrapped.
                using (WebResponse webResponse = request.GetResponse())
                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    responseString = sr.ReadToEnd();
                    tracingService.Trace(responseString);
                }

                tracingService.Trace("Parse Response String");
                byte[] jsonByte = Encoding.UTF8.GetBytes(responseString);
                MemoryStream ms = new MemoryStream(jsonByte);
                // WSResponse has no data contract attributes, so the serializer maps the JSON
                // member "result" to the public property of that name; a reply without it leaves
                // result null.
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(WSResponse));

                WSResponse ocResponse = (WSResponse)json.ReadObject(ms);
                // The comparison is case-sensitive, so "ok" or a missing result counts as not OK.
                if (ocResponse.result == "OK")
                {
                    Proceed.Set(executionContext, 1);

                    EntityCollection subscriptions = getSubscriptions(crmConn.Service, accountId);


                    // Create an ExecuteMultipleRequest object.
                    ExecuteMultipleRequest requestWithResults = new ExecuteMultipleRequest()
                    {
                        // Assign settings that define execution behavior: stop on error, return responses. 
                        Settings = new ExecuteMultipleSettings()
                        {
                            ContinueOnError = false,
                            ReturnResponses = true
                        },
                        // Create an empty organization request collection.
                        Requests = new OrganizationRequestCollection()
                    };
                    
                    foreach(Entity subs in subscriptions.Entities)
                    {
                        // Requests are sent in batches of 500 before the next one is added; for
                        // 1,200 subscriptions that is 500, 500, then 200. A batch stops at its
                        // first failed update, and that failure fails the step.
                        if (requestWithResults.Requests.Count >= 500)
                        { 
                            ThrowOnFault((ExecuteMultipleResponse)crmConn.Service.Execute(requestWithResults));
                            requestWithResults.Requests = new OrganizationRequestCollection();
                        }
                        UpdateRequest updRequest = new UpdateRequest();
                        updRequest.Target = subs;
                        // Each retrieved entity is reused as the update target, so every attribute
                        // fetched by getSubscriptions, not just the four set here, is sent back
                        // with the update.
                        subs.Attributes["ocl_terminationreason"] = terminationReason;
                        subs.Attributes["ocl_terminationdate"] = accTerminationDate;
                        subs.Attributes["statuscode"] = new OptionSetValue(2);
                        subs.Attributes["statecode"] = new OptionSetValue(1);
                        requestWithResults.Requests.Add(updRequest);
                    }

                    // Sends the final partial batch; with 1,200 subscriptions this is the last
                    // 200, and with none no request is made.
                    if(requestWithResults.Requests.Any())
                        ThrowOnFault((ExecuteMultipleResponse)crmConn.Service.Execute(requestWithResults));
                }
            }
            catch(InvalidPluginExecutionException ex)
            {
                // Only InvalidPluginExecutionException, such as the one from ThrowOnFault, is
                // caught and re-thrown with this prefix; other exception types pass through
                // unchanged.
                throw new InvalidPluginExecutionException("Fail service: " + ex.Message);
            }
        }

        private static void ThrowOnFault(ExecuteMultipleResponse response)
        {
            // With ContinueOnError false the batch stops at the first failing request, and its
            // response is the one carrying a Fault, whose message is reported.
            if (response.IsFaulted)
                throw new InvalidPluginExecutionException("TerminateAccount.Execute(), subscription update failed: " + response.Responses.First(r => r.Fault != null).Fault.Message);
        }

        private static string JsonEscape(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private EntityCollection getSubscriptions(IOrganizationService service, Guid accountId)
        {

            // The account Guid is formatted into the filter value, and the results come back
            // ordered by ocl_name.
            String fetchSubscriptions = String.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
  <entity name='ocl_subscription'>
    <attribute name='ocl_subscriptionid' />
    <attribute name='ocl_name' />
    <attribute name='ocl_terminationdate' />
    <attribute name='ocl_terminationreason' />
    <attribute name='ocl_subscriptiondate' />
    <attribute name='ocl_status' />
    <attribute name='statecode' />
    <attribute name='statuscode' />
    <attribute name='ocl_accountid' />
    <order attribute='ocl_name' descending='false' />
    <filter type='and'>
      <condition attribute='ocl_accountid' operator='eq' value='{0}' />
    </filter>
  </entity>
</fetch>", accountId);
            return service.RetrieveMultiple(new FetchExpression(fetchSubscriptions));
        }
    }
}
