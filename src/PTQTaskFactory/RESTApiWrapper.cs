/*
 * Sends one HTTP request described by a RESTRequestModel and packs the outcome into a
 * RESTResponseModel. The public GetRESTResponse first builds an HttpWebRequest into the webRequest
 * property, then sends it and reads status, headers and body into the responseModel property,
 * which it returns. The two properties carry state between these private steps, so the steps must
 * run in that order, and the send step discards the request afterwards. Errors do not escape: they
 * are logged, and the response model holds whatever status and text could be recovered.
 */
using System;
using System.Text;
using System.Net;
using ManagedConfigEngine;
using System.IO;


namespace TaskQueue.PTQTaskFactory
{
       public class RESTApiWrapper
    {
    #region Properties
    private HttpWebRequest webRequest { get; set; }
    private RESTResponseModel responseModel { get; set; }
    #endregion
    #region Private methods
    private void CreateRESTRequest(RESTRequestModel model)
    {
        webRequest = null;
        try
        {
            string uri = model.BaseURI;
            if (!string.IsNullOrWhiteSpace(model.URLParameter))
            {
                uri = string.Format("{0}/{1}", uri, model.URLParameter);
            }
             UriBuilder urib = new UriBuilder(uri);
            if (!string.IsNullOrWhiteSpace(model.QueryParameter))
            {
                urib.Query = model.QueryParameter;
            }
            
            webRequest = (HttpWebRequest)WebRequest.Create(urib.ToString());
            webRequest.Headers = model.GetRequestHeaders();
            webRequest.Method = model.Method;
            webRequest.ContentType = model.ContentType;
            webRequest.Accept = model.Accept;
            webRequest.Timeout = model.Request_TimeOut;
            if (!string.IsNullOrWhiteSpace(model.Body))
            {
                byte[] data = Encoding.UTF8.GetBytes(model.Body);
                webRequest.ContentType = model.ContentType;
                // ContentLength has to be set before GetRequestStream opens the stream. The body
                // is sent as UTF-8, so the length is the byte count, not the character count.
                webRequest.ContentLength = data.Length;

                using (Stream dataStream = webRequest.GetRequestStream())
                {
                    dataStream.Write(data, 0, data.Length);
                }
            }
            
        }
        catch (Exception ex)
        {
            ManagedCommon.Utils.Tracing.TraceMessage.Error(ex.Message);
        }
    }
    private void GetRESTResponse()
    {
        responseModel = new RESTResponseModel();
        StreamReader reader;
        try
        {
            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                responseModel.StatusCode = (int)webResponse.StatusCode;
                responseModel.Header = webResponse.Headers;

                using (reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    responseModel.Body = reader.ReadToEnd();
                }
            }
        }
        catch (WebException webEx)
        {
            // Non-success statuses arrive here as a WebException. When the server answered, its
            // status, headers and body are kept as for a normal response; otherwise StatusCode
            // stays 0 and Body holds the exception text.
            HttpWebResponse response = (HttpWebResponse)webEx.Response;
            if (response != null)
            {
                responseModel.StatusCode = (int)response.StatusCode;
                responseModel.Header = response.Headers;
                using (response)
                using (reader = new StreamReader(response.GetResponseStream()))
                {
                    responseModel.Body = reader.ReadToEnd();
                }
            }
            else
            {
                responseModel.Body = webEx.Message;
            }
           ManagedCommon.Utils.Tracing.TraceMessage.Error("Webexception occurred in GetRESTResponse(). Details: " + webEx.Message);
        }
        catch (Exception ex)
        {
            responseModel.Body = ex.Message;
           ManagedCommon.Utils.Tracing.TraceMessage.Error("Exception occurred in GetRESTResponse(). Details: " + ex.Message);
        }
        finally
        {
            if (webRequest != null)
            {
                webRequest.Headers.Clear();
            }
            webRequest = null;
        }
    }
    #endregion
    #region Public methods
    public RESTResponseModel GetRESTResponse(ref RESTRequestModel model)
    {
        responseModel = null;
        CreateRESTRequest(model);
        GetRESTResponse();        
        return responseModel;
    }
    #endregion
    }
}
