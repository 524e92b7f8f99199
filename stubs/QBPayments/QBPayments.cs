// Stand-in: the host's payments module QBPayments.dll, which QBProxy loads from the program's
// folder and binds by name. Sign-in is not rebuilt: the module is signed in when the settings file
// holds PaymentsToken (sent as the Authorization header) and signed out otherwise; the token method
// (84 user tokens, 340 shared tokens) is PaymentsTokenMethod. Its calls go to the payments services
// at PaymentsServiceURL (stubs/ServicesServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using ManagedConfigEngine;
using TaskQueue.PTQTaskFactory;

namespace QBPayments
{
    public class QBPaymentsSignInAdapter
    {
        private static readonly QBPaymentsSignInAdapter instance = new QBPaymentsSignInAdapter();
        private string token;
        private int method = 84;

        public static QBPaymentsSignInAdapter Instance { get { return instance; } }

        public void InitalizePaymentCache()
        {
            string cached = Settings.Get("PaymentsToken");
            token = cached.Length > 0 ? cached : null;
        }

        public void InitalizePaymentCacheSharedTokens()
        {
            InitalizePaymentCache();
        }

        public void determineMethodToUse(string caller)
        {
            method = Settings.Get("PaymentsTokenMethod") == "340" ? 340 : 84;
        }

        public int whichMethodTouse()
        {
            return method;
        }

        public void ClearQBPaymentsInstance()
        {
            token = null;
        }

        public void ClearQBPaymentsInstanceAll()
        {
            token = null;
        }

        public bool IsPaymentTokenCached()
        {
            return token != null;
        }

        /// <summary>No sign-in dialog here: signed in only when a token can be cached.</summary>
        public bool SignIn(bool showSignIn, bool onUiThread)
        {
            if (token == null)
                InitalizePaymentCache();
            return token != null;
        }

        public bool GetWebRequestHeaders(ref WebHeaderCollection headers)
        {
            if (token == null)
                return false;
            headers = new WebHeaderCollection();
            headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            return true;
        }

        /// <summary>
        /// One signed-in call to the payments services; the answer is returned whatever its status,
        /// and a failure to reach the service throws.
        /// </summary>
        internal HttpWebResponse Send(string method, string path, byte[] body, WebHeaderCollection headers)
        {
            WebHeaderCollection auth = null;
            if (!GetWebRequestHeaders(ref auth))
                throw new InvalidOperationException("Not signed in to payments");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Settings.Get("PaymentsServiceURL") + path);
            request.Method = method;
            request.Headers.Add(auth);
            if (headers != null)
                request.Headers.Add(headers);
            try
            {
                if (body != null)
                {
                    request.ContentType = "application/pdf";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return (HttpWebResponse)e.Response;
            }
        }

        internal static string ReadBody(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }

    public class ICNInteraction
    {
        private static readonly ICNInteraction instance = new ICNInteraction();

        public static ICNInteraction Instance { get { return instance; } }

        /// <summary>Sends the invoice PDF; no response when the file can't be read or the service can't be reached.</summary>
        public bool UploadInvoicePDFViaTaskQueue(string domainId, string pdfPath, out WebResponse response, out string lastError, out string tId)
        {
            response = null;
            lastError = string.Empty;
            tId = Guid.NewGuid().ToString();
            try
            {
                WebHeaderCollection headers = new WebHeaderCollection();
                headers["intuit_tid"] = tId;
                HttpWebResponse answer = QBPaymentsSignInAdapter.Instance.Send("POST", "/invoices/" + Uri.EscapeDataString(domainId) + "/pdf", File.ReadAllBytes(pdfPath), headers);
                response = answer;
                if (answer.StatusCode != HttpStatusCode.OK)
                    lastError = answer.StatusDescription;
                return answer.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return false;
            }
        }
    }

    public class PaymentsMTLReceiptHandler
    {
        private static readonly PaymentsMTLReceiptHandler instance = new PaymentsMTLReceiptHandler();

        public static PaymentsMTLReceiptHandler Instance { get { return instance; } }

        public bool UpdatePaymentReceipt(string pdfPath, string txnId, string authId, out string resultMsg)
        {
            try
            {
                WebHeaderCollection headers = new WebHeaderCollection();
                headers["intuit_authid"] = authId;
                using (HttpWebResponse answer = QBPaymentsSignInAdapter.Instance.Send("PUT", "/receipts/" + Uri.EscapeDataString(txnId), File.ReadAllBytes(pdfPath), headers))
                {
                    resultMsg = (int)answer.StatusCode + " " + answer.StatusDescription;
                    return answer.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                resultMsg = e.Message;
                return false;
            }
        }
    }

    public static class Utils
    {
        public static bool IsEmvFeatureEnabled()
        {
            return Settings.Get("EMVFeatureEnabled") == "true";
        }
    }
}

namespace QBPayments.PaymentsIdentity
{
    public class PaymentsIdentitySignIn
    {
        private static readonly PaymentsIdentitySignIn instance = new PaymentsIdentitySignIn();

        public static PaymentsIdentitySignIn Instance { get { return instance; } }

        /// <summary>"true" or "false" as the service reports the company; null when it has no answer.</summary>
        public string CheckInstantFundingStatus(string tid)
        {
            WebHeaderCollection headers = new WebHeaderCollection();
            headers["intuit_tid"] = tid;
            using (HttpWebResponse answer = QBPaymentsSignInAdapter.Instance.Send("GET", "/instantfunding/" + Uri.EscapeDataString(Settings.Get("CompanyFileAuthId")), null, headers))
            {
                if (answer.StatusCode != HttpStatusCode.OK)
                    return null;
                Dictionary<string, object> status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(QBPaymentsSignInAdapter.ReadBody(answer));
                return status["instantFundingEnabled"].ToString().ToLowerInvariant();
            }
        }
    }
}

namespace QBPayments.EMVParameterDownload
{
    /// <summary>
    /// The card reader's parameter file download. The device is not rebuilt: the applied file is
    /// stored at EMVParameterFile, and its version beside it, at EMVParameterFile + ".version".
    /// </summary>
    public class PTQTask
    {
        // The codes of EMVDownloadParameterFileTask.UpdateStatus.
        private const int DOWNLOAD_FAILED = 0, FILE_NOT_MODIFIED = 2, UPDATE_SUCCEEDED = 5, UPDATE_FAILED = 6;

        public int DownloadAndApplyUpdates(ITask task)
        {
            string file = Settings.Get("EMVParameterFile");
            string versionFile = file + ".version";
            WebHeaderCollection headers = new WebHeaderCollection();
            if (File.Exists(versionFile))
                headers[HttpRequestHeader.IfNoneMatch] = File.ReadAllText(versionFile);
            HttpWebResponse answer;
            try
            {
                answer = QBPaymentsSignInAdapter.Instance.Send("GET", "/emv/parameters", null, headers);
            }
            catch (Exception)
            {
                return DOWNLOAD_FAILED;
            }
            using (answer)
            {
                if (answer.StatusCode == HttpStatusCode.NotModified)
                    return FILE_NOT_MODIFIED;
                if (answer.StatusCode != HttpStatusCode.OK)
                    return DOWNLOAD_FAILED;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                    File.WriteAllText(file, QBPaymentsSignInAdapter.ReadBody(answer));
                    File.WriteAllText(versionFile, answer.Headers[HttpResponseHeader.ETag]);
                    return UPDATE_SUCCEEDED;
                }
                catch (Exception)
                {
                    return UPDATE_FAILED;
                }
            }
        }
    }
}
