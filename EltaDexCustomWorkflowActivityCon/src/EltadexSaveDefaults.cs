/*
 * Copies four default choices from the record the workflow runs on into the default form values of
 * four picklist attributes on account, then publishes all customizations. Execute opens the
 * connector that the static helpers share and reads the source record. It then fetches each
 * account attribute's metadata through getAttribute, and createUpdatePicklistRequest sets the
 * default and wraps it in an update. The four updates and a publish-all request are sent as one
 * ordered batch, and a fault in its responses fails the step.
 */
using System;
using System.Activities;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Crm.Sdk.Messages;

namespace EltaDex.CustomWorkflowActivity.Configs
{
    /// <summary>
    /// Workflow step with no input or output arguments; its primary record must carry the four
    /// choice columns read in Execute.
    /// </summary>
    public class EltadexSaveDefaults : CodeActivity
    {
        [ThreadStatic] private static ITracingService tracingService;
        /// <summary>
        /// Set at the start of each Execute and read by getAttribute, so getAttribute works only
        /// after that assignment on the same thread.
        /// </summary>
        [ThreadStatic] private static Cyvator.CrmConnector crmConn;

        protected override void Execute(CodeActivityContext executionContext)
        {
            // The tracing service and connector are static per thread, so a run that starts
            // meanwhile on another thread keeps its own.
            tracingService = executionContext.GetExtension<ITracingService>();
            tracingService.Trace("Got Tracing Service");

            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

            try
            {
                // A connector failure is rethrown with only its message, so the original exception
                // type and stack do not reach the workflow error.
                crmConn = new Cyvator.CrmConnector(context, executionContext);
            }
            catch (Exception e)
            {

                throw new InvalidPluginExecutionException("EltadexSaveDefaults.Execute(), CRM connection error. Message: " + e.Message);
            }


            // The entity type and id come from the workflow context, not from arguments.
            Entity entity = crmConn.Service.Retrieve(context.PrimaryEntityName,
                                                     context.PrimaryEntityId,
                                                     new ColumnSet("ocl_language", "ocl_defaultpaymentmethod", "ocl_creditcategory", "ocl_defaultbillingcycle"));

            // GetAttributeValue returns null for an empty choice, so each of these four fields
            // must be set on the settings record.
            foreach (string field in new[] { "ocl_language", "ocl_defaultpaymentmethod", "ocl_creditcategory", "ocl_defaultbillingcycle" })
                if (entity.GetAttributeValue<OptionSetValue>(field) == null) throw new InvalidPluginExecutionException("EltadexSaveDefaults.Execute(), the settings record has no value in " + field + ".");
            // The option value is copied as a bare integer, so a language value of 3 becomes
            // default 3 on account; it names the same choice only where both picklists use the
            // same option values.
            int language = entity.GetAttributeValue<OptionSetValue>("ocl_language").Value;
            int paymentMethod = entity.GetAttributeValue<OptionSetValue>("ocl_defaultpaymentmethod").Value;
            int creditCategory = entity.GetAttributeValue<OptionSetValue>("ocl_creditcategory").Value;
            int billingCycle = entity.GetAttributeValue<OptionSetValue>("ocl_defaultbillingcycle").Value;

            string entityName = "account";
            // Two targets differ from their source columns: ocl_defaultpaymentmethod feeds
            // ocl_paymentmethod and ocl_defaultbillingcycle feeds ocl_billingcycle. The cast
            // throws if an attribute is not a picklist.
            PicklistAttributeMetadata languagePicklist = (PicklistAttributeMetadata)getAttribute(entityName, "ocl_language");
            PicklistAttributeMetadata paymentMethodPicklist = (PicklistAttributeMetadata)getAttribute(entityName, "ocl_paymentmethod");
            PicklistAttributeMetadata creditCategoryPicklist = (PicklistAttributeMetadata)getAttribute(entityName, "ocl_creditcategory");
            PicklistAttributeMetadata billingCyclePicklist = (PicklistAttributeMetadata)getAttribute(entityName, "ocl_billingcycle");

            // With ContinueOnError, a failed update does not stop the rest or the publish; the
            // first failure in the response then fails the step.
            ExecuteMultipleRequest requestWithResults = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            requestWithResults.Requests.Add(createUpdatePicklistRequest(languagePicklist, language));
            requestWithResults.Requests.Add(createUpdatePicklistRequest(paymentMethodPicklist, paymentMethod));
            requestWithResults.Requests.Add(createUpdatePicklistRequest(creditCategoryPicklist, creditCategory));
            requestWithResults.Requests.Add(createUpdatePicklistRequest(billingCyclePicklist, billingCycle));
            // Batches run in order, so placing the publish last makes it publish the four
            // attribute changes queued before it.
            requestWithResults.Requests.Add(new PublishAllXmlRequest());
                    
            ExecuteMultipleResponse responses = (ExecuteMultipleResponse)crmConn.Service.Execute(requestWithResults);
            if (responses.IsFaulted) throw new InvalidPluginExecutionException("EltadexSaveDefaults.Execute(), default update failed: " + responses.Responses.First(r => r.Fault != null).Fault.Message);
        }

        /// <summary>
        /// RetrieveAsIfPublished returns the latest saved metadata, so the update starts from
        /// unpublished changes too.
        /// </summary>
        private static AttributeMetadata getAttribute(string entityName, string attributeName)
        {
            //First get the basic metadata about a given attribute.
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attributeName,
                RetrieveAsIfPublished = true
            };

            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)crmConn.Service.Execute(retrieveAttributeRequest);

            return retrieveAttributeResponse.AttributeMetadata;
        }
                
        private static UpdateAttributeRequest createUpdatePicklistRequest(PicklistAttributeMetadata picklist, int defaultFormValue)
        {
            // Changes the object passed in; the whole retrieved attribute, labels included, is
            // sent back, and MergeLabels false makes those labels replace the stored ones.
            picklist.DefaultFormValue = defaultFormValue;

            UpdateAttributeRequest req = new UpdateAttributeRequest()
            {
                Attribute = picklist,
                EntityName = picklist.EntityLogicalName,
                MergeLabels = false
            };

            return req;
        }
    }
}
