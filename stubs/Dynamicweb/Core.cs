// Stand-in for the Dynamicweb platform: the core helpers the add-in uses.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dynamicweb.Core
{
    public static class SystemInformation
    {
        // The site's root folder is the process's current folder.
        public static string MapPath(string virtualPath)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), virtualPath.TrimStart('/'));
        }
    }

    public static class Converter
    {
        public static int ToInt32(object value)
        {
            return int.TryParse(Convert.ToString(value), out var result) ? result : 0;
        }
    }
}

namespace Dynamicweb.Core.Helpers
{
    public static class StringHelper
    {
        public static string Md5HashToString(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }

    public static class TextFileHelper
    {
        public static void WriteTextFile(string text, string path, bool append)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (append)
            {
                File.AppendAllText(path, text, Encoding.UTF8);
            }
            else
            {
                File.WriteAllText(path, text, Encoding.UTF8);
            }
        }
    }
}

namespace Dynamicweb.Content.Files
{
    public static class FilesAndFolders
    {
        public static string GetFilesFolderName()
        {
            return "Files";
        }
    }
}
