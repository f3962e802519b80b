/*
 * Lets a WPF view browse and upload files in the user's OneDrive and Teams drives through
 * Microsoft Graph. A lazily created shared instance holds the signed-in root drive, the selected
 * item and its listed children. Each new SelectedItem starts LoadItemsAsync, which cancels the
 * previous load, picks the drive, folder or team query by item type, and replaces Items. Every
 * Graph call first gets a bearer token from GetTokenForUserAsync, which reuses a cached MSAL
 * result or signs in again. TryConnectAsync must succeed before browsing: it sets RootDrive, which
 * selects the drive and triggers the first listing, while uploads go through a Graph upload
 * session in ranged PUTs.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DravoVo.Utils
{
    /// <summary>
    /// Kind of node in the browse tree; LoadItemsAsync switches on it to choose the Graph query,
    /// and File or None yield no children.
    /// </summary>
    public enum ADItemType
    {
        None = 0,
        Drive = 1,
        Folder = 2,
        File = 3,
        Teams = 4,
    }

    public class ADDriveManager : ObservableObject
    {       
        /// <summary>
        /// Source for the load now running; each LoadItemsAsync replaces it and disconnect clears
        /// it, so only the newest load can end the busy state.
        /// </summary>
        private System.Threading.CancellationTokenSource loadCTS;
        /// <summary>
        /// Raised by the RootDrive setter, so it fires after a successful connect and again after
        /// disconnect.
        /// </summary>
        public event EventHandler IsAutenticatedChanged;
        /// <summary>
        /// Raised on every reassignment of Items, including when an empty collection is set.
        /// </summary>
        public event EventHandler ItemsChanged;

        private string clientId;
        private string[] scopes;
        private IPublicClientApplication identityClientApp;

        /// <summary>
        /// Built on the first read of Default; the default Lazy mode lets only one thread run the
        /// constructor.
        /// </summary>
        private static readonly Lazy<ADDriveManager> defaultInstance = new Lazy<ADDriveManager>(() => new ADDriveManager());

        public static ADDriveManager Default
        {
            get { return defaultInstance.Value; }
        }

        /// <summary>
        /// Outside client mode, FileUtils.ClearCookies runs here, just as it does in OnDisconnect.
        /// </summary>
        public ADDriveManager()
        {
            clientId = "<your-client-id>";
            // This single scope is requested for every token, whether the call lists, reads a team
            // drive or uploads.
            scopes = new string[] { "Files.ReadWrite.All" };
            if (!(App.Current.IsClient))
                FileUtils.ClearCookies();
        }

        private bool _IsBusy;

        public bool IsBusy
        {
            get { return _IsBusy; }
            private set
            {
                if (_IsBusy == value)
                    return;
                _IsBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Has no field of its own; the RootDrive setter raises its change notice.
        /// </summary>
        public bool IsAuthenticated
        {
            get { return RootDrive != null; }
        }

        private ADManagerDrive _RootDrive;

        public ADManagerDrive RootDrive
        {
            get { return _RootDrive; }
            // Setting the drive also selects it, which starts a listing of its root; setting null
            // clears the selection and the resulting load empties Items. Both commands depend on
            // IsAuthenticated, so they are re-queried here.
            private set
            {
                if (_RootDrive == value)
                    return;
                _RootDrive = value;
                OnPropertyChanged("RootDrive");
                OnPropertyChanged("IsAuthenticated");
                IsAutenticatedChanged?.Invoke(this, EventArgs.Empty);
                SelectedItem = value;
                ADDisconnectCommand.RaiseCanExecuteChanged();
                ADConnectCommand.RaiseCanExecuteChanged();
            }
        }

        private ObservableCollection<ADManagerItem> _Items;

        public ObservableCollection<ADManagerItem> Items
        {
            get { return _Items; }
            // There is no equality check, so every assignment notifies bindings and ItemsChanged.
            private set
            {
                _Items = value;
                OnPropertyChanged("Items");
                ItemsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private ADManagerItem _SelectedItem;

        public ADManagerItem SelectedItem
        {
            get { return _SelectedItem; }
            // Each distinct selection starts a new load whose task is handed to Forget instead of
            // awaited, so the setter returns before the listing arrives.
            set
            {
                if (_SelectedItem == value)
                    return;
                _SelectedItem = value;
                OnPropertyChanged("SelectedItem");
                BackCommand?.RaiseCanExecuteChanged();
                LoadItemsAsync().Forget(false);
            }
        }

        /// <summary>
        /// Returns false without loading when signed out or when nothing is selected; otherwise it
        /// restarts the listing of the current selection and returns true before it finishes.
        /// </summary>
        public bool ReloadCurrentItems()
        {
            if (IsAuthenticated && SelectedItem != null)
            {
                LoadItemsAsync().Forget(false);
                return true;
            }
            return false;
        }

        private async Task LoadItemsAsync()
        {
            // Cancelling the old token runs its callback, which clears IsBusy. The old load's
            // finally block then sees cancellation and leaves IsBusy alone, so it cannot end the
            // busy state of this newer load.
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            var cancel = loadCTS.Token;
            // Captured once, so children are parented to the item that started this load even if
            // the selection changes during the awaits.
            var selectedItem = SelectedItem;

            try
            {
                try
                {
                    // With nothing to list, an empty collection is shown and the finally block
                    // still sets IsBusy to false.
                    if (selectedItem == null || !IsAuthenticated)
                    {
                        Items = new ObservableCollection<ADManagerItem>();
                        return;
                    }

                    IsBusy = true;
                    // If this load is superseded or disconnected, the callback clears IsBusy at
                    // once rather than waiting for the cancelled request to fail.
                    cancel.Register(() => { IsBusy = false; });
                    var items = new List<ADManagerItem>();

                    // The Teams case makes two requests: it looks up the group's drive, then lists
                    // that drive's root.
                    switch (selectedItem.Type)
                    {
                        case ADItemType.Drive:
                            items.AddRange(await GetDriveContent(selectedItem.Id, cancel));
                            break;
                        case ADItemType.Folder:
                            items.AddRange(await GetFolderContent((ADManagerFolder)selectedItem, cancel));
                            break;
                        case ADItemType.Teams:
                            var drive = await GetJoinedTeamsDriveAsync((ADManagerTeams)selectedItem, cancel);
                            items.AddRange(await GetDriveContent(drive.Id, cancel));
                            break;
                    }

                    // Each child gets the selected item as Parent, which enables BackCommand, and
                    // a breadcrumb name. For example, a folder "Docs" under "OneDrive" becomes
                    // "OneDrive > Docs". Icon errors are swallowed per item, so one bad icon does
                    // not drop the rest.
                    items.ForEach(item =>
                    {
                        try
                        {
                            item.Parent = selectedItem;
                            item.FullName = selectedItem.FullName + " > " + item.Name;
                            if (item.Type == ADItemType.File)
                            {
                                // The icon depends only on the extension of the name, so
                                // "report.pdf" uses the shell icon for ".pdf".
                                var ext = Path.GetExtension(item.Name);
                                item.Icon = ShellEx.GetFileIconFromExtension(ext, IconSizeEnum.ExtraLargeIcon);
                            }
                            else if (item.Type == ADItemType.Teams)
                            {
                                var teamsImage = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/DravoVo;component/Images/Teams-folder-icon.png"));
                                var teamsIconSize = new Size(teamsImage.PixelWidth, teamsImage.PixelHeight);
                                item.Icon = teamsImage;
                            }
                            else
                                item.Icon = ShellEx.GetFolderIcon(IconSizeEnum.ExtraLargeIcon);
                        }
                        catch { }
                    });

                    // A load that throws, including one cancelled during a request, skips this
                    // assignment and leaves the previous Items in place.
                    Items = new ObservableCollection<ADManagerItem>(items);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                if (!cancel.IsCancellationRequested)
                    IsBusy = false;
            }
        }

        private AsyncRelayCommand _ADConnectCommand;

        public AsyncRelayCommand ADConnectCommand
        {
            get
            {
                // Executable only while signed out.
                if (_ADConnectCommand is null)
                    _ADConnectCommand = new AsyncRelayCommand(OnConnectAsync, value => !IsAuthenticated);
                return _ADConnectCommand;
            }
        }

        private async Task OnConnectAsync(object value)
        {
            await TryConnectAsync();
        }      

        private RelayCommand _ADDisconnectCommand;

        public RelayCommand ADDisconnectCommand
        {
            get
            {
                // Executable only while signed in.
                if (_ADDisconnectCommand is null)
                    _ADDisconnectCommand = new RelayCommand(OnDisconnect, value => IsAuthenticated);
                return _ADDisconnectCommand;
            }
        }
    
        /// <summary>
        /// Cancels any running load and drops the MSAL client and cached token, so the next connect
        /// builds a new client. Clearing RootDrive then clears the selection, and the resulting
        /// load empties Items.
        /// </summary>
        private void OnDisconnect(object value)
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;
            if (!(App.Current.IsClient))
                FileUtils.ClearCookies();
            identityClientApp = null;
            lastAuthResult = null;
            RootDrive = null;
        }

        private RelayCommand _BackCommand;

        public RelayCommand BackCommand
        {
            get
            {
                // Enabled while the selection has a Parent; every item listed by LoadItemsAsync
                // gets one.
                if (_BackCommand is null)
                    _BackCommand = new RelayCommand(OnBack, value => SelectedItem?.Parent != null);
                return _BackCommand;
            }
        }

        private void OnBack(object value)
        {
            // Moving up reloads the parent's children through the SelectedItem setter; no listing
            // is cached per level.
            SelectedItem = SelectedItem?.Parent;
        }
     
        /// <summary>
        /// Works in two phases: it creates an upload session at a URL chosen by the target's
        /// runtime type, then PUTs the file in byte ranges to the returned uploadUrl. Any
        /// exception, including a failed sign-in, an HTTP error, cancellation or a read error,
        /// makes it return false instead of throwing.
        /// </summary>
        public async Task<bool> TryUploadFileAsync(ADManagerItem selectedItem, string filePath, CancellationToken cancel = default)
        {
            try
            {
                // With silentFirst false, this can open an interactive sign-in. If sign-in fails,
                // the result is null and reading AccessToken throws, which ends in false.
                var lastAuthResult = await GetTokenForUserAsync(false);
                string uploadUrl = null;

                var handler = new HttpClientHandler();
                handler.UseCookies = true;

                using (var client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", lastAuthResult.AccessToken);

                    // The "replace" conflict behaviour overwrites an existing file with the same
                    // name. deferCommit false has Graph finish the file once its last byte
                    // arrives.
                    var content = new StringContent("{\"item\":{\"@microsoft.graph.conflictBehavior\":\"replace\"},\"deferCommit\": false}", Encoding.UTF8, "application/json");

                    // The checks run in the order drive, team, folder, and anything else,
                    // including null, goes to the user's own drive root. Only the file name is
                    // used, so C:\tmp\a.txt sent to folder f on drive d targets
                    // .../drives/d/items/f:/a.txt:/createUploadSession.
                    string urlPath = null;
                    ADManagerDrive drive = selectedItem as ADManagerDrive;
                    ADManagerTeams teams = selectedItem as ADManagerTeams;
                    ADManagerFolder folder = selectedItem as ADManagerFolder;
                    if (drive != null)
                    {
                        urlPath = "https://graph.microsoft.com/beta/drives/" + drive.Id +"/root:/"+ Path.GetFileName(filePath) + ":/createUploadSession";
                    }
                    else if (teams != null)
                    {
                        urlPath = "https://graph.microsoft.com/beta/groups/" + teams.Id + "/drive/root:/" + Path.GetFileName(filePath) + ":/createUploadSession";
                    }
                    else if (folder != null)
                    {
                        urlPath = "https://graph.microsoft.com/beta/drives/" + folder.DriveId + "/items/" + folder.Id + ":/" + Path.GetFileName(filePath) + ":/createUploadSession";
                    }
                    else
                    {
                        urlPath = "https://graph.microsoft.com/beta/me/drive/root:/" + Path.GetFileName(filePath) + ":/createUploadSession";
                    }

                    var response = await client.PostAsync(urlPath, content, cancel);
                    response.EnsureSuccessStatusCode();
                    var resp = await response.Content.ReadAsStringAsync();

                    // The fragment requests below carry no Authorization header; the session URL
                    // returned here is the only address they use.
                    uploadUrl = JObject.Parse(resp).SelectToken("uploadUrl").ToString();
                }

                using (var stream = File.OpenRead(filePath))
                {
                    long startPos = 0;
                    // Each PUT carries at most 3276800 bytes (10 × 320 × 1024). For a 7340032-byte
                    // file the ranges are 0-3276799, 3276800-6553599 and 6553600-7340031, each
                    // with a total of 7340032.
                    long totalSize = stream.Length;
                    int length = 3276800;

                    // An empty file has totalSize 0, so the first check breaks and no PUT is sent.
                    // Otherwise the read returns null once startPos reaches the end, and the check
                    // breaks before that null is used.
                    while (true)
                    {
                        var fragment = await ReadFileFragmentAsync(stream, startPos, length);
                        if (startPos >= totalSize)
                            break;

                        // Each fragment gets a new handler and client, disposed after its response
                        // is read.
                        var headers = new HttpClientHandler();
                        headers.UseCookies = true;

                        using (var client = new HttpClient(headers))
                        {

                            var response2 = await client.PutAsync(uploadUrl, new ByteArrayContent(fragment)
                                {
                                    Headers =
                                    {
                                        ContentLength = fragment.Length,
                                        ContentRange = new ContentRangeHeaderValue(startPos, startPos + fragment.Length - 1, totalSize)
                                    }
                                }, cancel);

                            response2.EnsureSuccessStatusCode();

                            await response2.Content.ReadAsStringAsync();
                        }

                        // Advances by the real fragment size, so after the last short fragment
                        // startPos equals totalSize and the next pass exits.
                        startPos = startPos + fragment.Length;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when start is out of range or count is not positive; otherwise it returns a
        /// buffer of what remains, capped at count. For a 7340032-byte file, start 6553600 and
        /// count 3276800 give 786432 bytes. It seeks absolutely, so it does not rely on the
        /// stream's current position.
        /// </summary>
        private async Task<byte[]> ReadFileFragmentAsync(FileStream stream, long startPos, int count)
        {
            long toRead;
            byte[] buffer = null;

            if (startPos >= stream.Length || startPos < 0 || count <= 0)
                return null;

            if (startPos + count > stream.Length)
                toRead = stream.Length - startPos;
            else
                toRead = count;

            buffer = new byte[toRead];
            stream.Seek(startPos, SeekOrigin.Begin);
            await stream.ReadAsync(buffer, 0, (int)toRead);

            return buffer;
        }

        /// <summary>
        /// Sends an authenticated GET and returns the body text; a non-success status throws
        /// through EnsureSuccessStatusCode, and callers catch that further up.
        /// </summary>
        private async Task<string> GetHttpResponseAsync(string url, string token, CancellationToken cancel = default)
        {
            string result = null;

            var handler = new HttpClientHandler();
            handler.UseCookies = true;

            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var response = await client.GetAsync(url, cancel);
                response.EnsureSuccessStatusCode();
                using (var content = response.Content)
                {
                    result = await content.ReadAsStringAsync();
                }
            }

            return result;
        }

        /// <summary>
        /// Token cache shared by every Graph call; failures and disconnect reset it to null.
        /// </summary>
        private AuthenticationResult lastAuthResult;

        /// <summary>
        /// Reuses the cached token while more than two minutes remain, so one with five minutes
        /// left is returned and one with ninety seconds left is renewed. On any failure it returns
        /// null rather than throwing.
        /// </summary>
        private async Task<AuthenticationResult> GetTokenForUserAsync(bool silentFirst = false)
        {
            if (this.lastAuthResult != null && lastAuthResult.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(2))
                return lastAuthResult;
            try
            {
                if (identityClientApp == null)
                    identityClientApp = PublicClientApplicationBuilder.Create(clientId).Build();
                var accounts = await identityClientApp.GetAccountsAsync();
                // Only the first cached account is used; when there is none, the silent attempt
                // fails and the interactive prompt runs.
                var firstAccount = accounts.FirstOrDefault();
                if (silentFirst)
                {
                    try
                    {
                        lastAuthResult = await identityClientApp.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync();
                        return lastAuthResult;
                    }
                    catch
                    {
                        lastAuthResult = null;
                    }
                }
                return lastAuthResult = await identityClientApp.AcquireTokenInteractive(scopes).WithAccount(firstAccount).ExecuteAsync();
            }
            catch (Exception)
            {
                lastAuthResult = null;
                return lastAuthResult;
            }
        }

        public async Task<bool> TryConnectAsync()
        {
            // Returns true at once when already connected; any failure while connecting is
            // swallowed, and the result then reflects IsAuthenticated.
            if (!IsAuthenticated)
            {
                try
                {
                    var drive = await GetRootOneDriveAsync();
                    // The drive is renamed "OneDrive" before it is assigned, so the first listing
                    // started by the RootDrive setter already has the breadcrumb root.
                    drive.Name = "OneDrive";
                    drive.FullName = drive.Name;
                    RootDrive = drive;

                    if (RootDrive != null)
                    {
                        // Disconnects when the current meeting is disposed; each successful
                        // connect adds another handler.
                        ApplicationManager.Default.CurrentMeeting.Disposed += (sx, ex) =>
                        {
                            OnDisconnect(null);
                        };
                    }
                }
                catch
                {
                }
            }
            return IsAuthenticated;
        }

        /// <summary>
        /// Uses an interactive-capable token because this is the sign-in entry point.
        /// </summary>
        private async Task<ADManagerDrive> GetRootOneDriveAsync()
        {
            var url = "https://graph.microsoft.com/beta/me/drive";

            var token = await GetTokenForUserAsync(false);

            var resp = await GetHttpResponseAsync(url, token.AccessToken, default(CancellationToken));
            var driveItem = JsonConvert.DeserializeObject<ADManagerDrive>(resp);
            return driveItem;
        }

        /// <summary>
        /// Reads only the first page of joined teams and returns them upcast to ADManagerItem.
        /// </summary>
        private async Task<List<ADManagerItem>> GetJoinedTeamsListAsync(System.Threading.CancellationToken cancel)
        {
            var url = "https://graph.microsoft.com/beta/me/joinedTeams";

            var accessToken = (await GetTokenForUserAsync(true)).AccessToken;
            cancel.ThrowIfCancellationRequested();

            var json = await GetHttpResponseAsync(url, accessToken, cancel);
            var results = JObject.Parse(json).SelectToken("value").ToObject<List<ADManagerTeams>>().ConvertAll(item => (ADManagerItem)item);

            return results;
        }

        /// <summary>
        /// Uses the team's Id as a group id to fetch that group's default drive.
        /// </summary>
        private async Task<ADManagerDrive> GetJoinedTeamsDriveAsync(ADManagerTeams team, System.Threading.CancellationToken cancel)
        {
            var url = "https://graph.microsoft.com/beta/groups/" + team.Id + "/drive";

            var accessToken = (await GetTokenForUserAsync(true)).AccessToken;
            cancel.ThrowIfCancellationRequested();

            var json = await GetHttpResponseAsync(url, accessToken, cancel);
            var result = JsonConvert.DeserializeObject<ADManagerDrive>(json);

            return result;
        }

        private async Task<List<ADManagerItem>> GetDriveContent(string driveId, CancellationToken cancel)
        {
            string url = "https://graph.microsoft.com/beta/drives/" + driveId + "/root/children";

            var accessToken = (await GetTokenForUserAsync(true)).AccessToken;
            cancel.ThrowIfCancellationRequested();

            var resp = await GetHttpResponseAsync(url, accessToken, cancel);

            var page = JObject.Parse(resp);
            var children = page.SelectToken("value").ToList();
            while (page["@odata.nextLink"] != null)
            {
                page = JObject.Parse(await GetHttpResponseAsync(page["@odata.nextLink"].ToString(), accessToken, cancel));
                children.AddRange(page.SelectToken("value"));
            }
            var folders = new List<ADManagerFolder>();
            var files = new List<ADManagerFile>();

            foreach (var item in children)
            {
                ADManagerFolder folder;
                ADManagerFile file;
                if (item.SelectToken("folder") != null)
                {
                    folder = JsonConvert.DeserializeObject<ADManagerFolder>(item.ToString());
                    folder.DriveId = driveId;
                    folders.Add(folder);
                }
                else if (item.SelectToken("file") != null)
                {
                    file = JsonConvert.DeserializeObject<ADManagerFile>(item.ToString());
                    file.DriveId = driveId;
                    files.Add(file);
                }
            }

            var results = folders.ConvertAll(item => (ADManagerItem)item).Concat(files.ConvertAll(item => (ADManagerItem)item)).ToList();

            return results;
        }

        /// <summary>
        /// Does the same as GetDriveContent, but addresses the folder by its own DriveId and Id,
        /// and the children inherit that DriveId.
        /// </summary>
        private async Task<List<ADManagerItem>> GetFolderContent(ADManagerFolder child, CancellationToken cancel)
        {
            string url = "https://graph.microsoft.com/beta/drives/" + child.DriveId + "/items/" + child.Id + "/children";

            var token = await GetTokenForUserAsync(true);
            cancel.ThrowIfCancellationRequested();
            var accessToken = token.AccessToken;

            var resp = await GetHttpResponseAsync(url, accessToken, cancel);

            var page = JObject.Parse(resp as string);
            var children = page.SelectToken("value").ToList();
            while (page["@odata.nextLink"] != null)
            {
                page = JObject.Parse(await GetHttpResponseAsync(page["@odata.nextLink"].ToString(), accessToken, cancel));
                children.AddRange(page.SelectToken("value"));
            }

            var folders = new List<ADManagerFolder>();
            var files = new List<ADManagerFile>();

            if (children.Count() > 0)
            {
                foreach (var item in children)
                {
                    ADManagerFolder folder;
                    ADManagerFile file;
                    if (item.SelectToken("folder") != null)
                    {
                        folder = JsonConvert.DeserializeObject<ADManagerFolder>(item.ToString());
                        folder.DriveId = child.DriveId;
                        folders.Add(folder);
                    }
                    else if (item.SelectToken("file") != null)
                    {
                        file = JsonConvert.DeserializeObject<ADManagerFile>(item.ToString());
                        file.DriveId = child.DriveId;
                        files.Add(file);
                    }
                }
            }

            var results = folders.ConvertAll(item => (ADManagerItem)item).Concat(files.ConvertAll(item => (ADManagerItem)item)).ToList();
            return results;
        }
    }
}
