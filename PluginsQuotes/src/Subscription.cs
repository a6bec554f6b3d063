/*
 * Carries one subscription's data as settable properties, mixing plain values with SDK types such
 * as OptionSetValue, Money and EntityReference.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace Plugins.Quotes
{
    public class Subscription
    {
        public String SubscriptionCode { get; set; }
        public String Description { get; set; }
        public Guid Customer { get; set; }
        public String AccountName { get; set; }
        public string OfferCode { get; set; }
        public String OfferName { get; set; }
        /// <summary>
        /// The date properties are non-nullable, so an unset date reads as DateTime.MinValue rather
        /// than null.
        /// </summary>
        public DateTime SubscriptionDate { get; set; }
        public DateTime TerminationDate { get; set; }
        public string TerminationReason { get; set; }
        public DateTime EndAgreementDate { get; set; }
        public OptionSetValue Status { get; set; }
        public Int32 Duration { get; set; }
        public EntityReference Opportunity { get; set; }
        public Money MRR { get; set; }
        public Guid SubscriptionId { get; set; }
    }
}
