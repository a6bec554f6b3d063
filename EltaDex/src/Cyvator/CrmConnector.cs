/*
 * Builds the organization service, factory and tracing service that a custom workflow step needs
 * from its workflow and activity contexts, and exposes them to code in the same assembly through
 * read-only properties.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Activities;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Workflow;

namespace Cyvator
{
    public class CrmConnector : IDisposable
    {
        private IOrganizationServiceFactory factory;
        private IOrganizationService service;
        private ITracingService tracing;
        private CodeActivityContext codeActivityContext;

        internal IOrganizationServiceFactory Factory { get { return factory; } }
        internal IOrganizationService Service { get { return service; } }
        internal ITracingService Tracing { get { return tracing; } }
        internal CodeActivityContext CodeActivityContext { get { return codeActivityContext; } }
        public CrmConnector(IWorkflowContext wfcontext, CodeActivityContext context)
        {
            factory = context.GetExtension<IOrganizationServiceFactory>();
            // The service runs as the user who started the workflow, so its calls carry that
            // user's privileges.
            service = factory.CreateOrganizationService(wfcontext.InitiatingUserId);
            tracing = context.GetExtension<ITracingService>();
            codeActivityContext = context;
        }
        /// <summary>
        /// Nothing is released here; the connector only holds references handed out by the activity
        /// context.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
