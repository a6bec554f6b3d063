/*
 * Base class for Dynamics CRM plug-ins that sends each pipeline call to a handler chosen by stage,
 * message and entity. A derived class adds tuples to RegisteredEvents. Execute then wraps the
 * service provider in a LocalPluginContext, finds the first matching registration and invokes its
 * action with that context. LocalPluginContext resolves the execution context, the tracing service
 * and an organization service for the calling user, and its Trace method tags messages with
 * correlation data.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Globalization;
using System.Collections.ObjectModel;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.Linq;
using Cyvator;

namespace OpencelPlugins.Eltadex_Account
{
    public class Plugin : IPlugin
    {
        protected class LocalPluginContext
        {
            internal IServiceProvider ServiceProvider
            {
                get; private set;
            }

            internal IOrganizationService OrganizationService
            {
                get; private set;
            }

            internal IPluginExecutionContext PluginExecutionContext
            {
                get; private set;
            }

            internal ITracingService TracingService
            {
                get; private set;
            }

            /// <summary>
            /// Hidden so that a context can only be built from a service provider.
            /// </summary>
            private LocalPluginContext()
            { }

            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                if(serviceProvider == null)
                {
                    throw new ArgumentNullException("serviceProvider");
                }

                PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The organization service runs under the context's UserId, so handler calls carry
                // that user's security privileges.
                OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            internal void Trace(string message)
            {
                // Blank messages and a missing tracing service are ignored silently instead of
                // throwing.
                if(string.IsNullOrWhiteSpace(message) || TracingService == null)
                {
                    return;
                }
                if(PluginExecutionContext == null)
                {
                    TracingService.Trace(message);
                }
                else
                {
                    // Each entry gets the correlation id and the initiating user appended, so
                    // traces from one pipeline run can be matched up.
                    TracingService.Trace("{0}, Correlation Id: {1}, Initiating User: {2}",
                        message, PluginExecutionContext.CorrelationId, PluginExecutionContext.InitiatingUserId);
                }
            }
        }

        //Consductor e Propriedades
        #region Consductor

        private Collection<Tuple<int, string, string, Action<LocalPluginContext>>> registeredEvents;

        /// <summary>
        /// The tuple items are, in order: stage number, message name, primary entity logical name
        /// (blank matches any entity), and the handler. The list is created lazily on first access.
        /// Because the platform caches plug-in instances, entries added in a constructor serve
        /// every later execution on that instance.
        /// </summary>
        protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
        {
            get
            {
                if(registeredEvents == null)
                {
                    registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>();
                }
                return registeredEvents;
            }
        }

        /// <summary>
        /// Gets or sets the name of the child class.
        /// </summary>
        /// <value>The name of the child class.</value>
        protected string ChildClassName
        {
            get;
            private set;
        }
        
        internal Plugin(Type childClassName)
        {
            // Type.ToString gives the namespace-qualified name, which appears in the entry, firing
            // and exit trace messages.
            ChildClassName = childClassName.ToString();
        }

        #endregion

        ////Métodos do Plugin Base
        #region Métodos do Plugin Base

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            if(serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            //Construct the Local plug-in context
            LocalPluginContext localcontext = new LocalPluginContext(serviceProvider);

            localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Entered {0}.Execute()", ChildClassName));

            try
            {
                // Only the first registration matching stage, message and entity runs. A call that
                // matches none does nothing beyond the entry and exit traces. Example: the tuple
                // (40, "Create", "account", handler) fires for a post-operation Create of an
                // account, but not for an Update or for a contact.
                Action<LocalPluginContext> entityAction = (from a
                                                            in this.RegisteredEvents
                                                           where
                                                            a.Item1 == localcontext.PluginExecutionContext.Stage &&
                                                            a.Item2 == localcontext.PluginExecutionContext.MessageName &&
                                                            (string.IsNullOrWhiteSpace(a.Item3) || a.Item3 == localcontext.PluginExecutionContext.PrimaryEntityName)
                                                           select a.Item4).FirstOrDefault();

                if(entityAction != null)
                {
                    localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "{0} is firing for Entity: {1}, Message: {2}",
                        ChildClassName, localcontext.PluginExecutionContext.PrimaryEntityName, localcontext.PluginExecutionContext.MessageName));

                    entityAction.Invoke(localcontext);
                }


            }
            catch(FaultException<OrganizationServiceFault> e)
            {
                // Only organization service faults are traced here, and they are rethrown
                // unchanged. Other exceptions propagate without this trace, although the finally
                // block still logs the exit.
                localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exception: {0}", e.ToString()));

                // Handle the exception.
                throw;
            }
            finally
            {
                localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exiting {0}.Execute()", ChildClassName));
            }
        }

        #endregion
    }
}
