// Stand-in for the Dynamicweb Data Integration engine: an activity with a source and a destination provider.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dynamicweb.Core;
using Dynamicweb.Core.Helpers;
using Dynamicweb.DataIntegration.Providers.DynamicwebProvider;
using Dynamicweb.DataIntegration.Providers.XmlProvider;
using Dynamicweb.Extensibility.Notifications;

namespace Dynamicweb.DataIntegration.Integration
{
    // The activity file: <job><source type="XmlProvider" file="..." /><destination type="DynamicwebProvider" repositoriesIndexUpdate="..." /></job>
    public class Job
    {
        private readonly string _name;

        private readonly string _logFile;

        public Job(string activityFilePath, string logFileName)
        {
            _name = Path.GetFileNameWithoutExtension(activityFilePath);
            _logFile = SystemInformation.MapPath("/Files/System/Log/DataIntegration/" + logFileName);
            if (File.Exists(activityFilePath))
            {
                var activity = XDocument.Load(activityFilePath).Root;
                Source = Provider.Create(activity.Element("source"));
                Destination = Provider.Create(activity.Element("destination"));
            }
        }

        public Provider Source { get; }

        public Provider Destination { get; }

        /// <summary>
        /// Reads only the XML source and logs each table's row count, whereas the platform's job
        /// also writes the rows to the destination provider.
        /// </summary>
        public bool Run()
        {
            var source = XDocument.Load(((XmlProvider)Source).SourceFilePath);
            foreach (var table in source.Descendants("table"))
            {
                var line = $"{DateTime.Now}: Table {table.Attribute("tableName")?.Value}: {table.Elements().Count()} rows read{Environment.NewLine}";
                TextFileHelper.WriteTextFile(line, _logFile, true);
            }
            return true;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public class Provider
    {
        public string WorkingDirectory { get; set; }

        public string FilesFolderName { get; set; }

        internal static Provider Create(XElement settings)
        {
            return settings?.Attribute("type")?.Value switch
            {
                null => null,
                "XmlProvider" => new XmlProvider { SourceFile = settings.Attribute("file")?.Value },
                "DynamicwebProvider" => new DynamicwebProvider { RepositoriesIndexUpdate = settings.Attribute("repositoriesIndexUpdate")?.Value },
                _ => new Provider()
            };
        }
    }
}

namespace Dynamicweb.DataIntegration.Providers.XmlProvider
{
    public class XmlProvider : Integration.Provider
    {
        public string SourceFile { get; set; }

        public string SourceFilePath => Path.Combine(WorkingDirectory, FilesFolderName, SourceFile);

        public void WriteToSourceFile(string xml)
        {
            TextFileHelper.WriteTextFile(xml, SourceFilePath, false);
        }
    }
}

namespace Dynamicweb.DataIntegration.Providers.DynamicwebProvider
{
    public class DynamicwebProvider : Integration.Provider
    {
        public string RepositoriesIndexUpdate { get; set; }

        // The platform's index builder is not rebuilt.
        public void UpdateIndexes(System.Collections.Generic.List<string> indexes)
        {
            foreach (var index in indexes)
            {
                Console.WriteLine("Index update: " + index);
            }
        }
    }
}

namespace Dynamicweb.DataIntegration.Integration.Notifications.Integration
{
    public class JobFinishedIntegrationArgs(bool failed, string logFile, Job job) : NotificationArgs
    {
        public bool Failed { get; } = failed;

        public string LogFile { get; } = logFile;

        public Job Job { get; } = job;
    }
}
