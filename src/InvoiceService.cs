/*
 * Runs as a Windows service that, on start, stores a recurring Hangfire job in the SQL Server
 * database and lets a background server run RunBackground on that schedule. Each run walks a fixed
 * range of days. For each day it gets a bearer token, posts a one-day date window to a REST
 * endpoint, and writes every returned milestone through the usp_Invoice procedure. Records with a
 * non-empty attachment id trigger a download and a second procedure call that stores the first
 * attachment. Progress and errors go to a daily log file in a Logs folder beside the executable.
 */
using Hangfire;
using Hangfire.SqlServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using InvoiceService.Models;
using System.Data.SqlClient;


namespace InvoiceService
{
    public partial class InvoiceService : ServiceBase
    {

        /// <summary>
        /// Created in OnStart and disposed in OnStop; it polls the job storage and runs the
        /// scheduled job.
        /// </summary>
        private BackgroundJobServer _server;
        /// <summary>
        /// Receives, through ref, each command GetDataSet builds; that command is already disposed
        /// when the call returns.
        /// </summary>
        DbCommand _sqlcommand = null;
        /// <summary>
        /// Shared by every row written, though it builds a new database object on each call.
        /// </summary>
        private DataAccess dataAccess = new DataAccess();
        /// <summary>
        /// Built once when the service object is constructed, so a changed SFDCURL setting takes
        /// effect only after a restart.
        /// </summary>
        string apiUrl = (ConfigurationManager.AppSettings["SFDCURL"] + "/services/apexrest/api/brokeragePaymentMilestones");

        public InvoiceService()
        {
            InitializeComponent();

        }

        protected override void OnStart(string[] args)
        {
            // The job storage uses the same connection string as DataAccess, so jobs and invoice
            // data share one database.
            var sqlServerStorage = new SqlServerStorage(ConfigurationManager.ConnectionStrings["godrejcpmsConnectionString"].ToString());
            BackgroundJobServerOptions serverOption = new BackgroundJobServerOptions();
            serverOption.ServerName = "DatabaseConnection";
            // Must be set before the server below is created and before the job is registered,
            // since both read the current storage.
            JobStorage.Current = sqlServerStorage;
            _server = new BackgroundJobServer(serverOption);
            // Cron fields mean minute 0 of hours starting at 7 in steps of 6: 07:00, 13:00 and
            // 19:00. Registering again on each start updates the same recurring entry instead of
            // adding another.
            RecurringJob.AddOrUpdate(() => RunBackground(), "0 7/6 * * *");
        }

        /// <summary>
        /// Public so Hangfire can call it from the stored job expression. Each day is wrapped in
        /// its own try, so a failing day is logged and the loop moves on. A failure inside a row
        /// ends the remaining rows of that day.
        /// </summary>
        public void RunBackground()
        {
            
            Log("Logger", "===========================================================================");

            string fromDateTime, toDateTime;

            // Bounds are kept as strings in this format and reparsed with Convert.ToDateTime on
            // every pass.
            fromDateTime = new DateTime(2025, 1, 26, 0, 0, 0).ToString("yyyy-MM-dd HH:mm:ss");
            toDateTime = new DateTime(2025, 3, 1, 0, 0, 0).ToString("yyyy-MM-dd HH:mm:ss");

            // Inclusive: the pass where fromDateTime equals toDateTime still runs.
            while (Convert.ToDateTime(fromDateTime) <= Convert.ToDateTime(toDateTime))
            {

                var date = Convert.ToDateTime(fromDateTime);
                // The window is the day ending at fromDateTime. If fromDateTime is day D at 00:00,
                // fromDate is D-1 00:00 and toDate is D 00:00.
                string windowStartDateTime = date.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");

                Log("Logger", "Fetching data from " + DateTime.Parse(windowStartDateTime).ToString("yyyy/MM/dd h:mm tt") + " to " + DateTime.Parse(fromDateTime).ToString("yyyy/MM/dd h:mm tt"));

                //API Request Body
                Body body = new Body
                {
                    fromDate = windowStartDateTime,
                    toDate =fromDateTime,
                };

                // Produces a JSON object with fromDate and toDate string members, named exactly as
                // the Body properties.
                var json = JsonConvert.SerializeObject(body);
                Log("Logger", json);
                // A one-based counter for console progress, reset for each day.
                int rowIndex = 1;
                try
                {
                    // Gets a fresh token on every call. An HTTP error is rethrown and lands in the
                    // catch below, which skips the rest of that day.
                    var postString = sendRequest(json, apiUrl);
                    Log("Logger", "Data fetched from API");
                    Invoices response = JsonConvert.DeserializeObject<Invoices>(postString);

                    // An empty message is logged as NA. A null one is concatenated as an empty
                    // string.
                    var errorMessage = response.errorMessage == "" ? "NA" : response.errorMessage;
                    Log("Logger", "errorMessage : " + errorMessage);
                    // A missing milestone list throws here and is logged by the catch below.
                    Log("Logger", "Total records pulled: " + response.brokeragePaymentMilestones.Count);

                    foreach (var obj in response.brokeragePaymentMilestones)
                    {

                        // Arguments are name, type, value, direction groups, as DataAccess
                        // expects. The two DateTime fields are sent as formatted strings. The
                        // UPDATE_INV flag separates this call from the attachment call to the same
                        // procedure.
                        dataAccess.GetDataSet("usp_Invoice", ref _sqlcommand
                                        , "@BookingId", System.Data.SqlDbType.VarChar, obj.bookingId, ParameterDirection.Input
                                        , "@PoNumber", System.Data.SqlDbType.VarChar, obj.poNumber, ParameterDirection.Input
                                        , "@BrokerageType", System.Data.SqlDbType.VarChar, obj.brokerageType, ParameterDirection.Input
                                        , "@BrokerageDue", System.Data.SqlDbType.VarChar, obj.brokerageDue, ParameterDirection.Input
                                        , "@Active", System.Data.SqlDbType.VarChar, obj.active, ParameterDirection.Input
                                        , "@ChequeNo", System.Data.SqlDbType.VarChar, obj.chequeNo, ParameterDirection.Input
                                        , "@BrokerageDuePercentage", System.Data.SqlDbType.VarChar, obj.brokerageDuePercentage, ParameterDirection.Input
                                        , "@DueForPayment", System.Data.SqlDbType.VarChar, obj.dueForPayment, ParameterDirection.Input
                                        , "@DueDate", System.Data.SqlDbType.VarChar, obj.dueDate, ParameterDirection.Input
                                        , "@AmountPaidByCustomerPercentage", System.Data.SqlDbType.VarChar, obj.amountPaidByCustomerPercentage, ParameterDirection.Input
                                        , "@SESNumber", System.Data.SqlDbType.VarChar, obj.SESNumber, ParameterDirection.Input
                                        , "@RegistrationDateCriteriaApplicable", System.Data.SqlDbType.VarChar, obj.registrationDateCriteriaApplicable, ParameterDirection.Input
                                        , "@AmountPaidByCustomer", System.Data.SqlDbType.VarChar, obj.amountPaidByCustomer, ParameterDirection.Input
                                        , "@InvoiceNumber", System.Data.SqlDbType.VarChar, obj.invoiceNumber, ParameterDirection.Input
                                        , "@LastModifiedDate", System.Data.SqlDbType.VarChar, obj.lastModifiedDate.ToString("yyyy-MM-dd HH:mm:ss"), ParameterDirection.Input
                                        , "@AttachmentId", System.Data.SqlDbType.VarChar, obj.attachmentId, ParameterDirection.Input
                                        , "@bpm18digitId", System.Data.SqlDbType.VarChar, obj.bpm18digitId, ParameterDirection.Input
                                        , "@createdDate", System.Data.SqlDbType.VarChar, obj.createdDate.ToString("yyyy-MM-dd HH:mm:ss"), ParameterDirection.Input
                                        , "@flag", System.Data.SqlDbType.VarChar, "UPDATE_INV", ParameterDirection.Input
                                        , "@bpmTaxCode", System.Data.SqlDbType.VarChar, obj.bpmTaxCode, ParameterDirection.Input
                               );

                        // Only an empty string skips the download; a null id passes this check.
                        if (obj.attachmentId != "")
                        {
                            using (WebClient client = new WebClient())
                            {
                                // A plain GET to the ATTACHMENTURL host, sent without the bearer
                                // token used for the milestone request.
                                var attachmentResponse = client.DownloadString(ConfigurationManager.AppSettings["ATTACHMENTURL"] + "/HerokuCommonAPI/getAttachmentDocuments?attachmentId=" + obj.attachmentId);
                                Attachments attachmentObject = JsonConvert.DeserializeObject<Attachments>(attachmentResponse);
                                // Only the first attachment is stored. A null attachments list
                                // throws and ends the day's remaining rows.
                                if (attachmentObject.attachments.Count != 0)
                                {
                                    // Sends only the keys and the attachment fields, with the
                                    // UPDATE_ATTC flag.
                                    dataAccess.GetDataSet("usp_Invoice", ref _sqlcommand
                                        , "@BookingId", System.Data.SqlDbType.VarChar, obj.bookingId, ParameterDirection.Input
                                        , "@PoNumber", System.Data.SqlDbType.VarChar, obj.poNumber, ParameterDirection.Input
                                        , "@bpm18digitId", System.Data.SqlDbType.VarChar, obj.bpm18digitId, ParameterDirection.Input
                                        , "@AttachmentId", System.Data.SqlDbType.VarChar, obj.attachmentId, ParameterDirection.Input
                                        , "@AttachmentFileName", System.Data.SqlDbType.VarChar, attachmentObject.attachments[0].fileName, ParameterDirection.Input
                                        , "@AttachmentBody", System.Data.SqlDbType.VarChar, attachmentObject.attachments[0].attachmentBody, ParameterDirection.Input
                                        , "@flag", System.Data.SqlDbType.VarChar, "UPDATE_ATTC", ParameterDirection.Input
                                     );
                                }
                            }
                        }

                        Console.WriteLine("Rows : " + rowIndex);

                        // The carriage return moves back to the start of the line, so the counter
                        // overwrites itself.
                        Console.Write("\r{0}/{1} inserted", rowIndex, response.brokeragePaymentMilestones.Count);
                        rowIndex++;
                    }

                    Console.WriteLine("Done Complete");
                }
                catch (Exception ex)
                {
                    // The loop then moves on to the next day.
                    Log("Error", ex.Message + "\tStack error:" + ex.StackTrace);
                }
                Log("Logger", "===========================================================================");
                // An empty type gives no prefix, so this writes a line holding only a tab as a
                // separator.
                Log("", "");

                // Advances one day from the parsed date and keeps its time of day.
                fromDateTime = date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            }
            

        }

        protected override void OnStop()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Opens, appends to and closes the file on every call. The Logs folder must already exist,
        /// or File.AppendText throws. The path is resolved from the assembly location, not the
        /// working directory.
        /// </summary>
        private void Log(string type, String message)
        {
            var log = getLogText(type);
            var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (StreamWriter sw = File.AppendText(exePath + "\\Logs\\" + getLogFileName()))
            {
                sw.WriteLine(log + "\t" + message);
            }
        }

        private string getLogFileName()
        {
            // A new file starts on each local calendar day.
            return "LOG_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt";
        }

        private string getLogText(string type)
        {
            if (type != "")
                return "[" + DateTime.Now.ToString() + "]" + "[" + type + "]";
            else
                return "";

        }

        private string sendRequest(string body, string url)
        {
            // An invalid body is only logged; the request is still sent.
            if (!IsValidJson(body))
            {
                Log("Invalid JSON format!", body);
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // A new token is requested for every call.
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + getToken();
                    Log("Sending request to ", url);
                    Log("Request Body: ", body);
                    return client.UploadString(url, "POST", body);
                }
                catch (WebException ex)
                {
                    string errorMessage = "";
                    // When the server replied, its error body is read and logged, and then the
                    // bare throw keeps the original stack trace.
                    if (ex.Response != null)
                        using (WebResponse errorResponse = ex.Response)
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                            errorMessage = reader.ReadToEnd();
                    Log("HTTP Error: " + ex.Message, errorMessage);

                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true only for a JSON object, because JObject.Parse rejects arrays and plain
        /// values.
        /// </summary>
        private bool IsValidJson(string str)
        {
            try
            {
                JObject.Parse(str);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts a form to a token URL whose query string is assembled from the app settings, then
        /// returns the access_token member of the JSON reply. A reply without that member throws
        /// KeyNotFoundException.
        /// </summary>
        public string getToken()
        {
            using (WebClient client = new WebClient())
            {
                NameValueCollection formValues = new NameValueCollection();
                // UploadValues sends this single empty field as a form-encoded POST body.
                formValues.Add("param1", "");
                // This setting is process-wide, so it also applies to the later request and
                // attachment calls.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Uri uri = new Uri(ConfigurationManager.AppSettings["SFDCURL"] + ConfigurationManager.AppSettings["GRANTSERVICE"] + "&client_id=" + ConfigurationManager.AppSettings["CLIENTID"] + "&client_secret=" + ConfigurationManager.AppSettings["CLIENTSECRET"]
                    + "&username=" + ConfigurationManager.AppSettings["USERNAME"] + "&password=" + ConfigurationManager.AppSettings["Password"], UriKind.Absolute);
                byte[] responsebyte = client.UploadValues(uri, formValues);
                string responsebody = Encoding.UTF8.GetString(responsebyte);
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> dictionary = (Dictionary<string, object>)js.DeserializeObject(responsebody);
                return dictionary["access_token"].ToString();
            }
        }

        /// <summary>
        /// The posted request payload. Its lowercase property names become the JSON keys unchanged.
        /// </summary>
        public class Body
        {
            public string fromDate { get; set; }
            public string toDate { get; set; }
        }
    }
}
