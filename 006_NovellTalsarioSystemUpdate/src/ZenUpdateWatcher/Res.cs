using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Text;
using System.IO;
using System.Globalization;
using System.Threading;
using Novell.Talsario.SystemUpdate.ZenUpdateWatcher;


namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    /// <summary>
    /// Looks up interface text, first in language pack assemblies on disk, then in the resources
    /// built into this assembly.
    /// </summary>
    public class Res
    {
        private static Res instance = null;
        private static ResourceManager res = new ResourceManager("Novell.Talsario.SystemUpdate.ZenUpdateWatcher.ZENUpdateWatcherRes", typeof(Res).Assembly);
        private static string resourcePrefix = "ZENUpdateWatcher";

        public static Res getInstance()
        {
            if (instance == null)
                instance = new Res();
            return instance;
        }

        public static string getString(string key)
        {
            return getString(key, true);
        }

        /// <summary>
        /// Lookup order is: language packs for the UI culture and its fallbacks, then the English
        /// pack, then the built-in resources, then the key itself. When useDefaultLanguage is
        /// false, only the first step runs, though its fallback list can still end at the English
        /// pack. Every result, the key included, is then passed to
        /// SharedUtilities.getStringSetting.
        /// </summary>
        public static string getString(string key, bool useDefaultLanguage)
        {
            string result = null;

            try
            {
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture; 

                //set the folder and load the resource dll based on the culture

                try
                {
                    System.Resources.ResourceManager rm = LookupResourceManager(resourcePrefix, culture);

                    if (rm != null)
                    {
                        result = rm.GetString(key, culture);
                    }
                }
                catch (Exception)
                {
                    // ignore, probably a MissingManifestResourceException meaning
                    // that the resource xx_yy.dll is missing
                }

                // use the default culture
                if (result == null)
                {
                    if (useDefaultLanguage)
                    {
                        try
                        {
                            System.Resources.ResourceManager rm = LookupResourceManager(resourcePrefix, "en");

                            if (rm != null)
                            {
                                result = rm.GetString(key);
                            }
                        }
                        catch (Exception)
                        {
                            // ignore, probably a MissingManifestResourceException meaning
                            // that the resource xx_yy.dll is missing
                        }
                    }
                }

                if (result == null)
                {
                    if (useDefaultLanguage)
                    {
                        result = res.GetString(key, culture);
                    }
                }
            }
            catch (Exception)
            {
                // ignore, probably a MissingManifestResourceException meaning
                // that the resource xx_yy.dll is missing
            }


            if (result == null)
            {
                // At this point a missing string becomes the key itself, so the caller gets the
                // key text rather than null.
                result = key; // do *not* use the default locale
            }

            // checking to see if there are any overrides in the system properties file
            result = SharedUtilities.getStringSetting(key, result);

            return result;
        }

        public static string getFormattedString(string key, string arg)
        {
            // The translated text is the format pattern. Its placeholders must match the number of
            // arguments, or string.Format throws FormatException. For a missing key, the key text
            // itself is used as the pattern.
            return string.Format(getString(key), arg);
        }

        public static string getFormattedString(string key, string arg1, string arg2)
        {
            return string.Format(getString(key), arg1, arg2);
        }

        public static string getFormattedString(string key, string[] args)
        {
            return string.Format(getString(key), args);
        }

        /// <summary>
        /// Reads only the built-in resources; language packs are not consulted.
        /// </summary>
        public static object getObject(string key)
        {
            return res.GetObject(key);
        }

        #region Resource manager cache and helpers
        /// <summary>
        /// Cache of loaded language packs, keyed "prefix::culture" and compared case-insensitively.
        /// Only successful loads are stored, so a missing pack is searched for on disk again on
        /// every call.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, ResourceManager> _resources = new System.Collections.Generic.Dictionary<string,ResourceManager>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Looks up the correct resource manager by traversing all the fallback cultures and resource file names.
        /// </summary>
        /// <param name="resourcePrefix"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        private static ResourceManager LookupResourceManager(string resourcePrefix, CultureInfo culture)
        {
            // Builds an ordered list of names to try, with no duplicates. Example: with UI culture
            // de-AT the list starts "de-AT", "de" and ends with "en" if that is not already in it.
            // Names use the culture's own hyphenated form.
            System.Collections.Generic.List<string> cultures = new System.Collections.Generic.List<string>();
            foreach (CultureInfo current in new CultureInfo[] { culture, CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture, CultureInfo.InstalledUICulture})
            {
                if (current != null)
                {
                    // add culture and two-letter culture code
                    string name = current.Name;
                    if (!cultures.Contains(name))
                        cultures.Add(name);
                    if (!cultures.Contains(current.TwoLetterISOLanguageName))
                        cultures.Add(current.TwoLetterISOLanguageName);
                }
            }

            // Add the default language
            if (!cultures.Contains("en"))
                cultures.Add("en");

            // Now we have a list of strings (language names). We support both the following formats:
            // long names - xx_YY
            // short names - xx
            ResourceManager result = null;

            // The first name with a pack on disk wins; the result is null only when no candidate,
            // English included, has one.
            foreach (string name in cultures)
            {
                result = LookupResourceManager(resourcePrefix, name);
                if (result != null)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Looks up a resource manager in the cache or attempts to load the resource file from disk.
        /// </summary>
        /// <param name="resourcePrefix">The resource prefix (typically should be the same as the namespace).</param>
        /// <param name="cultureId">The culture id, e.g en, en_US, en_GB</param>
        /// <returns>a <see cref="ResourceManager"/> instance, null if the corresponding resource file could not be found.</returns>
        /// <example>
        /// LookupResourceManager("Novell.Talsario.Toolkit", "en") will look up a file called Novell.Talsario.Toolkit_en.dll
        /// </example>
        private static ResourceManager LookupResourceManager(string resourcePrefix, string cultureId)
        {
            ResourceManager result = null;
            string key = string.Format("{0}::{1}", resourcePrefix, cultureId);

            // Loading happens inside the lock, so two threads never load the same pack at once, at
            // the cost of serialising every lookup.
            lock (_resources)
            {
                if (!_resources.ContainsKey(key))
                {
                    result = LoadResourceFileFromDisk(resourcePrefix, cultureId);
                    if (result != null)
                        _resources[key] = result;
                }
                else
                    result = _resources[key];
            }

            return result;
        }

        /// <summary>
        /// Attempts to load a resource file from disk.
        /// </summary>
        /// <param name="resourcePrefix">The resource prefix (typically should be the same as the namespace).</param>
        /// <param name="cultureId">The culture id, e.g en, en_US, en_GB</param>
        /// <returns>a <see cref="ResourceManager"/> instance, null if the corresponding resource file could not be found on disk.</returns>
        /// <example>
        /// LoadResourceFileFromDisk("Novell.Talsario.Toolkit", "en") will try to load a file called Novell.Talsario.Toolkit_en.dll
        /// </example>
        private static ResourceManager LoadResourceFileFromDisk(string resourcePrefix, string cultureId)
        {
            ResourceManager result = null;

            // Example: prefix "ZENUpdateWatcher" and culture "fr" give "ZENUpdateWatcher_fr.dll".
            string resFileName = string.Format("{0}_{1}.dll", resourcePrefix, cultureId);

            // try the standard lang folder location
            string locationToTest = Path.Combine(Novell.Talsario.Resolver.BuildConfig.LANG_PATH, resFileName);
            string resource = null;
            Assembly test = null;

            // The configured language folder is tried first; the folder holding this assembly is
            // checked only when the file is absent there.
            if (File.Exists(locationToTest))
            {
                test = Assembly.LoadFrom(locationToTest);                
            }
            else if (Res.getInstance() != null)
            {
                // try locations near the current assembly - primarily for SPI
                FileInfo f = new FileInfo(Res.getInstance().GetType().Assembly.Location);
                String location = Path.Combine(f.Directory.ToString(), resFileName);
                if (File.Exists(location))
                {
                    test = Assembly.LoadFrom(location);
                }
            }

            if (test != null)
            {
                // look up for the resource named with the extension .resources in the manifest 
                string[] resources = test.GetManifestResourceNames();

                if (resources != null && resources.Length > 0)
                {
                    // Only the first manifest resource is used; "X.Strings.resources" gives the
                    // base name "X.Strings".
                    int index = resources[0].LastIndexOf(".resources");

                    if (index != -1)
                    {
                        // base name for the resource
                        resource = resources[0].Substring(0, index);                        
                    }
                }
                // create a resourcemanager for the resource
                result = new ResourceManager(resource, test);
            }

            return result;
        }
        #endregion

    }
}
