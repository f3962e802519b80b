using System;
using System.Windows;
using System.Windows.Interactivity;

using DravoVo.Utils;
using System.Timers;
using System.Windows.Controls;
using System.Net.Http;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Identity.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Web.Security;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Set the interface culture from the language.json file, falling back to en-US when it cannot be read.
        /// </summary>
        /// <returns></returns>
        public async Task InitializeLanguageAsync()
        {
            CultureInfo culture = null;

            // Set the culture info based on settings from $env:CommonAppData\{Application Name}\language.json
            try
            {
                string filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), this.OwnerCustomizations.AppName, "language.json");
                if (File.Exists(filePath))
                {
                    string newDefaultLanguage = FileUtils.ReadAllText(filePath);
                    // The file must hold a JSON string such as "fr-FR". A JSON null, malformed
                    // JSON or an unknown culture name throws, and the catch below turns it into
                    // the en-US fallback.
                    culture = new CultureInfo(JsonConvert.DeserializeObject<string>(newDefaultLanguage));
                }
            }
            catch
            {
                culture = null;
            }

            // This is reached when the file is missing or could not be read or parsed. Only then
            // is a choice written back to disk.
            if (null == culture)
            {
                culture = new CultureInfo("en-US");
                // TwoLetterISOLanguageName of en-US is "en", so the file stores "en" rather than
                // "en-US".
                await WriteInterfaceLanguageAsync(culture.TwoLetterISOLanguageName);
            }

            _CurrentCulture = culture;

            // The culture is set before the resources load, so the texts load for the same culture
            // the interface uses.
            SetUICulture(CurrentCulture);
            // Load the language resource dictionary
            await LanguageDictionary.Default.LoadCultureAsync(CurrentCulture);
        }

        /// <summary>
        /// Write the interface language to a language.json file in the same directory as the SmartSettings.json file
        /// </summary>
        /// <param name="newLanguage"></param>
        /// <returns></returns>
        internal async Task WriteInterfaceLanguageAsync(string newLanguage)
        {
            try
            {
                // Any write failure is swallowed, so the caller continues with the in-memory
                // culture.
                await Task.Run(() => FileUtils.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), App.Current.OwnerCustomizations.AppName, "language.json"), JsonConvert.SerializeObject(newLanguage)));

                // This is sent only after a successful write, so listeners never hear of a choice
                // that was not saved.
                Messenger.Default.Notify("AppSettingsSaved", new object[] { this });
            }
            catch { }
        }
    }
}
