/*
 * Post-operation Create handler for accounts that pushes each new account to an external REST
 * service. After the base Plugin dispatches to ExecutePostAccountCreate, it reads the registered
 * post-image and loads the Configurations record. It fills each field from the image or falls back
 * on a configured default, derives an account-type code and a parent code, and hand-builds a JSON
 * body whose free-text values pass through JsonEscape. The body is POSTed with Basic
 * authentication. A FAIL status in the reply, like any other error, is raised as
 * InvalidPluginExecutionException.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;
using Cyvator;


namespace OpencelPlugins.Eltadex_Account
{
    public class PostAccountCreate : Plugin
    {
        public PostAccountCreate() :base(typeof(PostAccountCreate))
        {
            // Stage 40 is the post-operation stage, so the account already exists and its id is
            // present in the post-image.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Create", "account", new Action<LocalPluginContext>(this.ExecutePostAccountCreate)));
        }

        protected void ExecutePostAccountCreate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }
            try
            {  
                IPluginExecutionContext context = localContext.PluginExecutionContext;
                IOrganizationService service = localContext.OrganizationService;
                ITracingService tracing = localContext.TracingService;


                tracing.Trace("Validate if target exists and is Entity");
                // Any other message or target shape skips all work and returns without error.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    tracing.Trace("Get Context Entity");
                    Entity contextEntity = (Entity)context.InputParameters["Target"];

                    if(contextEntity.LogicalName == "account" && context.MessageName.ToUpper() == "CREATE")
                    {
                        
                        //Get PostImage
                        tracing.Trace("Get PostImage");
                        // Requires a post-image registered under the alias PostImage. Without it
                        // the lookup throws, and the catch below reports the error.
                        Entity postImage = context.PostEntityImages["PostImage"];

                        tracing.Trace("Get crmConn and conf");
                        Configurations conf = Configurations.GetEltaDexConfigurations(service);

                        //Get Values
                        tracing.Trace("Get values from postImage / conf");                        
                        // Option-set fields take the image's display label when set and otherwise
                        // the configured default. Both sources are labels, so the payload always
                        // carries label text, never integers.
                        string asBillingCycle = postImage.Contains("ocl_billingcycle") ? postImage.FormattedValues["ocl_billingcycle"] : conf.DefaultBillingCycle;
                        string acntType = "";
                        string asType = "";                        
                        string asCurrency = conf.Currency;                        
                        if (postImage.Contains("ocl_accounttype")) asType = postImage.FormattedValues["ocl_accounttype"]; else asType = conf.AccType;
                        // The account-type code is the first character of each space-separated
                        // word, after hyphens become underscores. Example: "Small - Corporate"
                        // becomes "Small _ Corporate", splits into Small, _ and Corporate, and
                        // yields "S_C". "Standard" yields "S".
                        var sbAsType = asType.Replace('-', '_');
                        sbAsType.Split(' ').ToList().ForEach(i => acntType += i[0]);
                        string asCreditCategory = "";
                        if (postImage.Contains("ocl_creditcategory")) asCreditCategory = postImage.FormattedValues["ocl_creditcategory"]; else asCreditCategory = conf.CreditCategory;
                        string asPaymentMethod = "";
                        if (postImage.Contains("ocl_paymentmethod")) asPaymentMethod = postImage.FormattedValues["ocl_paymentmethod"]; else asPaymentMethod = conf.DefaultPaymentMethod;
                        string asLanguage = "";
                        if (postImage.Contains("ocl_language")) asLanguage = postImage.FormattedValues["ocl_language"]; else asLanguage = conf.Language;
                        string asCountry = "";
                        if (postImage.Contains("ocl_country")) asCountry = postImage.FormattedValues["ocl_country"]; else asCountry = "US";
                        EntityReference erParentCode = postImage.GetAttributeValue<EntityReference>("parentaccountid");
                        string parentCode="";

                        //Get Parent Code
                        string[] accsTypeWithoutParent = { "S", "S_C", "C", "S_CA", "C_CA", "CA" };
                        // Codes in this list, and accounts with no parent account, get the
                        // configured default parent. Otherwise the parent account's GUID is sent
                        // as text.
                        if (accsTypeWithoutParent.Contains(acntType) || erParentCode == null)
                            parentCode = conf.DefaultParentAccount;
                        else
                            parentCode = erParentCode.Id.ToString();
                        tracing.Trace("Parent Acc = " + parentCode);

                        //Create request
                        tracing.Trace("Set Data for request");
                        // The body is built by concatenation. Values from user-entered text go
                        // through JsonEscape, while option labels, the type code and GUIDs are
                        // inserted unchanged.
                        string JSONData = @"{
                                            ""crmAccountType"" : """ + acntType + @""",
                                            ""crmParentCode"" : """ + parentCode + @""",
	                                        ""code"" : """ + postImage.GetAttributeValue<Guid>("accountid") + @""",
	                                        ""description"" : """ + JsonEscape(postImage.GetAttributeValue<string>("name")) + @""",
	                                        ""name"" : 
                                                   {		                                            
		                                            ""lastName"" : """ + JsonEscape(postImage.GetAttributeValue<string>("name")) + @"""
	                                            },
	                                        ""address"" : 
                                                    {
                                                    ""address1"" : """ + JsonEscape(postImage.GetAttributeValue<string>("address1_line1")) + @""",
                                                    ""zipCode"" : """ + JsonEscape(postImage.GetAttributeValue<string>("address1_postalcode")) + @""",
                                                    ""city"" : """ + JsonEscape(postImage.GetAttributeValue<string>("address1_city")) + @""",
                                                    ""state"" : """ + JsonEscape(postImage.GetAttributeValue<string>("address1_stateorprovince")) + @""",
		                                            ""country"" : """ + asCountry + @"""
	                                                },
	                                        ""contactInformation"" : 
                                                    {
		                                            ""email"" : """ + JsonEscape(postImage.GetAttributeValue<string>("emailaddress1")) + @""",
		                                            ""phone"" : """ + JsonEscape(postImage.GetAttributeValue<string>("telephone1")) + @""",
		                                            ""fax"" : """ + JsonEscape(postImage.GetAttributeValue<string>("fax")) + @"""
	                                                },
	                                        ""language"" : """ + asLanguage + @""",
	                                        ""paymentMethod"" : """ + asPaymentMethod.ToUpper().Replace(" ","") + @""",
	                                        ""customerCategory"" : """ + (postImage.Contains("ocl_customercategory") ? postImage.FormattedValues["ocl_customercategory"] : "") + @""",
	                                        ""customerBrand"" : ""Default"",
	                                        ""currency"" : """ + asCurrency + @""",
	                                        ""creditCategory"" : """ + asCreditCategory + @""",
	                                        ""billingCycle"" : """ + asBillingCycle + @""",
	                                        ""country"" : """ + asCountry + @""",
	                                        ""electronicBilling"" : ""true""
                                        }";

                        tracing.Trace(JSONData);

                        /////Send request
                        tracing.Trace("Request");
                        // The configured URL is joined by plain concatenation, so it must end with
                        // a slash for the API path to form its own segment.
                        Uri uri = new Uri(conf.Url + @"api/rest/account/accountHierarchy/createOrUpdateCRMAccountHierarchy/");
                        string username = conf.User;
                        string password = conf.Password;
                        
                        HttpWebRequest httpWebRequest = WebRequest.Create(uri) as HttpWebRequest;
                        httpWebRequest.Method = "POST";
                        httpWebRequest.ContentType = "application/json";

                        string authInfo = username + ":" + password;
                        // Basic authentication: user:password is encoded as ISO-8859-1 bytes, then
                        // as Base64.
                        authInfo = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(authInfo));
                        httpWebRequest.Headers["Authorization"] = "Basic " + authInfo;

                        // ContentLength must equal the bytes actually written. UTF8Encoding(false)
                        // writes no byte-order mark, so the UTF-8 byte count of the body matches
                        // exactly.
                        httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(JSONData);
                        StreamWriter requestWriter = new StreamWriter(httpWebRequest.GetRequestStream(), new UTF8Encoding(false));
                        requestWriter.Write(JSONData);
                        // Closing the writer flushes and closes the request stream, and this must
                        // happen before GetResponse sends the request.
                        requestWriter.Close();

                        // Get the response
                        using (WebResponse response = httpWebRequest.GetResponse())
                        {
                            using (var reader = new StreamReader(response.GetResponseStream()))
                            {
                                //Read response
                                var result = reader.ReadToEnd();

                                //Parse response
                                tracing.Trace("Parse Response String");
                                // The reply is parsed by stripping braces and quotes, splitting on
                                // commas into pairs, and splitting each pair on colons, keeping
                                // the first two parts. Example:
                                // {"status":"FAIL","errorCode":"E1","message":"Bad"} becomes
                                // status=FAIL, errorCode=E1, message=Bad.
                                var restResult = result.Replace("{", "").Replace("}", "").Replace("\"","");                                
                                Dictionary<string, string> keyValues = restResult.Split(',')
                                          .Select(value => value.Split(':'))
                                          .ToDictionary(pair => pair[0], pair => pair[1]);

                                // Only an explicit FAIL status is treated as an error. Any other
                                // status value lets the plug-in finish normally.
                                if (keyValues["status"] == "FAIL")
                                {
                                    tracing.Trace("Status = Fail");
                                    throw new Exception(string.Format("An error occured while trying to create the account on Eltadex. Error Code: {0}; Message: {1}", keyValues["errorCode"], keyValues["message"]));
                                }
                                
                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Every failure above is wrapped with its full text so the platform reports it as
                // the plug-in error. This includes the FAIL status, HTTP errors and parsing
                // errors.
                throw new InvalidPluginExecutionException("An error as occured creating the request to the Eltadex webservice." + ex);
            }

        }

        private static string JsonEscape(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
