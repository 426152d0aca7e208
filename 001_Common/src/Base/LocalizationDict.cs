/*
 * Translates metadata terms into a requested language using the localized_dict.json resource. The
 * file is parsed on first use for each language and cached. Lookups go through GetLocalizedDict,
 * which checks the concurrent cache without locking, then rechecks under `_loadLockObj` so that
 * only one thread parses the file for a given language. The JSON maps category to term to a list
 * of objects with "language" and "text", and only entries for the requested language are kept. Any
 * term with no translation, or any failed load, falls back to the original term.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace Base {
  public class LocalizationDict {
    public static LocalizationDict Instance { get; } = new LocalizationDict();
    /// <summary>
    /// Invoked once per translation stored while a language loads, with the language and the
    /// translated text, while the load lock is held.
    /// </summary>
    public Action<string, string> LocalTermLoadAction { get; set; }
    private readonly ConcurrentDictionary<string, Dictionary<(string category, string term), string>> _langCatTermDict;
    private readonly object _loadLockObj;
    /// <summary>
    /// When false, every lookup returns the term unchanged without touching the file.
    /// </summary>
    public bool Enabled = true;

    public LocalizationDict() {
      _langCatTermDict = new ConcurrentDictionary<string, Dictionary<(string category, string term), string>>();
      _loadLockObj = new object();
    }

    /// <summary>
    /// Translate a music metadata term into its local language.
    /// </summary>
    public string LookupLocalizedTerm(string language, string category, string term, bool debug = false) {
      // Empty language or term skips loading entirely. A null dictionary from a failed load also
      // falls through to returning the term.
      if (!Enabled || string.IsNullOrEmpty(language) || string.IsNullOrEmpty(term)) {
        return term;
      }
      var languageDict = GetLocalizedDict(language);
      if (languageDict != null && languageDict.TryGetValue((category, term), out var translation)) {
        return translation;
      }

      return term;
    }

    public string LookupLocalizedForm(string language, string form) {
      return LookupLocalizedTerm(language, "form", form);
    }

    public string LookupLocalizedGenre(string language, string genre) {
      return LookupLocalizedTerm(language, "genre", genre);
    }

    public string LookupLocalizedInstrumentation(string language, string instrumentation) {
      return LookupLocalizedTerm(language, "instrumentation", instrumentation);
    }

    public string LookupLocalizedPeriod(string language, string period) {
      return LookupLocalizedTerm(language, "period", period);
    }

    public string LookupLocalizedCreditRole(string language, string creditRole) {
      return LookupLocalizedTerm(language, "creditRole", creditRole);
    }

    // language can be like "en" or like "pt-BR"
    public unsafe Dictionary<(string category, string term), string> GetLocalizedDict(string language) {
      if (_langCatTermDict.TryGetValue(language, out var dict)) {
        return dict;
      }

      try {
        lock (_loadLockObj) {
          // Recheck under the lock: another thread may have finished loading this language while
          // this one waited.
          if (_langCatTermDict.TryGetValue(language, out dict))
            return dict;

          JDictionary jsonDict = null;
          using (var map = Utils.MappedFileCache.AcquireMappedFile(Utils.PathForResource("localized_dict.json"))) {
            if (map == null) {
              return null;
            }
            var len = (int)map.Size;
            var bytes = map.Bytes;
            // The pointer-and-length overload of GetString decodes straight from the mapped bytes,
            // which is why the method is marked unsafe.
            jsonDict = JSON.JsonDecode(Encoding.UTF8.GetString(bytes, len)) as JDictionary;
          }

          if (jsonDict != null) {
            dict = new Dictionary<(string category, string term), string>();
            foreach (var categoryTermDictKvp in jsonDict) {
              var category = categoryTermDictKvp.Key as string;
              var categoryTermDict = categoryTermDictKvp.Value as JDictionary;
              if (category != null && categoryTermDict != null) {
                foreach (var termTranslationsListKvp in categoryTermDict) {
                  var term = termTranslationsListKvp.Key as string;
                  var translationsList = termTranslationsListKvp.Value as JList;
                  if (term != null && translationsList != null) {
                    foreach (var translationObj in translationsList) {
                      if (translationObj is JDictionary translationDict && translationDict.TryGetValue("language", out var lng) &&
                        translationDict.TryGetValue("text", out var translation) &&
                        String.Equals(language, lng as string)) {
                        if (translation is string sTranslation) {
                          Action<string, string> localTermLoadCb = LocalTermLoadAction;
                          // If a term lists the same language more than once, the later text
                          // overwrites the earlier one.
                          dict[(category, term)] = sTranslation;
                          localTermLoadCb?.Invoke(language, sTranslation);
                        }
                      }
                    }
                  }
                }
              }
            }

            // The dictionary is published only once it is complete, so the lock-free read path
            // never sees a partly filled one.
            _langCatTermDict[language] = dict;
            return dict;
          }
        }
      } catch (Exception ex) {
        Log.WriteWarning("Exception trying to load metadata localization file localized_dict.json: " + ex);
      }

      return null;
    }
  }
}
