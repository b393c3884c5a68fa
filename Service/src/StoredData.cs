/*
 * Singleton holding the name=value settings read once from the ini file beside the executable,
 * which has the executable's name with an .ini extension. Lookups fall back to supplied defaults.
 * Folder lookups build paths under the required FilesPath setting and create the folders as
 * needed. Read errors are logged and leave the other settings in place, and a missing file leaves
 * every setting at its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Service
{
    internal class StoredData
    {
        private static StoredData _instance = new StoredData();

        private IDictionary<string, string> _values = new Dictionary<string,string>();

        private StoredData()
        {
            // Set first, so that Log, which reads the instance, can log the errors found below.
            _instance = this;
            // Read errors wait until every line is stored, as Log reads its settings on first use.
            List<string> errors = new List<string>();
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                string path = Path.Combine(Path.GetDirectoryName(exePath),
                    Path.GetFileNameWithoutExtension(exePath) + ".ini");
                if (!File.Exists(path))
                    throw new Exception("Ini file not found (" + path + "), default values will be used");
                string[] lines = File.ReadAllLines(path);
                int lineNo = 0;
                foreach (string line in lines)
                {
                    lineNo++;
                    string tline = line.Trim();
                    // Blank lines and lines starting with # or ; are comments.
                    if (tline.Length == 0 || tline.StartsWith("#") || tline.StartsWith(";"))
                        continue;
                    // Splitting at the first = only lets values contain = themselves, so a=b=c
                    // stores b=c under a.
                    string[] parts = tline.Split(new char[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string name = parts[0].Trim();
                        string value = parts[1].Trim();
                        // The first definition wins, and later duplicates are logged and ignored.
                        if (!_values.ContainsKey(name))
                            _values.Add(name, value);
                        else
                            errors.Add(string.Format("Error in {0}, line {1}: parameter {2} is already defined", path, lineNo, name));
                    }
                    else
                        errors.Add(string.Format("Error in {0}: line {1} is not in <name>=<value> pattern ({2})", path, lineNo, tline));
                }
                errors.ForEach(Logging.Log.Error);
            }
            catch (Exception e)
            {
                Logging.Log.Error(e);
            }
        }

        public static StoredData Instance { get { return _instance; } }

        public string GetStringData(string name, string defValue)
        {
            string value;
            if (!_values.TryGetValue(name, out value))
                value = defValue;
            return value;
        }
        public string GetStringData(string name)
        {
            return GetStringData(name, null);
        }
        /// <summary>
        /// Joins FilesPath with the named setting or its default; with the default Archive the
        /// result is the Archive folder inside FilesPath. A rooted setting replaces FilesPath
        /// entirely, as Path.Combine does. The folder is created if absent, and any failure,
        /// including a missing FilesPath, is logged and yields an empty string.
        /// </summary>
        public string GetFilesPath(string name, string defValue)
        {
            try
            {
                string path = Path.Combine(_values["FilesPath"], GetStringData(name, defValue));
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
            catch (Exception e)
            {
                Logging.Log.Error(string.Format("Error reading ini file parameter {0}: {1}", name, e.Message));
                return string.Empty;
            }
        }
        public string GetFilesPath()
        {
            // Unlike the other lookups this has no default: the indexer throws
            // KeyNotFoundException when FilesPath is not set.
            return _values["FilesPath"];
        }
    }
}
