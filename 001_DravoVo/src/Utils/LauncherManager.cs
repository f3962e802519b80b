/*
 * Keeps the saved list of launcher tiles and a table of vector icons, and keeps the speech
 * recognizer's phrase dictionary in step with the tiles' voice commands. A single shared instance
 * is created lazily. Its constructor reads icons from an XML file beside the executable. When the
 * base settings class reports initialization, default tiles are seeded only if nothing was loaded;
 * then collection changes and messenger actions are hooked. Those handlers save the settings and
 * ask the recognizer to restart when a voice phrase is affected. On each recognizer start, every
 * launcher phrase is rewritten and recorded in lastSendCommands.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml.Linq;
    using Newtonsoft.Json;
    using DravoVo;
    using DravoVo.License;
    /// <summary>
    /// Launcher items and icons
    /// </summary>
    public class LauncherManager : JsonSetting
    {
        /// <summary>
        /// Maps each item key to the voice phrase last written to the speech dictionary. It is
        /// cleared and refilled on every recognizer start. The removal and property-change handlers
        /// read it to decide whether a restart is needed.
        /// </summary>
        private Dictionary<Guid, string> lastSendCommands;
        private ObservableCollection<LauncherItem> _items;
        private Dictionary<string, LauncherIcon> _icons;
        /// <summary>
        /// Created on first access, so callers never get null. Unlike Icons, this collection is not
        /// marked JsonIgnore.
        /// </summary>
        public ObservableCollection<LauncherItem> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new ObservableCollection<LauncherItem>();
                }
                return _items;
            }
        }
        /// <summary>
        /// Kept out of the JSON settings because LoadIcons fills it from icons.xml at construction.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, LauncherIcon> Icons
        {
            get
            {
                if (_icons == null)
                {
                    _icons = new Dictionary<string, LauncherIcon>();
                }
                return _icons;
            }
        }
        /// <summary>
        /// Default settings objects
        /// </summary>
        private static readonly Lazy<LauncherManager> defaultInstance = new Lazy<LauncherManager>(() => new LauncherManager());
        /// <summary>
        /// Get the default object of the settings
        /// </summary>
        public static LauncherManager Default => defaultInstance.Value;
        /// <summary>
        /// Whether the default object has been created
        /// </summary>
        /// <returns></returns>
        public static bool IsDefaultCreated()
        {
            // Reads IsValueCreated, so checking does not force the shared instance to be built.
            return defaultInstance.IsValueCreated;
        }
        public LauncherManager() : base(true)
        {
            // The dictionary must exist before any messenger handler registered later can touch
            // it.
            this.lastSendCommands = new Dictionary<Guid, string>();
            // Icons come from their own XML file, separate from the JSON settings. Any failure is
            // logged, leaving the table empty or partial.
            this.LoadIcons();
        }

        /// <summary>
        /// Add the default launcher items for the current language
        /// </summary>
        private void AddDefaultItems()
        {

            #region Whiteboard
            Items.Add(new LauncherItem()
            {
                Background = "#FFFFFF",
                Foreground = "#000000",
                IconKey = "whiteboard",
                Name = LanguageDictionary.Default.GetValue("LauncherItemWhiteboard"),
                Position = 7,
                Command = "LauncherDrawingWhiteboard",
            });
            #endregion

            #region Chrome
            Items.Add(new LauncherItem()
            {
                Background = "#00abec",
                Foreground = "#FFFFFF",
                IconKey = "chrome",
                Name = LanguageDictionary.Default.GetValue("LauncherItemChrome"),
                Command = "LauncherOpenProgram",
                CommandValue = "CHROME",
                Position = 8,
            });
            #endregion

            #region Friendly Screencasts
            // Passes a fixed key to the constructor, so this tile gets the same key each time the
            // defaults are seeded.
            Items.Add(new LauncherItem(Guid.Parse("28ce4c56-3271-4d6f-b46d-d2b771e7a935"))
            {
                Background = "#FFFFFF",
                Foreground = "#000000",
                IconKey = "media",
                Name = LanguageDictionary.Default.GetValue("LauncherItemTutorial"),
                Position = 9,
                Command = "LauncherShowScreencasts",
            });
            #endregion

            // Position 10 holds the settings tile for ROOM licenses and the connect tile
            // otherwise. For non-ROOM licenses the settings tile is added last, at position 35, by
            // the check near the end.
            if (LicenseTerms.Default.VersionType == VersionType.ROOM)
            {
                #region Setting
                Items.Add(new LauncherItem()
                {
                    Background = "#555555",
                    Foreground = "#FFFFFF",
                    IconKey = "settings",
                    Name = LanguageDictionary.Default.GetValue("MenuItemSettings"),
                    Command = "LauncherWindowSettingOpen",
                    Position = 10
                });
                #endregion
            }
            else
            {
                #region Connect
                Items.Add(new LauncherItem()
                {
                    Background = "#00abec",
                    Foreground = "#FFFFFF",
                    IconKey = "connect",
                    Name = LanguageDictionary.Default.GetValue("ConnectMeetingTitle"),
                    Position = 10,
                    Command = "LauncherConnectToMeeting",
                });
                #endregion
            }

            #region Word
            // Positions jump from 10 to 18, so with only defaults present, slots 0–6 and 11–17 are
            // free for GetFirstFreePositionFromContainer.
            Items.Add(new LauncherItem()
            {
                Background = "#FF2A519C",
                Foreground = "#FFFFFF",
                IconKey = "word",
                Name = LanguageDictionary.Default.GetValue("LauncherItemWord"),
                Command = "LauncherOpenProgram",
                CommandValue = "WINWORD",
                Position = 18,
            });
            #endregion

            #region Excel
            Items.Add(new LauncherItem()
            {
                Background = "#FF007A47",
                Foreground = "#FFFFFF",
                IconKey = "excel",
                Name = LanguageDictionary.Default.GetValue("LauncherItemExcel"),
                Command = "LauncherOpenProgram",
                CommandValue = "EXCEL",
                Position = 19,
            });
            #endregion

            #region Powerpoint
            Items.Add(new LauncherItem()
            {
                Background = "#FFC43315",
                Foreground = "#ffffff",
                IconKey = "powerpoint",
                Name = LanguageDictionary.Default.GetValue("LauncherItemPowerpoint"),
                Command = "LauncherOpenProgram",
                CommandValue = "POWERPNT",
                Position = 20,
            });
            #endregion

            #region OneNote
            Items.Add(new LauncherItem()
            {
                Background = "#F8600AC",
                Foreground = "#FFFFFF",
                IconKey = "onenote",
                Name = LanguageDictionary.Default.GetValue("LauncherItemOneNote"),
                Command = "LauncherOpenProgram",
                CommandValue = "onenote:",
                Position = 21,
            });
            #endregion

            #region Office 365
            Items.Add(new LauncherItem()
            {
                Background = "#FFF50000",
                Foreground = "#FFFFFF",
                IconKey = "office365",
                Name = LanguageDictionary.Default.GetValue("LauncherItemOffice365"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://login.microsoftonline.com",
                Position = 22,
            });
            #endregion

            #region Power BI
            Items.Add(new LauncherItem()
            {
                Background = "#FFEFC630",
                Foreground = "#FFFFFF",
                IconKey = "powerbi",
                Name = LanguageDictionary.Default.GetValue("LauncherItemPowerBi"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://powerbi.microsoft.com",
                Position = 23,
            });
            #endregion

            #region Teams
            Items.Add(new LauncherItem()
            {
                Background = "#FF675CA9",
                Foreground = "#FFFFFF",
                IconKey = "teams",
                Name = LanguageDictionary.Default.GetValue("LauncherItemTeams"),
                Command = "LauncherOpenProgram",
                CommandValue = "MSTEAMS:",
                Position = 24,
            });
            #endregion

            #region WebEx
            Items.Add(new LauncherItem()
            {
                Background = "#80c31c",
                Foreground = "#FFFFFF",
                IconKey = "webex",
                Name = LanguageDictionary.Default.GetValue("LauncherItemWebex"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://www.webex.com/go/attend-meeting",
                Position = 25,
            });
            #endregion

            #region Goto Meeting
            Items.Add(new LauncherItem()
            {
                Background = "#de6831",
                Foreground = "#FFFFFF",
                IconKey = "gotomeeting",
                Name = LanguageDictionary.Default.GetValue("LauncherItemGotoMeeting"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://www.gotomeeting.com/meeting/join-meeting",
                Position = 26,
            });
            #endregion

            #region Zoom
            Items.Add(new LauncherItem()
            {
                Background = "#FF1C8DFF",
                Foreground = "#FFFFFF",
                IconKey = "zoom",
                Name = LanguageDictionary.Default.GetValue("LauncherItemZoom"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://zoom.us/join",
                Position = 27,
            });
            #endregion

            #region Hang-outs
            Items.Add(new LauncherItem()
            {
                Background = "#FF009989",
                Foreground = "#FFFFFF",
                IconKey = "hangouts",
                Name = LanguageDictionary.Default.GetValue("LauncherItemHangouts"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://meet.google.com",
                Position = 28,
            });
            #endregion

            #region Slack
            Items.Add(new LauncherItem()
            {
                Background = "#72c5cd",
                Foreground = "#FFFFFF",
                IconKey = "slack",
                Name = LanguageDictionary.Default.GetValue("LauncherItemSlack"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://www.slack.com",
                Position = 29
            });
            #endregion

            #region Adobe Reader
            // Whatever string FileUtils.IsAcrobatReaderInstalled returns becomes the value passed
            // to LauncherOpenProgram for this tile.
            Items.Add(new LauncherItem()
            {
                Background = "#FFED462F",
                Foreground = "#FFFFFF",
                IconKey = "adobereader",
                Name = LanguageDictionary.Default.GetValue("LauncherItemAdobeReader"),
                Command = "LauncherOpenProgram",
                CommandValue = FileUtils.IsAcrobatReaderInstalled(),
                Position = 30,
            });
            #endregion

            #region Bing Maps
            Items.Add(new LauncherItem()
            {
                Background = "#FF388373",
                Foreground = "#FFFFFF",
                IconKey = "maps",
                Name = LanguageDictionary.Default.GetValue("LauncherItemBingMaps"),
                Command = "LauncherOpenProgram",
                CommandValue = "BINGMAPS:",
                Position = 31,
            });
            #endregion

            #region Bing Weather
            Items.Add(new LauncherItem()
            {
                Background = "#555555",
                Foreground = "#FFFFFF",
                IconKey = "weather",
                Name = LanguageDictionary.Default.GetValue("LauncherItemWeather"),
                Command = "LauncherOpenProgram",
                CommandValue = "BINGWEATHER:",
                Position = 32,
            });
            #endregion

            #region YouTube
            Items.Add(new LauncherItem()
            {
                Background = "#FFE6432D",
                Foreground = "#FFFFFF",
                IconKey = "youtube",
                Name = LanguageDictionary.Default.GetValue("LauncherItemYouTube"),
                Command = "LauncherOpenProgram",
                CommandValue = "http://www.youtube.com",
                Position = 33,
            });
            #endregion

            #region Remote Desktop Manager
            Items.Add(new LauncherItem()
            {
                Background = "#FFCB4527",
                Foreground = "#FFFFFF",
                IconKey = "remotedesktop",
                Name = LanguageDictionary.Default.GetValue("LauncherItemRemoteDesktop"),
                Command = "LauncherOpenMetroProgram",
                CommandValue = "Microsoft.RemoteDesktop_10.1.1060.0_x86__8wekyb3d8bbwe",
                Position = 34,
            });
            #endregion

            // The opposite of the ROOM check above: exactly one settings tile is added in either
            // case.
            if (LicenseTerms.Default.VersionType != VersionType.ROOM)
            {
                #region Setting
                Items.Add(new LauncherItem()
                {
                    Background = "#555555",
                    Foreground = "#FFFFFF",
                    IconKey = "settings",
                    Name = LanguageDictionary.Default.GetValue("MenuItemSettings"),
                    Command = "LauncherWindowSettingOpen",
                    Position = 35
                });
                #endregion
            }
        }
        /// <summary>
        /// Handles every change to Items. It always saves. It requests a single recognizer restart
        /// only when a removed item's phrase was registered, or an added item carries a voice
        /// command. Replace, Move and Reset changes only save.
        /// </summary>
        private void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The save is started without being awaited, so it runs even when no speech update
            // follows.
            this.SaveToFileAsync().Forget(true);

            var update = false;

            #region Items removed
            // A removed item matters only if its key was registered at the last recognizer start.
            // Otherwise its phrase is not in the dictionary and nothing needs rebuilding.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (LauncherItem item in e.OldItems)
                {
                    if (this.lastSendCommands.ContainsKey(item.Key))
                    {
                        update = true;
                        break;
                    }
                }
            }
            #endregion

            #region Items added
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // New phrases are written to the dictionary only by the recognizer-starting
                    // handler, so an added item with a phrase requires a restart.
                    foreach (LauncherItem item in e.NewItems)
                    {
                        if (!string.IsNullOrEmpty(item.VoiceCommand))
                        {
                            update = true;
                            break;
                        }
                    }
                    break;
            }
            #endregion

            #region Update speech
            if (update)
            {
                #region Restart speech recognizer
                // Sent at most once per change event, because the loops break as soon as the flag
                // is set.
                Messenger.Default.Notify("AppSpeechRecognizerRestart");
                #endregion
            }
            #endregion
        }

        protected override Task OnInitialized(bool populated)
        {
            // Runs when the base class loaded no stored items. Seeding happens before
            // CollectionChanged is hooked, so the default items do not each trigger a save or a
            // restart check.
            if (!populated) // Execute only when load for the first time
            {
                this.AddDefaultItems();
            }

            // Subscribed after seeding. From here on every add or remove goes through
            // ItemsCollectionChanged.
            Items.CollectionChanged += new NotifyCollectionChangedEventHandler(this.ItemsCollectionChanged);

            this.ActivateApplicationCommands();

            return base.OnInitialized(populated);
        }
        private void ActivateApplicationCommands()
        {
            #region Run Command
            // Runs a tile when the recognizer matches a phrase tagged Custom-LauncherItem.
            // CommandParameter carries the item key string written by the starting handler. An
            // unparsable value falls back to the default Guid. A key with no matching item returns
            // silently.
            Messenger.Default.RegisterAction(this, "Custom-LauncherItem", new Action<CancelParamEventArgs<DetectedPhraseCommand>>((e) =>
            {
                // The lookup and item.Run are executed via RunInContextAsync. The resulting task
                // is passed to Forget rather than awaited.
                this.RunInContextAsync(() =>
                {
                    var find = Converter.ToGuid(e.Parameter.CommandParameter, default(Guid));
                    var item = this.Items.Where(i => i.Key == find).FirstOrDefault();
                    if (item == null)
                    {
                        return;
                    }
                    item.Run();
                }).Forget(true);
            }));
            #endregion

            #region Speech recognizer starting
            var messenger = Messenger.Default;
            // Registered as a Func<Task>, so the recognizer-starting message gets a task from
            // RunInContextAsync. It rebuilds all launcher phrases from the current items and
            // records what was sent.
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerStarting", new Func<Task>(() => this.RunInContextAsync(() =>
            {
                // Cleared first. If the voice dictionary is null, no phrases are written and the
                // map stays empty, so later removals will not trigger a restart.
                this.lastSendCommands.Clear();

                // Items are snapshotted with ToList before the dictionary write, so the lambda
                // works on a fixed list. Only items with a non-whitespace voice command are
                // included.
                var launcherItems = this.Items.Where(i => !string.IsNullOrWhiteSpace(i.VoiceCommand)).ToList();

                VoiceManager.Default.Dictionary?.DoWrite((writeCollection) =>
                {
                    #region Remove previous items
                    // Removes every earlier launcher phrase, including those of deleted items.
                    // ToList copies the matches first, so the collection is not modified while it
                    // is being enumerated.
                    foreach (var phraseCommand in writeCollection.Where((value) => value.Command == "Custom-LauncherItem").ToList())
                    {
                        writeCollection.Remove(phraseCommand);
                    }
                    #endregion

                    #region Add

                    launcherItems.ForEach((item) =>
                    {
                        // Records the exact phrase sent for this key. The property-change handler
                        // compares against it to skip needless restarts.
                        this.lastSendCommands.AddOrUpdate(item.Key, item.VoiceCommand);

                        PhraseCommand phraseCommand;
                        phraseCommand = new PhraseCommand();
                        phraseCommand.Command = "Custom-LauncherItem";
                        // The key string becomes the parameter that the Custom-LauncherItem action
                        // parses back into a Guid to find the item.
                        phraseCommand.CommandParameter = item.Key.ToString();
                        phraseCommand.Phrase = item.VoiceCommand;
                        phraseCommand.Response = item.VoiceResponse;
                        // The description fills the localized template with the item name. A later
                        // Name change rewrites it in place.
                        phraseCommand.Description = string.Format(LanguageDictionary.Default.GetValue("LauncherItemCustomCmd"), item.Name);
                        phraseCommand.Index = -1;
                        writeCollection.Add(phraseCommand);
                    });
                    #endregion
                });
            })));
            #endregion
            #region Property Changed
            // Reacts to property changes on items that belong to Items and ignores all others. A
            // voice command change may restart the recognizer. Response and name changes patch the
            // existing dictionary entry directly. Every accepted change is saved.
            messenger.RegisterAction(this, "AppLauncherItemPropertyChanged", new Action<LauncherItem, string, object>((item, propertyName, propertyValue) =>
            {
                if (this.Items.Contains(item) == false)
                {
                    return;
                }

                if (propertyName == nameof(LauncherItem.VoiceCommand))
                {
                    // Defaults to restarting, which covers items whose phrase was never sent. For
                    // example, if "open board" was sent and the value becomes "Open Board", the
                    // ordinal case-insensitive match leaves resend false. A null new value never
                    // matches, so it restarts.
                    var resend = true;
                    if (this.lastSendCommands.TryGetValue(item.Key, out var s))
                    {
                        if (string.Equals(s, (string)propertyValue, StringComparison.OrdinalIgnoreCase))
                        {
                            resend = false;
                        }
                    }

                    if (resend)
                    {
                        // Restart speech recognizer
                        Messenger.Default.Notify("AppSpeechRecognizerRestart");
                    }
                }
                else if (propertyName == nameof(LauncherItem.VoiceResponse))
                {
                    // The response can be updated in place because the entry is found by command
                    // name and key string, with no recognizer restart. Nothing happens if the item
                    // had no registered phrase.
                    VoiceManager.Default.Dictionary?.DoWrite((writeCollection) =>
                    {
                        var phraseCommand = writeCollection.Where((value) => value.Command == "Custom-LauncherItem" && value.CommandParameter == item.Key.ToString()).FirstOrDefault();
                        if (phraseCommand != null)
                        {
                            phraseCommand.Response = (string)propertyValue;
                        }
                    });
                }
                else if (propertyName == nameof(LauncherItem.Name))
                {
                    VoiceManager.Default.Dictionary?.DoWrite((writeCollection) =>
                    {
                        // Same lookup as for the response. The localized template is re-applied to
                        // the new name, so the description matches the one built at registration.
                        var phraseCommand = writeCollection.Where((value) => value.CommandParameter == item.Key.ToString() && value.Command == "Custom-LauncherItem").FirstOrDefault();
                        if (phraseCommand != null)
                        {
                            phraseCommand.Description = string.Format(LanguageDictionary.Default.GetValue("LauncherItemCustomCmd"), (string)propertyValue);
                        }
                    });
                }
                // Reached for any property of a contained item, including those not handled above,
                // so every such change is persisted.
                this.SaveToFileAsync().Forget(true);
            }));
            #endregion
        }

        #region Check skype install
        private bool GetIsSkypeInstalled()
        {
            // Looks only at running processes with the given name. It returns true as soon as one
            // non-null entry is found and false when none exist.
            var processes = Process.GetProcessesByName("skype");
            for (var i = 0; i < processes.Length; i++)
            {
                if (processes[i] != null)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Load icons
        /// </summary>
        private void LoadIcons()
        {
            // Reads icons.xml from the application base directory, if it exists. Each Icon element
            // supplies a Key, Data path markup parsed by Geometry.Parse, and a Margin converted to
            // a Thickness. Errors inside one icon are logged with its key. File-level errors, such
            // as unreadable XML, are caught by the outer handler and logged.
            try
            {
                var iconsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons.xml");
                if (File.Exists(iconsFile))
                {
                    var list = new List<KeyValuePair<string, LauncherIcon>>();

                    XDocument.Load(iconsFile).Root.Elements("Icon").ForEach((item) =>
                    {
                        LauncherIcon icon;
                        string key;
                        XElement keyElement;
                        keyElement = item.Element("Key");
                        // A missing Key element leaves the key null instead of throwing here.
                        if (keyElement == null)
                        {
                            key = null;
                        }
                        else
                        {
                            key = keyElement.Value;
                        }
                        icon = new LauncherIcon();
                        try
                        {
                            var contentElement = item.Element("Data");
                            string data;
                            if (contentElement == null)
                            {
                                data = null;
                            }
                            else
                            {
                                data = ((XElement)contentElement).Value;
                            }
                            // Blank or missing Data leaves Geometry unset rather than passing an
                            // empty string to Geometry.Parse.
                            if (!string.IsNullOrWhiteSpace(data))
                            {
                                icon.Geometry = Geometry.Parse(data);
                            }

                            string margin;
                            var marginElement = item.Element("Margin");
                            if (marginElement == null)
                            {
                                margin = null;
                            }
                            else
                            {
                                margin = marginElement.Value;
                            }
                            // Converter.ToThickness receives null when the Margin element is
                            // absent.
                            icon.Margin = Converter.ToThickness(margin);
                        }
                        catch (Exception e)
                        {
                            ServiceLocator.Default.Resolve<ILogger>()?.Error(e, new KeyValuePair<string, object>("Key", (object)key));
                        }
                        // Added even if the inner try failed. For example, a valid Data with an
                        // unconvertible Margin keeps the parsed geometry and a default margin.
                        list.Add(new KeyValuePair<string, LauncherIcon>(key, icon));
                    });
                    // Entries are sorted by key before being copied into Icons, so insertion order
                    // follows the keys rather than the file.
                    list.OrderBy(itm => itm.Key).ToList().ForEach(itm =>
                    {
                        Icons.AddOrUpdate(itm.Key, itm.Value);
                    });
                }
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
            }
        }
        /// <summary>
        /// Get first free position in container
        /// </summary>
        /// <param name="minPosition"></param>
        /// <returns></returns>
        public int GetFirstFreePositionFromContainer(int minPosition = 0)
        {
            // Wraps the argument in an anonymous object that the Where lambda below reads.
            var filter = new { minPosition };
            var positions = this.Items.Select((item) => item.Position).ToList();
            if (positions.Count > 0)
            {
                // Range is enumerated lazily, and Except yields values not in positions in
                // ascending order, so the first one at or above minPosition is returned. With only
                // defaults at 7–10 and 18–35, minPosition 0 gives 0 and minPosition 8 gives 11.
                return Enumerable.Range(0, int.MaxValue).Except(positions).Where(item => item >= filter.minPosition).FirstOrDefault();
            }
            // With no items, 0 is returned whatever minPosition is; for example, minPosition 5
            // still yields 0.
            return 0;
        }
        /// <summary>
        /// Get the position after the last one in container
        /// </summary>
        /// <returns></returns>
        public int GetLastPositionFromContainer()
        {
            // Casting to int? makes Max return null on an empty list instead of throwing, so an
            // empty list yields 0. With defaults ending at 35, it yields 36.
            return (this.Items.Select((item) => (int?)item.Position).Max() ?? -1) + 1;
        }
    }
}
