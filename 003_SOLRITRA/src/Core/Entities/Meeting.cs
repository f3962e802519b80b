/*
 * Holds one meeting's whiteboard state (its pages, documents and selected page) and keeps it in
 * step with a meeting file server. The constructor blocks while it does three things: it starts a
 * hidden Canvas on its own STA dispatcher thread, loads the saved JSON for the meeting, and
 * overlays add-on settings from the meeting and settings services before making sure a selected
 * page exists. Callers then change pages and documents and call SaveData, which debounces uploads
 * of the serialized state; when the meeting is empty, it deletes the meeting's files instead. A
 * live cancellation token is cancelled in Dispose after a final save, and from then on most public
 * methods do nothing. A messenger handler deletes server files once no other object still
 * references them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Building an instance blocks the calling thread on a thread start and two server round-trips.
    /// The instance owns a dispatcher thread and a messenger, which Dispose shuts down.
    /// </summary>
    public class Meeting : IDisposable
    {
        #region Events

        /// <summary>
        /// Raised only after SaveDataInternal's upload or deletion reports success. JsonIgnore
        /// keeps this public delegate field out of the saved file.
        /// </summary>
        [JsonIgnore]
        public EventHandler DataSaved;
        /// <summary>
        /// Raised at the end of the first Dispose call, after the final save and the dispatcher
        /// shutdown.
        /// </summary>
        [JsonIgnore]
        public EventHandler Disposed;

        #endregion

        #region Properties

        /// <summary>
        /// Used by every load, save and populate in this class. It is built once in the static
        /// constructor with compact output and null values omitted, so a null URL is simply absent
        /// from the saved JSON.
        /// </summary>
        public static JsonSerializerSettings JsonSettings;

        public Guid MeetingId { get; private set; }
        [JsonProperty]
        public bool IsPageSizeInitialized { get; private set; }
        [JsonProperty]
        public string WebConferenceJoinUrl { get; private set; }
        [JsonProperty]
        public string MagoCastServerUrl { get; private set; }
        [JsonProperty]
        public bool WebConferenceActive
        {
            // The flag only counts while a join URL exists. With WebConferenceJoinUrl null or
            // empty, the getter reports false and the setter stores false, so clearing the URL in
            // Dispose also saves the conference as inactive.
            get => string.IsNullOrEmpty(WebConferenceJoinUrl) ? false : _WebConferenceActive;
            set
            {
                _WebConferenceActive = string.IsNullOrEmpty(WebConferenceJoinUrl) ? false : value;
            }
        }
        [JsonProperty]
        public bool ChatActive { get; private set; }
        [JsonProperty]
        public bool WebinarEnabled { get; private set; }
        [JsonProperty]
        public short Style { get; private set; }
        [JsonProperty]
        public string TeamsBotUrl { get; private set; }
        [JsonProperty]
        public string TeamsChannelName { get; private set; }
        [JsonProperty]
        public DateTimeOffset CreationDate { get; private set; }

        /// <summary>
        /// The mutable page store, serialized under the name Pages; page changes in this class go
        /// through it. Order 0 makes the serializer write it before SelectedPageKey. When a saved
        /// file is read back, the pages are therefore in place before the SelectedPageKey setter
        /// runs GetOrAddPage, so that key matches a loaded page instead of creating a blank one.
        /// </summary>
        [JsonProperty(PropertyName = "Pages", Order = 0)]
        Dictionary<string, MeetingPage> BasePages
        {
            get => _BasePages;
            set
            {
                // Replacing the dictionary, as deserialization may do, rebuilds the read-only
                // wrapper; otherwise Pages would keep showing the old dictionary.
                _BasePages = value;
                _Pages = new ReadOnlyDictionary<string, MeetingPage>(BasePages);
            }
        }
        /// <summary>
        /// WriterUsersIds and MaxWriters are excluded from JSON and filled only in
        /// AddMeetingAddonsData, so they always come from the service and are never saved.
        /// </summary>
        [JsonIgnore]
        public List<string> WriterUsersIds { get; private set; }
        [JsonIgnore]
        public int MaxWriters { get; private set; }
        [JsonIgnore]
        public ReadOnlyDictionary<string, MeetingPage> Pages
        {
            get
            {
                // ReadOnlyDictionary is a live view over BasePages, so pages added later by
                // GetOrAddPage or ClonePage show up here without rebuilding the wrapper.
                if (_Pages == null)
                {
                    _Pages = new ReadOnlyDictionary<string, MeetingPage>(BasePages);
                }
                return _Pages;
            }
        }

        [JsonProperty(PropertyName = "Documents", Order = 1)]
        List<MeetingDocument> BaseDocuments
        {
            get => _BaseDocuments;
            set
            {
                // Rebuilds the read-only view when the list is replaced; like Pages, the Documents
                // view reflects later additions and removals on the list.
                _BaseDocuments = value;
                _Documents = new ReadOnlyCollection<MeetingDocument>(BaseDocuments);
            }
        }
        [JsonIgnore]
        public ReadOnlyCollection<MeetingDocument> Documents
        {
            get
            {
                if (_Documents == null)
                {
                    _Documents = new ReadOnlyCollection<MeetingDocument>(BaseDocuments);
                }
                return _Documents;
            }
        }

        [JsonProperty(Order = 2)]
        public string SelectedPageKey
        {
            get => _SelectedPageKey;
            set
            {
                // Setting a new key also creates its page if missing, so right after the set the
                // key names an existing page. Setting the same key again does nothing, and after
                // disposal GetOrAddPage adds nothing.
                if (_SelectedPageKey == value)
                {
                    return;
                }

                _SelectedPageKey = value;
                GetOrAddPage(_SelectedPageKey);
            }
        }

        /// <summary>
        /// True as soon as any page reports pending stroke data; false when there are no pages.
        /// </summary>
        [JsonIgnore]
        public bool HasPendingStrokesData
        {
            get
            {
                foreach (var kvp in BasePages)
                {
                    if (kvp.Value.HasPendingStrokesData)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        #region Consts

        /// <summary>
        /// ServiceLocator keys for the hidden canvas and the messenger, with the meeting id in
        /// place of {0}.
        /// </summary>
        public const string MeetingContainerFormat = "MeetingContainer[{0}]";
        public const string MeetingMessengerFormat = "MeetingMessenger[{0}]";

        #endregion

        #region Fields

        /// <summary>
        /// The hidden Canvas created on this meeting's STA thread. Its Dispatcher is the message
        /// loop that Dispose shuts down.
        /// </summary>
        private readonly DispatcherObject container;
        private readonly Messenger messenger;

        /// <summary>
        /// Cancelled in Dispose. liveToken is checked at the top of most public methods so calls
        /// after disposal return early, and it is passed to uploads so a save still running when
        /// Dispose cancels it is cancelled too.
        /// </summary>
        private readonly CancellationTokenSource liveCTS;
        private readonly CancellationToken liveToken;
        /// <summary>
        /// Cancels the pending delay of the last throttled SaveData call; it is replaced on each
        /// call.
        /// </summary>
        private CancellationTokenSource saveCTS;
        /// <summary>
        /// Size given to pages created by GetOrAddPage. It starts at 1920x1080 and is replaced by
        /// InitializePagesSize.
        /// </summary>
        private Size defaultPageSize;

        private bool _WebConferenceActive;
        private Dictionary<string, MeetingPage> _BasePages;
        private ReadOnlyDictionary<string, MeetingPage> _Pages;
        private List<MeetingDocument> _BaseDocuments;
        private ReadOnlyCollection<MeetingDocument> _Documents;
        private string _SelectedPageKey;

        #endregion

        #region Constructors

        static Meeting()
        {
            JsonSettings = new JsonSerializerSettings()
            {
                ContractResolver = MeetingContractResolver.Instance,
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Marked as the JSON constructor, so deserializing a Meeting with Newtonsoft runs this
        /// whole sequence, server load included, with the meetingId from the JSON.
        /// </summary>
        [JsonConstructor]
        public Meeting(Guid meetingId)
        {
            MeetingId = meetingId;
            defaultPageSize = new Size(1920, 1080);
            CreationDate = DateTimeOffset.Now;

            _BasePages = new Dictionary<string, MeetingPage>();
            _BaseDocuments = new List<MeetingDocument>();

            messenger = new Messenger();
            
            ServiceLocator.Default.RegisterKey(string.Format(MeetingMessengerFormat, meetingId), messenger, true);

            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;

            //Crea il canvas sullo UI Thread e lo registra nella chiave ServiceLocator
            var initTcs = new TaskCompletionSource<Canvas>();
            // The Canvas needs an STA thread with a running dispatcher. This background thread
            // builds it, hands it back through initTcs, then stays in Dispatcher.Run until Dispose
            // calls InvokeShutdown. IsBackground keeps it from holding the process open.
            var thread = new Thread(() =>
            {
                var container = new Canvas() { Visibility = Visibility.Collapsed };
                initTcs.TrySetResult(container);
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Blocks until the canvas exists. TrySetResult is called before Dispatcher.Run, so
            // this wait does not depend on the message loop.
            this.container = initTcs.Task.Result;
            ServiceLocator.Default.RegisterKey(string.Format(MeetingContainerFormat, meetingId), this.container, true);

            //Carica la riunione dal server dopo aver dato il tempo all'istanza di completarsi
            var loadTcs = new TaskCompletionSource<bool>();
            // Loads on the thread pool while the constructor blocks on loadTcs. The saved meeting
            // file uses MeetingId as its file id, matching what SaveDataInternal uploads. A
            // missing file, or a logged exception, leaves the result false through the final
            // TrySetResult, which has no effect when true was already set.
            Task.Run(async () =>
            {
                try
                {
                    using var locator = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                    var file = await locator.GetMeetingFileAsync(MeetingId, MeetingId);
                    if (file != null)
                    {
                        JsonConvert.PopulateObject(Encoding.UTF8.GetString(file.Item2), this, JsonSettings);
                        loadTcs.TrySetResult(true);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex, new KeyValuePair<string, object>("MeetingId", MeetingId));
                }
                loadTcs.TrySetResult(false);
            });

            // The load result is ignored: the constructor goes on with whatever was populated, or
            // with empty collections. Add-ons are applied after the load so service values
            // overwrite those read from the file. EnsureInitialize then guarantees a selected
            // page, and the message handlers are registered last.
            _ = loadTcs.Task.Result;
            AddMeetingAddonsData();
            EnsureInitialize();

            RegisterMeetingEvents();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Registra alcuni gestori di messaggi ai quali sono associate alcune azioni sullo stato della riunione.
        /// </summary>
        private void RegisterMeetingEvents()
        {
            // Deletes a file from the server only when no object other than the sender still
            // references it. GetAllMeetingFileIds skips the sender, so if two pages use background
            // file X and one of them sends the message, X is kept. If the sender is this meeting,
            // the predicate rejects the meeting itself, the list is empty and the file is deleted.
            messenger.RegisterAction(this, "MeetingCommandsRemoveFile", new Action<Guid, object>((fileId, sender) =>
            {
                if (GetAllMeetingFileIds(find: obj => obj != sender).Contains(fileId))
                {
                    return;
                }

                DeleteFilesAsync(fileId).Forget();
            }));

            // Same rule for a batch: ids still referenced by other objects are dropped, and the
            // rest are deleted in one call. If none remain, nothing is sent.
            messenger.RegisterAction(this, "MeetingCommandsRemoveFiles", new Action<Guid[], object>((filesIds, sender) =>
            {
                var otherFilesIds = GetAllMeetingFileIds(find: obj => obj != sender);
                filesIds = filesIds.Where(id => otherFilesIds?.Contains(id) != true).ToArray();
                if (filesIds == null || filesIds.Length == 0)
                {
                    return;
                }

                DeleteFilesAsync(filesIds).Forget();
            }));
        }

        /// <summary>
        /// Assegna ulteriori proprietà di configurazione dello stato riunione per tenere più ordinato il costruttore.
        /// </summary>
        private void AddMeetingAddonsData()
        {
            // The fetched values go into locals on the thread pool and are applied below only
            // after the blocking wait, so the properties are assigned on the constructing thread.
            MeetingAddons addons = null;
            string magocastServerUrl = null;
            string webConferenceJoinUrl = null;
            string teamsBotUrl = null;

            var loadTcs = new TaskCompletionSource<bool>();
            Task.Run(async () =>
            {
                try
                {
                    using var locator = ServiceLocator.Default.Resolve<IMeetingService>();
                    addons = await locator.GetMeetingAddonsAsync(MeetingId);
                    using var settings = ServiceLocator.Default.Resolve<ISettingsService>();
                    magocastServerUrl = settings.TryGetValue<string>("MagoCastServerUrl");
                    var wcuBase = settings.TryGetValue<string>("WebConferenceJoinUrl");
                    if (!string.IsNullOrEmpty(wcuBase)) {
                        // The setting is a format string whose {0} receives the meeting id in N
                        // form, 32 hex digits without hyphens. An empty setting leaves the join
                        // URL null.
                        webConferenceJoinUrl = string.Format(wcuBase, MeetingId.ToString("N"));
                    }
                    teamsBotUrl = settings.TryGetValue<string>("TeamsBotServerUrl");
                    loadTcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex, new KeyValuePair<string, object>("MeetingId", MeetingId));
                    loadTcs.TrySetResult(false);
                }
            });

            // An exception during the fetch leaves addons null, which selects the fallback branch
            // below.
            _ = loadTcs.Task.Result;

            // Service add-ons override the values just loaded from the saved file. Each URL is
            // kept only when its add-on is enabled, and WebConferenceActive is reset to false.
            if (addons != null)
            {
                if (addons.MagoCastEnabled)
                {
                    MagoCastServerUrl = magocastServerUrl;
                }
                else
                {
                    MagoCastServerUrl = null;
                }

                if (addons.WebConferenceEnabled)
                {
                    WebConferenceJoinUrl = webConferenceJoinUrl;
                }
                else
                {
                    WebConferenceJoinUrl = null;
                }

                ChatActive = addons.ChatEnabled;

                WebinarEnabled = addons.WebinarEnabled;

                // When the Teams bot is disabled, TeamsBotUrl is not assigned here, so it keeps
                // any value read from the saved file.
                if (addons.TeamsBotEnabled)
                {
                    TeamsBotUrl = teamsBotUrl;
                }

                TeamsChannelName = addons.TeamsChannelName;
                WebConferenceActive = false;

                MaxWriters = addons.MaxWriters;
                WriterUsersIds = addons.WriterUsersIds;
                Style = addons.Style;
            }
            else
            {
                // Fallback with no add-ons: all optional features are off, the writer list is
                // empty and the writer limit is 4.
                MagoCastServerUrl = null;
                WebConferenceJoinUrl = null;

                ChatActive = false;

                WebinarEnabled = false;

                TeamsBotUrl = null;
                TeamsChannelName = string.Empty;
                WebConferenceActive = false;

                MaxWriters = 4;
                WriterUsersIds = new List<string>();
                Style = 0;
            }
        }

        /// <summary>
        /// Crea un nuovo nome di pagina.
        /// </summary>
        /// <returns>Nuovo nome di pagina.</returns>
        string GenerateNewPageName()
        {
            // Takes the last existing key in sort order and skips its first nine characters. It
            // keeps the text up to the first hyphen and extracts a number from it; if that gives
            // 0, the page count is used instead. The number is incremented and zero-padded. With
            // no pages, i stays 0 and the name is 001 plus a hyphen and a short guid; with four
            // keys whose number comes out 0, the name starts 005.
            var pageNames = BasePages?.Keys.OrderBy(s => s);
            int i = 0;
            if (pageNames != null && pageNames.Any())
            {
                i = pageNames.Last().Substring(9).LeftToFirst("-").ExtractNumber();
                if (i == 0)
                {
                    i = pageNames.Count();
                }
            }
            i++;
            var result = i.ToString();
            // Pads only up to three digits, so 1000 and above keep all their digits.
            while (result.Length < 3)
            {
                result = "0" + result;
            }
            return result + "-" + StringExtensions.GetShortGuid();
        }

        /// <summary>
        /// Asks the file server to delete the given ids under this meeting. It returns the server's
        /// answer, or false after logging any exception, so fire-and-forget callers get no
        /// exception from it.
        /// </summary>
        async Task<bool> DeleteFilesAsync(params Guid[] filesIds)
        {
            try
            {
                using var locator = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                return await locator.DeleteMeetingFilesAsync(MeetingId, filesIds);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex, new KeyValuePair<string, object>("MeetingId", MeetingId));
                return false;
            }
        }

        /// <summary>
        /// Deletes all of the meeting's files on the server, passing null as the second argument.
        /// Failures are logged and reported as false.
        /// </summary>
        async Task<bool> DeleteAllFilesAsync()
        {
            try
            {
                using var locator = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                return await locator.DeleteAllMeetingFilesAsync(MeetingId, null);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex, new KeyValuePair<string, object>("MeetingId", MeetingId));
                return false;
            }
        }

        /// <summary>
        /// Gets all of the files ids from document and meeting pages.
        /// </summary>
        /// <returns>Collection of file ids.</returns>
        List<Guid> GetAllMeetingFileIds(Func<object, bool> find = null)
        {
            var result = new List<Guid>();

            // The predicate works at three levels. It is applied to the meeting, which gates
            // everything; then to each document and page; then to each element inside an accepted
            // page. A page's thumbnail and background ids follow only the page's answer. MeetingId
            // comes first because it is the id of the saved meeting file. Empty ids are skipped,
            // and duplicates are kept.
            if (find == null || (find != null && find(this)))
            {
                result.Add(MeetingId);

                foreach (var doc in Documents)
                {
                    if (doc.FileId == Guid.Empty)
                    {
                        continue;
                    }
                    if (find == null || (find != null && find(doc)))
                    {
                        result.Add(doc.FileId);
                    }
                }

                foreach (var page in Pages.Values)
                {
                    if (find == null || (find != null && find(page)))
                    {
                        if (page.ThumbFileId != Guid.Empty)
                        {
                            result.Add(page.ThumbFileId);
                        }
                        if (page.BackgroundFileId != Guid.Empty)
                        {
                            result.Add(page.BackgroundFileId);
                        }

                        foreach (var element in page.Elements.Values)
                        {
                            if (element.FileId != Guid.Empty)
                            {
                                if (find == null || (find != null && find(element)))
                                {
                                    result.Add(element.FileId);
                                }
                            }

                            if (element.PdfFileId != Guid.Empty)
                            {
                                if (find == null || (find != null && find(element)))
                                {
                                    result.Add(element.PdfFileId);
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Salva i dati di avanzamento del meeting stesso.
        /// </summary>
        void SaveDataInternal()
        {
            // Runs synchronously: it waits for the upload or deletion before returning, so the
            // caller is blocked for a full server round-trip.
            var liveToken = this.liveToken;

            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            // A non-empty meeting is uploaded as meeting.json with the meeting id as its file id.
            // An empty meeting is not saved; its files are deleted instead.
            bool isEmpty = GetIsEmpty();
            var tcs = new TaskCompletionSource<bool>();

            if (!isEmpty)
            {
                string json = JsonConvert.SerializeObject(this, JsonSettings);
                var data = Encoding.UTF8.GetBytes(json);
                var fileInfo = new MeetingFileServerInfo()
                {
                    FileId = MeetingId,
                    DeviceUniqueId = DeviceUtils.GetDeviceUniqueId(),
                    Name = "meeting.json",
                    FileType = FileType.Meeting
                };

                //Memorizza il progetto ...
                Task.Run(async () =>
                {
                    try
                    {
                        using var locator = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                        await locator.SetMeetingFileAsync(fileInfo, MeetingId, data, liveToken);
                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex, new KeyValuePair<string, object>("MeetingId", MeetingId));
                        tcs.TrySetResult(false);
                    }
                });
            }
            else
            {
                // With no predicate, the list always holds at least MeetingId, so this branch
                // always starts a deletion and tcs is always completed. The saved meeting file is
                // deleted along with page and document files.
                List<Guid> filesIds = GetAllMeetingFileIds();
                if ((filesIds?.Count ?? 0) > 0)
                {
                    Task.Run(async () =>
                    {
                        tcs.TrySetResult(await DeleteFilesAsync(filesIds.ToArray()));
                    });
                }
            }

            // DataSaved fires only on success, on the thread running this method; for throttled
            // saves that is a thread-pool continuation.
            if (!tcs.Task.Result)
            {
                return;
            }

            DataSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Svuota il contenuto della riunione.
        /// </summary>
        void InternalClear()
        {
            // Each page is disposed before the dictionary is emptied. SelectedPageKey is kept, so
            // a following EnsureInitialize recreates an empty page under the same key.
            // IsPageSizeInitialized is reset so the next InitializePagesSize applies again.
            foreach (var kvp in BasePages)
            {
                kvp.Value.Dispose();
            }
            BasePages?.Clear();
            BaseDocuments?.Clear();
            IsPageSizeInitialized = false;

            WebConferenceActive = false;
        }

        /// <summary>
        /// Controlla se il meeting (o i documenti) non contiene alcun dato iniziale.
        /// </summary>
        /// <returns></returns>
        public bool GetIsEmpty()
        {
            // Empty means no documents and at most one page, with that page having no elements, no
            // pending strokes and no strokes. Zero pages or one blank page count as empty; two
            // blank pages, or one page with a single stroke, do not.
            if (Documents.Count > 0)
            {
                return false;
            }

            if (Pages.Count > 1)
            {
                return false;
            }
            if (Pages.Count <= 0)
            {
                return true;
            }
            var page = Pages.Values.First();
            if (page.Elements.Count > 0)
            {
                return false;
            }
            if (page.HasPendingStrokesData)
            {
                return false;
            }
            if (page.Strokes?.Count > 0)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Rilascia le risorse della riunione dopo averne salvato lo stato.
        /// </summary>
        public void Dispose()
        {
            // The order matters. The messenger is disposed first, and the join URL is cleared,
            // which also makes WebConferenceActive read false in the saved JSON. Strokes are
            // updated and saved synchronously while liveToken is still live, so the final upload
            // is not cancelled. Only then are pages disposed and both token sources cancelled,
            // after which later calls, a second Dispose included, return at their guard.
            var liveToken = this.liveToken;

            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            messenger?.Dispose();

            WebConferenceJoinUrl = null;
            EnsureStrokesUpdated();
            SaveDataInternal();

            foreach (var kvp in BasePages)
            {
                kvp.Value.Dispose();
            }

            saveCTS?.TryCancel();
            saveCTS?.Dispose();

            // Cancelling liveCTS also cancels an upload still running from an earlier throttled
            // save, because uploads receive liveToken.
            liveCTS?.TryCancel();
            liveCTS?.Dispose();

            ServiceLocator.Default.UnregisterKey(string.Format(MeetingContainerFormat, MeetingId));

            // Shutting down the dispatcher makes Dispatcher.Run return on the canvas thread, so
            // that thread can end.
            container?.Dispatcher?.InvokeShutdown();

            Disposed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Imposta il valore della size di tutte le pagine solo se non risultano già inizializzate.
        /// </summary>
        /// <param name="size">Dimensione delle pagine.</param>
        public void InitializePagesSize(Size size)
        {
            // Takes effect at most once until InternalClear resets the flag. SaveData also sets
            // the flag, and so does EnsureInitialize when the meeting has content. A meeting
            // loaded with content, or saved at least once, therefore keeps its page sizes and this
            // call changes nothing.
            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return;
            }
            if (IsPageSizeInitialized)
            {
                return;
            }

            IsPageSizeInitialized = true;

            //Imposta la size di default per le nuove pagine ...
            defaultPageSize = size;

            if ((Pages?.Count ?? 0) <= 0)
            {
                return;
            }

            foreach(var page in Pages.Values)
            {
                page.Size = size;
            }
        }

        /// <summary>
        /// Salva i dati di avanzamento meeting con un delay o direttamente qualora la chiamata risulti bloccata.
        /// </summary>
        /// <param name="throttleInMS">Millisecondi di attesa prima di effettuare il salvataggio.</param>
        public void SaveData(int throttleInMS = 5000) //Salvo il progetto dopo il delay impostato ...
        {
            var liveToken = this.liveToken;

            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            // Debounces saves: each call cancels the previous delay and starts a new one, and the
            // continuation runs only if the delay completed. Calls at 0 ms and 2000 ms with the
            // default 5000 ms give a single save at about 7000 ms.
            var tcs = saveCTS;
            if (tcs != null)
            {
                tcs.TryCancel();
                saveCTS.Dispose();
            }

            // Marking the size as initialized here means a later InitializePagesSize leaves
            // already-saved page sizes alone.
            IsPageSizeInitialized = true;

            // Zero or a negative value saves immediately and synchronously on the caller's thread.
            if (throttleInMS <= 0)
            {
                SaveDataInternal();
                return;
            }
            saveCTS = new CancellationTokenSource();
            var saveToken = saveCTS.Token;
            Task.Delay(throttleInMS, saveToken)
                .ContinueWith(task => SaveDataInternal(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// Riempie l'oggetto a partire da un json.
        /// </summary>
        /// <param name="json">Json.</param>
        /// <returns>true -> Riempimento avvenuto con successo.</returns>
        public bool TryPopulateFromJson(string json)
        {
            try
            {
                // The current file ids are collected before clearing. They are compared with the
                // ids referenced by the incoming JSON, read as a ServerMeeting, and files the new
                // state no longer references are deleted in the background. A null or empty json
                // leaves the meeting cleared and returns true. Any exception returns false,
                // possibly with the meeting cleared or partly filled. EnsureInitialize runs in
                // finally either way, so a selected page exists.
                var filesIds = GetAllMeetingFileIds();
                InternalClear();

                if (!string.IsNullOrEmpty(json))
                {
                    var newFilesIds = JsonConvert.DeserializeObject<ServerMeeting>(json).GetAllMeetingFileIds();

                    var removeIds = filesIds.Where(id => newFilesIds?.Contains(id) != true).ToArray();
                    if ((removeIds?.Length ?? 0) > 0)
                    {
                        DeleteFilesAsync(removeIds).Forget();
                    }

                    JsonConvert.PopulateObject(json, this, JsonSettings);
                }

                return true;
            }
            catch { }
            finally
            {
                EnsureInitialize();
            }

            return false;
        }

        /// <summary>
        /// Ottiene o crea un documento.
        /// </summary>
        /// <param name="name">Nome del documento.</param>
        /// <param name="folderName">Percorso relativo del documento (utilizzata come chiave univoca con l'altra proprietà).</param>
        /// <param name="deviceUniqueId">Device in cui è presente il documento.</param>
        /// <returns>Documento nuovo o già presente.</returns>
        public MeetingDocument GetOrAddDocument(string name, string folderName, string deviceUniqueId = null)
        {
            // Documents are identified by name plus folder, compared case-insensitively, so
            // Report.pdf in Docs and report.PDF in docs are the same document. deviceUniqueId is
            // applied only when a document is created; an existing match is returned unchanged.
            // After disposal the result is null.
            MeetingDocument result;

            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return null;
            }

            //Cerca il documento ...
            result = BaseDocuments.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(f.FolderName, folderName, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                return result;
            }
            result = new MeetingDocument(name, folderName, MeetingId)
            {
                DeviceUniqueId = deviceUniqueId
            };
            BaseDocuments.Add(result);
            return result;
        }

        /// <summary>
        /// Imposta i fileIds agli elementi documento selezionati.
        /// </summary>
        /// <param name="name">Nome del documento.</param>
        /// <param name="folderName">Percorso relativo del documento.</param>
        /// <param name="fileId">FileId da settare.</param>
        /// <returns>Successo.</returns>
        public bool SetDocumentFiles(string name, string folderName, Guid fileId)
        {
            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return false;
            }

            //Cerca il documento ...
            var doc = BaseDocuments.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(f.FolderName, folderName, StringComparison.OrdinalIgnoreCase));

            // Uses the same case-insensitive name and folder match as GetOrAddDocument. Only the
            // document's FileId changes; false means no such document or a disposed meeting.
            if (doc == null)
            {
                return false;
            }

            doc.FileId = fileId;
            return true;
        }

        /// <summary>
        /// Cancella l'documento dal progetto.
        /// </summary>
        /// <param name="name">Nome del documento da rimuovere (utilizzata come chiave univoca con l'altra proprietà).</param>
        /// <param name="folderName">Percorso relativo del documento da rimuovere (utilizzata come chiave univoca con l'altra proprietà).</param>
        /// <returns>true -> Cancellazione riuscita.</returns>
        public bool DeleteDocument(string name, string folderName)
        {
            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return false;
            }

            //Cerca il documento ...
            var doc = BaseDocuments.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(d.FolderName, folderName, StringComparison.OrdinalIgnoreCase));
            // The document is removed locally at once. Its server file, if any, is deleted in the
            // background without waiting, so true reports only the local removal.
            if (doc == null)
            {
                return false;
            }
            //Cancella il file associato (se previsto) ...
            BaseDocuments.Remove(doc);
            if (doc.FileId != Guid.Empty)
            {
                DeleteFilesAsync(doc.FileId).Forget();
            }
            return true;
        }

        /// <summary>
        /// Restituisce una pagina, se non presente la crea.
        /// </summary>
        /// <param name="pageKey">Chiave della pagina.</param>
        /// <returns>Pagina nuova o già presente.</returns>
        public MeetingPage GetOrAddPage(string pageKey)
        {
            MeetingPage result;

            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return null;
            }

            // An existing key returns its page untouched. A new page is created for this meeting
            // with defaultPageSize, which is 1920x1080 until InitializePagesSize sets another
            // size.
            if (BasePages.TryGetValue(pageKey, out result))
            {
                return result;
            }
            result = new MeetingPage(MeetingId);
            result.Size = defaultPageSize;
            BasePages.Add(pageKey, result);

            return result;
        }

        /// <summary>
        /// Cancella una pagina.
        /// </summary>
        /// <param name="pageKey">Chiave della pagina da eliminare (se presente).</param>
        /// <returns></returns>
        public bool DeletePage(string pageKey)
        {
            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return false;
            }

            // The page is taken out of the dictionary, then cleared and disposed. The result is
            // false when the key is absent or the meeting is disposed.
            if (!BasePages.TryRemove(pageKey, out MeetingPage page))
            {
                return false;
            }

            page.Clear();
            page.Dispose();
            return true;
        }

        /// <summary>
        /// Cancella i dati correlati ad una pagina.
        /// </summary>
        /// <param name="pageKey">Chiave pagina target.</param>
        /// <returns>true -> Cancellazione riuscita.</returns>
        public bool ClearPage(string pageKey)
        {
            var token = liveToken;

            if (token.IsCancellationRequested)
            {
                return false;
            }

            // Like DeletePage, this takes the page out of the dictionary, but it only clears it
            // and does not dispose it.
            if (!BasePages.TryRemove(pageKey, out MeetingPage page))
            {
                return false;
            }

            page.Clear();
            return true;
        }

        /// <summary>
        /// Svuota il meeting stesso.
        /// </summary>
        public void Delete()
        {
            //Svuota la parte grafica.
            InternalClear();

            //Cancella anche i file conferenza
            DeleteAllFilesAsync().Forget();
        }

        /// <summary>
        /// Duplica una pagina da una chiave originale modificandone l'identificativo.
        /// </summary>
        /// <param name="pageKey">Chiave della pagina originale.</param>
        /// <param name="newPageKey">Nuova chiave di pagina.</param>
        /// <returns>Pagina duplicata.</returns>
        public MeetingPage ClonePage(string pageKey, string newPageKey)
        {
            MeetingPage result;

            var token = liveToken;
            if (token.IsCancellationRequested)
            {
                return null;
            }

            // Returns null when the source key is missing, when Clone returns null, or after
            // disposal. Dictionary.Add throws if newPageKey is already in use, so callers need an
            // unused key.
            if (!BasePages.TryGetValue(pageKey, out MeetingPage page))
            {
                return null;
            }

            result = page.Clone();

            if (result == null)
            {
                return null;
            }

            BasePages.Add(newPageKey, result);
            return result;
        }

        /// <summary>
        /// Forwards to each page. Dispose calls it just before the final save.
        /// </summary>
        public void EnsureStrokesUpdated()
        {
            var liveToken = this.liveToken;

            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            foreach (var kvp in BasePages)
            {
                kvp.Value.EnsureStrokesUpdated();
            }
        }

        /// <summary>
        /// Assicura che ogni pagina riesca a caricare gli elementi in essa contenuti.
        /// </summary>
        public void EnsureInitialize()
        {
            var liveToken = this.liveToken;

            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            // With no selected key, the first existing page key is chosen, or a generated name
            // when there are no pages, and the setter creates that page. GetOrAddPage runs again
            // for the case where a key was already set but its page is missing, as after
            // InternalClear.
            if (string.IsNullOrEmpty(SelectedPageKey))
            {
                SelectedPageKey = BasePages?.Keys.FirstOrDefault() ?? GenerateNewPageName();
            }

            GetOrAddPage(SelectedPageKey);

            // Each page then runs its own EnsureInitialize; the selected page is always among
            // them, having just been added if missing.
            foreach(var page in BasePages)
            {
                page.Value.EnsureInitialize();
            }

            // A meeting that already has content is treated as sized, so InitializePagesSize will
            // not override the sizes it was loaded with.
            if (!IsPageSizeInitialized && !GetIsEmpty())
            {
                IsPageSizeInitialized = true;
            }
        }

        #endregion
    }
}
