/*
 * Stores and reads per-poll file metadata rows in a local database file named LocalDB.db inside a
 * configured storage folder. The constructor fixes the folder path, the database context is
 * created lazily on first use, and Dispose releases it, so a later call opens a new one. Each Try
 * method converts the Guid ids to strings to match the string columns, and turns any exception
 * into a false or null result instead of throwing. Saving inserts a new row or updates the
 * existing row for the same poll and file id.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.LocalServer.Entities;

namespace SOLRITRA.LocalServer.Services
{
    public class PollFileServerInfoService : IPollFileServerInfo, IDisposable
    {
        /// <summary>
        /// Absolute folder path set once in the constructor; the database file name is combined
        /// onto it.
        /// </summary>
        private readonly string storageFolderPath;
        private LocalServerDbContext _Entities;
        private LocalServerDbContext Entities
        {
            get
            {
                // Created on first access; after Dispose sets the field to null, the next access
                // opens a new context.
                if (_Entities is null)
                {
                    _Entities = new LocalServerDbContext(System.IO.Path.Combine(storageFolderPath, "LocalDB.db"));
                }

                return _Entities;
            }
        }

        #region IPollFileServerInfo Members

        /// <summary>
        /// 初始化
        /// </summary>
        public PollFileServerInfoService()
        {
            var settings = ServiceLocator.Default.Resolve<ISettingsService>();
            try
            {
                // 取设置，文件位置
                var folderPath = settings.TryGetValue("StorageFolder", @"{Temp}\SolritraServer\");
                this.storageFolderPath = FileUtils.GetAbsolutePath(folderPath);
            }
            finally
            {
                settings?.Dispose();
            }
        }

        public async Task<bool> TryDeleteAllPollFileInfoAsync(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                // Ids are stored as text, so matching depends on rows having been written with the
                // same Guid.ToString() form used here.
                var pollIdString = pollId.ToString();

                var list = await Entities.PollsFilesInfo.Where(i => i.PollId == pollIdString).ToListAsync(cancel);
                // Each matching row is marked Deleted and one SaveChangesAsync removes them
                // together; with no matches nothing is written and true is still returned.
                list.ForEach(info => Entities.Entry(info).State = System.Data.Entity.EntityState.Deleted);

                await Entities.SaveChangesAsync(cancel);
                return true;
            }
            catch
            {
                // Any failure, including cancellation, is reported as false rather than thrown.
                return false;
            }
        }

        public async Task<bool> TryDeletePollFileInfoAsync(Guid pollId, PollFileServerInfo pollFileInfo,
            CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                var pollIdString = pollId.ToString();
                var fileIdString = pollFileInfo.FileId.ToString();

                // Only the FileId of pollFileInfo is used to pick the rows; its other properties
                // are ignored.
                var list = await Entities.PollsFilesInfo.Where(i => i.PollId == pollIdString && i.FileId == fileIdString).ToListAsync(cancel);
                list.ForEach(info => Entities.Entry(info).State = System.Data.Entity.EntityState.Deleted);

                await Entities.SaveChangesAsync(cancel);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<PollFileServerInfo> TryGetPollFileInfoAsync(Guid pollId, Guid fileId, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                string pollIdString = pollId.ToString();
                string fileIdString = fileId.ToString();

                // Takes the first matching row; the result is null when none exists or when any
                // exception occurs.
                var info = await Entities.PollsFilesInfo.Where(i => i.PollId == pollIdString && i.FileId == fileIdString).FirstOrDefaultAsync(cancel);
                if (info == null) return null;

                return new PollFileServerInfo()
                {
                    FileId = info.FileId.ToGuid(),
                    Name = info.Name,
                    Lenght = info.Length,
                    CustomData = info.CustomData,
                    FileType = info.FileType.ToEnum(FileType.Unknown),
                };
            }
            catch { }
            return null;
        }

        public async Task<bool> TrySavePollFileInfoAsync(Guid pollId, PollFileServerInfo pollFileInfo, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                string pollIdString = pollId.ToString();
                string fileIdString = pollFileInfo.FileId.ToString();

                var info = await Entities.PollsFilesInfo.Where(i => i.PollId == pollIdString && i.FileId == fileIdString).FirstOrDefaultAsync(cancel);
                if (info == null)
                {
                    info = new PollsFilesInfo() { PollId = pollId.ToString(), };
                    info.FileId = pollFileInfo.FileId.ToString();

                    info.Name = pollFileInfo.Name;
                    info.Length = pollFileInfo.Lenght;
                    // Creation time is stored as local-time text with seven fractional digits, and
                    // it is set only when the row is first inserted.
                    info.CreationDate = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
                    info.CustomData = pollFileInfo.CustomData;
                    info.Tags = pollFileInfo.Tags;
                    info.FileType = pollFileInfo.FileType.ToInteger();

                    // 保存
                    Entities.Entry(info).State = System.Data.Entity.EntityState.Added;
                    await Entities.SaveChangesAsync(cancel);
                }
                else
                {
                    // An update changes only Name, Length, CustomData and Tags, leaving FileType
                    // and CreationDate as first saved.
                    info.Name = pollFileInfo.Name;
                    info.Length = pollFileInfo.Lenght;
                    info.CustomData = pollFileInfo.CustomData;
                    info.Tags = pollFileInfo.Tags;

                    // 保存
                    Entities.Entry(info).State = System.Data.Entity.EntityState.Modified;
                    await Entities.SaveChangesAsync(cancel);
                }

                return true;
            }
            catch { }
            return false;
        }

        public void Dispose()
        {
            _Entities?.Dispose();
            // Clearing the field makes a repeated Dispose call do nothing.
            _Entities = null;
        }

        #endregion
    }
}
