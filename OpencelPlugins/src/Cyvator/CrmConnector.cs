/*
 * Wraps the services a Dynamics CRM plug-in needs. The constructor pulls the organization service
 * factory and the tracing service from the supplied service provider, opens an organization
 * service as the executing user, and exposes them through internal read-only properties. Dispose
 * releases nothing.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace Cyvator
{
    public class CrmConnector : IDisposable
    {
        IOrganizationServiceFactory factory = null;
        IOrganizationService service = null;
        ITracingService tracing = null;
        System.Activities.CodeActivityContext codeActivityContext = null;

        internal IOrganizationServiceFactory Factory{
            get {
                return factory;
            }
        }

        internal IOrganizationService Service
        {
            get
            {
                return service;
            }
        }

        internal ITracingService Tracing
        {
            get { 
                return tracing;
            }
        }

        internal System.Activities.CodeActivityContext CodeActivityContext{
            get {
                return codeActivityContext;
            }
        }

        


        /// <summary>
        /// The factory has to be resolved first, because the organization service is created from
        /// it under context.UserId.
        /// </summary>
        public CrmConnector(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
                factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));                
                service = factory.CreateOrganizationService(context.UserId);                
                tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));            
        }

        public void Dispose()
        {
            
        }
    }
}
