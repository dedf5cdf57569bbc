using System;
using System.Diagnostics;
using System.Xml;
using Dynamicweb.DataIntegration.Integration.ERPIntegration;
using Xunit;

namespace ImportDataWithPaging.Tests
{
    public class ErpTests : SiteTest
    {
        /// <summary>
        /// Each call runs GetXmlRequest again on the same task, so a later call sees whatever the
        /// earlier one changed, and the first test depends on that.
        /// </summary>
        private XmlElement Request()
        {
            return Xml((string)Call("GetXmlRequest")).DocumentElement;
        }

        [Fact]
        public void GetXmlRequestSetsPagingBatchingAndModifier()
        {
            // A PageSize of 0 is expected to come out as Qty 1000 in the request.
            Task.PageSize = 0;
            Task.Reimport = true;
            Task.SetCheckpointToNow = true;
            Task.CustomModifier = "site2";

            var first = Request();
            Assert.Equal("1000", first.GetAttribute("Qty"));
            Assert.Equal("true", first.GetAttribute("ReimportTable"));
            Assert.Equal("true", first.GetAttribute("SetCheckpointToNow"));
            Assert.Equal("site2", first.GetAttribute("CustomModifier"));
            // ReimportTable and SetCheckpointToNow hold only for the first request: the next one
            // carries ReimportTable="false" and no SetCheckpointToNow, which ErpServer would
            // otherwise act on again by moving its checkpoint back to 0 or to the end.
            var next = Request();
            Assert.Equal("false", next.GetAttribute("ReimportTable"));
            Assert.False(next.HasAttribute("SetCheckpointToNow"));
        }

        [Fact]
        public void GetXmlRequestTakesTheEndpointBodyWithoutRequestXml()
        {
            WriteEndpoints("http://localhost/");
            Task.Endpoint = "1";
            // With no RequestXml and endpoint 1 chosen, the request is expected to be that
            // endpoint's body, <GetEcomData Endpoint="true" />, with Qty 2 from PageSize added;
            // the Endpoint attribute shows where it came from.
            Task.RequestXml = null;
            Task.PageSize = 2;

            var request = Request();
            Assert.Equal("true", request.GetAttribute("Endpoint"));
            Assert.Equal("2", request.GetAttribute("Qty"));
        }

        [Fact]
        public void ExecuteRequestGetsThePageThenTheLicenceCheckRefuses()
        {
            Task.WebServiceUrl = StartErp();
            Task.SecurityKey = "key";
            Task.LogRequestAndResponse = true;

            // ErpServer starts the default modifier at row 0, so Qty 2 gives P1 and P2 of
            // SiteTest.Data; finding them in the task log shows the response was logged before the
            // stub licence check threw.
            var error = Assert.Throws<UnauthorizedAccessException>(() => Call("ExecuteRequest", "<GetEcomData Qty=\"2\" />", null));
            Assert.Equal("The Data Integration licence is refused.", error.Message);
            Assert.Contains("<table tableName=\"EcomProducts\"><item>P1</item><item>P2</item></table>", TaskLog);
        }

        [Fact]
        public void ExecuteRequestThroughADynamicwebServiceEndpoint()
        {
            WriteEndpoints(StartErp());
            // Endpoint 2 is a Dynamicweb service, so the request travels as text inside the SOAP
            // envelope's innermost <request /> element; ErpServer unwraps it, Qty 1 still applies
            // and the page closes after the single row P1.
            Task.Endpoint = "2";
            Task.LogRequestAndResponse = true;

            Assert.Throws<UnauthorizedAccessException>(() => Call("ExecuteRequest", "<GetEcomData Qty=\"1\" />", null));
            Assert.Contains("<item>P1</item></table></tables>", TaskLog);
        }

        [Fact]
        public void ExecuteRequestWithNothingListeningRepeatsThenImportDataFails()
        {
            Task.WebServiceUrl = FreeUrl();
            // Nothing listens on a FreeUrl port, so every attempt fails; SiteTest's delay of 0 is
            // raised to 1 second so the waits show in the elapsed time checked at the end.
            Task.MaximumRepeat = 3;
            Task.RequestDelaySeconds = 1;
            var clock = Stopwatch.StartNew();

            Assert.Null(Call("ExecuteRequest", "<GetEcomData />", null));
            // Splitting on the message gives one piece more than it occurs, so 3 means one logged
            // error for each of the MaximumRepeat attempts.
            Assert.Equal(3, TaskLog.Split("Error occurred when sending request to remote system").Length - 1);
            // The activity file is written first; in TaskTests, ImportData without it fails with
            // 'Data job creation failed.'.
            WriteSite();
            var error = Assert.Throws<Exception>(() => Call("ImportData", null, ActivityPath, "Products.log", string.Empty, null));
            Assert.Equal($"Xml returned from the web service: '{Task.WebServiceUrl}' is empty", error.Message);
            // Each of the six requests but the first waits the delay after the one before it.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(5), clock.Elapsed.ToString());
        }

        [Fact]
        public void SendCertifyBatchMessageMovesTheErpCheckpoint()
        {
            var url = Task.WebServiceUrl = StartErp();
            Task.CustomModifier = "site2";
            // Page asks ErpServer directly, not through the task, for the next two rows from the
            // checkpoint of modifier site2.
            string Page() => ErpServiceCaller.GetDataFromRequestString(url, null, "<GetEcomData Qty=\"2\" CustomModifier=\"site2\" />", TimeSpan.Zero, null);

            // The first page is P1 and P2, a batch ending at row 2; certifying it is expected to
            // move site2's checkpoint to 2.
            Call("SendCertifyBatchMessage", Xml(Page()));
            Assert.Contains("Sent notification to ERP to certify batch id", TaskLog);
            // From checkpoint 2, the next two rows are P3 and G1, which fall in two tables.
            Assert.Contains("<item>P3</item></table><table tableName=\"EcomGroups\"><item>G1</item>", Page());
            // A request without CustomModifier still starts at row 0, so the certify message must
            // have named site2 rather than moving the default checkpoint. The batch just read for
            // site2, ending at row 4, stays uncertified.
            Assert.Contains("<item>P1</item><item>P2</item>", ErpServiceCaller.GetDataFromRequestString(Task.WebServiceUrl, null, "<GetEcomData Qty=\"2\" />", TimeSpan.Zero, null));

            // A response with no batchId is expected to be logged and not sent: 2 pieces from
            // splitting on 'Sent notification' means the text occurs once, from the first call.
            Call("SendCertifyBatchMessage", Xml("<tables />"));
            Assert.Contains("There is no batch id in the response", TaskLog);
            Assert.Equal(2, TaskLog.Split("Sent notification").Length);

            // Through a preconfigured endpoint, with the URL and Request XML hidden and empty.
            WriteEndpoints(url);
            Task.Endpoint = "1";
            Task.WebServiceUrl = Task.RequestXml = null;
            // This Page() reads P3 and G1 again, since that batch was never certified; certifying
            // it through endpoint 1's URL, the only URL left, moves site2 to row 4, the end of the
            // four rows, so the next page holds no items.
            Call("SendCertifyBatchMessage", Xml(Page()));
            Assert.DoesNotContain("There was an error setting the batch id certify", TaskLog);
            Assert.DoesNotContain("<item>", Page());
        }
    }
}
