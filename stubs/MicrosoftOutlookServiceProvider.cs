// Stand-in for the BRIVOLIA phone's MicrosoftOutlookServiceProvider library, which can't be had:
// the WCF contract the phone serves on its named pipe, and its settings file.
using System;
using System.IO;
using System.ServiceModel;

namespace MicrosoftOutlookServiceProvider
{
    [ServiceContract]
    public interface IOutboundCallRequestServiceProvider
    {
        [OperationContract]
        void NotifyOutboundCallRequest(string number);
    }

    public static class OutlookServiceProvider
    {
        public static readonly ConfigurationManager configurationManager = new ConfigurationManager(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVOLIAPhone.ini"));
    }

    /// <summary>Reads the phone's INI settings file.</summary>
    public class ConfigurationManager
    {
        private readonly string path;

        public ConfigurationManager(string path)
        {
            this.path = path;
        }

        /// <summary>The value of key in [section], or defaultValue when the file or the key is missing.</summary>
        public string GetValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(path))
            {
                return defaultValue;
            }

            string currentSection = null;
            foreach (string line in File.ReadLines(path))
            {
                string text = line.Trim();
                string[] pair = text.Split(new[] { '=' }, 2);
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    currentSection = text.Substring(1, text.Length - 2).Trim();
                }
                else if (currentSection == section && pair.Length == 2 && pair[0].Trim() == key)
                {
                    return pair[1].Trim();
                }
            }
            return defaultValue;
        }
    }
}
