using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Text;

namespace Shared.Menus
{
    /// <summary>
    /// Manager in charge of keeping the localization of the project
    /// </summary>
    public class LocalizationManager : MonoBehaviour
    {
        private static LocalizationManager instance = null;
        public static LocalizationManager Instance
        {
            get
            {
                // The lazy lookup loads the dictionary immediately, so callers can localize before
                // this object's Start runs.
                if (instance == null)
                {
                    instance = Component.FindObjectOfType<LocalizationManager>();
                    if (instance != null && !instance.Initialized)
                    {
                        instance.ReadDictionaryCSV();
                    }
                }

                return instance;
            }
        }

        public static void Create(TextAsset dictionaryFile)
        {
            if (instance == null)
            {
                GameObject localizationGO = new GameObject("Localization");
                // AddComponent runs Awake at once, which registers this instance before
                // dictionaryFile is set. That is why the read is done explicitly here; Start later
                // sees Initialized and skips it.
                instance = localizationGO.AddComponent<LocalizationManager>();
                instance.dictionaryFile = dictionaryFile;
                instance.ReadDictionaryCSV();
            }
        }

        /// <summary>
        /// The localization manager is created before the objects are initialized as it is necessary for the first buttons, so this
        /// is to check if the localization has already been initialized or it needs to wait for the other Awake functions
        /// </summary>
        public bool Initialized { get { return currDictionary != null; } }
        public string Language
        {
            get
            {
                return currDictionary.language;
            }

            set
            {
                // Language names are stored uppercased, so the match ignores case. An unknown name
                // leaves the current language unchanged.
                string upperValue = value.ToUpper();

                int numLanguages = languages.Count;
                for (int i = 0; i < numLanguages; i++)
                {
                    if (languages[i].language == upperValue)
                    {
                        currDictionary = languages[i];
                        break;
                    }
                }
            }
        }

        public string[] KnownLanguages
        {
            get
            {
                string[] ret = new string[languages.Count];

                int numLanguages = languages.Count;
                for (int i = 0; i < numLanguages; i++)
                {
                    ret[i] = languages[i].language;
                }

                return ret;
            }
        }

        private void Awake()
        {
            // Only the first instance survives and is kept across scene loads; later copies
            // destroy themselves.
            if (instance != null && instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            else
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
        }

        private void Start()
        {
            if (!Initialized)
            {
                ReadDictionaryCSV();
            }
        }

        /// <summary>
        /// Read the dictionary from a csv file
        /// </summary>
        public void ReadDictionaryCSV()
        {
            if (dictionaryFile == null)
            {
                Logger.LogWarning("Trying to load the localization file but it's null!");
                return;
            }

            StreamReader reader = null;
            try
            {
                reader = new StreamReader(new MemoryStream(dictionaryFile.bytes));

                // Read the header line
                string line = reader.ReadLine();

                List<string> parts = new List<string>();
                SplitLine(line, parts);

                // Discard the first key because it's "LANGUAGES"
                languages.Clear();

                // In the header the first cell is skipped; each further cell names a language, in
                // column order.
                for (int i = 1; i < parts.Count; i++)
                {
                    string currLanguage = parts[i];
                    languages.Add(new LanguageDictionary(currLanguage));
                }

                int numLanguages = languages.Count;
                if (numLanguages > 0)
                {
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        SplitLine(line, parts);

                        // A blank line yields no parts and is skipped.
                        if (parts.Count == 0)
                            continue;

                        string key = parts[0];

                        // Only the first language is checked. A duplicated key is still stored,
                        // and the later row's values overwrite the earlier ones.
                        if (languages[0].dictionary.ContainsKey(key))
                        {
                            Logger.LogWarningFormat(LogChannels.Menus, "Duplicated key in localization dictionary: '{0}'", key);
                        }

                        // Rows shorter than the header leave the later languages without the key,
                        // so Localize returns the key itself for them. With the header
                        // "LANGUAGES,EN,ES" and the row "PLAY,Play", ES gets no PLAY entry.
                        int numParts = Mathf.Min(parts.Count - 1, numLanguages);
                        for (int i = 0; i < numParts; i++)
                        {
                            string currValue = parts[i + 1];
                            languages[i].dictionary[key] = currValue;
                        }
                    }

                    // Initialize by default with the first language
                    currDictionary = languages[0];
                }
                else
                {
                    currDictionary = null;
                    Logger.LogError(LogChannels.Menus, "Error reading localization file! Couldn't find the languages in the first line");
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, and currDictionary keeps whatever it held
                // before the read.
                Logger.LogErrorFormat(LogChannels.Menus, "Error reading localization file: {0}", e.ToString());
            }
            finally
            {
                if(reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Split the given line with all it's escaped characters and collect it in an array of strings
        /// </summary>
        private void SplitLine(string line, List<string> parts)
        {
            // Splits on ',' and ';' outside double quotes, and the quotes themselves are dropped.
            // A backslash escapes the next character: \n becomes a newline, \r is dropped, and
            // anything else is kept as is; a backslash ending the line is kept itself. So
            // "a; b",c\,d gives ["a; b", "c,d"]. Empty cells between separators are kept as "",
            // but a trailing empty cell is not added.
            parts.Clear();
            sb.Clear();
            bool insideQuote = false;

            for (int i = 0; i < line.Length; ++i)
            {
                char c = line[i];

                if (c == '\\' && i + 1 < line.Length)
                {
                    ++i;
                    c = line[i];

                    if (c == 'r') // Remove carriage return as Unity uses '\n'
                    {}
                    else if (c == 'n')
                    {
                        sb.Append('\n');
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else if(c == '"')
                {
                    insideQuote = !insideQuote;
                }
                else if (c == ',' || c == ';')
                {
                    if (!insideQuote)
                    {
                        string str = sb.ToString();
                        parts.Add(str);
                        sb.Clear();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            if (sb.Length > 0)
            {
                string str = sb.ToString();
                parts.Add(str);
            }
        }

        /// <summary>
        /// Get a text in the current language
        /// </summary>
        public string Localize(string key)
        {
            // Falls back to the key itself when the key is missing or nothing is loaded yet.
            string ret = key;

            // Check the key exists and we have already loaded the dictionary
            string value;
            if(currDictionary != null && currDictionary.dictionary.TryGetValue(key, out value))
            {
                ret = value;
            }

            return ret;
        }

        /// <summary>
        /// Get a text using the global localization manager
        /// </summary>
        public static string Get(string key)
        {
            string result;

            // Reads the field, not Instance, so no lookup or load happens here. Before any manager
            // registers, the key comes back unchanged.
            if (instance != null)
            {
                result = instance.Localize(key);
            }
            else
            {
                result = key;
            }

            return result;
        }

        /// <summary>
        /// Dictionary with a key - text in a specific language associated
        /// </summary>
        public class LanguageDictionary
        {
            public LanguageDictionary(string language)
            {
                // Uppercased so that the Language setter's comparison matches.
                this.language = language.ToUpper();
            }

            /// <summary>
            /// Language name on screen
            /// </summary>
            public string language = "ENGLISH";

            /// <summary>
            /// Key string - text in the language
            /// </summary>
            public Dictionary<string, string> dictionary = new Dictionary<string, string>();
        }

        public TextAsset dictionaryFile;

        private List<LanguageDictionary> languages = new List<LanguageDictionary>();
        private LanguageDictionary currDictionary = null;
        private StringBuilder sb = new StringBuilder();
    }
}
