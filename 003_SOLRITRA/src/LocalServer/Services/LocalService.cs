/*
 * Runs one local meeting as a lazily created singleton, which also acts as the auth manager and
 * token validator for that meeting. The constructor loads saved meeting id, short id and PINs from
 * settings and passes them to Initialize. Initialize fills any missing values with random ones,
 * starts clearing stored meeting data and raises Initialized. Token creation checks the meeting id
 * or short id, the PIN, the connection limit and the client API version, then gives moderator
 * roles and builds a token. Token validation accepts only tokens for the current MeetingId, so
 * calling Initialize again with a new id makes existing tokens fail.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using SOLRITRA.LocalServer.Entities;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Hubs;

namespace SOLRITRA.LocalServer.Services
{
    internal class LocalService : IMeetingAuthManager, IDisposable, IMeetingTokenValidator
    {
        #region Events
        /// <summary>
        /// Backing delegate for Initialized; both accessors change it with a compare-and-swap loop
        /// instead of a lock.
        /// </summary>
        private EventHandler _initialized;
        public event EventHandler Initialized
        {
            // If another thread replaced the delegate between the read and CompareExchange, the
            // returned value differs from the snapshot and the loop retries with the newer
            // delegate, so no concurrent subscription is lost.
            add { var eventHandler = _initialized; while (true) { var eventHandlerRef = eventHandler; var combine = Delegate.Combine(eventHandlerRef, value) as EventHandler; eventHandler = Interlocked.CompareExchange(ref _initialized, combine, eventHandlerRef); if (eventHandlerRef == eventHandler) break; } }
            remove { var eventHandler = _initialized; while (true) { var eventHandlerRef = eventHandler; var remove = Delegate.Remove(eventHandlerRef, value) as EventHandler; eventHandler = Interlocked.CompareExchange(ref _initialized, remove, eventHandlerRef); if (eventHandlerRef == eventHandler) break; } }
        }
        #endregion

        #region Singleton Pattern

        /// <summary>
        /// Lazy gives thread-safe creation, so the constructor and its first Initialize call run
        /// once per process.
        /// </summary>
        private static readonly Lazy<LocalService> defaultInstance = new Lazy<LocalService>(() => new LocalService());
        public static LocalService Default => defaultInstance.Value;

        #endregion

        #region Top Level Properties
        private bool _useAlphanumericPin;
        public bool UseAlphanumericPin { get => _useAlphanumericPin; set => _useAlphanumericPin = value; }
        
        private string _clientPin;
        public string ClientPin { get => _clientPin; set => _clientPin = value; }

        private string _moderatorPin;
        public string ModeratorPin { get => _moderatorPin; set => _moderatorPin = value; }
        
        private Guid _meetingId;
        public Guid MeetingId { get => _meetingId; set => _meetingId = value; }

        private string _meetingShortId;
        public string MeetingShortId { get => _meetingShortId; set => _meetingShortId = value; }

        /// <summary>
        /// Compared with the number of open connections, not distinct users, in
        /// CreateMeetingTokenAsync.
        /// </summary>
        private int _maxUsers;
        public int MaxUsers { get => _maxUsers; set => _maxUsers = value; }
        
        private bool _autoDiscover;
        public bool AutoDiscover { get => _autoDiscover; set => _autoDiscover = value; }

        private bool _chatEnabled;
        public bool ChatEnabled { get => _chatEnabled; set => _chatEnabled = value; }
        public string Name => NetworkUtils.GetMachineComputerDescriptionOrName();

        #endregion

        #region Initialize/Close

        /// <summary>
        /// Initialize runs inside construction, before any caller can reach Default, so the first
        /// Initialized event has no subscribers and UseAlphanumericPin is still false, giving
        /// numeric PINs.
        /// </summary>
        public LocalService()
        {
            this._maxUsers = 1000;

            using (var settingService = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                Initialize(
                    settingService.TryGetValue<Guid>("MeetingId"),
                    settingService.TryGetValue<string>("MeetingShortId"),
                    settingService.TryGetValue<string>("ModeratorPin"),
                    settingService.TryGetValue<string>("ClientPin")
                );
            }
        }

        public void Initialize(Guid meetingId, string meetingShortId, string moderatorPin, string clientPin)
        {
            var alphanumericChars = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "J", "K", "L", "M", "N", "P", "Q", "R", "S", "T", "U", "V", "Z", "W", "Y", "X", "2", "3", "4", "5", "6", "7", "8", "9" };

            // Create defaults if missing
            if (meetingId == Guid.Empty)
                meetingId = Guid.NewGuid();
            // For a 9-character key such as 123456789, the regex adds a dash after each group of
            // three, giving 123-456-789-, and Substring(0, 11) drops the trailing dash to give
            // 123-456-789.
            if (string.IsNullOrEmpty(meetingShortId))
                meetingShortId = Regex.Replace(StringExtensions.GenerateRandomKey(9, StringExtensions.NumericChars), ".{3}", "$0-").Substring(0, 11);
            
            // The alphanumeric moderator PIN is 10 characters and the numeric one 8, longer than
            // the matching client PINs of 6 and 4.
            if (string.IsNullOrEmpty(moderatorPin))
            {
                if (UseAlphanumericPin)
                    moderatorPin = StringExtensions.GenerateRandomKey(10, alphanumericChars);
                else
                    moderatorPin = StringExtensions.GenerateRandomKey(8, StringExtensions.NumericChars);
            }
            
            if (string.IsNullOrEmpty(clientPin))
            {
                if (UseAlphanumericPin)
                    clientPin = StringExtensions.GenerateRandomKey(6, alphanumericChars);
                else
                    clientPin = StringExtensions.GenerateRandomKey(4, StringExtensions.NumericChars);
            }

            // Set values
            MeetingId = meetingId;
            MeetingShortId = meetingShortId;
            ModeratorPin = moderatorPin;
            ClientPin = clientPin;
            
            // The returned task is not awaited, so the event below can be raised before the
            // clearing finishes.
            TryClearDataAsync();
            
            // Fire event
            var eventHandler = _initialized;
            // Reading the field into a local first means a handler removed on another thread
            // cannot turn the checked value null before the call.
            if (eventHandler != null)
                eventHandler(this, EventArgs.Empty);
        }
        
        public void DisconnectAllUsers()
        {
            MeetingHub.DisconnectAllUsersFromMeeting(MeetingId);
        }
        
        /// <summary>
        /// Any exception, including a missing settings service or database error, is caught and
        /// dropped, so callers never see a failure.
        /// </summary>
        private async Task TryClearDataAsync()
        {
            try
            {
                using (var settingService = ServiceLocator.Default.Resolve<ISettingsService>())
                {
                    string downloadsPath = FileUtils.GetAbsolutePath(settingService.TryGetValue<string>("StorageFolder", @"{Temp}\SolritraServer\"));
                    
                    // Only subdirectories are removed; files at the top level, including
                    // LocalDB.db, stay, and the three tables are then emptied instead.
                    if (Directory.Exists(downloadsPath))
                    {
                        // Clear folders
                        foreach (var folder in Directory.EnumerateDirectories(downloadsPath).ToList())
                            Directory.Delete(folder, true);

                        using (var context = new LocalServerDbContext(Path.Combine(downloadsPath, "LocalDB.db")))
                        {
                            await context.Database.ExecuteSqlCommandAsync($"DELETE FROM [Polls];");
                            await context.Database.ExecuteSqlCommandAsync($"DELETE FROM [MeetingChatMessages];");
                            await context.Database.ExecuteSqlCommandAsync($"DELETE FROM [MeetingFilesInfo];");
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(downloadsPath);
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Meeting Validation

        /// <summary>
        /// The meeting may be given either as the short id or as the Guid text, both compared
        /// without regard to case; PINs are compared exactly, case included.
        /// </summary>
        public async Task<MeetingAuthToken> CreateMeetingTokenAsync(string meeting, string pin, string userNickname, string deviceUniqueId, string deviceOs, string appVersion, string apiVersion, string userId, CancellationToken cancel = default(CancellationToken))
        {
            // Validate meeting
            if (string.Equals(meeting, this.MeetingShortId, StringComparison.OrdinalIgnoreCase))
            {
                //no-op, matches
            }
            else if (string.Equals(meeting, this.MeetingId.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                //no-op, matches
            }
            else
            {
                throw new CodedException("A09", "Meeting not valid");
            }
            
            // Validate pin
            if (string.Equals(pin, this.ModeratorPin))
            {
                //no-op, matches
            }
            else if (string.Equals(pin, this.ClientPin))
            {
                //no-op, matches
            }
            else
            {
                throw new CodedException("A10", "PIN not valid");
            }

            // Get user count and verify under max users
            var connectionCount = MeetingHub.GetUsers(this.MeetingId).Item1?.SelectMany(u => u.ConnectionIds)?.Count();
            // When GetUsers returns no user list, connectionCount is null and the lifted
            // comparison is false, so no limit applies. With MaxUsers 1000 and 1000 open
            // connections the request is rejected.
            if (connectionCount >= this.MaxUsers)
                throw new CodedException("A39", "Maximun connections limit reached for this meeting");

            // Validate app version
            Version appVersionObj;
            if (!Version.TryParse(apiVersion, out appVersionObj))
                appVersionObj = new Version("1.0.0.0");
            if (appVersionObj < new Version(3, 2))
                throw new CodedException("A38", $"Your software version is out of date (Required 3.2 - Sent {appVersionObj})");

            // Get roles
            bool isModerator = string.Equals(pin, this.ModeratorPin);
            var roles = new List<string>();
            // Client PIN holders get an empty role list; a moderator whose nickname begins with
            // HUB_ also gets the Hub role.
            if (isModerator)
            {
                if (userNickname.StartsWith("HUB_"))
                    roles.Add("Hub");
                roles.Add("Moderator");
            }

            // Create conenection
            var meetingUser = new MeetingUser { UserNickname = userNickname, DeviceUniqueId = deviceUniqueId };
            meetingUser.DeviceOs = deviceOs;
            meetingUser.UserId = userId;
            meetingUser.Roles = roles;
            var meetingConnection = new MeetingConnection { MeetingId = this.MeetingId };
            meetingConnection.User = meetingUser;

            var token = await meetingConnection.CreateMeetingTokenAsync();

            // Return token & id
            return token;
        }

        /// <summary>
        /// The method is not async, so a wrong id throws at the call rather than through the
        /// returned task.
        /// </summary>
        public Task<string> GetClientPinAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            if (meetingId != MeetingId)
                throw new CodedException("A20", "MeetingId not valid");

            return Task.FromResult(ClientPin);
        }

        public Task<Tuple<string, string, string>> GetMeetingSharedLinkAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            return Task.FromResult(new Tuple<string, string, string>(string.Empty, string.Empty, string.Empty));
        }

        public Task CloseMeetingAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public MeetingConnectionIdentity ValidateMeetingToken(string token, string ipAddress)
        {
            MeetingConnectionIdentity identity = null;
            
            try
            {
                // A null token, a resolve exception or a null result are all reported as the same
                // A08 error.
                identity = token != null ? token.ResolveMeetingToken() : null;
                if (identity == null)
                    throw new NullReferenceException();
            }
            catch
            {
                throw new CodedException("A08", "Token not valid");
            }

            // Tokens made for an earlier MeetingId are rejected after Initialize assigns a new
            // one.
            if (identity.MeetingId != this.MeetingId)
                throw new CodedException("A09", "Meeting not valid");

            return identity;
        }

        #endregion

        #region Dispose Pattern

        public void Dispose()
        {
        }

        #endregion
    }
}
