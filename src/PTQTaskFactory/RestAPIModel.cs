/*
 * Describes REST requests and responses for the rebill service. GetRequestModel is the only way to
 * create a request model: it fixes the authorization kind and fills defaults from settings (base
 * URL, timeout), with JSON as both content and accept type. GetRequestHeaders runs while the HTTP
 * request is being built. Each call produces the authorization, company, tracing, client-version
 * and optional extra headers, and it changes the model by creating a new tracing id and clearing
 * the one-shot extras. RESTResponseModel carries status, headers and body back to the caller.
 */
using System;
using System.Text;
using System.Net;
using ManagedConfigEngine;

namespace TaskQueue.PTQTaskFactory
{
    public class RESTRequestModel : IDisposable
    {
        #region Data Members
        /// <summary>
        /// Settings key read by Init to look up the base URL; it is a key, not the URL itself.
        /// </summary>
        private const string rebillBaseURL = "MAS.RebillBaseURL";
        private const string jsonContentType = "application/json"; 
        #endregion
        #region Properties
        public string BaseURI { get; set; }
        public string URLParameter { get; set; }
        public string ContentEncoding { get; set; }
        public string CompanyId { get; set; }
        public string Method { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; }
        public string QueryParameter { get; set; }
        public SERVICE_AUTHORIZATION Authorization { get; set; }
        public string Accept { get; set; }
        public int Request_TimeOut { get; set; }
        /// <summary>
        /// GetRequestHeaders sets this to a new GUID string on every call, so after several header
        /// builds it holds only the most recent id.
        /// </summary>
        public string Intuit_Tid { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// Private so that callers go through GetRequestModel, which always runs Init.
        /// </summary>
        private RESTRequestModel()
        {

        }
        public static RESTRequestModel GetRequestModel(SERVICE_AUTHORIZATION auth)
        {
            RESTRequestModel model = new RESTRequestModel()
            {
               Authorization = auth
            };
            model.Init();
            return model;
        }
        /// <summary>
        /// QueryParameter starts as null, so CreateRESTRequest leaves the URL without a query
        /// unless a caller sets one. Method starts empty and must be set by the caller, because
        /// HttpWebRequest rejects an empty method.
        /// </summary>
        private void Init()
        {
            BaseURI = QBProxy.GetSBSSettingsFor(rebillBaseURL);
            URLParameter = string.Empty ;
            Method = string.Empty;
            ContentType = jsonContentType;
            Accept = jsonContentType;
            ContentEncoding = string.Empty;
            CompanyId = string.Empty;
            Request_TimeOut = QBProxy.GetRequestTimeOut();
            Intuit_Tid = string.Empty;
            QueryParameter = null;
        }
        public WebHeaderCollection GetRequestHeaders()
        {
            WebHeaderCollection head = new WebHeaderCollection();
            /*******************************************************
             * Build authorization
             * This is the REST Identify
             *******************************************************/
            string oAuth_String = string.Empty;
            // SIMPLE_AUTH sends an API key taken from settings. Every other value takes the
            // Authorization entry of the payment header collection; if that collection is null,
            // the header is still set, with an empty string.
            if (Authorization == SERVICE_AUTHORIZATION.SIMPLE_AUTH)
            {
                oAuth_String = string.Format("Intuit_APIKey intuit_apikey={0}", QBProxy.GetSBSSettingsParameterFor("MAS.Rebill.SimpleAuthKey"));
            }
            else
            {
                WebHeaderCollection oAuth = AuthorizationHeader.GetWebHeader();
                if (oAuth != null)
                {
                    oAuth_String = oAuth.Get("Authorization");
                }
            }
            head.Set("Authorization", oAuth_String);
            /********************************************************
             * Company uid
             *******************************************************/
            head.Set("intuit_company_uid", QBProxy.GetCompanyFileUID());
            /********************************************************
           * Build tracing header.  
           * Gives us an accounting to call.
           ********************************************************/
            Intuit_Tid = Guid.NewGuid().ToString();
            // Each header build gets a fresh tracing id, which callers read back through
            // Intuit_Tid and report with the task result.
            head.Set("intuit_tid", Intuit_Tid);            
            /***********************************************************************
           * Build client version
           * Another level of tracing. Allows us to isolate call by product, version,
           * and build.  If we have a need to attach configuation info - or client
           * installation information - that would also go into this tag.
           * 
           *  Cloud needs: intuit_client_version: 'QuickBooks/1.0 (Windows NT 5.1; Windows; EN; Build 20130328)',
           *************************************************************************/
            string qb_client_version = string.Format("QuickBooks/{0}.0/R{1}/{2}", QBProxy.GetQBVersion(), QBProxy.GetQBReleaseVersion(), QBProxy.GetActiveSkuName().ToUpper());
            // Built from the version, release and SKU name. For version 27, release 5 and SKU pro,
            // the value ends in /27.0/R5/PRO, with the SKU upper-cased.
            head.Set("intuit_client_version", qb_client_version);/*************************************************************
            * Additional Header Tags
            * Cloud needs the following:
            * 'Content-Encoding': 'gzip',
            * 'Company-Id': 4792,
            *************************************************************/
            if (!Helper.IsNullOrEmpty(ContentEncoding))
            {
                head.Add("Content-Encoding", ContentEncoding);
                // Cleared right after use, so only the first header build after ContentEncoding is
                // set carries it; a later build, such as one for a resend, omits it. CompanyId
                // below works the same way.
                ContentEncoding = string.Empty;
            }
            if (!Helper.IsNullOrEmpty(CompanyId))
            {
                head.Add("Company-Id", CompanyId);
                CompanyId = string.Empty;
            }

            return head;
        }
        #endregion
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Resets the request fields to empty or zero; Body, Authorization and Intuit_Tid are left
        /// unchanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                BaseURI = string.Empty;
                URLParameter = string.Empty;
                Method = string.Empty;
                ContentType = string.Empty;
                Accept = string.Empty;
                Request_TimeOut = 0;
                QueryParameter = string.Empty;
                ContentEncoding = string.Empty;
                CompanyId = string.Empty;
              
            }
        }
        #endregion
    }

    /// <summary>
    /// Result of one send. StatusCode is 0 when the wrapper got no HTTP response, and Body holds
    /// either the response text or an exception message.
    /// </summary>
    public class RESTResponseModel : IDisposable
    {
        #region Properties
        public int StatusCode { get; set; }
        public WebHeaderCollection Header { get; set; }
        public string Body { get; set; }
        #endregion
       
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Header stays null when no response arrived.
                Header?.Clear();
                Body = string.Empty;
            }
        }
        #endregion
    }
}
