/*
 * Stores per-meeting file metadata in a local database file named LocalDB.db inside a storage
 * folder read from settings at construction. A database context is created on first use, shared by
 * every call and released by Dispose. It serves lookups, inserts or updates, and deletes, all
 * keyed by meeting and file ids stored as strings. Each data method catches exceptions and reports
 * failure as null or false instead of throwing. The quota methods touch no storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Entity;

using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.LocalServer.Entities;

namespace SOLRITRA.LocalServer.Services
{
    /// <summary>
    /// Сервис поиска и хранения информации о файлах загружеждых на сервер.
    /// </summary>
    public class MeetingFileServerInfoService : IMeetingFileServerInfo, IDisposable
    {
        //--- Fields
        private string storageFolderPath;
        /// <summary>
        /// Created on first access through Entities and reused by all later calls until Dispose
        /// clears it.
        /// </summary>
        private LocalServerDbContext _Entities;

        //--- Properties
        /// <summary>
        /// Контекст базы данных.
        /// </summary>
        private LocalServerDbContext Entities
        {
            get
            {
                if (_Entities == null)
                {
                    // The database file lives directly in the storage folder, so the constructor
                    // must have set storageFolderPath before any data method runs.
                    _Entities = new LocalServerDbContext(Path.Combine(storageFolderPath, "LocalDB.db"));
                }
                return _Entities;
            }
        }
        /// <summary>
        /// Освобождает ресурсы.
        /// </summary>
        public void Dispose()
        {
            if (_Entities != null)
            {
                _Entities.Dispose();
                // Clearing the field lets the getter open a fresh context if the instance is used
                // again after disposal.
                _Entities = null;
            }
        }

        //--- Constructors
        /// <summary>
        /// Конструктор по умолчанию.
        /// </summary>
        public MeetingFileServerInfoService()
        {
            storageFolderPath = string.Empty;
            // The settings service is disposed as soon as the folder path has been read and is not
            // kept for later calls.
            using (var settings = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                // Without the setting, storage goes to a SolritraServer folder under the temp
                // directory.
                var storageFolder = settings.TryGetValue<string>("StorageFolder", "{Temp}\\SolritraServer\\");
                storageFolderPath = FileUtils.GetAbsolutePath(storageFolder);
            }
        }

        //--- Methods
        /// <summary>
        /// Выполняет попытку поиска информации о файле. Если запись не найдена то будет возвращено null.
        /// </summary>
        /// <param name="meetingId">Идентификатор конференции.</param>
        /// <param name="fileId">Идентификатор файла</param>
        public async Task<MeetingFileServerInfo> TryGetMeetingFileInfoAsync(Guid meetingId, Guid fileId, CancellationToken cancel = default(CancellationToken))
        {
            MeetingFileServerInfo info = null;

            try
            {
                // Ids are stored as strings, so both keys are converted with Guid.ToString before
                // the comparison in the query.
                var meetingIdValue = meetingId.ToString();
                var fileIdValue = fileId.ToString();
                // FirstOrDefaultAsync takes a single row even if duplicates exist. With no match
                // it yields null, and the method then returns null.
                var item = await Entities.MeetingFilesInfo.Where(i => (i.MeetingId == meetingIdValue && i.FileId == fileIdValue)).FirstOrDefaultAsync(cancel);

                if (item != null)
                {
                    // FileType is kept as an integer column and is turned back into the enum, with
                    // FileType.Unknown as the fallback. The meeting id and CreationDate are not
                    // copied.
                    info = new MeetingFileServerInfo 
                    {
                        FileId = item.FileId.ToGuid(),
                        DeviceUniqueId = item.DeviceUniqueId,
                        Name = item.Name,
                        Lenght = item.Lenght,
                        CustomData = item.CustomData,
                        FileType = ((object)item.FileType).ToEnum<FileType>(FileType.Unknown),
                    };
                }
            }
            catch (Exception)
            {
            }
            // Any exception, including cancellation, leaves info as null, so callers cannot tell a
            // missing row from a failed query.
            return info;
        }

        /// <summary>
        /// Inserts the record when no row exists for this meeting and file, and otherwise
        /// overwrites its name, device, length, file type and custom data. Returns false on any exception,
        /// including cancellation.
        /// </summary>
        public async Task<bool> TrySaveMeetingFileInfoAsync(Guid meetingId, MeetingFileServerInfo meetingFileInfo, CancellationToken cancel = default(CancellationToken))
        {
            bool saved = false;

            try
            {
                var meetingIdValue = meetingId.ToString();
                var fileIdValue = meetingFileInfo.FileId.ToString();
                // The lookup uses the same string keys as TryGetMeetingFileInfoAsync, so a row
                // saved here is found there.
                var info = await Entities.MeetingFilesInfo.Where(i => (i.MeetingId == meetingIdValue && i.FileId == fileIdValue)).FirstOrDefaultAsync(cancel);
                
                if (info == null)
                {
                    // CreationDate is set only on insert, as local time text with seven fractional
                    // digits. An update keeps the original value.
                    var item = new MeetingFilesInfo()
                    {
                        MeetingId = meetingIdValue, 
                        FileId = fileIdValue,
                        Name = meetingFileInfo.Name,
                        DeviceUniqueId = meetingFileInfo.DeviceUniqueId,
                        Lenght = meetingFileInfo.Lenght,
                        FileType = meetingFileInfo.FileType.ToInteger(),
                        CreationDate = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                        CustomData = meetingFileInfo.CustomData,
                    };
                    // Setting the state to Added attaches the new entity to the context, so
                    // SaveChangesAsync issues the insert.
                    Entities.Entry(item).State = EntityState.Added;
                }
                else
                {
                    info.Name = meetingFileInfo.Name;
                    info.DeviceUniqueId = meetingFileInfo.DeviceUniqueId;
                    info.Lenght = meetingFileInfo.Lenght;
                    info.CustomData = meetingFileInfo.CustomData;
                    info.FileType = meetingFileInfo.FileType.ToInteger();

                    // Marking the tracked entity Modified makes the save write every column, not
                    // only the ones that changed.
                    Entities.Entry(info).State = EntityState.Modified;
                }

                // Nothing reaches the database until this call. If it throws, saved stays false.
                await Entities.SaveChangesAsync(cancel);
                saved = true;
            }
            catch (Exception)
            {
            }
            return saved;
        }

        public async Task<bool> TryDeleteMeetingFileInfoAsync(Guid meetingId, MeetingFileServerInfo meetingFileInfo, CancellationToken cancel = default(CancellationToken))
        {
            bool deleted = false;

            try
            {
                var meetingIdValue = meetingId.ToString();
                var fileIdValue = meetingFileInfo.FileId.ToString();
                // All matching rows are loaded, so any duplicates for the same meeting and file
                // are removed together.
                var items = await Entities.MeetingFilesInfo.Where(i => (i.MeetingId == meetingIdValue && i.FileId == fileIdValue)).ToListAsync(cancel);
                
                items.ForEach(info => 
                {
                    Entities.Entry(info).State = EntityState.Deleted;    
                });

                // When no row matches, the save has nothing to do and the method still returns
                // true.
                await Entities.SaveChangesAsync(cancel);
                deleted = true;
            }
            catch (Exception)
            {
            }
            return deleted;
        }

        public async Task<bool> TryDeleteAllMeetingFileInfoAsync(Guid meetingId, IEnumerable<Guid> excludeIds = null, CancellationToken cancel = default(CancellationToken))
        {
            bool deleted = false;

            var meetingIdValue = meetingId.ToString();
            var excludeIdsValue = new List<string>();

            // The exclusions are converted to strings to match the FileId column, so
            // Converter.ToString must yield the same text that Guid.ToString wrote on save.
            if (excludeIds != null && excludeIds.Count() > 0)
            {
                excludeIds.ForEach(id => excludeIdsValue.Add(Converter.ToString(id, null)));
            }

            try
            {
                List<MeetingFilesInfo> items;

                // An empty exclusion list takes this branch and removes every row of the meeting.
                // A null list falls to the else branch with an empty excludeIdsValue, where
                // Contains matches nothing, so it also removes every row. Only a non-empty list
                // spares files: excluding one of a meeting's three files deletes the other two.
                if (excludeIds != null && !excludeIds.Any())
                {
                    items = await Entities.MeetingFilesInfo.Where(i => i.MeetingId == meetingIdValue).ToListAsync(cancel);
                }
                else
                {
                    items = await Entities.MeetingFilesInfo
                        .Where(i => i.MeetingId == meetingIdValue && !excludeIdsValue.Contains(i.FileId))
                        .ToListAsync(cancel);
                }

                items.ForEach(info => 
                {
                    Entities.Entry(info).State = EntityState.Deleted;    
                });

                // As in the single delete, a meeting with no rows still reports success.
                await Entities.SaveChangesAsync(cancel);
                deleted = true;
            }
            catch (Exception)
            {
            }
            return deleted;
        }

        public Task<int> GetAvailableMeetingQuotaAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            // Returns int.MaxValue for any meeting, without querying the database or checking the
            // token.
            return Task.FromResult(int.MaxValue);
        }

        public Task<int> GetAvailableMeetingQuotaForDeviceAsync(Guid meetingId, string deviceUniqueId, CancellationToken cancel = default(CancellationToken))
        {
            // Returns int.MaxValue for any meeting and device, without querying the database.
            return Task.FromResult(int.MaxValue);
        }

        public Task<int> GetAvailableMeetingsQuotaForUserAsync(string ownerId, CancellationToken cancel = default(CancellationToken))
        {
            // Returns int.MaxValue for any owner, without querying the database.
            return Task.FromResult(int.MaxValue);
        }
    }
}
