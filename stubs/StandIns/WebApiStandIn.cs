// Stand-in for the two web APIs: the OAuth token and brokerage-milestones REST endpoints (SFDCURL)
// and the attachment-documents API (ATTACHMENTURL), serving the records of a data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    class WebApiStandIn
    {
        // The stand-in's own account, the one that src/App.config ships.
        static readonly Dictionary<string, string> Account = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = "standin-client",
            ["client_secret"] = "standin-secret",
            ["username"] = "sync@standin.local",
            ["password"] = "standin-password"
        };

        readonly HashSet<string> tokens = new HashSet<string>();
        readonly JObject data;

        /// <summary>The data file holds brokeragePaymentMilestones, a list of records, and attachments, a list per attachmentId.</summary>
        public WebApiStandIn(string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public void Start()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8085/");
            listener.Start();
            listener.BeginGetContext(OnRequest, listener);
        }

        void OnRequest(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            listener.BeginGetContext(OnRequest, listener);
            HttpListenerContext context = listener.EndGetContext(result);
            int status = 200;
            object answer;
            string path = context.Request.Url.AbsolutePath;
            lock (this)
            {
                if (path == "/services/oauth2/token" && context.Request.HttpMethod == "POST")
                {
                    // The grant is read only from the query string and must match the fixed
                    // account exactly, unlike an OAuth 2.0 token endpoint, which takes the
                    // password grant in a form-encoded request body.
                    if (Account.All(pair => context.Request.QueryString[pair.Key] == pair.Value))
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        answer = new { access_token = token, token_type = "Bearer" };
                    }
                    else
                    {
                        status = 400;
                        answer = new { error = "invalid_grant", error_description = "authentication failure" };
                    }
                }
                else if (path == "/services/apexrest/api/brokeragePaymentMilestones" && context.Request.HttpMethod == "POST")
                {
                    string authorization = context.Request.Headers["Authorization"] ?? "";
                    if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
                    {
                        status = 401;
                        answer = new[] { new { errorCode = "INVALID_SESSION_ID", message = "Session expired or invalid" } };
                    }
                    else
                    {
                        JObject window = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                        DateTime from = (DateTime)window["fromDate"], to = (DateTime)window["toDate"];
                        answer = new
                        {
                            success = true,
                            errorMessage = "",
                            brokeragePaymentMilestones = (data["brokeragePaymentMilestones"] ?? new JArray())
                                .Where(record => (DateTime)record["lastModifiedDate"] >= from && (DateTime)record["lastModifiedDate"] < to)
                        };
                    }
                }
                else if (path == "/HerokuCommonAPI/getAttachmentDocuments" && context.Request.HttpMethod == "GET")
                {
                    string id = context.Request.QueryString["attachmentId"] ?? "";
                    answer = new { Success = true, errorMessage = "", attachments = data["attachments"]?[id] ?? new JArray() };
                }
                else
                {
                    status = 404;
                    answer = new { error = "not found" };
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + status);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
