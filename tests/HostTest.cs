using System;
using CrmHost;
using Example;
using Microsoft.Xrm.Sdk;

namespace Tests
{
    /// <summary>Each test gets the example's host (schema, steps, seed) and its own billing stand-in.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly Billing Billing = new Billing();
        protected readonly Host Host;

        protected HostTest()
        {
            Host = Program.Start(Billing.Url);
        }

        protected IOrganizationService Service { get { return Host.Service; } }

        public void Dispose()
        {
            Billing.Dispose();
        }
    }
}
