/*
 * Turns meeting events received from the server into deferred work. Each OnReceive handler wraps
 * its arguments in a PendingAction stamped with the event's server timestamp and adds it to the
 * shared inActions collection, rather than acting at once. When such an action later runs with a
 * cancellation token, it returns a completed task if cancellation was requested, or else publishes
 * a named message with the event data through Messenger.Default. Events that reference files run
 * in two stages: one action fetches through tryGetFileAsync, then queues a second action with the
 * same timestamp that publishes the result. Other events hand their values to nested scope objects
 * whose methods become the callback, or run role changes through RunInContextAsync.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DravoVo.Utils 
{
public partial class ClientMeetingManager: StartableModuleBase
{
      /// <summary>
      /// Queues a page-selection message; pageKey is captured by the lambda and read only when the
      /// queued action runs.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveNewPage(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // The token is tested when the action runs, not when it is queued, so an action executed
         // after cancellation returns Task.CompletedTask and publishes nothing.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSelectPage", pageKey)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageColor(string pageKey, string hexColor, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // hexColor is passed through unchanged; no parsing or validation happens at this point.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetPageBackground", pageKey, hexColor)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageStyle(string pageKey, int style, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // The integer style is forwarded as is, under the grid-type message.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetPageGridType", pageKey, style)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageFile(string pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // The file is fetched first; its notification is queued again at the server time, so it
         // still applies in server order.
         this.inActions.Add(new PendingAction(serverTimestamp, async token =>
         {
            // With an empty fileId no fetch happens and file is null, so the second action is
            // still queued and publishes pageKey with two nulls; note that Item2 is sent before
            // Item1.
            var file = Converter.IsEmpty(fileId) || token.IsCancellationRequested ? null : await tryGetFileAsync(fileId, token).ConfigureAwait(false);
            // If cancellation arrives while the fetch is awaited, no second action is queued and
            // nothing is published. Because of ConfigureAwait(false), this Add may run on a
            // thread-pool thread.
            if (!token.IsCancellationRequested)
               this.inActions.Add(new PendingAction(serverTimestamp, token2 => token2.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetPageBackgroundFile", pageKey, file?.Item2, file?.Item1)));
         }));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageCleared(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnClearPage", pageKey)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRemovePage(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnDeletePage", pageKey)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveCopyPage(string pageKey, string newPageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnClonePage", pageKey, newPageKey)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageImage(string pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         this.inActions.Add(new PendingAction(serverTimestamp, async token =>
         {
            // Same two-stage pattern as the page file, but only Item2 of the fetched result
            // reaches the thumbnail message.
            var file = Converter.IsEmpty(fileId) || token.IsCancellationRequested ? null : await tryGetFileAsync(fileId, token).ConfigureAwait(false);
            if (!token.IsCancellationRequested)
               this.inActions.Add(new PendingAction(serverTimestamp, token2 => token2.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetPageThumb", pageKey, file?.Item2)));
         }));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveElement(string pageKey, ElementInfo elementInfo, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnAddElementToPage", pageKey, elementInfo)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveElementFile
      (
        string pageKey,
        string elementKey,
        Guid fileId,
        Guid pdfFileId,
        MeetingUser user,
        DateTimeOffset serverTimestamp)
      {
         this.inActions.Add(new PendingAction(serverTimestamp, async token =>
         {
            // The two files are fetched one after the other, not in parallel, and each is skipped
            // when its id is empty or cancellation is already requested.
            var file = Converter.IsEmpty(fileId) || token.IsCancellationRequested ? null : await tryGetFileAsync(fileId, token).ConfigureAwait(false);
            // Example: a set fileId with an empty pdfFileId fetches only the first file and
            // publishes its Item2 alongside a null.
            var pdfFile = Converter.IsEmpty(pdfFileId) || token.IsCancellationRequested ? null : await tryGetFileAsync(pdfFileId, token).ConfigureAwait(false);
            // If cancellation arrives between or during the fetches, the check here drops the
            // whole message rather than publishing partial results.
            if (!token.IsCancellationRequested)
               this.inActions.Add(new PendingAction(serverTimestamp, token2 => token2.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetPageElementFiles", pageKey, elementKey, file?.Item2, pdfFile?.Item2)));
         }));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRemoveElement(string pageKey, string elementKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // A new DeleteElementScope is created per call, so queued actions never share pageKey or
         // elementKey values; its NotifyDeleteElementAsync becomes the callback.
         ClientMeetingManager.DeleteElementScope akInner = new ClientMeetingManager.DeleteElementScope();
         akInner.pageKey = pageKey;
         akInner.elementKey = elementKey;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.NotifyDeleteElementAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveFolder(string name, string folderName, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // parent gives the scope's WriteDocumentInfoAsync access to this manager; user is kept
         // along with both names.
         ClientMeetingManager.WriteDocumentInfoScope akInner = new ClientMeetingManager.WriteDocumentInfoScope();
         akInner.parent = this;
         akInner.folderName = folderName;
         akInner.name = name;
         akInner.user = user;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.WriteDocumentInfoAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveFile(string name, string folderName, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // The scope also keeps serverTimestamp and fileId for use inside DownloadDocumentAsync.
         ClientMeetingManager.DownloadDocumentScope akInner = new ClientMeetingManager.DownloadDocumentScope();
         akInner.parent = this;
         akInner.folderName = folderName;
         akInner.name = name;
         akInner.fileId = fileId;
         akInner.serverTimestamp = serverTimestamp;
         // Unlike the page and element file handlers, an empty fileId queues nothing here, so the
         // event is dropped entirely and the scope just built goes unused.
         if (Converter.IsEmpty(akInner.fileId))
            return;
         this.inActions.Add(new PendingAction(akInner.serverTimestamp, new Func<CancellationToken, Task>(akInner.DownloadDocumentAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRemoveFile(string fileName, string folderName, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // Carries fileName and folderName into the DeleteDocumentScope; parent lets
         // DeleteDocumentAsync reach this manager.
         ClientMeetingManager.DeleteDocumentScope akInner = new ClientMeetingManager.DeleteDocumentScope();
         akInner.parent = this;
         akInner.folderName = folderName;
         akInner.fileName = fileName;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.DeleteDocumentAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserLeft(string userUniqueId, DateTimeOffset serverTimestamp)
      {
         // Only the unique id is captured, so user removal works without a MeetingUser instance.
         ClientMeetingManager.RemoveUserByIdScope akInner = new ClientMeetingManager.RemoveUserByIdScope();
         akInner.parent = this;
         akInner.userUniqueId = userUniqueId;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.RemoveUserAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserJoined(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // The joined user is captured in a RemoveUserScope whose RemoveUserAsync is the queued
         // callback.
         ClientMeetingManager.RemoveUserScope akInner = new ClientMeetingManager.RemoveUserScope();
         akInner.parent = this;
         akInner.user = user;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.RemoveUserAsync)));
         // This branch acts at receipt time, outside inActions and ignoring any token. Only a
         // moderator client with AllClientsInWriterMode set sends it, and it uses Notify rather
         // than NotifyAsync.
         if (this.authToken.User.IsModerator)
         {
            if (this.AllClientsInWriterMode)
            {
               // The message carries a one-element list with the joining user's id, plus true.
               List<string> stringList = new List<string>();
               stringList.Add(akInner.user.UserUniqueId);
               Messenger.Default.Notify("AppSetUserCanWrite", new object[2]
               {
                 stringList,
                 true
               });
            }
         }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRoleAdded(string[] userUniqueIds, string roleName, DateTimeOffset serverTimestamp)
      {
         // The loop runs only when the action executes, so a null userUniqueIds array throws then,
         // not here. Every id gets the same roleName, and a duplicate id is passed to
         // addRoleToUser twice. The token is not checked here; it is only passed to
         // RunInContextAsync.
         this.inActions.Add(new PendingAction(serverTimestamp, token => RunInContextAsync(() => { foreach (var userUniqueId in userUniqueIds) addRoleToUser(userUniqueId, roleName); }, token)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRoleRemoved(string[] userUniqueIds, string roleName, DateTimeOffset serverTimestamp)
      {
         // Mirrors the role-added handler, calling removeRoleFromUser for each id when the action
         // runs.
         this.inActions.Add(new PendingAction(serverTimestamp, token => RunInContextAsync(() => { foreach (var userUniqueId in userUniqueIds) removeRoleFromUser(userUniqueId, roleName); }, token)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserUpdated(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // Publishes the whole MeetingUser under the ask-input-rights message; the user-changed
         // handler below differs only in the message name.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnAskUserInputRights", user)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserChanged(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // Sends the user under the give-input-rights message.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnGiveUserInputRights", user)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveReset(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // Reset carries no per-event data.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnRemoveUserInputRights")));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePointer(int deviceId, Point position, bool isDown, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // Unlike the page events, the sender's MeetingUser travels with the device id, position
         // and button state.
         this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetInput", deviceId, position, isDown, user)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveKey(string key, bool isDown, MeetingUser user, DateTimeOffset serverTimestamp)
      {
          // Forwards the key string, its down state and the sending user under AppServerOnSetKey.
          this.inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnSetKey", key, isDown, user)));
      }
}
}
