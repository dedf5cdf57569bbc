// Stand-in for the Dynamicweb Data Integration module: preconfigured endpoints, read from the site's endpoints file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dynamicweb.Core;
using Dynamicweb.DataIntegration.Integration.ERPIntegration;

namespace Dynamicweb.DataIntegration.EndpointManagement
{
    public class Endpoint
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }

        public string Body { get; set; }

        public bool IsDynamicwebService { get; set; }
    }

    // The endpoints file: <endpoints><endpoint id="1" name="..." url="..." dynamicwebService="true"><body>...</body></endpoint></endpoints>
    public class EndpointService
    {
        public IEnumerable<Endpoint> GetEndpoints()
        {
            var path = SystemInformation.MapPath("/Files/Files/Integration/endpoints.xml");
            if (!File.Exists(path))
            {
                return [];
            }
            return XDocument.Load(path).Root.Elements("endpoint").Select(e => new Endpoint
            {
                Id = (int)e.Attribute("id"),
                Name = (string)e.Attribute("name"),
                Url = (string)e.Attribute("url"),
                Body = (string)e.Element("body"),
                IsDynamicwebService = (bool?)e.Attribute("dynamicwebService") ?? false
            }).ToList();
        }

        public Endpoint GetEndpointById(int id)
        {
            return GetEndpoints().FirstOrDefault(e => e.Id == id);
        }

        public bool IsDynamicwebServiceEndpoint(Endpoint endpoint)
        {
            return endpoint.IsDynamicwebService;
        }

        public string Execute(int id, string body)
        {
            return ErpServiceCaller.GetDataFromRequestString(GetEndpointById(id).Url, null, body, TimeSpan.Zero, null);
        }

        // A Dynamicweb service endpoint's body is a SOAP envelope whose innermost element holds the request as text.
        public string GetDynamicwebServiceSoapBody(Endpoint endpoint, string request)
        {
            var envelope = XDocument.Parse(endpoint.Body);
            RequestElement(envelope).Value = request;
            return envelope.ToString(SaveOptions.DisableFormatting);
        }

        public string GetDynamicwebServiceRequest(string body)
        {
            return RequestElement(XDocument.Parse(body)).Value;
        }

        private static XElement RequestElement(XDocument envelope)
        {
            return envelope.Descendants().First(e => e.Name.LocalName == "Body").Descendants().Last();
        }
    }
}
