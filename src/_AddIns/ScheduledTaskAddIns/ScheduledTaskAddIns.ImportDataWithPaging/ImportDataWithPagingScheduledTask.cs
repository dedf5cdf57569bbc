/*
 * Pulls XML from an ERP web service, reached either through a URL and security key or through a
 * preconfigured endpoint, and feeds each response into the XML source file of a saved import
 * activity before running that job. With paging on, ImportData recurses once per page. Each call
 * builds a request with a Qty page size, fetches a response, runs the job and certifies the
 * response's batch id back to the service. The recursion ends when a response has no rows or
 * carries an empty-GUID batch id. Shared instance state links the calls: isFirstRequest limits the
 * reimport and checkpoint flags to the first request, and requestStopWatch spaces requests apart.
 * Run wraps everything and reports the outcome by mail and to the task log.
 */
using Dynamicweb.Content.Files;
using Dynamicweb.Core;
using Dynamicweb.Core.Helpers;
using Dynamicweb.DataIntegration.EndpointManagement;
using Dynamicweb.DataIntegration.Integration;
using Dynamicweb.DataIntegration.Integration.ERPIntegration;
using Dynamicweb.DataIntegration.Integration.Notifications.Integration;
using Dynamicweb.DataIntegration.Providers.DynamicwebProvider;
using Dynamicweb.DataIntegration.Providers.XmlProvider;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Editors;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace Dynamicweb.DataIntegration.ScheduledTaskAddIns.ImportDataWithPaging
{
    /// <summary>
    /// Registers the class as a scheduled task add-in. The public properties below are its settings
    /// in the task editor, and GetOptions fills the two drop-down settings.
    /// </summary>
    [AddInName(".ImportDataWithPaging")]
    [AddInLabel("Import data with paging add-in")]
    [AddInDescription("Import data with custom request, paging and batch certification.")]
    [AddInIgnore(false)]
    public class ImportDataWithPagingScheduledTask : BatchIntegrationScheduledTaskAddin, IDropDownOptions
    {
        /// <summary>
        /// Points at the batchId attribute on the root tables element. It is read to certify a
        /// page, to detect the end of the export (an empty GUID) and to blank the id while hashing
        /// a response.
        /// </summary>
        private const string XPathBatchId = "/tables/@batchId";

        /// <summary>
        /// Resolves the chosen endpoint in SendRequest and GetXmlRequest, and lists endpoints for
        /// the drop-down.
        /// </summary>
        private readonly EndpointService _endpointService = new EndpointService();

        /// <summary>
        /// Used as the initial PageSize, and again whenever GetXmlRequest finds PageSize below 1.
        /// </summary>
        private static readonly int DefaultPageSize = 1000;

        /// <summary>
        /// Holds an endpoint id as a string, which is the key GetOptions stores for each endpoint.
        /// When it is non-empty, requests go through the endpoint service and WebServiceUrl and
        /// SecurityKey are not used.
        /// </summary>
        [AddInParameter("Preconfigured endpoint")]
        [AddInParameterEditor(typeof(DropDownParameterEditor), "HideParameters=Web_service_URL,Security_key;NewGUI=true")]
        public string Endpoint
        {
            get;
            set;
        }

        [AddInParameter("Web service URL")]
        [AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        [AddInParameterGroup("General")]
        public string WebServiceUrl
        {
            get;
            set;
        }

        [AddInParameter("Security key")]
        [AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;password=true;")]
        [AddInParameterGroup("General")]
        public string SecurityKey
        {
            get;
            set;
        }

        /// <summary>
        /// The base request document; paging and batching options are added as attributes on its
        /// root element. For a Dynamicweb service endpoint a non-empty value here replaces the
        /// endpoint body, while any other endpoint type always uses its own body.
        /// </summary>
        [AddInParameter("Request XML")]
        [AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;infoText=When Preconfigured endpoint is selected: This parameter only works with standard Dynamicweb codeunit service Endpoint")]
        [AddInParameterGroup("General")]
        public string RequestXml
        {
            get;
            set;
        }

        /// <summary>
        /// Job file name without the .xml extension, looked up under Integration/jobs; it also
        /// starts the log file name.
        /// </summary>
        [AddInParameter("Import activity")]
        [AddInParameterEditor(typeof(DropDownParameterEditor), "NewGUI=true;")]
        [AddInParameterGroup("General")]
        public string ImportActivity
        {
            get;
            set;
        }

        /// <summary>
        /// GetRequestTimeout turns 0 or less into TimeSpan.Zero. The timeout is passed only in URL
        /// mode, not to endpoint calls.
        /// </summary>
        [AddInParameter("Request timeout in minutes (default 30)")]
        [AddInParameterEditor(typeof(IntegerNumberParameterEditor), "allowNegativeValues=false;maxValue=360;")]
        [AddInParameterGroup("General")]
        public int RequestTimeoutMinutes { get; set; } = 30;

        /// <summary>
        /// Adds ReimportTable="true" to the first request only; every later request sends
        /// ReimportTable="false".
        /// </summary>
        [AddInParameter("Reimport data")]
        [AddInParameterEditor(typeof(YesNoParameterEditor), "")]
        [AddInParameterGroup("Batching")]
        public bool Reimport
        {
            get;
            set;
        }

        [AddInParameter("Set checkpoint to Now")]
        [AddInParameterEditor(typeof(YesNoParameterEditor), "")]
        [AddInParameterGroup("Batching")]
        public bool SetCheckpointToNow
        {
            get;
            set;
        }

        /// <summary>
        /// Added to every page request and to every certify request.
        /// </summary>
        [AddInParameter("Custom modifier")]
        [AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;infoText=When two instances of a website point to one ERP instance, CustomModifier allows the data to be synchronized independently")]
        [AddInParameterGroup("Batching")]
        public string CustomModifier
        {
            get;
            set;
        }

        /// <summary>
        /// When false, one request is made and its response is run through the job once, with no
        /// certification and no recursion.
        /// </summary>
        [AddInParameter("Enable paging")]
        [AddInParameterEditor(typeof(YesNoParameterEditor), "")]
        [AddInParameterGroup("Paging")]
        public bool EnablePaging { get; set; } = true;

        [AddInParameter("Page size (default 1000)")]
        [AddInParameterEditor(typeof(IntegerNumberParameterEditor), "allowNegativeValues=false;")]
        [AddInParameterGroup("Paging")]
        public int PageSize { get; set; } = DefaultPageSize;

        /// <summary>
        /// When true, one Job object is reused across pages and each page is stamped
        /// ExportIsDone="False". After the last page an empty tables document stamped "True" is
        /// run, and the job-finished notification fires only then.
        /// </summary>
        [AddInParameter("Run Import Activity after all data is retrieved from the Web service")]
        [AddInParameterEditor(typeof(YesNoParameterEditor), "")]
        [AddInParameterGroup("Paging")]
        public bool LoadAllPagesIntoTemporaryTables
        {
            get;
            set;
        }

        /// <summary>
        /// Minimum gap between attempts in ExecuteRequest, kept with requestStopWatch; 0 turns the
        /// wait off.
        /// </summary>
        [AddInParameter("Delay between requests in seconds")]
        [AddInParameterEditor(typeof(IntegerNumberParameterEditor), "allowNegativeValues=false;maxValue=60;")]
        [AddInParameterGroup("Paging")]
        public int RequestDelaySeconds { get; set; } = 1;

        /// <summary>
        /// Attempts ExecuteRequest makes when sending fails or a page repeats the previous one. The
        /// do-while always makes at least one attempt, even with 0.
        /// </summary>
        [AddInParameter("Maximum times to repeat a request (between failed or same responses)")]
        [AddInParameterEditor(typeof(IntegerNumberParameterEditor), "allowNegativeValues=false;maxValue=10000;")]
        [AddInParameterGroup("Paging")]
        public int MaximumRepeat { get; set; } = 1;

        /// <summary>
        /// Cleared by the first GetXmlRequest call, so only that request carries the Reimport and
        /// SetCheckpointToNow flags.
        /// </summary>
        bool isFirstRequest = true;

        /// <summary>
        /// Restarted after each send attempt in ExecuteRequest when a delay is set, so it measures
        /// time since the last attempt there. Certify requests do not restart it.
        /// </summary>
        Stopwatch requestStopWatch = new Stopwatch();

        /// <summary>
        /// A false result from ImportData mails the log file's text, or the exception message if no
        /// log file exists. An exception that left success true is turned into failure and its
        /// message is mailed, and otherwise a success mail is sent. The log file is copied into the
        /// task log in every case.
        /// </summary>
        public override bool Run()
        {
            // Called by the scheduler to execute the task

            SetupLogging();
            bool success = true;
            string logFileFullPath = null;
            string error = null;
            XmlDocument lastResponse = null;

            try
            {
                CheckAccessToDataIntegrationModule();
                // For example, activity "A;B" yields a name starting "A--B", followed by the local
                // timestamp with up to seven fraction digits (trailing zeros dropped by FFFFFFF)
                // and ".log".
                string logFileName = (ImportActivity ?? string.Empty).Replace(";", "--") + DateTime.Now.ToString("yyyyMMdd-HHmmssFFFFFFF") + ".log";
                logFileFullPath = SystemInformation.MapPath("/Files/System/Log/DataIntegration/" + logFileName);
                if (!string.IsNullOrEmpty(ImportActivity))
                {
                    // Passing a null job makes ImportData load the job from this path; the empty
                    // hash makes the first response acceptable whatever it contains.
                    string jobFilePath = SystemInformation.MapPath(string.Concat("/Files/", FilesAndFolders.GetFilesFolderName(), "/Integration/jobs/")) + ImportActivity + ".xml";
                    success = ImportData(null, jobFilePath, logFileFullPath, string.Empty, out lastResponse);
                }
                else
                {
                    Logger.Log("No Data Import activity found, no data imported");
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            finally
            {
                // success is false only when ImportData returned false. An exception leaves
                // success at true with error set, which the next branch handles.
                if (!success)
                {
                    string mailMessage =  error;
                    if (System.IO.File.Exists(logFileFullPath))
                    {
                        mailMessage = System.IO.File.ReadAllText(logFileFullPath, System.Text.Encoding.UTF8);
                    }
                    SafelySendMail(mailMessage, Information.MessageType.Error);
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    success = false;
                    SafelySendMail(error, Information.MessageType.Error);
                }
                else
                {
                    SafelySendMail("Scheduled task completed successfully");
                }

                // Copies the import log into the task log whichever branch ran above.
                AddFileContentToLog(new List<string> { logFileFullPath });

                if (!string.IsNullOrEmpty(error))
                {
                    Logger.Log(error);
                }
            }
            WriteTaskResultToLog(success);
            return success;
        }

        /// <summary>
        /// Handles one page per call and recurses for the next, so the recursion depth equals the
        /// page count. lastResponseHash is the hash of the previous page, letting ExecuteRequest
        /// reject a repeated response. The out parameter is overwritten by each nested call, so it
        /// ends as the final response. Missing job parts, an empty request or a null response throw
        /// instead of returning false.
        /// </summary>
        bool ImportData(Job job, string jobPath, string logFileFullPath, string lastResponseHash, out XmlDocument lastResponse)
        {
            bool success = true;
            lastResponse = null;
            var request = GetXmlRequest();

            // A fresh Job is loaded from the file for every page unless pages accumulate into the
            // same job through the temporary tables.
            if (job == null || !LoadAllPagesIntoTemporaryTables)
            {
                job = new Job(jobPath, Path.GetFileName(logFileFullPath));
            }

            if (job != null && job.Source != null && job.Destination != null && !string.IsNullOrEmpty(request))
            {
                lastResponse = ExecuteRequest(request, lastResponseHash);

                if (lastResponse != null)
                {
                    // Paging off always runs the job once here, because IsExportDone is then true
                    // and only the !EnablePaging test admits the branch.
                    bool isExportDone = IsExportDone(lastResponse);
                    if (!EnablePaging || !isExportDone)
                    {
                        if (!(job.Source is XmlProvider))
                        {
                            success = false;
                            throw new Exception(string.Format("Source Provider in the '{0}' activity is not an xml provider", job));
                        }
                        success = ExecuteJob(job, logFileFullPath, false, lastResponse);
                        // Certification and the next request happen only after this page's job
                        // succeeded; a failed page ends the recursion with false.
                        if (success && EnablePaging)
                        {
                            SendCertifyBatchMessage(lastResponse);
                            // The hash is taken from the current page before the nested call
                            // reassigns lastResponse.
                            success = ImportData(LoadAllPagesIntoTemporaryTables ? job : null, jobPath, logFileFullPath, GetResponseHash(lastResponse), out lastResponse);
                        }
                    }
                    else if (EnablePaging & isExportDone)
                    {
                        if (LoadAllPagesIntoTemporaryTables)
                        {
                            // The final empty document carries ExportIsDone="True" from
                            // ExecuteJob, so the job sees completion and the notification fires.
                            var exportIsDoneDocument = new XmlDocument();
                            exportIsDoneDocument.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><tables></tables>");

                            success = ExecuteJob(job, logFileFullPath, true, exportIsDoneDocument);
                        }
                        else if (job.Destination is DynamicwebProvider providerDW)
                        {
                            var indexUpdate = providerDW.RepositoriesIndexUpdate;
                            if (!string.IsNullOrEmpty(indexUpdate))
                            {
                                // For example, "A,,B" becomes ["A","B"], because empty entries are
                                // dropped.
                                providerDW.UpdateIndexes(indexUpdate.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList());
                            }
                        }
                    }
                }
                else
                {
                    success = false;
                    // Reached when ExecuteRequest's last attempt failed to send or did not parse
                    // as XML.
                    throw new Exception(string.Format("Xml returned from the web service: '{0}' is empty", WebServiceUrl));
                }
            }
            else
            {
                success = false;
                throw new Exception("Data job creation failed.");
            }

            return success;
        }

        /// <summary>
        /// Points both providers at the Files folder and stamps ExportIsDone when pages are
        /// accumulated. It then writes the document into the XML source file and runs the job.
        /// Exceptions from the run become false plus a line in the log file that Run mails on
        /// failure.
        /// </summary>
        bool ExecuteJob(Job job, string logFileFullPath, bool exportIsDone, XmlDocument doc)
        {
            bool success = true;

            job.Destination.WorkingDirectory = SystemInformation.MapPath("/Files/");
            job.Destination.FilesFolderName = FilesAndFolders.GetFilesFolderName() + "/";
            job.Source.WorkingDirectory = SystemInformation.MapPath("/Files/");
            job.Source.FilesFolderName = FilesAndFolders.GetFilesFolderName() + "/";

            if (EnablePaging && LoadAllPagesIntoTemporaryTables)
            {
                // Only a root named tables is accepted, so the ExportIsDone flag always lands on
                // the element the job reads.
                XmlNode tablesNode = doc.SelectSingleNode("/tables");
                // If not root element throw Exception, because node must exist to avoid Deleting not final source data
                if (tablesNode != null)
                {
                    if (tablesNode.Attributes["ExportIsDone"] == null)
                    {
                        tablesNode.Attributes.Append(doc.CreateAttribute("ExportIsDone"));
                    }
                    // bool.ToString gives "True" or "False".
                    tablesNode.Attributes["ExportIsDone"].Value = exportIsDone.ToString();
                }
                else
                {
                    throw new System.Exception("ExecuteJob: If LoadAllPagesIntoTemporaryTables is ON response xml must have root <tables> element");
                }
            }

            ((XmlProvider)job.Source).WriteToSourceFile(doc.OuterXml);

            // Stop updating indexes in the middle of paging, since some indexes depend on source (EcomVariantIndex depends on EcomProducts)
            if (!LoadAllPagesIntoTemporaryTables && EnablePaging && job.Destination is DynamicwebProvider providerDW)
            {
                // The Job is reloaded for each page in this mode, so clearing the list only
                // affects the current page's job.
                if (!string.IsNullOrEmpty(providerDW.RepositoriesIndexUpdate))
                {
                    providerDW.RepositoriesIndexUpdate = null;
                }
            }

            try
            {
                success = job.Run();
            }
            catch (Exception e)
            {
                success = false;
                TextFileHelper.WriteTextFile(string.Format("{0}: Error occured: {1}{2}", DateTime.Now.ToString(), e.Message, Environment.NewLine), logFileFullPath, true);
            }
            finally
            {
                // When LoadAllPagesIntoTemporaryTables or exportIsDone do not fire notifications - the last page has executed, notification will fire
                // or no parameter EnablePaging has selected - fire notification
                if ((!EnablePaging || !LoadAllPagesIntoTemporaryTables) || exportIsDone)
                {
                    // The first argument is true when the job failed.
                    NotificationManager.Notify("DWN_INTEGRATION_JOBFINISHED", new JobFinishedIntegrationArgs(!success, logFileFullPath, job));
                }
            }

            return success;
        }

        /// <summary>
        /// Returns null for a null document, a missing attribute or an XPath error, and logs the
        /// error.
        /// </summary>
        XmlNode GetBatchIdNode(XmlDocument xDoc)
        {
            XmlNode batchIdNode = null;

            if (xDoc != null)
            {
                try
                {
                    batchIdNode = xDoc.SelectSingleNode(XPathBatchId);
                }
                catch (Exception e)
                {
                    Logger.Log("There was an error getting the batch id node. " + e.Message);
                }
            }

            return batchIdNode;
        }

        /// <summary>
        /// Returns the batchId attribute value, or null when there is no such attribute.
        /// </summary>
        string GetBatchId(XmlDocument xDoc)
        {
            string batchId = null;
            XmlNode batchIdNode = GetBatchIdNode(xDoc);
            if (batchIdNode != null)
            {
                batchId = batchIdNode.Value;
            }

            return batchId;
        }

        /// <summary>
        /// Hashes the whole document with its batch id blanked, so two pages that differ only in
        /// batchId get the same MD5 and count as repeats. The id is written back afterwards because
        /// the same document is later read for certification.
        /// </summary>
        string GetResponseHash(XmlDocument xDoc)
        {
            string responseHash = null;
            if (xDoc != null)
            {
                //Get batch id from the response
                var batchIdXmlNode = GetBatchIdNode(xDoc);
                string batchId = null;
                if (batchIdXmlNode != null)
                {
                    batchId = batchIdXmlNode.Value;
                    batchIdXmlNode.Value = string.Empty;
                }
                responseHash = StringHelper.Md5HashToString(xDoc.OuterXml);

                if ((batchIdXmlNode != null) && !string.IsNullOrEmpty(batchId))
                {
                    batchIdXmlNode.Value = batchId;
                }
            }

            return responseHash;
        }

        /// <summary>
        /// Builds a request from RequestXml in URL mode, or from GetXmlRequest in endpoint mode. It
        /// adds CertifyBatchAsSuccessful set to the page's batch id, plus CustomModifier, and sends
        /// it. The reply is only logged, and any error is logged and swallowed, so a failed
        /// certification never fails the task.
        /// </summary>
        void SendCertifyBatchMessage(XmlDocument xmlResponse)
        {
            if (xmlResponse != null)
            {
                try
                {
                    var batchId = GetBatchId(xmlResponse);
                    if (string.IsNullOrEmpty(batchId))
                    {
                        // Math.Min keeps Substring within range when the response is shorter than
                        // 200 characters.
                        Logger.Log("There is no batch id in the response. Response (first 200 characters): " + xmlResponse.OuterXml.Substring(0, Math.Min(200, xmlResponse.OuterXml.Length)));

                        return;
                    }

                    Logger.Log("Batch id from response is: " + batchId + ".");

                    var requestXmlDocument = new XmlDocument();
                    // In endpoint mode this request also carries Qty and ReimportTable="false",
                    // because isFirstRequest was already cleared by the page request.
                    requestXmlDocument.LoadXml(string.IsNullOrEmpty(Endpoint) ? RequestXml : GetXmlRequest());

                    var certifyBatchAsSuccessfulAttribute = requestXmlDocument.CreateAttribute("CertifyBatchAsSuccessful");
                    requestXmlDocument.DocumentElement.Attributes.Append(certifyBatchAsSuccessfulAttribute).Value = batchId;

                    if (!string.IsNullOrEmpty(CustomModifier))
                        requestXmlDocument.DocumentElement.SetAttribute("CustomModifier", CustomModifier);

                    if (LogRequestAndResponse)
                    {
                        Logger.Log($"Request: {requestXmlDocument.InnerXml}.");
                    }

                    string responseBatch = SendRequest(requestXmlDocument.InnerXml);

                    if (LogRequestAndResponse)
                    {
                        Logger.Log($"Response: {responseBatch}.");
                    }

                    Logger.Log("Sent notification to ERP to certify batch id: " + batchId);
                }
                catch (Exception e)
                {
                    Logger.Log("There was an error setting the batch id certify response to the ERP service. " + e.Message);
                }
            }
        }

        /// <summary>
        /// For example, batchId "00000000-0000-0000-0000-000000000000" ends the export. A missing
        /// or non-GUID id does not, unless the response has no rows.
        /// </summary>
        private bool IsExportDone(XmlDocument response)
        {
            return !EnablePaging || IsXmlEmpty(response) || IsEmptyGuid(GetBatchId(response));
        }

        /// <summary>
        /// A null document, a document with no nodes, or a tables root whose children are all empty
        /// counts as empty. For example, &lt;tables&gt;&lt;table/&gt;&lt;/tables&gt; is empty and
        /// &lt;tables&gt;&lt;table&gt;&lt;row/&gt;&lt;/table&gt;&lt;/tables&gt; is not. A document
        /// whose root is not tables counts as non-empty.
        /// </summary>
        private bool IsXmlEmpty(XmlDocument xDoc)
        {
            if (xDoc != null)
            {
                if (xDoc.ChildNodes.Count == 0)
                {
                    return true;
                }
                else if(xDoc.ChildNodes.Count >= 1)
                {
                    var node = xDoc.SelectSingleNode("/tables");
                    if (node != null)
                    {
                        if (node.ChildNodes.Count > 0)
                        {
                            foreach (XmlNode child in node.ChildNodes)
                            {
                                if(child.ChildNodes.Count > 0)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A null or unparsable string returns false.
        /// </summary>
        private bool IsEmptyGuid(string guidStr)
        {
            return Guid.TryParse(guidStr, out Guid guid) && guid == Guid.Empty;
        }

        /// <summary>
        /// Loops until an acceptable response arrives or MaximumRepeat attempts are used. Send
        /// exceptions are logged and swallowed, and a null or empty response simply leads to
        /// another attempt. A non-empty response that is not valid XML parses to null, whose hash
        /// never matches, so it ends the loop and returns null. Only a valid but repeated page
        /// exhausting the attempts throws.
        /// </summary>
        XmlDocument ExecuteRequest(string request, string lastResponseHash)
        {
            XmlDocument responseXmlDocument = null;
            string responseString = null;
            int triesCount = 0;
            TimeSpan requestDelay = GetRequestDelay();
            do
            {
                if (LogRequestAndResponse)
                {
                    Logger.Log($"Request: {request}.");
                }

                try
                {
                    if(requestDelay != TimeSpan.Zero)
                    {
                        // No wait on the first attempt, since the stopwatch is not running yet.
                        // For example, with a 1 s delay and 0.3 s elapsed, two 500 ms sleeps run
                        // and the gap becomes about 1.3 s.
                        if (requestStopWatch.IsRunning && requestStopWatch.Elapsed < requestDelay)
                        {
                            do
                            {
                                Thread.Sleep(500);
                            }
                            while (requestStopWatch.Elapsed < requestDelay);
                            requestStopWatch.Stop();
                        }
                    }

                    responseString = SendRequest(request);
                }
                catch (Exception e)
                {
                    Logger.Log(string.Format("Error occurred when sending request to remote system: {0}", e.Message));
                }
                finally
                {
                    if(requestDelay != TimeSpan.Zero)
                    {
                        // Restarted after failures as well, so failed attempts are spaced out too.
                        requestStopWatch.Restart();
                    }

                    triesCount++;
                }

                if (LogRequestAndResponse)
                {
                    Logger.Log($"Response: {responseString}.");
                }

                // Parsed before the emptiness check, so an empty response also logs a parse error.
                responseXmlDocument = StringToXml(responseString);

                if (!string.IsNullOrEmpty(responseString))
                {
                    ValidateLicense(responseString);

                    // Accepted when there is no previous page to compare, or when the content
                    // changed apart from the batch id.
                    if (string.IsNullOrEmpty(lastResponseHash) || GetResponseHash(responseXmlDocument) != lastResponseHash)
                    {
                        break;
                    }
                    else if (triesCount == MaximumRepeat)
                    {
                        throw new System.Exception("Same response was returned from the remote system. Request: " + request + ".");
                    }
                }
            }
            while (triesCount < MaximumRepeat);
           

            responseString = null; 

            return responseXmlDocument;
        }

        /// <summary>
        /// Endpoint mode looks up the endpoint by id on every call. For a Dynamicweb service
        /// endpoint it wraps the request with GetDynamicwebServiceSoapBody; other endpoint types
        /// get the raw request.
        /// </summary>
        string SendRequest(string request)
        {
            if (string.IsNullOrEmpty(Endpoint))
            {
                return ErpServiceCaller.GetDataFromRequestString(WebServiceUrl, SecurityKey, request, GetRequestTimeout(), Logger);
            }

            var endpointObj = _endpointService.GetEndpointById(Converter.ToInt32(Endpoint));
            return _endpointService.IsDynamicwebServiceEndpoint(endpointObj) ?
                _endpointService.Execute(endpointObj.Id, _endpointService.GetDynamicwebServiceSoapBody(endpointObj, request)) :
                _endpointService.Execute(endpointObj.Id, request);
        }

        /// <summary>
        /// Zero or negative minutes give TimeSpan.Zero; 45, for example, gives a 45-minute span.
        /// </summary>
        private TimeSpan GetRequestTimeout()
        {
            if(RequestTimeoutMinutes <= 0)
            {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromMinutes(RequestTimeoutMinutes);
        }

        private TimeSpan GetRequestDelay()
        {
            if(RequestDelaySeconds <= 0)
            {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromSeconds(RequestDelaySeconds);
        }

        /// <summary>
        /// If the chosen base string does not parse as XML, it is returned unchanged with no
        /// attributes added.
        /// </summary>
        string GetXmlRequest()
        {
            string xmlString = RequestXml;

            // Endpoint has choosen
            if (!string.IsNullOrEmpty(Endpoint))
            {
                var endpointObj = _endpointService.GetEndpointById(Converter.ToInt32(Endpoint));

                // Endpoint is not dynamicweb type or requestXml is empty -> Get Body of selected Endpoint
                if (!_endpointService.IsDynamicwebServiceEndpoint(endpointObj) || string.IsNullOrEmpty(RequestXml))
                {
                    // For a Dynamicweb service endpoint, the request is derived from the endpoint
                    // body with GetDynamicwebServiceRequest; otherwise the raw body is used.
                    xmlString = _endpointService.IsDynamicwebServiceEndpoint(endpointObj) ? _endpointService.GetDynamicwebServiceRequest(endpointObj.Body) : endpointObj.Body;
                }
            }

            var xmlRequest = StringToXml(xmlString);
            if (xmlRequest != null)
            {
                if (EnablePaging)
                {
                    if (PageSize < 1)
                    {
                        // The reset is written back to the property, so a PageSize of 0 sends
                        // Qty="1000" on this and every later request.
                        PageSize = DefaultPageSize;
                    }

                    xmlRequest.DocumentElement.SetAttribute("Qty", PageSize.ToString());
                }

                if (isFirstRequest)
                {
                    if (Reimport)
                        xmlRequest.DocumentElement.SetAttribute("ReimportTable", "true");

                    if (SetCheckpointToNow)
                        xmlRequest.DocumentElement.SetAttribute("SetCheckpointToNow", "true");

                    isFirstRequest = false;
                }
                else
                {
                    // SetCheckpointToNow is simply omitted after the first request, while
                    // ReimportTable is set to false explicitly.
                    xmlRequest.DocumentElement.SetAttribute("ReimportTable", "false");
                }

                if (!string.IsNullOrEmpty(CustomModifier))
                    xmlRequest.DocumentElement.SetAttribute("CustomModifier", CustomModifier);

                xmlString = xmlRequest.OuterXml;
            }

            return xmlString;
        }

        XmlDocument StringToXml(string xml)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            document.XmlResolver = null;
            try
            {
                document.LoadXml(xml);
            }
            catch (Exception e)
            {
                // A null document is returned for null, empty or malformed input, and the error is
                // logged.
                document = null;
                Logger.Log(LogLevel.Error, "String is not valid XML format: '{0}'.", e);
            }

            return document;
        }

        /// <summary>
        /// Mail errors are logged instead of thrown, so they cannot escape Run's finally block and
        /// replace its result.
        /// </summary>
        void SafelySendMail(string message, Information.MessageType messageType)
        {
            try
            {
                SendMail(message, messageType);
            }
            catch (Exception e)
            {
                Logger.Error("Error Sending Mail " + e.Message, e);
            }
        }

        void SafelySendMail(string message)
        {
            try
            {
                SendMail(message);
            }
            catch (Exception e)
            {
                Logger.Error("Error Sending Mail " + e.Message, e);
            }
        }

        /// <summary>
        /// Activity entries use the name as both key and label. Endpoint entries map the id string,
        /// which ends up in Endpoint, to the endpoint name. Any other drop-down name yields an
        /// empty table.
        /// </summary>
        public Hashtable GetOptions(string dropdownName)
        {
            var retValue = new Hashtable();
            switch (dropdownName)
            {
                case "Import activity":
                    foreach (var jobFile in GetActivitiesList())
                    {
                        retValue.Add(jobFile, jobFile);
                    }

                    break;
                case "Preconfigured endpoint":
                    foreach (var endpoint in _endpointService.GetEndpoints())
                    {
                        retValue.Add(endpoint.Id.ToString(), endpoint.Name);
                    }
                    break;
            }

            return retValue;
        }
    }
}
