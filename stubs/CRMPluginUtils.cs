// Stand-in for the maker's utility library CRMPluginUtils, which can't be had: a log, error texts,
// localized strings and the process owner's id, with only the members the add-in calls.
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace CRMPluginUtils
{
    public static class LogHelper
    {
        /// <summary>Appends a time-stamped line to the file in that special folder.</summary>
        public static void Log(Environment.SpecialFolder folder, string fileName, string message)
        {
            string directory = Environment.GetFolderPath(folder);
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, fileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
        }
    }

    public static class ErrorHelper
    {
        /// <summary>The type and message of the exception and of each inner one.</summary>
        public static string GetErrorDescription(Exception exception)
        {
            string description = exception.GetType().FullName + ": " + exception.Message;
            return exception.InnerException == null ? description : description + " ---> " + GetErrorDescription(exception.InnerException);
        }
    }

    public static class LocalizedResourceManager
    {
        /// <summary>Reads key=value lines from the file named resourceName.txt beside the assemblies; null for a missing key.</summary>
        public static string GetString(string resourceName, string key)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resourceName + ".txt");
            return File.ReadLines(path).Select(line => line.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2 && pair[0] == key).Select(pair => pair[1]).FirstOrDefault();
        }
    }

    public static class OwnerFinder
    {
        /// <summary>The security id of the user who owns the process; the user name where Mono has no such id.</summary>
        public static string GetCurrentProcessOwnerId()
        {
            try
            {
                return WindowsIdentity.GetCurrent().User.Value;
            }
            catch (NotImplementedException)
            {
                return Environment.UserName;
            }
        }
    }
}
