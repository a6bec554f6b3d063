/*
 * Loads the integration settings that the account plug-in sends to the external REST service: the
 * endpoint URL, the credentials and the default values used when an account lacks its own.
 * GetEltaDexConfigurations runs one FetchXML query and copies the first record it returns into a
 * new Configurations object. Callers then read the properties, either directly or as fallbacks.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;


namespace OpencelPlugins.Eltadex_Account
{
    public class Configurations
    {
        public string User
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public string Url
        {
            get;
            set;
        }

        public string AccType
        {
            get;
            set;
        }

        public string ParentAccType
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string Language
        {
            get; set;
        }

        public string CreditCategory
        {
            get; set;
        }

        public string Currency
        {
            get; set;
        }

        public string DefaultPaymentMethod
        {
            get; set;
        }

        public string DefaultBillingCycle
        {
            get; set;
        }

        public string DefaultParentAccount
        {
            get; set;
        }

        /// <summary>
        /// A Configurations object is returned even when no record is found. In that case every
        /// property stays null, so callers must cope with null defaults.
        /// </summary>
        public static Configurations GetEltaDexConfigurations(IOrganizationService service)
        {
            Configurations conf = new Configurations();

            //Gets the Eltadex configurations 
            string fetchConfig = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                              <entity name='ocl_eltadex'>
                                <attribute name='ocl_eltadexid' />
                                <attribute name='ocl_url' />
                                <attribute name='ocl_password' />
                                <attribute name='ocl_name' />
                                <attribute name='ocl_defaultaccounttype' />
                                <attribute name='ocl_title' />
                                <attribute name='ocl_accountparentcode' />
                                <attribute name='ocl_language' />
                                <attribute name='ocl_creditcategory' />
                                <attribute name='ocl_currency' />
                                <attribute name='ocl_defaultpaymentmethod' />
                                <attribute name='ocl_defaultbillingcycle' />
                                <attribute name='ocl_defaultparentaccountid' />
                              </entity>
                            </fetch>";
            //Get Default EltaDex Configurations
            try
            {
                // Only the first returned record is used. The query has no sort order, so if
                // several configuration records exist, which one is chosen is not defined.
                Entity ocConf = (service.RetrieveMultiple(new FetchExpression(fetchConfig)).Entities.FirstOrDefault());

                //Sets configurations
                if (ocConf != null)
                {
                    // Text columns are read with GetAttributeValue, which yields null when the
                    // column is empty or absent.
                    conf.Url = ocConf.GetAttributeValue<string>("ocl_url");
                    conf.User = ocConf.GetAttributeValue<string>("ocl_name");
                    conf.Password = ocConf.GetAttributeValue<string>("ocl_password");
                    // Option-set columns are read from FormattedValues, so these properties hold
                    // the display label rather than the stored integer. The Contains check avoids
                    // a missing-key error when the column has no value.
                    if (ocConf.Contains("ocl_title")) conf.Title = ocConf.FormattedValues["ocl_title"];
                    if (ocConf.Contains("ocl_defaultaccounttype")) conf.AccType = ocConf.FormattedValues["ocl_defaultaccounttype"];
                    conf.ParentAccType = ocConf.GetAttributeValue<string>("ocl_accountparentcode");
                    if (ocConf.Contains("ocl_language")) conf.Language = ocConf.FormattedValues["ocl_language"];
                    if (ocConf.Contains("ocl_creditcategory")) conf.CreditCategory = ocConf.FormattedValues["ocl_creditcategory"];
                    if (ocConf.Contains("ocl_currency")) conf.Currency = ocConf.FormattedValues["ocl_currency"];
                    if (ocConf.Contains("ocl_defaultpaymentmethod")) conf.DefaultPaymentMethod = ocConf.FormattedValues["ocl_defaultpaymentmethod"];
                    if (ocConf.Contains("ocl_defaultbillingcycle")) conf.DefaultBillingCycle = ocConf.FormattedValues["ocl_defaultbillingcycle"];
                    conf.DefaultParentAccount = ocConf.GetAttributeValue<string>("ocl_defaultparentaccountid");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the query itself, is rethrown as
                // InvalidPluginExecutionException with the inner exception's full text appended.
                // The platform reports it as the plug-in error.
                throw new InvalidPluginExecutionException("An error as occured getting EltaDex configurations." + ex);
            }

            return conf;
        }

    }
}
