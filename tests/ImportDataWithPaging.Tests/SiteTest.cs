using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Linq;
using Dynamicweb.DataIntegration.ScheduledTaskAddIns.ImportDataWithPaging;
using ErpService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportDataWithPaging.Tests
{
    // Each test runs in a temporary site folder, with the task's logging set up as Run() does before its licence check.
    public abstract class SiteTest : IDisposable
    {
        /// <summary>
        /// Four rows in order: P1, P2 and P3 in EcomProducts and G1 in EcomGroups. ErpServer
        /// numbers them 0 to 3, so pages of two are P1 P2 and then P3 G1.
        /// </summary>
        protected const string Data = "<tables><table tableName=\"EcomProducts\"><item>P1</item><item>P2</item><item>P3</item></table><table tableName=\"EcomGroups\"><item>G1</item></table></tables>";

        /// <summary>
        /// Saved at construction so Dispose can set it back before deleting the site folder.
        /// </summary>
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();

        /// <summary>
        /// Set only by StartErp and null in tests that start no server, hence the null check in
        /// Dispose.
        /// </summary>
        private ErpServer _erp;

        protected SiteTest()
        {
            Site = Directory.CreateTempSubdirectory("site").FullName;
            Directory.SetCurrentDirectory(Site);
            // A delay of 0 keeps retries quick, and tests that time the waits raise it; RequestXml
            // gives a default request to tests that set none.
            Task = new ImportDataWithPagingScheduledTask { RequestDelaySeconds = 0, RequestXml = "<GetEcomData />" };
            // SetupLogging is protected in the base class; GetMethod with NonPublic and Instance
            // still finds it on the task's type, since inherited protected members are included.
            Call("SetupLogging");
        }

        protected string Site { get; }

        protected ImportDataWithPagingScheduledTask Task { get; }

        /// <summary>
        /// The task's log as SetupLogging names it, after the type name; it is read afresh on each
        /// use.
        /// </summary>
        protected string TaskLog => File.ReadAllText(Path.Combine(Site, "Files/System/Log/ScheduledTasks/ImportDataWithPagingScheduledTask.log"));

        /// <summary>
        /// Inside the jobs folder that GetActivitiesList lists, so the file shows as the activity
        /// Products.
        /// </summary>
        protected string ActivityPath => Path.Combine(Site, "Files/Files/Integration/jobs/Products.xml");

        public void Dispose()
        {
            _erp?.Dispose();
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(Site, true);
        }

        protected object Call(string method, params object[] args)
        {
            try
            {
                // GetMethod gives null for an unknown name, which ends in a
                // NullReferenceException, and throws AmbiguousMatchException for an overloaded
                // name such as SendMail.
                return typeof(ImportDataWithPagingScheduledTask).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Task, args);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps whatever the method throws in a TargetInvocationException;
                // rethrowing the inner exception with its stack lets Assert.Throws match its exact
                // type, as with Assert.Throws<Exception>.
                ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }

        protected void WriteSite(string sourceType = "XmlProvider")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ActivityPath));
            // The source file is Integration/Products.xml, which ExecuteJob is expected to place
            // at Files/Files/Integration/Products.xml in the site. Any sourceType other than
            // XmlProvider makes Provider.Create give a plain Provider.
            File.WriteAllText(ActivityPath, $"<job><source type=\"{sourceType}\" file=\"Integration/Products.xml\" /><destination type=\"DynamicwebProvider\" repositoriesIndexUpdate=\"Products\" /></job>");
        }

        protected void WriteEndpoints(string url)
        {
            Directory.CreateDirectory(Path.Combine(Site, "Files/Files/Integration"));
            // GetDynamicwebServiceSoapBody puts the request as text into the innermost element
            // under Body, which here is <request />.
            var soap = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><GetEcomData><request /></GetEcomData></soap:Body></soap:Envelope>";
            // Endpoint 1's body carries an Endpoint marker attribute so tests can see it was used;
            // only endpoint 2 is flagged as a Dynamicweb service.
            new XElement("endpoints",
                new XElement("endpoint", new XAttribute("id", 1), new XAttribute("name", "ERP"), new XAttribute("url", url), new XElement("body", "<GetEcomData Endpoint=\"true\" />")),
                new XElement("endpoint", new XAttribute("id", 2), new XAttribute("name", "Codeunit"), new XAttribute("url", url), new XAttribute("dynamicwebService", true), new XElement("body", soap)))
                .Save(Path.Combine(Site, "Files/Files/Integration/endpoints.xml"));
        }

        // Starts the ERP stand-in on a free local port and gives its URL.
        protected string StartErp()
        {
            var url = FreeUrl();
            _erp = new ErpServer(url, XDocument.Parse(Data));
            _erp.Start();
            return url;
        }

        protected static string FreeUrl()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so
            // HttpListener can take the port, or so nothing listens there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // HttpListener prefixes must end with a slash.
            return $"http://127.0.0.1:{port}/";
        }

        protected static XmlDocument Xml(string xml)
        {
            // LoadXml throws an XmlException on malformed text, so a bad page fails while the test
            // builds it.
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }
    }
}
