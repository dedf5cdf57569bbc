// Stand-in for the Dynamicweb platform: the base of a Data Integration scheduled task add-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamicweb.Core;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Editors;
using Dynamicweb.Logging;

namespace Dynamicweb.DataIntegration.Integration
{
    public static class Information
    {
        public enum MessageType
        {
            Error
        }
    }

    public abstract class BatchIntegrationScheduledTaskAddin
    {
        [AddInParameter("Log request and response")]
        [AddInParameterEditor(typeof(YesNoParameterEditor), "")]
        public bool LogRequestAndResponse { get; set; }

        protected ILogger Logger { get; private set; }

        public abstract bool Run();

        protected void SetupLogging()
        {
            Logger = new FileLogger(SystemInformation.MapPath("/Files/System/Log/ScheduledTasks/" + GetType().Name + ".log"));
        }

        // The platform's licence checks: the stand-in always refuses.
        protected void CheckAccessToDataIntegrationModule()
        {
            throw new UnauthorizedAccessException("The Data Integration licence is refused.");
        }

        protected void ValidateLicense(string response)
        {
            throw new UnauthorizedAccessException("The Data Integration licence is refused.");
        }

        // The platform's mail is not rebuilt: the mail goes into the task log.
        protected void SendMail(string message)
        {
            Logger.Log("Mail: " + message);
        }

        protected void SendMail(string message, Information.MessageType messageType)
        {
            Logger.Log($"Mail ({messageType}): {message}");
        }

        protected void AddFileContentToLog(List<string> files)
        {
            foreach (var file in files.Where(File.Exists))
            {
                Logger.Log(File.ReadAllText(file));
            }
        }

        protected void WriteTaskResultToLog(bool success)
        {
            Logger.Log("Task result: " + (success ? "succeeded" : "failed"));
        }

        protected IEnumerable<string> GetActivitiesList()
        {
            var folder = SystemInformation.MapPath("/Files/Files/Integration/jobs/");
            if (!Directory.Exists(folder))
            {
                return [];
            }
            return Directory.GetFiles(folder, "*.xml").Select(Path.GetFileNameWithoutExtension).Order();
        }
    }
}
