/*
 * Fetches update information for the configured subscription. When that information lists a new
 * changelog, it downloads the file into UpdatedVersion.xml in the current directory. Each failure
 * is reported through StatusChanged unless the download was stopped, then followed by a pause
 * before returning false, so a caller that retries does not poll at once.
 */
using System;
using System.IO;
using System.Threading;

namespace DravoVo
{
    public sealed class ChangelogsDownloader : FileDownloader
    {
        public event EventHandler<ISO_LanguageCode_Event_Args> OnSelectIsoLanguageCodeEvent = null;

        public ChangelogsDownloader() : base()
        {

        }

        public override bool Download()
        {
            // The subscription user code, version, product and OS, plus the license language, all
            // come from configuration.
            updateInfo = GetOnlineInfo(AppConfigurations.getConfigValue("subscription.usercode"), AppConfigurations.getConfigValue("subscription.version"), AppConfigurations.getConfigValue("subscription.product"), AppConfigurations.getConfigValue("subscription.os"), AppConfigurations.getConfigValue("license.language"));

            if (updateInfo == null)
            {
                if (!wasStopped && StatusChanged != null)
                {
                    FileDownloadArgs args = new FileDownloadArgs();
                    args.Status = FileDownloadStatus.CHANGELOG_READ_ERROR;
                    StatusChanged(this, args);
                }
                try
                {
                    // Five-second pause after a read error; an interrupt ends the pause early with
                    // the same false result.
                    Thread.Sleep(5 * 1000);
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    return false;
                };
                return false;
            }

            if (updateInfo.changelogFiles.@new == null)
            {
                if (!wasStopped && StatusChanged != null)
                {
                    FileDownloadArgs args = new FileDownloadArgs();
                    args.Status = FileDownloadStatus.CHANGELOG_NEW_NOT_FOUND;
                    StatusChanged(this, args);
                }
                try
                {
                    // A missing new changelog waits 30 seconds, six times the read-error pause.
                    Thread.Sleep(30 * 1000);
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    return false;
                };
                return false;
            }
            // The destination is set before the base Download runs, so the fetched file lands at
            // "<current directory>\UpdatedVersion.xml".
            destinationPath = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "UpdatedVersion.xml");
            return Download(updateInfo.changelogFiles.@new);
        }
    }
}
