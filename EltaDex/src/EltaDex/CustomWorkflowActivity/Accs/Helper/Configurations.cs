/*
 * Reads the EltaDex connection settings (URL, user name, password and provider) from an
 * ocl_eltadex record and returns them as one Configurations object. GetEltaDexConfigurations runs
 * a fetch through the connector's organization service and copies the first record's four text
 * attributes into the properties. Any failure of the query is wrapped in an
 * InvalidPluginExecutionException.
 */
using Cyvator;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace EltaDex.CustomWorkflowActivity.Accs.Helper
{
    public class Configurations
    {
        /// <summary>
        /// These backing fields stay null until GetEltaDexConfigurations copies values in; the user
        /// name is taken from ocl_name.
        /// </summary>
        private string ocUser, ocPwd, ocUrl, ocProvider;

        public string User { get { return ocUser; } set { ocUser = value; } }
        public string Password { get { return ocPwd; } set { ocPwd = value; } }
        public string Url { get { return ocUrl; } set { ocUrl = value; } }
        public string Provider { get { return ocProvider; } set { ocProvider = value; } }


        /// <summary>
        /// Returns an object with all properties null when no ocl_eltadex record exists; callers
        /// get no error in that case.
        /// </summary>
        public static Configurations GetEltaDexConfigurations(CrmConnector crmConn)
        {
            Configurations configRet = new Configurations();
            String fetchConfig =   @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                              <entity name='ocl_eltadex'>
                                <attribute name='ocl_eltadexid' />
                                <attribute name='ocl_url' />
                                <attribute name='ocl_password' />
                                <attribute name='ocl_name' />
                                <attribute name='ocl_provider' />
                              </entity>
                            </fetch>";
            try
            {
                
                // The fetch has no order element, so when several ocl_eltadex records exist, the
                // one used is whichever the server returns first.
                Entity ocConfEntity = crmConn.Service.RetrieveMultiple(new FetchExpression(fetchConfig)).Entities.FirstOrDefault();
                if (ocConfEntity != null)
                {

                    configRet.Url = ocConfEntity.GetAttributeValue<String>("ocl_url");
                    configRet.User = ocConfEntity.GetAttributeValue<String>("ocl_name");
                    configRet.Password = ocConfEntity.GetAttributeValue<String>("ocl_password");
                    configRet.Provider = ocConfEntity.GetAttributeValue<String>("ocl_provider");

                }

            }
            catch (Exception ec)
            {
                // Concatenating the exception appends its full ToString text, type and stack trace
                // included, to the message.
                throw new InvalidPluginExecutionException("An error as occured getting EltaDex configurations."+ec);
            }

            return configRet;
        }
    }
}
