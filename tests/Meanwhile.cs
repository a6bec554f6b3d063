/*
 * Wraps a workflow step or plug-in so that a second call can run on the same step instance while
 * the first is still in progress. The wrapper sits between host and step as service provider,
 * service factory and organization service: the step gets the wrapper back when it asks for a
 * service. The first Execute(OrganizationRequest) runs the other action to the end before
 * forwarding. Create, Retrieve and the other CRUD calls forward straight to the service from the
 * host's factory and never start the action.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace Tests
{
    /// <summary>
    /// Runs a workflow step or plug-in with its host's services, but at its first Execute call on
    /// the organization service first runs another call to its end on another thread, as a second
    /// request does that the platform hands to the same cached instance meanwhile.
    /// </summary>
    public class Meanwhile : CodeActivity, IPlugin, IServiceProvider, IOrganizationServiceFactory, IOrganizationService
    {
        private readonly object step;
        private readonly IDictionary<string, object> inputs;
        /// <summary>
        /// Cleared on first use, so the action runs at most once per wrapper.
        /// </summary>
        private Action other;
        /// <summary>
        /// Set only on the plug-in path; GetService forwards every type but the factory to it.
        /// </summary>
        private IServiceProvider provider;
        private IOrganizationServiceFactory factory;
        /// <summary>
        /// The real service from the latest CreateOrganizationService call, which every forwarded
        /// call goes to.
        /// </summary>
        private IOrganizationService inner;

        public Meanwhile(object step, Action other, IDictionary<string, object> inputs = null)
        {
            this.step = step;
            this.other = other;
            this.inputs = inputs;
        }

        protected override void Execute(CodeActivityContext context)
        {
            factory = context.GetExtension<IOrganizationServiceFactory>();
            // The workflow context and tracing service are passed on from the host, but the
            // factory extension is this wrapper, so the wrapped step's service requests go through
            // it.
            WorkflowInvoker.Invoke((CodeActivity)step, inputs, context.GetExtension<IWorkflowContext>(), this, context.GetExtension<ITracingService>());
        }

        public void Execute(IServiceProvider host)
        {
            provider = host;
            factory = (IOrganizationServiceFactory)host.GetService(typeof(IOrganizationServiceFactory));
            ((IPlugin)step).Execute(this);
        }

        public object GetService(Type serviceType)
        {
            // Answering the factory with this wrapper routes the plug-in's service through the
            // Execute below.
            return serviceType == typeof(IOrganizationServiceFactory) ? this : provider.GetService(serviceType);
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // Each call replaces inner, so the wrapper follows the service created last.
            inner = factory.CreateOrganizationService(userId);
            return this;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // Taking the action and clearing the field before running it keeps a nested or later
            // request from starting it again.
            Action run = other;
            other = null;
            if (run != null)
            {
                Exception error = null;
                // Join holds this request until the other call has finished. Its exception is
                // caught on that thread and rethrown here, so it fails the outer call.
                var thread = new Thread(() => { try { run(); } catch (Exception e) { error = e; } });
                thread.Start();
                thread.Join();
                if (error != null) throw error;
            }
            return inner.Execute(request);
        }

        /// <summary>
        /// These forward straight to the real service and never start the other action.
        /// </summary>
        public Guid Create(Entity entity) { return inner.Create(entity); }
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { return inner.Retrieve(entityName, id, columnSet); }
        public void Update(Entity entity) { inner.Update(entity); }
        public void Delete(string entityName, Guid id) { inner.Delete(entityName, id); }
        public EntityCollection RetrieveMultiple(QueryBase query) { return inner.RetrieveMultiple(query); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { inner.Associate(entityName, entityId, relationship, relatedEntities); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { inner.Disassociate(entityName, entityId, relationship, relatedEntities); }
    }
}
