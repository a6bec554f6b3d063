/*
 * Registers the plug-ins on the host by message, entity, stage number and optional image names.
 * One CustomFieldsPreValidation instance serves Create, Delete and SetStateDynamicEntity of
 * ocl_customfield at stage 10. The quote steps sit at 20, and account and invoice creation at 40
 * with a post-image.
 */
using CrmHost;

namespace Example
{
    /// <summary>Registers every plug-in step as its code expects.</summary>
    public static class Steps
    {
        public static void Register(Host host)
        {
            host.Register(new OpencelPlugins.Eltadex_Account.PostAccountCreate(), "Create", "account", 40, null, "PostImage");
            host.Register(new OpencelPlugins.Eltadex_Account.PostInvoiceCreate(), "Create", "invoice", 40, null, "PostImage");
            var customFields = new Plugins.CustomFields.CustomFieldsPreValidation();
            host.Register(customFields, "Create", "ocl_customfield", 10);
            host.Register(customFields, "Delete", "ocl_customfield", 10);
            host.Register(customFields, "SetStateDynamicEntity", "ocl_customfield", 10, "PreImage");
            host.Register(new Plugins.Quotes.PreCreate(), "Create", "quote", 20);
            host.Register(new Plugins.Quotes.QuoteUpdate(), "Update", "quote", 20, "PreImage");
        }
    }
}
