using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static Artefact.Animation.ArtefactAnimatorExtensions;
using static DravoVo.Utils.ControlExtensions;
using static DravoVo.Utils.Extensions;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for CalendarControl.xaml
    /// </summary>
    public partial class CalendarControl : UserControl
    {
        private async void UpdateAttachmentIndicator(int delay)
        {
            // Cancel and replace the previous lookup so that only the newest selection can update
            // the indicator.
            attachCTS?.TryCancel();
            attachCTS?.Dispose();
            attachCTS = new CancellationTokenSource();
            // Keep a local copy of the token, because a later call replaces attachCTS while this
            // one is still awaiting.
            var cancel = attachCTS.Token;
            try
            {
                if (delay > 0)
                {
                    // This delay lets rapid selection changes settle. If the lookup is cancelled
                    // during the wait, Task.Delay throws, and the exception is caught below
                    // without being logged.
                    await Task.Delay(delay, cancel);
                }

                // The selection is read after the delay, so it reflects the item that is current
                // now.
                var meeting = CalendarList.SelectedItem as PlannedMeeting;
                if (meeting == null)
                {
                    return;
                }

                int attachmentCount;
                if (meeting.DocumentsCount.HasValue)
                {
                    attachmentCount = meeting.DocumentsCount.Value;
                }
                else
                {
                    // The meeting server's count of the booking's documents (CalendarControl.DocumentCount.cs).
                    attachmentCount = await GetMeetingDocumentCountAsync(meeting, cancel);
                }

                var meetingContainer = GetContainerFromPlannedMeeting(meeting);

                if (meetingContainer == null)
                {
                    return;
                }
                // Force layout so that the item template is realized before searching it for the
                // named icon container.
                meetingContainer.UpdateLayout();
                var attachContainer = meetingContainer.FindRecursiveChildByName<FrameworkElement>("AttachIcoCnt");
                if (attachContainer == null)
                {
                    return;
                }
                // The icon is collapsed when the count is zero, and DataContext carries the count
                // for display.
                attachContainer.AutoAlphaCollapsedTo(attachmentCount > 0 ? 1 : 0);
                attachContainer.DataContext = attachmentCount;
            }
            catch (Exception ex)
            {
                // Exceptions from a superseded lookup are expected and are not logged.
                if (!cancel.IsCancellationRequested)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
            }
        }

#if OTHER_VERSION // another version's count from an attachments service: PlannedMeeting.Attachments, SafeConfigureAwait, ObtainAuthFromWAM, ObtainAuthFromMeeting, AttachmentCountRequest, WhoAmI, MeetingAttachmentsUrl and StringToSHA512 exist nowhere (README)
        private async Task<int> GetMeetingAttachmentsCountAsync(PlannedMeeting meeting, CancellationToken cancel)
        {
            try
            {
                // Without attachments there is nothing to count, so no network call is made.
                if (meeting == null || meeting.Attachments.IsEmpty)
                {
                    return 0;
                }

                // Wait until the current meeting is available before reading IsLocal.
                await ApplicationManager.Default.CurrentMeeting.SafeConfigureAwait();
                
                string apitoken = ApplicationManager.Default.CurrentMeeting.IsLocal
                    ? await new MeetingAuthDelegatingHandler().ObtainAuthFromWAM()
                    : (await new MeetingTokenDelegatingHandler(meeting).ObtainAuthFromMeeting(cancel)).Key;
                
                // Without a token the request cannot be signed, so zero is returned.
                if (string.IsNullOrWhiteSpace(apitoken)) return 0;
                    
                using (var httpClient = new HttpClient(new MeetingAuthDelegatingHandler()))
                {
                    var data = new AttachmentCountRequest
                    {
                        Roomid = ApplicationManager.Default.WhoAmI?.Roomid,
                        Deviceid = ApplicationManager.Default.WhoAmI?.Deviceid,
                        Attachment = meeting.Attachments
                    };

                    // The request signature is the SHA-512 of apitoken;room;device;GET;url;json
                    // joined in this exact order. The server must build the same string, so the
                    // field order and the JSON serialization must match the body sent at line 105.
                    var token = $"{apitoken};{data.Roomid};{data.Deviceid};GET;{ApplicationManager.Default.MeetingAttachmentsUrl};{JsonConvert.SerializeObject(data)}".StringToSHA512();
                    string strJson = JsonConvert.SerializeObject(data);

                    httpClient.DefaultRequestHeaders.Add("VaultApiToken", token);

                    using (var response = await httpClient.PostAsync(ApplicationManager.Default.MeetingAttachmentsUrl, new StringContent(strJson, System.Text.Encoding.UTF8, "application/json"), cancel))
                    {
                        response.EnsureSuccessStatusCode();

                        int count;
                        try
                        {
                            string contentString = await response.Content.ReadAsStringAsync();
                            // The body is expected to be a bare integer.
                            count = int.Parse(contentString);
                        }
                        catch // If we can't parse, then server probably returned some html page, like "wrong password" etc
                        {
                            return 0; // We simply don't consider it as an error even return this value
                        }
                        return count;
                    }
                }

            }
            // A cancelled lookup has no count: it is passed on so the caller leaves the icon as is.
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                if (!cancel.IsCancellationRequested)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
                return 0;
            }
        }
#endif
    }
}
