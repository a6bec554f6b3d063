using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Plugins.Quotes
{
    /// <summary>
    /// Names a quote as prefix, account name and next count, e.g. "QU_" + "Contoso" + "_" + (4 + 1)
    /// gives "QU_Contoso_5".
    /// </summary>
    public class PreCreate : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// This method attains the IPluginExecutionContext object from the service provider and then instantiates the Entity object with the execution context Input Parameters. 
        /// Then from the Input Parameters Target entity an attribute is set with a value. 
        /// </remarks>
        string quotePrefix = "QU_";
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls run as the triggering user, so the quote count only covers quotes that user
            // can read.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);


            ITracingService tracer = (ITracingService)
                serviceProvider.GetService(typeof(ITracingService));

            // Only the Create message is handled; any other message leaves the target untouched.
            if (context != null && context.MessageName == "Create")
            {
                // Obtain the target entity from the input parameters.
                Entity targetEntity = (Entity)context.InputParameters["Target"];
                EntityReference opportunityER = targetEntity.GetAttributeValue<EntityReference>("opportunityid");

                // Without a linked opportunity the name supplied by the caller is kept.
                if (opportunityER != null)
                {
                    string quoteName = GetQuoteName(service, opportunityER);

                    // An empty result means the opportunity has no parent account, so the caller's
                    // name is kept.
                    if (!string.IsNullOrEmpty(quoteName))
                    {
                        // Set the name of the quote to the generated name
                        targetEntity.Attributes["name"] = quoteName;
                    }
                }
            }
        }

        /// <summary>
        /// Method that generates the quote name using the account name and a counter
        /// </summary>
        /// <param name="service">IOrganizationService</param>
        /// <param name="opportunityER">Reference to the opportunity</param>
        /// <returns>Quote name</returns>
        private string GetQuoteName(IOrganizationService service, EntityReference opportunityER)
        {
            try
            {
                string accountName = string.Empty;

                Entity opportunityEntity = service.Retrieve("opportunity",
                    opportunityER.Id,
                    new ColumnSet("parentaccountid"));

                // The account name comes from the reference's Name, not from a separate account
                // retrieve.
                if (opportunityEntity.GetAttributeValue<EntityReference>("parentaccountid") != null)
                {
                    accountName = opportunityEntity.GetAttributeValue<EntityReference>("parentaccountid").Name;

                    int counter = GetNumberOfRelatedQuotes(service, opportunityEntity.GetAttributeValue<EntityReference>("parentaccountid").Id);

                    // The new quote is not saved yet during PreCreate, so it is not in the count;
                    // adding one gives its own position.
                    counter += 1;

                    // Two quotes created at once for the same account can read the same count and
                    // get the same name.
                    return quotePrefix + accountName + "_" + counter;
                }
                return accountName;

            }
            catch (Exception ex)
            {
                // Wrapping in InvalidPluginExecutionException cancels the create and shows this
                // message to the user.
                throw new InvalidPluginExecutionException("Error on Retrieve account name : " + ex.Message);
            }
        }

        /// <summary>
        /// Get number of related quotes
        /// </summary>
        /// <param name="service">IOrganizationService</param>
        /// <param name="accountId">Account id</param>
        /// <returns>Number of related quotes</returns>
        private int GetNumberOfRelatedQuotes(IOrganizationService service, Guid accountId)
        {
            try
            {
                // Counts every quote whose customer is this account, whatever its opportunity;
                // NoLock reads without waiting on locks.
                QueryExpression qryExpQuotes = new QueryExpression()
                {
                    EntityName = "quote",
                    NoLock = true,
                    ColumnSet = new ColumnSet("customerid"),
                    Criteria =
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                        new ConditionExpression("customerid", ConditionOperator.Equal, accountId)
                    }
                }
                };


                EntityCollection ecQuotes = service.RetrieveMultiple(qryExpQuotes);

                // Only the first page of results is counted, so a very large number of quotes can
                // make the count too low.
                return ecQuotes.Entities.Count;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error on Retrieve number of quotes : " + ex.Message);
            }
        }
    }
}
