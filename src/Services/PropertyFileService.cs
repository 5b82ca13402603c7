/*
 * Reads and writes a flat key/value text file through an in-memory dictionary. The file
 * constructor or reload clears the dictionary and parses the file, get and set read and change
 * entries, and Save writes them back as key = "value" lines to the last file name used. The
 * parameterless constructor leaves the dictionary unset, so reload must run before get, set or
 * Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

using log4net;

namespace ValraNix.API.Services
{
    public class PropertyFileService
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private Dictionary<string, string> properties;
        private string filename;

        public PropertyFileService()
        {

        }

        public PropertyFileService(string file)
        {
            reload(file);
        }

        public string get(string field)
        {
            if (!properties.ContainsKey(field)) return null;
            return properties[field];
        }

        public string get(string field, string defValue)
        {
            // Only null falls back to defValue, so a stored empty string is returned as is.
            return (get(field) != null) ? get(field) : defValue;
        }

        public void set(string field, object value)
        {
            if (!properties.ContainsKey(field))
            {
                properties.Add(field, value.ToString());
                return;
            }

            properties[field] = value.ToString();
        }

        public void Save()
        {
            Save(filename);
        }

        public void Save(string filename)
        {
            // Remembers the path so the parameterless Save writes to the same file later.
            this.filename = filename;
            if (!File.Exists(filename))
            {
                File.Create(filename).Dispose();
            }

            // The writer overwrites the file, so entries with blank values are dropped and read
            // back as missing after a reload.
            var writer = new StreamWriter(filename);
            foreach (var field in properties.Keys)
            {
                if (!string.IsNullOrWhiteSpace(properties[field]))
                {
                    writer.WriteLine(field + " = \"" + properties[field] + "\"");
                }
            }
            writer.Close();
        }

        public void reload(string filename)
        {
            // A fresh dictionary drops old entries; a missing file leaves it empty.
            properties = new Dictionary<string, string>();
            loadFile(filename);
        }

        private void loadFile(string filename)
        {
            var exist = File.Exists(filename);
            if (exist)
            {
                this.filename = filename;
                var lines = File.ReadAllLines(filename);
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    // Skips blank lines, lines starting with ";", "[" or "//", and lines without
                    // "=".
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("[") || line.StartsWith("//") || !line.Contains('=')) continue;
                    // Splits at the first "=", so "a = b = c" gives key "a" and value "b = c".
                    var indexOf = line.IndexOf('=');
                    var key = line.Substring(0, indexOf).Trim();
                    var value = line.Substring(indexOf + 1).Trim();
                    // Removes one character from each end, so "//x//" becomes "/x/".
                    if ((value.StartsWith("\"") && value.EndsWith("\""))
                        || (value.StartsWith("//") && value.EndsWith("//")))
                    {
                        // get content string true..
                        value = value.Substring(1, value.Length - 2);
                    }
                    try
                    {
                        // A duplicate key keeps its first value; the error is logged and reading
                        // goes on.
                        properties.Add(key, value);
                    }
                    catch
                    {
                        logger.Error("Arquivo mal formatado! " + filename);
                    }
                }
            }
        }
    }
}
