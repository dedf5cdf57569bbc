// Stand-in for the ERP's web service: serves the rows of its data file page by page, from a checkpoint that each certified batch moves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ErpService
{
    public class ErpServer : IDisposable
    {
        private const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        private readonly HttpListener _listener = new HttpListener();

        // The data file's rows in order, each with its table's name.
        private readonly List<(string Table, XElement Item)> _rows;

        // Checkpoint (the index of the next row) by CustomModifier, and the end of each batch sent.
        private readonly Dictionary<string, int> _checkpoints = new Dictionary<string, int>();

        private readonly Dictionary<string, int> _batchEnds = new Dictionary<string, int>();

        public ErpServer(string prefix, XDocument data)
        {
            _listener.Prefixes.Add(prefix);
            _rows = data.Root.Elements("table").SelectMany(t => t.Elements("item").Select(i => ((string)t.Attribute("tableName"), i))).ToList();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = reader.ReadToEnd();
                try
                {
                    Write(context.Response, 200, Answer(body));
                }
                catch (Exception e)
                {
                    Write(context.Response, 400, e.Message);
                }
            }
        }

        private static void Write(HttpListenerResponse response, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.OutputStream.Write(bytes);
            response.Close();
        }

        private string Answer(string body)
        {
            var request = XDocument.Parse(body).Root;
            if (request.Name.LocalName == "Envelope")
            {
                // A Dynamicweb service endpoint's SOAP envelope: the request is the text of the Body's innermost element.
                request = XDocument.Parse(request.Descendants().First(e => e.Name.LocalName == "Body").Descendants().Last().Value).Root;
            }
            var modifier = (string)request.Attribute("CustomModifier") ?? string.Empty;
            lock (_checkpoints)
            {
                var batchId = (string)request.Attribute("CertifyBatchAsSuccessful");
                if (batchId != null)
                {
                    if (_batchEnds.TryGetValue(batchId, out var end))
                    {
                        _checkpoints[modifier] = end;
                    }
                    return $"{Declaration}<CertifyBatch batchId=\"{batchId}\" certified=\"{_batchEnds.ContainsKey(batchId)}\" />";
                }
                if ((string)request.Attribute("ReimportTable") == "true")
                {
                    _checkpoints[modifier] = 0;
                }
                if ((string)request.Attribute("SetCheckpointToNow") == "true")
                {
                    _checkpoints[modifier] = _rows.Count;
                }
                var start = _checkpoints.GetValueOrDefault(modifier);
                var page = _rows.Skip(start).Take((int?)request.Attribute("Qty") ?? _rows.Count).ToList();
                var tables = new XElement("tables", new XAttribute("batchId", Guid.Empty));
                if (page.Count > 0)
                {
                    var newBatchId = Guid.NewGuid().ToString();
                    _batchEnds[newBatchId] = start + page.Count;
                    tables.SetAttributeValue("batchId", newBatchId);
                    tables.Add(page.GroupBy(r => r.Table).Select(g => new XElement("table", new XAttribute("tableName", g.Key), g.Select(r => r.Item))));
                }
                return Declaration + tables.ToString(SaveOptions.DisableFormatting);
            }
        }
    }
}
