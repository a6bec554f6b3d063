/*
 * When an invoice is created, the handler reads its name from the post-image and posts it to the
 * getXMLInvoice endpoint, repeating until the reply reports SUCCESS or the retries run out, then
 * posts it to getPdfInvoice. If that reply reports SUCCESS, the text after its pdfContent key
 * becomes the body of a note attached to the invoice. RequestAPI builds every call, reading base
 * URL and credentials from Configurations each time and adding Basic authentication. Any exception
 * on the way is rethrown as InvalidPluginExecutionException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Xrm.Sdk;

namespace OpencelPlugins.Eltadex_Account
{
    public class PostInvoiceCreate : Plugin
    {
        /// <summary>
        /// Must match the alias of the post-image registered on the step; if it doesn't, the
        /// PostEntityImages lookup throws and the catch below reports it.
        /// </summary>
        readonly string postImageAlias = "PostImage";

        //WSCall JSON Response Object Definition
        private class WSCallResponse
        {
            private actionStatus _actionStatus;
            private string _pdfContent;

            public actionStatus actionStatus
            {
                get { return _actionStatus; }
                set { _actionStatus = value; }
            }

            public string pdfContent
            {
                get { return _pdfContent; }
                set { _pdfContent = value; }
            }
        }

        //Action Status JSON Response Object Definition
        private class actionStatus
        {
            private string _status;
            private string _errorCode;

            public string status
            {
                get { return _status; }
                set { _status = value; }
            }

            public string errorCode
            {
                get { return _errorCode; }
                set { _errorCode = value; }
            }
        }

        /// <summary>
        /// Pairs ExecutePostInvoiceCreate with stage 40, message Create and entity invoice; the
        /// handler still re-checks entity and message itself.
        /// </summary>
        public PostInvoiceCreate() : base(typeof(PostInvoiceCreate))
        {
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40,
                "Create", "invoice", new Action<LocalPluginContext>(this.ExecutePostInvoiceCreate)));
        }

        protected void ExecutePostInvoiceCreate(LocalPluginContext localContext)
        {
            try
            {
                IPluginExecutionContext context = localContext.PluginExecutionContext;
                IOrganizationService service = localContext.OrganizationService;
                ITracingService tracing = localContext.TracingService;

                tracing.Trace("Validate if target exists and is Entity");
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    tracing.Trace("Get Context Entity");
                    Entity invoice = (Entity)context.InputParameters["Target"];
                    if (invoice.LogicalName == "invoice")
                    {
                        if (context.MessageName.ToUpper() == "CREATE")
                        {
                            tracing.Trace("Get PostImage");
                            Entity postImage = context.PostEntityImages[postImageAlias];

                            // The bare name string is the whole request body of each call below.
                            var name = postImage.GetAttributeValue<string>("name");
                            
                            tracing.Trace("Request");
                            int iCount = 0;

                            //Get the XML
                            WebResponse response = RequestAPI(service, "POST", "api/rest/invoice/getXMLInvoice",
                                "application/json", name);
                            String responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                            // Together with the first call this makes at most six getXMLInvoice
                            // requests; SUCCESS is found only as the exact text "status":"SUCCESS"
                            // with no spaces, and the PDF request follows whether or not it was
                            // ever seen.
                            while (iCount < 5 && !responseString.Contains("\"status\":\"SUCCESS\""))
                            {
                                response = RequestAPI(service, "POST", "api/rest/invoice/getXMLInvoice",
                                    "application/json", name);
                                responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                                iCount++;
                            }

                            //Get the PDF
                            response = RequestAPI(service, "POST", "api/rest/invoice/getPdfInvoice",
                                "application/json", name);
                            responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                            // Any other reply is dropped with neither a note nor an error.
                            if (responseString.Contains("\"status\":\"SUCCESS\""))
                            {
                                Entity annotation = new Entity("annotation");

                                annotation["objectid"] = new EntityReference("invoice",
                                    postImage.GetAttributeValue<Guid>("invoiceid"));

                                annotation["filename"] = postImage.GetAttributeValue<string>("name") + "_PDF.pdf";
                                annotation["mimetype"] = "application/pdf";
                                // For a reply
                                // {"actionStatus":{"status":"SUCCESS"},"pdfContent":"JVBE"} the
                                // substring runs from "pdfContent":" to the last quote in the
                                // whole reply, giving "pdfContent":"JVBE, and Replace leaves JVBE;
                                // this holds only while pdfContent is the last quoted value.
                                annotation["documentbody"] = responseString
                                    .Substring(responseString.IndexOf("\"pdfContent\":\""),
                                        (responseString.LastIndexOf("\"") - responseString.IndexOf("\"pdfContent\":\"")))
                                    .Replace("\"pdfContent\":\"", "");
                                annotation["notetext"] = "Invoice PDF";

                                service.Create(annotation);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Appending e puts its full ToString, stack trace included, into the message.
                throw new InvalidPluginExecutionException(
                    "An error as occured creating the request to the Eltadex webservice." + e);
            }
        }

        /// <summary>
        /// Returns the text between "keyName":" and the next quote: for status in
        /// {"status":"OK","x":1} the match starts at 1, the closing quote is at 13, Substring(1,
        /// 12) gives "status":"OK and Replace leaves OK. Only quoted values match; a missing key
        /// makes IndexOf return -1 and Substring throw.
        /// </summary>
        public static string getKeyFromJSON(string keyName, string JSONString)
        {
            return JSONString.Substring(JSONString.IndexOf("\"" + keyName + "\":\""),
                    ((JSONString.IndexOf("\"", JSONString.IndexOf("\"" + keyName + "\":\"")
                    + ("\"" + keyName + "\":\"").Length))
                        - (JSONString.IndexOf("\"" + keyName + "\":\""))))
                .Replace("\"" + keyName + "\":\"", "");
        }

        private WebResponse RequestAPI(IOrganizationService service, string method, string endpoint,
            string contentType,
            string content)
        {
            Configurations confs = Configurations.GetEltaDexConfigurations(service);
            // Plain concatenation, so the configured Url must end with a slash for endpoint to
            // land under it.
            Uri url = new Uri(confs.Url + endpoint);
            string username = confs.User;
            string password = confs.Password;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.ContentType = contentType;
            string authInfo = username + ":" + password;
            // Credentials pass through ISO-8859-1, so characters outside that set become question
            // marks before the Base64 step.
            authInfo = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(authInfo));
            req.Headers["Authorization"] = "Basic " + authInfo;
            // ContentLength counts the UTF-8 bytes written below, so accented names arrive intact.
            req.ContentLength = Encoding.UTF8.GetByteCount(content);

            // No byte order mark, so exactly the bytes counted in ContentLength are written; a BOM
            // would add three more.
            StreamWriter requestWriter = new StreamWriter(req.GetRequestStream(), new UTF8Encoding(false));
            requestWriter.Write(content);
            // Closing flushes the writer and the request stream, so the whole body is out before
            // GetResponse.
            requestWriter.Close();

            // An HTTP error status makes GetResponse throw WebException, which ends the handler
            // through its catch.
            return req.GetResponse();
        }
    }
}
