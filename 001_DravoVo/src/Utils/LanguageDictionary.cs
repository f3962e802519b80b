/*
 * Holds key-to-text translations read from JSON files in the app's languages folder, and reloads
 * them when an "AppCultureChanged" message arrives. The constructor registers with the messenger,
 * and the handler starts an asynchronous load. The load reads each matching file off the calling
 * thread and merges its entries into one dictionary. After each merge, and whenever AddOrUpdate
 * reports a change, an indexer notification is raised so bound views refresh.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public class LanguageDictionary : INotifyPropertyChanged
    {
        private readonly Dictionary<string, string> data;
        /// <summary>
        /// Created lazily on first use of Default. Other instances built with the public
        /// constructor also register for culture messages, but each keeps its own dictionary.
        /// </summary>
        private static readonly Lazy<LanguageDictionary> defaultInstance = new Lazy<LanguageDictionary>(() => new LanguageDictionary());

        public event PropertyChangedEventHandler PropertyChanged;

        public static LanguageDictionary Default => defaultInstance.Value;

        public LanguageDictionary()
        {
            data = new Dictionary<string, string>();

            Messenger.Default.RegisterAction(this, "AppCultureChanged", new Action<CultureInfo>(OnAppCultureChanged));
        }

        private void OnAppCultureChanged(CultureInfo value)
        {
            // The load is not awaited, so this handler returns before any file has been read.
            LoadCultureAsync(value).Forget(true);
        }

        public async Task LoadCultureAsync(CultureInfo lang)
        {
            try
            {
                List<string> cultureFiles = null;

                var langShortCode = lang.TwoLetterISOLanguageName;
                var appLanguagePath = "{AppFolder}/languages/".GetAbsolutePath();
                if (Directory.Exists(appLanguagePath))
                {
                    // If there is no file named exactly after the two-letter code, the load falls
                    // back to "EN". For example, French with no fr.json loads the EN*.json files
                    // instead.
                    if (!File.Exists(Path.Combine(appLanguagePath, langShortCode + ".json")))
                    {
                        langShortCode = "EN";
                    }
                    cultureFiles = new List<string>();
                    // The wildcard also matches files such as fr-extra.json. The dictionary is
                    // never cleared, so keys missing from the new files keep their earlier text,
                    // and later files overwrite keys loaded by earlier ones.
                    cultureFiles.AddRange(Directory.GetFiles(appLanguagePath, langShortCode + "*.json"));

                    foreach (string languageFile in cultureFiles)
                    {
                        try
                        {
                            if (File.Exists(languageFile))
                            {
                                string jsonCultureData = await Task.Run(() =>
                                {
                                    // FileShare.ReadWrite lets the file be read while another
                                    // process has it open for writing.
                                    using (FileStream fileStream = File.Open(languageFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    using (StreamReader sr = new StreamReader(fileStream))
                                    {
                                        return sr.ReadToEnd();
                                    }
                                });
                                if (!string.IsNullOrWhiteSpace(jsonCultureData))
                                {
                                    JsonConvert.PopulateObject(jsonCultureData, data);
                                    // "Item[]" is the property name that bindings watch for
                                    // indexer changes.
                                    OnPropertyChanged("Item[]");
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            // A bad file is logged and skipped, and the loop goes on with the next
                            // file.
                            ServiceLocator.Default.Resolve<ILogger>()?.Error(e1);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(e1);
            }
        }

        public string this[string key]
        {
            get => GetValue(key);
            set => AddOrUpdate(key, value);
        }

        public string GetValue(string key)
        {
            if (data.TryGetValue(key, out var val))
            {
                // The § marker becomes a line break, so "A§B" returns two lines. A missing key
                // returns null.
                return val?.Replace("§", Environment.NewLine);
            }

            return null;
        }

        public void AddOrUpdate(string key, string value)
        {
            if (data.AddOrUpdate(key, value))
            {
                OnPropertyChanged("Item[]");
            }
        }

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the event to a local first keeps the call valid even if the last subscriber
            // detaches between the null check and the invoke.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
