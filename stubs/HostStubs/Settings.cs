// Stand-in: the host program's settings, read from one key=value file named by the
// environment variable TASKQUEUE_SETTINGS. Every stand-in in stubs/ reads its values here.
using System;
using System.Collections.Generic;
using System.IO;

namespace ManagedConfigEngine
{
    public static class Settings
    {
        public static string Get(string key)
        {
            string path = Environment.GetEnvironmentVariable("TASKQUEUE_SETTINGS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return string.Empty;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#") && line.Substring(0, eq).Trim() == key)
                    return line.Substring(eq + 1).Trim();
            }
            return string.Empty;
        }
    }

    /// <summary>Stand-in for the host's configuration engine: group and key read as "group.key".</summary>
    public class ConfigEngine
    {
        public static readonly ConfigEngine Instance = new ConfigEngine();

        public string GetValue(string group, string key)
        {
            return Settings.Get(group + "." + key);
        }
    }

    /// <summary>Stand-in for the host's string helper.</summary>
    public static class Helper
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
