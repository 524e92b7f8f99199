// Replacement for the web services: the payments services that the QBPayments stand-in calls, the
// rebill service and the tracking service, on one HttpListener at http://127.0.0.1:<ServicesPort>/
// (settings file). The data file given as its argument seeds its state. It keeps every body it is
// sent: a GET of the same path gives the last one back, and GET /tracking gives every body posted
// to /tracking, one a line.
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using ManagedConfigEngine;

namespace ServicesServer
{
    public static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly Dictionary<string, byte[]> Received = new Dictionary<string, byte[]>();
        private static readonly List<string> Tracked = new List<string>();
        private static Dictionary<string, object> state;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ServicesServer DATA_FILE.json   (port: ServicesPort in the settings file)");
                return 2;
            }
            state = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
            HttpListener listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + Settings.Get("ServicesPort") + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(context.Request.Url + ": " + e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            if (request.HttpMethod != "GET")
            {
                using (MemoryStream body = new MemoryStream())
                {
                    request.InputStream.CopyTo(body);
                    Received[path] = body.ToArray();
                    if (path == "/tracking")
                        Tracked.Add(Encoding.UTF8.GetString(Received[path]));
                }
                Write(response, 200, "{}");
            }
            else if (path == "/tracking")
                Write(response, 200, string.Join("\n", Tracked));
            else if (path == "/payments/emv/parameters")
                EmvParameters(request, response);
            else if (path.StartsWith("/payments/instantfunding/"))
                InstantFunding(path.Substring("/payments/instantfunding/".Length), response);
            else if (Received.ContainsKey(path))
            {
                response.StatusCode = 200;
                response.OutputStream.Write(Received[path], 0, Received[path].Length);
            }
            else if (path.StartsWith("/rebill/"))
                Rebill(request, response, path.Split('/'));
            else
                Write(response, 404, "{\"error\":\"nothing at " + path + "\"}");
        }

        /// <summary>The current parameter file, or 304 when the caller already has its version.</summary>
        private static void EmvParameters(HttpListenerRequest request, HttpListenerResponse response)
        {
            Dictionary<string, object> emv = (Dictionary<string, object>)state["emvParameters"];
            string version = (string)emv["version"];
            response.Headers[HttpResponseHeader.ETag] = version;
            if (request.Headers["If-None-Match"] == version)
                response.StatusCode = 304;
            else
                Write(response, 200, (string)emv["content"]);
        }

        private static void InstantFunding(string authId, HttpListenerResponse response)
        {
            Dictionary<string, object> companies = (Dictionary<string, object>)state["instantFunding"];
            if (companies.ContainsKey(authId))
                Write(response, 200, Json.Serialize(new Dictionary<string, object> { { "instantFundingEnabled", companies[authId] } }));
            else
                Write(response, 404, "{\"error\":\"unknown company " + authId + "\"}");
        }

        /// <summary>
        /// GET /rebill/{company auth id}/eligibility with the API key, and
        /// GET /rebill/{company auth id}/payments?lastPaymentId=N&pageSize=M (the payments after N, at most M).
        /// </summary>
        private static void Rebill(HttpListenerRequest request, HttpListenerResponse response, string[] path)
        {
            Dictionary<string, object> rebill = (Dictionary<string, object>)state["rebill"];
            Dictionary<string, object> companies = (Dictionary<string, object>)rebill["companies"];
            if (path.Length != 4 || !companies.ContainsKey(path[2]) || (path[3] != "eligibility" && path[3] != "payments"))
            {
                Write(response, 404, "{\"error\":\"unknown company or resource\"}");
                return;
            }
            Dictionary<string, object> company = (Dictionary<string, object>)companies[path[2]];
            if (path[3] == "eligibility")
            {
                if (request.Headers["Authorization"] != "Intuit_APIKey intuit_apikey=" + rebill["apiKey"])
                    Write(response, 401, "{\"error\":\"bad API key\"}");
                else
                {
                    if (company.ContainsKey("retryAfterSeconds"))
                        response.Headers["intuit_retry_after_seconds"] = company["retryAfterSeconds"].ToString();
                    Write(response, 200, Json.Serialize(company["eligibility"]));
                }
                return;
            }
            long last = long.Parse(request.QueryString["lastPaymentId"]);
            List<object> page = ((IEnumerable)company["payments"]).Cast<Dictionary<string, object>>()
                .Where(payment => Convert.ToInt64(payment["paymentId"]) > last)
                .OrderBy(payment => Convert.ToInt64(payment["paymentId"]))
                .Take(int.Parse(request.QueryString["pageSize"])).Cast<object>().ToList();
            Write(response, 200, Json.Serialize(new Dictionary<string, object> { { "payments", page } }));
        }

        private static void Write(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
