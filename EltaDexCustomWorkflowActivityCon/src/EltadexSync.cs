/*
 * Brings eight global option sets in CRM into line with code lists fetched from five REST
 * endpoints. Execute first calls every endpoint through getWSResponse, which takes URL and
 * credentials from stored configuration, sends a GET with CallRestMethod and deserializes the JSON
 * into the classes declared here. It then loads the option sets with retrieveOptionSetByName. For
 * each list present, UpdateOptionSet deletes options whose label is no longer sent, inserts new
 * codes and records the set's name. Those names are returned as import-export XML through
 * PublishOptionSetsXML. Run state lives in thread-static fields the static helpers share.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Workflow;
using System.Text;
using System.Runtime.Serialization.Json;
using EltaDex.CustomWorkflowActivity.Accs.Helper;

namespace EltaDex.CustomWorkflowActivity.Configs
{
    #region Eltadex classes structure

    /// <summary>
    /// Status block carried by every response class; EltadexSync does not read it. Throughout these
    /// classes the property names, case included, are the JSON member names the serializer matches,
    /// so renaming one stops that member being read.
    /// </summary>
    public class Actionstatus
    {
        public string status { get; set; }
        public object errorCode { get; set; }
    }

    #region Titles

    public class TitlesWSResponse
    {
        public Actionstatus actionStatus { get; set; }
        public Titles titles { get; set; }
    }

    public class Titles
    {
        /// <summary>
        /// Only each title's code is used, as an option label in ocl_title.
        /// </summary>
        public Title[] title { get; set; }
    }

    public class Title
    {
        public string code { get; set; }
        public string description { get; set; }
        public bool isCompany { get; set; }
    }

    #endregion

    #region TradingConfig

    /// <summary>
    /// Supplies three lists: language codes for ocl_language, currency codes for ocl_currencycode
    /// and country codes (countryCode, not name) for ocl_country.
    /// </summary>
    public class TradingConfigWSResponse
    {
        public Actionstatus actionStatus { get; set; }
        public Countries countries { get; set; }
        public Currencies currencies { get; set; }
        public Languages languages { get; set; }
    }

    public class Countries
    {
        public Country[] country { get; set; }
    }

    public class Country
    {
        public string countryCode { get; set; }
        public string name { get; set; }
        public string currencyCode { get; set; }
        public string languageCode { get; set; }
    }

    public class Currencies
    {
        public Currency[] currency { get; set; }
    }

    public class Currency
    {
        public string code { get; set; }
        public string description { get; set; }
    }

    public class Languages
    {
        public Language[] language { get; set; }
    }

    public class Language
    {
        public string code { get; set; }
        public string description { get; set; }
    }

    #endregion
    
    #region CustomerAccConfig

    /// <summary>
    /// paymentMethods is a plain string array, so its items are used directly as labels for
    /// ocl_paymentmethod; credit categories come through a wrapper like the other lists.
    /// </summary>
    public class CustomerAccConfigWSResponse
    {
        public Actionstatus actionStatus { get; set; }
        public string[] paymentMethods { get; set; }
        public Creditcategories creditCategories { get; set; }
    }

    public class Creditcategories
    {
        public CreditCategory[] creditCategory { get; set; }
    }

    public class CreditCategory
    {
        public string code { get; set; }
        public string description { get; set; }
    }

    #endregion

    #region InvoicingConfigurations

    /// <summary>
    /// Of the six sections only billingCycles is read, its codes becoming ocl_billingcycle labels.
    /// </summary>
    public class InvoicingConfigWSResponse
    {
        public Actionstatus actionStatus { get; set; }
        public Calendars calendars { get; set; }
        public Taxes taxes { get; set; }
        public Invoicecategories invoiceCategories { get; set; }
        public Invoicesubcategories invoiceSubCategories { get; set; }
        public Billingcycles billingCycles { get; set; }
        public Terminationreasons terminationReasons { get; set; }
    }

    public class Calendars
    {
        public Calendar[] calendar { get; set; }
    }

    public class Calendar
    {
        public string code { get; set; }
        public string description { get; set; }
        public string calendarType { get; set; }
        public Day[] days { get; set; }
        public object hours { get; set; }
        /// <summary>
        /// Nullable so that a JSON null here deserializes without error.
        /// </summary>
        public int? periodLength { get; set; }
        public string periodUnit { get; set; }
        public int? nbPeriods { get; set; }
        public object joinCalendar1Code { get; set; }
        public object joinCalendar2Code { get; set; }
        public object intervalType { get; set; }
        public object intervals { get; set; }
    }

    public class Day
    {
        public int day { get; set; }
        public string month { get; set; }
    }

    public class Taxes
    {
        public Tax[] tax { get; set; }
    }

    public class Tax
    {
        public string code { get; set; }
        public string description { get; set; }
        public int percent { get; set; }
        public string accountingCode { get; set; }
        public object languageDescriptions { get; set; }
    }

    public class Invoicecategories
    {
        public Invoicecategory[] invoiceCategory { get; set; }
    }

    public class Invoicecategory
    {
        public string code { get; set; }
        public string description { get; set; }
        public object languageDescriptions { get; set; }
    }

    public class Invoicesubcategories
    {
        public Invoicesubcategory[] invoiceSubCategory { get; set; }
    }

    public class Invoicesubcategory
    {
        public string code { get; set; }
        public string description { get; set; }
        public string invoiceCategory { get; set; }
        public object languageDescriptions { get; set; }
    }

    public class Billingcycles
    {
        public Billingcycle[] billingCycle { get; set; }
    }

    public class Billingcycle
    {
        public string code { get; set; }
        public string description { get; set; }
        public string billingTemplateName { get; set; }
        public int? invoiceDateDelay { get; set; }
        public int? dueDateDelay { get; set; }
        public int? invoiceDateProductionDelay { get; set; }
        public int? transactionDateDelay { get; set; }
        public string calendar { get; set; }
    }

    public class Terminationreasons
    {
        public Terminationreason[] terminationReason { get; set; }
    }

    public class Terminationreason
    {
        public string code { get; set; }
        public string description { get; set; }
        public bool applyAgreement { get; set; }
        public bool applyReimbursment { get; set; }
        public bool applyTerminationCharges { get; set; }
    }

    #endregion

    #region BusinessAccountModel

    /// <summary>
    /// Each module's businessAccountModel.code becomes an ocl_accounttype label; nothing else in
    /// the model is read.
    /// </summary>
    public class BusinessAccountModelListWSResponse
    {
        public Actionstatus actionStatus { get; set; }
        public Module[] modules { get; set; }
    }

    public class Module
    {
        public Businessaccountmodel businessAccountModel { get; set; }
    }

    public class Businessaccountmodel
    {
        public string code { get; set; }
        public string license { get; set; }
        public string description { get; set; }
        public object logoPicture { get; set; }
        public object logoPictureFile { get; set; }
        public object script { get; set; }
        public Moduleitem[] moduleItems { get; set; }
        public string hierarchyType { get; set; }
    }

    public class Moduleitem
    {
        public Customfieldtemplate customFieldTemplate { get; set; }
    }

    public class Customfieldtemplate
    {
        public string code { get; set; }
        public string description { get; set; }
        public string fieldType { get; set; }
        public string accountLevel { get; set; }
        public string appliesTo { get; set; }
        public string storageType { get; set; }
        public bool valueRequired { get; set; }
        public bool versionable { get; set; }
        public bool triggerEndPeriodEvent { get; set; }
        public bool allowEdit { get; set; }
        public bool hideOnNew { get; set; }
        public int maxValue { get; set; }
        public bool cacheValue { get; set; }
        public string guiPosition { get; set; }
        public string mapKeyType { get; set; }
    }

    #endregion
    #endregion
    /// <summary>
    /// Its only output is the publish XML, which stays unset when no option set changed.
    /// </summary>
    public class EltadexSync : CodeActivity
    {
        /// <summary>
        /// Execute reads these by index 0 to 7, so their order must match the field each index is
        /// assigned to.
        /// </summary>
        private static string[] _crmOptionSets = { "ocl_billingcycle", 
                                                   "ocl_creditcategory", 
                                                   "ocl_currencycode",
                                                   "ocl_language",
                                                   "ocl_paymentmethod", 
                                                   "ocl_title", 
                                                   "ocl_country",
                                                   "ocl_accounttype" };

        /// <summary>
        /// Appended as they stand to the configured base URL; each index in Execute picks the
        /// response type, so reordering breaks deserialization.
        /// </summary>
        private static string[] _services = { "api/rest/account/title/list",
                                              "api/rest/provider/getTradingConfiguration",
                                              "api/rest/provider/getCustomerAccountConfiguration",
                                              "api/rest/provider/getInvoicingConfiguration",
                                              "api/rest/account/businessAccountModel/list" };

        /// <summary>
        /// Static per thread, so a run that starts meanwhile on another thread keeps its own; the
        /// list is made anew at the start of each Execute.
        /// </summary>
        [ThreadStatic] private static List<string> _publishOptionSets;
        /// <summary>
        /// The five responses of the current run; a null section in any of them leaves its option
        /// set unchanged.
        /// </summary>
        [ThreadStatic] private static TitlesWSResponse _titles;
        [ThreadStatic] private static TradingConfigWSResponse _tradingConfig;
        [ThreadStatic] private static CustomerAccConfigWSResponse _customerAccConfig;
        [ThreadStatic] private static InvoicingConfigWSResponse _invoicingConfig;
        [ThreadStatic] private static BusinessAccountModelListWSResponse _businessAccountModel;

        /// <summary>
        /// Loaded once per run before any update, so changes made by UpdateOptionSet are not
        /// reflected in these objects.
        /// </summary>
        [ThreadStatic] private static OptionSetMetadata _billingCycleOS;
        [ThreadStatic] private static OptionSetMetadata _creditCategoryOS;
        [ThreadStatic] private static OptionSetMetadata _currencyCodeOS;
        [ThreadStatic] private static OptionSetMetadata _languageOS;
        [ThreadStatic] private static OptionSetMetadata _paymentMethodOS;
        [ThreadStatic] private static OptionSetMetadata _titlesOS;
        [ThreadStatic] private static OptionSetMetadata _countriesOS;
        [ThreadStatic] private static OptionSetMetadata _accountTypeOS;

        [ThreadStatic] private static ITracingService tracingService;
        [ThreadStatic] private static Cyvator.CrmConnector crmConn;

        /// <summary>
        /// LCID given to the label of each inserted option; existing labels are read through
        /// UserLocalizedLabel instead.
        /// </summary>
        private const int _languageCode = 1033;

        /// <summary>
        /// Set only when at least one option set was changed.
        /// </summary>
        [Output("PublishOptionSetsXML")]
        public OutArgument<string> PublishOptionSetsXML { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            // Get tracing service
            tracingService = executionContext.GetExtension<ITracingService>();
            tracingService.Trace("Got Tracing Service");

            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

            try
            {
                crmConn = new Cyvator.CrmConnector(context, executionContext);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException("EltadexSync.Execute(), CRM connection error. Message: " + e.Message);
            }

            // Made anew, so list names from an earlier run on this thread are not published again.
            _publishOptionSets = new List<string>();

            // Get response from Eltadex

            _titles = getWSResponse<TitlesWSResponse>(_services[0]);
            // All five endpoints are called before any CRM metadata is read or changed, so a
            // failed call or unreadable JSON stops the run with nothing updated.
            _tradingConfig = getWSResponse<TradingConfigWSResponse>(_services[1]);
            _customerAccConfig = getWSResponse<CustomerAccConfigWSResponse>(_services[2]);
            _invoicingConfig = getWSResponse<InvoicingConfigWSResponse>(_services[3]);
            _businessAccountModel = getWSResponse<BusinessAccountModelListWSResponse>(_services[4]);

            // Get option sets from CRM
            _billingCycleOS = retrieveOptionSetByName(_crmOptionSets[0]);
            // A name that is missing or not a plain option set fails the run here, still before
            // any change.
            _creditCategoryOS = retrieveOptionSetByName(_crmOptionSets[1]);
            _currencyCodeOS = retrieveOptionSetByName(_crmOptionSets[2]);
            _languageOS = retrieveOptionSetByName(_crmOptionSets[3]);
            _paymentMethodOS = retrieveOptionSetByName(_crmOptionSets[4]);
            _titlesOS = retrieveOptionSetByName(_crmOptionSets[5]);
            _countriesOS = retrieveOptionSetByName(_crmOptionSets[6]);
            _accountTypeOS = retrieveOptionSetByName(_crmOptionSets[7]);

            // Each block runs only when its section and array are present, so an absent section
            // leaves the set untouched. An empty array is still passed on and deletes every option
            // in that set, except for account types, whose block also skips an empty modules
            // array.
            if (_titles != null && _titles.titles != null && _titles.titles.title != null)
            {
                List<string> titlesEltaDex = _titles.titles.title.Select(ma => ma.code).ToList();
                UpdateOptionSet(_titlesOS, titlesEltaDex);
            }

            if (_tradingConfig != null)
            {
                if (_tradingConfig.languages != null && _tradingConfig.languages.language != null)
                {
                    List<string> languagesEltaDex = _tradingConfig.languages.language.Select(ma => ma.code).ToList();
                    UpdateOptionSet(_languageOS, languagesEltaDex);
                }

                if (_tradingConfig.currencies != null && _tradingConfig.currencies.currency != null)
                {
                    List<string> currenciesEltaDex = _tradingConfig.currencies.currency.Select(ma => ma.code).ToList();
                    UpdateOptionSet(_currencyCodeOS, currenciesEltaDex);
                }

                if (_tradingConfig.countries != null && _tradingConfig.countries.country != null)
                {
                    // Matched by countryCode, so ocl_country labels are codes, not country names.
                    List<string> countriesEltaDex = _tradingConfig.countries.country.Select(ma => ma.countryCode).ToList();
                    UpdateOptionSet(_countriesOS, countriesEltaDex);
                }
            }

            if (_customerAccConfig != null)
            {
                if (_customerAccConfig.paymentMethods != null)
                {
                    // Payment methods arrive as bare strings and are used unchanged.
                    List<string> paymentMethodsEltaDex = _customerAccConfig.paymentMethods.ToList();
                    UpdateOptionSet(_paymentMethodOS, paymentMethodsEltaDex);
                }

                if (_customerAccConfig.creditCategories != null && _customerAccConfig.creditCategories.creditCategory != null)
                {
                    List<string> creditCategoriesEltaDex = _customerAccConfig.creditCategories.creditCategory.Select(ma => ma.code).ToList();
                    UpdateOptionSet(_creditCategoryOS, creditCategoriesEltaDex);
                }
            }

            if (_invoicingConfig != null && 
                _invoicingConfig.billingCycles != null && 
                _invoicingConfig.billingCycles.billingCycle != null)
            {
                List<string> billingCyclesEltaDex = _invoicingConfig.billingCycles.billingCycle.Select(ma => ma.code).ToList();
                UpdateOptionSet(_billingCycleOS, billingCyclesEltaDex);
            }

            if (_businessAccountModel != null &&
                _businessAccountModel.modules != null && 
                _businessAccountModel.modules.Length > 0)
            {
                // Account types come from the code of each module's businessAccountModel.
                List<string> accountTypesEltaDex = _businessAccountModel.modules.Select(ma => ma.businessAccountModel.code).ToList();
                UpdateOptionSet(_accountTypeOS, accountTypesEltaDex);
            }

            // Names appear in the order their updates ran, e.g. titles then language give
            // <importexportxml><optionsets><optionset>ocl_title</optionset><optionset>ocl_language</optionset></optionsets></importexportxml>.
            if (_publishOptionSets.Count > 0)
            {
                string template = "<importexportxml><optionsets>{0}</optionsets></importexportxml>";
                string output = "";

                foreach(var item in _publishOptionSets)
                {
                    output += string.Format("<optionset>{0}</optionset>", item);
                }

                PublishOptionSetsXML.Set(executionContext, string.Format(template, output));
            }
        }
        
        /// <summary>
        /// Syncs one option set by label, comparing CRM labels to remote codes with case-sensitive
        /// string equality, so each code becomes an option's label. For CRM labels {A, B} and codes
        /// {B, C}, A is deleted, B kept and C inserted, all in one batch.
        /// </summary>
        private static void UpdateOptionSet(OptionSetMetadata optionset, List<string> optionsFromEltadex)
        {
            // Create bulk update request
            ExecuteMultipleRequest requestsMul = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            // Get CRM options
            OptionMetadata[] crmOptions = optionset.Options.ToArray();

            // Get last item ID
            int? lastID = crmOptions.Max(ma => ma.Value);
            
            // Join CRM options with Eltadex options and remove duplicates
            List<string> joinedOptions = crmOptions.Select(ma => ma.Label.UserLocalizedLabel.Label).ToList();
            joinedOptions.AddRange(optionsFromEltadex);
            // Distinct keeps each label once, so a code repeated remotely is inserted once, and
            // among CRM options sharing a label only the first found is deleted.
            joinedOptions = joinedOptions.Distinct().ToList();
            
            // Loop over joined options to find differences
            foreach(string label in joinedOptions)
            {
                bool existsOnEltadex  = optionsFromEltadex.Any(ma => ma == label);
                bool existsOnCRM       = crmOptions.Any(ma => ma.Label.UserLocalizedLabel.Label == label);

                // If option exists in options set and get options, don't do anything
                if (existsOnCRM && existsOnEltadex)
                {
                    continue;
                }

                // Remove option if exists on CRM but not in get options
                if (existsOnCRM)
                {
                    DeleteOptionValueRequest delReq = new DeleteOptionValueRequest
                    {
                        OptionSetName = optionset.Name,
                        Value = crmOptions.Where(ma => ma.Label.UserLocalizedLabel.Label == label).First().Value.Value
                    };

                    requestsMul.Requests.Add(delReq);
                }
                // Add option if not exists on CRM but exists in get options
                else if (existsOnEltadex)
                {
                    // With no existing options lastID stays null and the insert passes no value,
                    // leaving the platform to pick one.
                    lastID = lastID == null ? null : ++lastID;

                    InsertOptionValueRequest insertOption = new InsertOptionValueRequest
                    {
                        OptionSetName = optionset.Name,
                        Label = new Label(label, _languageCode),
                        Value = lastID
                    };

                    requestsMul.Requests.Add(insertOption);
                }
            }

            // Only execute bulk operation if contains something to update
            if (requestsMul.Requests.Count > 0)
            {
                // ContinueOnError is on, so every request is tried; the first failure in the
                // responses then fails the step.
                ExecuteMultipleResponse responses = (ExecuteMultipleResponse)crmConn.Service.Execute(requestsMul);
                // A fault leaves batches for earlier option sets applied, skips later sets, and
                // keeps this set off the publish list.
                if (responses.IsFaulted) throw new InvalidPluginExecutionException("EltadexSync.UpdateOptionSet(), " + optionset.Name + " update failed: " + responses.Responses.First(r => r.Fault != null).Fault.Message);

                // Only sets whose batch ran without fault are listed for publishing.
                _publishOptionSets.Add(optionset.Name);
            }
        }

        /// <summary>
        /// Configuration is requested again for every endpoint. Base URL and path are joined by
        /// plain concatenation, so the configured URL needs its trailing slash. JSON that does not
        /// fit T makes ReadObject throw, unwrapped.
        /// </summary>
        private static T getWSResponse<T>(string serviceUrl)
        {
            Accs.Helper.Configurations configApp = Accs.Helper.Configurations.GetEltaDexConfigurations(crmConn);

            string user = configApp.User;
            string password = configApp.Password;
            string fullUrl = configApp.Url + serviceUrl;
            string response = CallRestMethod(fullUrl, user, password, null, tracingService);

            // The text is turned back into UTF-8 bytes because the serializer reads from a stream.
            byte[] byteArray = Encoding.UTF8.GetBytes(response);
            MemoryStream stream = new MemoryStream(byteArray);
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            T jsonRecord = (T)ser.ReadObject(stream);
            
            return jsonRecord;
        }

        /// <summary>
        /// RetrieveAsIfPublished is left false, so the published definition is returned. The cast
        /// fails for a two-option boolean set.
        /// </summary>
        private static OptionSetMetadata retrieveOptionSetByName(string schemaName)
        {
            RetrieveOptionSetRequest retrieveOptionSetRequest = new RetrieveOptionSetRequest
            {
                Name = schemaName
            };

            RetrieveOptionSetResponse retrieveOptionSetResponse = (RetrieveOptionSetResponse)crmConn.Service.Execute(
                retrieveOptionSetRequest);
            
            Console.WriteLine("Retrieved {0}.", retrieveOptionSetRequest.Name);

            OptionSetMetadata retrievedOptionSetMetadata = (OptionSetMetadata)
                retrieveOptionSetResponse.OptionSetMetadata;

            return retrievedOptionSetMetadata;
        }

        /// <summary>
        /// Sends an authenticated GET and returns the body as text. Each inner array of
        /// GetParameters is joined with '=' and the pairs with '&amp;', so pairs a,1 and b,2 add
        /// ?a=1&amp;b=2; null or empty adds nothing.
        /// </summary>
        public static String CallRestMethod(string url, string user, string pass, string[][] GetParameters, ITracingService tracingService)
        {
            Uri uri = new Uri(url);
            string parameterStr = GetParameters != null && GetParameters.Length > 0 ?
                "?" + String.Join("&", GetParameters.ToList().Select(ma => String.Join("=", ma))) : "";

            WebRequest webRequest = WebRequest.Create(uri + parameterStr);

            webRequest.Method = "GET";
            webRequest.ContentType = "application/json";

            String userPW = user + ":" + pass;
            // Basic authentication: user:password encoded as ISO-8859-1 bytes, then Base64.
            userPW = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(userPW));
            webRequest.Headers["Authorization"] = "Basic " + userPW;

            try
            {
                // GetResponse throws on HTTP error statuses as well as network failures, and the
                // catch rethrows either as InvalidPluginExecutionException carrying only the
                // message.
                using (WebResponse response = webRequest.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        String result = sr.ReadToEnd(); // json result
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

        }
    }
}
