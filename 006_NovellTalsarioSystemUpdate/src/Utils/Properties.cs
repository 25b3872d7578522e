/*
 * Loads a key=value text file into an in-memory dictionary. The constructor reads the file
 * immediately and reload replaces the whole dictionary. A missing file leaves the dictionary
 * empty, so get then returns null or the given default.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Novell.Talsario.SystemUpdate.Utils
{
    public class Properties
    {
        private Dictionary<string, string> list;
        private string filename;

        public Properties(string file)
        {
            reload(file);
        }

        public string get(string field, string defValue)
        {
            if (get(field) != null)
            {
                return get(field);
            }
            else
            {
                return defValue;
            }
        }

        public string get(string field)
        {
            if (list.ContainsKey(field) == false)
                return null;
            return list[field];
        }

        /// <summary>
        /// Removes ';', '#', quote and '=' characters from key and value so they cannot read back
        /// as comments or separators. The value must be a string, or the cast throws. Changes
        /// affect only the dictionary.
        /// </summary>
        public void set(string field, object value)
        {
            field = trimUnwantedChars(field);
            value = trimUnwantedChars((String)value);
            if (list.ContainsKey(field) == false)
                list.Add(field, value.ToString());
            else
                list[field] = value.ToString();
        }

        public string trimUnwantedChars(string toTrim)
        {
            toTrim = toTrim.Replace(";", String.Empty);
            toTrim = toTrim.Replace("#", String.Empty);
            toTrim = toTrim.Replace("'", String.Empty);
            toTrim = toTrim.Replace("=", String.Empty);
            return toTrim;
        }

        public void reload()
        {
            reload(filename);
        }

        public void reload(string filename)
        {
            this.filename = filename;
            list = new Dictionary<string, string>();
            if(File.Exists(filename))
            {
                loadFromFile(filename);
            }
        }

        private void loadFromFile(String file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                // A line counts as a comment only if the marker is its very first character, so an
                // indented '#' line containing '=' is loaded as data.
                if ((line == null || line.Equals("")) || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("'") || !line.Contains("="))
                {
                    continue;
                }

                // Splits at the first '=', so "k = 'a=b'" gives key k and, after unquoting, value
                // a=b.
                int index = line.IndexOf('=');
                string key = line.Substring(0, index).Trim();
                string value = line.Substring(index + 1).Trim();

                if (value.Length >= 2 && ((value.StartsWith("\"") && value.EndsWith("\"")) || (value.StartsWith("'") && value.EndsWith("'"))))
                {
                    value = value.Substring(1, value.Length - 2);
                }
                // Add throws on a repeated key and the throw is ignored, so the first occurrence
                // wins.
                try
                {
                    list.Add(key, value);
                }
                catch { }
            }

        }
    }
}
