// Plain stand-in of the CRM server's event pipeline and workflow host: it registers plug-in
// steps, runs Create, Update, Delete and SetState through stages 10, 20, the core operation and
// 40 with images, and runs a custom workflow step. It is not the CRM server.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace CrmHost
{
    /// <summary>
    /// Runs registered plug-in steps around each Create, Update, Delete or SetState call. Run
    /// snapshots the Organization, fires the stage 10 and 20 steps with a pre-image, and runs the
    /// core operation through the user's Service. It then fires the stage 40 steps with a
    /// post-image, and restores the snapshot if anything throws. Fire builds a fresh context for
    /// each step and gives the plug-in a provider over that context and this host, which serves as
    /// both the service factory and the tracing service.
    /// </summary>
    public class Host : IOrganizationServiceFactory, ITracingService
    {
        private class Step
        {
            public IPlugin Plugin;
            public string Message, Entity, PreImage, PostImage;
            public int Stage;
        }

        private readonly List<Step> steps = new List<Step>();
        public Organization Org { get; } = new Organization();
        public Guid UserId { get; set; } = Guid.NewGuid();
        public List<string> Traces { get; } = new List<string>();

        /// <summary>The calling user's service; its calls run the core operation only.</summary>
        public IOrganizationService Service { get { return CreateOrganizationService(UserId); } }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new Service(Org, userId ?? UserId);
        }

        public void Trace(string format, params object[] args)
        {
            Traces.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public void Register(IPlugin plugin, string message, string entity, int stage, string preImageAlias = null, string postImageAlias = null)
        {
            steps.Add(new Step { Plugin = plugin, Message = message, Entity = entity, Stage = stage, PreImage = preImageAlias, PostImage = postImageAlias });
        }

        public Guid Create(Entity target)
        {
            Guid id = Guid.Empty;
            Run("Create", target.LogicalName, () => target.Id, new ParameterCollection { { "Target", target } },
                () => id = target.Id = Service.Create(target));
            return id;
        }

        public void Update(Entity target)
        {
            Run("Update", target.LogicalName, () => target.Id, new ParameterCollection { { "Target", target } }, () => Service.Update(target));
        }

        public void Delete(string entity, Guid id)
        {
            Run("Delete", entity, () => id, new ParameterCollection { { "Target", new EntityReference(entity, id) } }, () => Service.Delete(entity, id));
        }

        public void SetState(EntityReference moniker, int state, int status)
        {
            var inputs = new ParameterCollection { { "EntityMoniker", moniker }, { "State", new OptionSetValue(state) }, { "Status", new OptionSetValue(status) } };
            Run("SetStateDynamicEntity", moniker.LogicalName, () => moniker.Id, inputs, () =>
            {
                var record = new Entity(moniker.LogicalName, moniker.Id);
                record["statecode"] = new OptionSetValue(state);
                record["statuscode"] = new OptionSetValue(status);
                Service.Update(record);
            });
        }

        /// <summary>Runs the steps of stages 10 and 20, the core operation, then stage 40; a step that throws undoes it all.</summary>
        private void Run(string message, string entity, Func<Guid> id, ParameterCollection inputs, Action core)
        {
            object snapshot = Org.Snapshot();
            try
            {
                Entity before = id() == Guid.Empty ? null : Org.Find(entity, id()) == null ? null : Service.Retrieve(entity, id(), new ColumnSet(true));
                var outputs = new ParameterCollection();
                // Steps of one stage run in the order they were registered, with no execution rank
                // as the server has.
                foreach (Step step in Steps(message, entity, 10).Concat(Steps(message, entity, 20)))
                    Fire(step, message, entity, id(), inputs, outputs, before, null);
                core();
                if (message == "Create") outputs["id"] = id();
                Entity after = message == "Delete" ? null : Service.Retrieve(entity, id(), new ColumnSet(true));
                foreach (Step step in Steps(message, entity, 40))
                    Fire(step, message, entity, id(), inputs, outputs, before, after);
            }
            catch
            {
                Org.Restore(snapshot);
                throw;
            }
        }

        private IEnumerable<Step> Steps(string message, string entity, int stage)
        {
            return steps.Where(s => s.Message == message && s.Entity == entity && s.Stage == stage).ToList();
        }

        private void Fire(Step step, string message, string entity, Guid id, ParameterCollection inputs, ParameterCollection outputs, Entity before, Entity after)
        {
            // Each step gets its own context, so SharedVariables never carries values from one
            // step to the next, unlike the server, which shares them across a pipeline's steps.
            // Depth also stays 1 and ParentContext null.
            var context = new Context
            {
                MessageName = message, PrimaryEntityName = entity, PrimaryEntityId = id, Stage = step.Stage,
                UserId = UserId, InitiatingUserId = UserId, InputParameters = inputs, OutputParameters = outputs
            };
            if (step.PreImage != null && before != null) context.PreEntityImages[step.PreImage] = Organization.Copy(before);
            if (step.PostImage != null && after != null) context.PostEntityImages[step.PostImage] = Organization.Copy(after);
            step.Plugin.Execute(new Provider(context, this));
        }

        /// <summary>Runs a custom workflow step on a primary record and returns the outputs it set.</summary>
        public IDictionary<string, object> RunWorkflow(CodeActivity activity, EntityReference primary, IDictionary<string, object> inputs)
        {
            var context = new Context
            {
                MessageName = "ExecuteWorkflow", PrimaryEntityName = primary.LogicalName, PrimaryEntityId = primary.Id,
                UserId = UserId, InitiatingUserId = UserId, InputParameters = new ParameterCollection(), OutputParameters = new ParameterCollection()
            };
            return WorkflowInvoker.Invoke(activity, inputs, context, this, this);
        }

        private class Provider : IServiceProvider
        {
            private readonly object[] services;

            public Provider(params object[] services)
            {
                this.services = services;
            }

            public object GetService(Type serviceType)
            {
                return services.FirstOrDefault(serviceType.IsInstanceOfType);
            }
        }

        private class Context : IPluginExecutionContext, IWorkflowContext
        {
            public int Mode { get; set; }
            public int IsolationMode { get; set; } = 2;
            public int Depth { get; set; } = 1;
            public string MessageName { get; set; }
            public string PrimaryEntityName { get; set; }
            public Guid? RequestId { get; set; }
            public string SecondaryEntityName { get; set; } = "none";
            public ParameterCollection InputParameters { get; set; }
            public ParameterCollection OutputParameters { get; set; }
            public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
            public Guid UserId { get; set; }
            public Guid InitiatingUserId { get; set; }
            public Guid BusinessUnitId { get; set; }
            public Guid OrganizationId { get; set; }
            public string OrganizationName { get; set; }
            public Guid PrimaryEntityId { get; set; }
            public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
            public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
            public EntityReference OwningExtension { get; set; }
            public Guid CorrelationId { get; set; } = Guid.NewGuid();
            public bool IsExecutingOffline { get; set; }
            public bool IsOfflinePlayback { get; set; }
            public bool IsInTransaction { get; set; } = true;
            public Guid OperationId { get; set; }
            public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
            public int Stage { get; set; }
            public string StageName { get; set; }
            public int WorkflowCategory { get; set; }
            public int WorkflowMode { get; set; }
            IPluginExecutionContext IPluginExecutionContext.ParentContext { get { return null; } }
            IWorkflowContext IWorkflowContext.ParentContext { get { return null; } }
        }
    }
}
