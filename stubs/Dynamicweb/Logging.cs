// Stand-in for the Dynamicweb platform: the logger a scheduled task writes to.
using System;
using Dynamicweb.Core.Helpers;

namespace Dynamicweb.Logging
{
    public enum LogLevel
    {
        Error
    }

    public interface ILogger
    {
        void Log(string message);

        void Log(LogLevel level, string message, Exception exception);

        void Error(string message, Exception exception);
    }

    // Writes each line to a log file and to the console.
    public class FileLogger(string path) : ILogger
    {
        public void Log(string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
            Console.WriteLine(line);
            TextFileHelper.WriteTextFile(line + Environment.NewLine, path, true);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            Log($"{level}: {message} {exception?.Message}");
        }

        public void Error(string message, Exception exception)
        {
            Log(LogLevel.Error, message, exception);
        }
    }
}
