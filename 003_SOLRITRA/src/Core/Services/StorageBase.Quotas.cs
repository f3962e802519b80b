/*
 * Checks an upload's byte length against meeting and global chat quotas, using info services the
 * constructor resolves from the service locator. Each check awaits the services and throws a
 * CodedException with a numeric code when a limit is hit, returning normally otherwise. Dispose
 * releases the meeting and global chat services and clears their fields.
 */
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Providers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
    public abstract partial class StorageBase
    {
        protected const string globalChatFolder = "GlobalChatFiles";

        protected IMeetingFileServerInfo meetingFileServerInfo;
        protected IGlobalChatFileServerInfo globalChatFileServerInfo;
        protected IPollFileServerInfo pollFileServerInfo;

        /// <summary>
        /// The file infos are the ones the program registers in the service locator.
        /// </summary>
        protected StorageBase()
        {
            // Resolution happens once per instance, so these services must be registered before
            // any derived storage is constructed.
            meetingFileServerInfo = ServiceLocator.Default.Resolve<IMeetingFileServerInfo>();
            globalChatFileServerInfo = ServiceLocator.Default.Resolve<IGlobalChatFileServerInfo>();
            pollFileServerInfo = ServiceLocator.Default.Resolve<IPollFileServerInfo>();
        }

        public async Task CheckIsInMeetingQuotaAsync(Guid meetingId, string deviceUniqueId, int length, CancellationToken cancel = default(CancellationToken))
        {
            // Bytes become megabytes in floating point, e.g. 1,572,864 bytes gives 1.5.
            var usedMb = length / 1024.0 / 1024.0;
            var availableMeetingQuota = await meetingFileServerInfo.GetAvailableMeetingQuotaAsync(meetingId, cancel);
            var availableMeetingQuotaForDevice = await meetingFileServerInfo.GetAvailableMeetingQuotaForDeviceAsync(meetingId, deviceUniqueId, cancel);
            // The shared quota is checked first, so code 600 wins when both limits fail; it
            // rejects an upload that would leave exactly 0 Mb, while the device check below allows
            // usedMb equal to its limit.
            if (availableMeetingQuota - usedMb <= 0)
            {
                throw new CodedException("600", "Storage quota exceeded (" + availableMeetingQuota + " Mb available for all meetings)");
            }
            if (usedMb > availableMeetingQuotaForDevice)
            {
                throw new CodedException("601", "Storage quota exceeded (" + availableMeetingQuotaForDevice + " Mb available for your user)");
            }
        }

        public async Task CheckIsInGlobalChatQuotaAsync(string userId, int length, CancellationToken cancel = default(CancellationToken))
        {
            var userQuota = await globalChatFileServerInfo.GetAvailableGlobalChatQuotaForUserAsync(userId, cancel);
            // Item1 false means sharing is unavailable, reported as code 800 before any size
            // check.
            if (!userQuota.Item1)
            {
                throw new CodedException("800", "Chat file sharing disabled or invalid subscription");
            }
            // Item2 is a limit in Mb; the 1.00 factor keeps the product in floating point, so 5 Mb
            // compares against 5,242,880 bytes.
            if (length > userQuota.Item2 * 1.00 * 1024 * 1024)
            {
                throw new CodedException("801", "Max file size exceeded (Max " + userQuota.Item2 + " Mb)");
            }
        }

        #region IDisposable Support
        public virtual void Dispose()
        {
            // The null checks and the clearing below let Dispose run more than once without
            // disposing a service twice.
            if (meetingFileServerInfo != null)
            {
                meetingFileServerInfo.Dispose();
            }

            if (globalChatFileServerInfo != null)
            {
                globalChatFileServerInfo.Dispose();
            }
            meetingFileServerInfo = null;
            globalChatFileServerInfo = null;
        }
        #endregion
    }
}
