// Stand-in for the Dynamicweb Data Integration module: the call to an ERP's web service.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Dynamicweb.Logging;

namespace Dynamicweb.DataIntegration.Integration.ERPIntegration
{
    public static class ErpServiceCaller
    {
        public static string GetDataFromRequestString(string url, string securityKey, string request, TimeSpan timeout, ILogger logger)
        {
            using var client = new HttpClient { Timeout = timeout == TimeSpan.Zero ? Timeout.InfiniteTimeSpan : timeout };
            using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(request, Encoding.UTF8, "text/xml") };
            if (securityKey != null)
            {
                message.Headers.Add("SecurityKey", securityKey);
            }
            using var response = client.Send(message);
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
