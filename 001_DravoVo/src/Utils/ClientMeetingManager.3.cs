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
   private sealed partial class ReceivedActionsScope
   {
      /// <summary>
      /// Each handler only records the event as a pending action keyed by the server timestamp; the
      /// work runs later when the queue executes it with a cancellation token. The sender user is
      /// accepted but not kept for page events.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveNewPage(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.NewPageState akInner = new ClientMeetingManager.NewPageState();
         akInner.pageKey = pageKey;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageColor(string pageKey, string hexColor, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.PageColorState akInner = new ClientMeetingManager.PageColorState();
         akInner.pageKey = pageKey;
         akInner.hexColor = hexColor;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageStyle(string pageKey, int style, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.PageStyleState akInner = new ClientMeetingManager.PageStyleState();
         akInner.pageKey = pageKey;
         akInner.style = style;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      /// <summary>
      /// The state keeps a back reference to this scope, unlike plain page edits, because its async
      /// work needs the scope's members.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageFile(string pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.PageFileState akInner = new ClientMeetingManager.PageFileState();
         akInner.parent = this;
         akInner.fileId = fileId;
         akInner.serverTimestamp = serverTimestamp;
         akInner.pageKey = pageKey;
         // The pending action takes the timestamp from the state object, which holds the same
         // value that was passed in, so the queue order and the stored time always agree.
         this.inActions.Add(new PendingAction(akInner.serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageCleared(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.PageClearedState akInner = new ClientMeetingManager.PageClearedState();
         akInner.pageKey = pageKey;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRemovePage(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.RemovePageState akInner = new ClientMeetingManager.RemovePageState();
         akInner.pageKey = pageKey;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveCopyPage(string pageKey, string newPageKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.CopyPageState akInner = new ClientMeetingManager.CopyPageState();
         akInner.pageKey = pageKey;
         akInner.newPageKey = newPageKey;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePageImage(string pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.PageImageState akInner = new ClientMeetingManager.PageImageState();
         akInner.parent = this;
         akInner.fileId = fileId;
         akInner.serverTimestamp = serverTimestamp;
         akInner.pageKey = pageKey;
         this.inActions.Add(new PendingAction(akInner.serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveElement(string pageKey, ElementInfo elementInfo, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.ElementState akInner = new ClientMeetingManager.ElementState();
         akInner.pageKey = pageKey;
         akInner.elementInfo = elementInfo;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      /// <summary>
      /// Both the file id and the PDF file id are captured, so either may be used when the
      /// element's content is loaded.
      /// </summary>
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
         ClientMeetingManager.ElementFileState akInner = new ClientMeetingManager.ElementFileState();
         akInner.parent = this;
         akInner.pdfFileId = pdfFileId;
         akInner.fileId = fileId;
         akInner.serverTimestamp = serverTimestamp;
         akInner.pageKey = pageKey;
         akInner.elementKey = elementKey;
         this.inActions.Add(new PendingAction(akInner.serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRemoveElement(string pageKey, string elementKey, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.RemoveElementState akInner = new ClientMeetingManager.RemoveElementState();
         akInner.pageKey = pageKey;
         akInner.elementKey = elementKey;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      /// <summary>
      /// The sender is kept here, unlike most page events, so the folder action can see who created
      /// it.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveFolder(string name, string folderName, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.FolderState akInner = new ClientMeetingManager.FolderState();
         akInner.parent = this;
         akInner.folderName = folderName;
         akInner.name = name;
         akInner.user = user;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveFile(string name, string folderName, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.FileState akInner = new ClientMeetingManager.FileState();
         akInner.parent = this;
         akInner.folderName = folderName;
         akInner.name = name;
         akInner.fileId = fileId;
         akInner.serverTimestamp = serverTimestamp;
         // An empty file id means nothing can be fetched, so the event is dropped without a
         // pending action; the state object built above is then discarded.
         if (IsEmptyFileId(akInner.fileId))
            return;
         this.inActions.Add(new PendingAction(akInner.serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRemoveFile(string fileName, string folderName, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.RemoveFileState akInner = new ClientMeetingManager.RemoveFileState();
         akInner.parent = this;
         akInner.folderName = folderName;
         akInner.fileName = fileName;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      /// <summary>
      /// Only the unique id arrives when a user leaves, with no full user object to keep.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserLeft(string userUniqueId, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.UserLeftState akInner = new ClientMeetingManager.UserLeftState();
         akInner.parent = this;
         akInner.userUniqueId = userUniqueId;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserJoined(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.UserJoinedState akInner = new ClientMeetingManager.UserJoinedState();
         akInner.parent = this;
         akInner.user = user;
         // The join is queued before the write grant is sent, so the pending action exists even
         // when the grant goes out at once rather than at the server time.
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
         // Only a moderator's client sends the grant, so one join yields one write-access
         // notification rather than one per connected client.
         if (((MeetingUser) GetTokenUser(this.authToken)).IsModerator)
         {
            // Write access is granted only while the whole meeting runs in writer mode; otherwise
            // the new user keeps the default rights and nothing is sent.
            if (this.hcp.manager.AllClientsInWriterMode)
            {
               List<string> stringList = new List<string>();
               // The message takes a list of user ids with a single flag, so the one new user is
               // wrapped in a one-item list.
               stringList.Add((string) GetUserUniqueId(akInner.user));
               ((Messenger) GetMessenger()).Notify("AppSetUserCanWrite", new object[2]
               {
                 stringList,
                 true
               });
            }
         }
      }

      /// <summary>
      /// Every id in the array gets the same role from one action; an empty array still queues an
      /// action.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRoleAdded(string[] userUniqueIds, string roleName, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.RoleAddedState akInner = new ClientMeetingManager.RoleAddedState();
         akInner.parent = this;
         akInner.userUniqueIds = userUniqueIds;
         akInner.roleName = roleName;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveRoleRemoved(string[] userUniqueIds, string roleName, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.RoleRemovedState akInner = new ClientMeetingManager.RoleRemovedState();
         akInner.parent = this;
         akInner.userUniqueIds = userUniqueIds;
         akInner.roleName = roleName;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      /// <summary>
      /// Updated and changed users are queued as separate action types, each holding only the user
      /// object.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserUpdated(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.UserUpdatedState akInner = new ClientMeetingManager.UserUpdatedState();
         akInner.user = user;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveUserChanged(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.UserChangedState akInner = new ClientMeetingManager.UserChangedState();
         akInner.user = user;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveReset(MeetingUser user, DateTimeOffset serverTimestamp)
      {
         // Reset carries no per-event data, so one shared delegate is created on first use and
         // reused for every reset instead of a new closure each time.
         this.inActions.Add(new PendingAction(serverTimestamp, ClientMeetingManager.StaticActions.ResetAction ?? (ClientMeetingManager.StaticActions.ResetAction = new Func<CancellationToken, Task>(ClientMeetingManager.StaticActions.Instance.ResetAsync))));
      }

      /// <summary>
      /// Device id and down state are kept per event so that presses and releases from several
      /// pointers of one user stay apart when replayed.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceivePointer(int deviceId, Point position, bool isDown, MeetingUser user, DateTimeOffset serverTimestamp)
      {
         ClientMeetingManager.PointerState akInner = new ClientMeetingManager.PointerState();
         akInner.deviceId = deviceId;
         akInner.position = position;
         akInner.isDown = isDown;
         akInner.user = user;
         this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }

      /// <summary>
      /// Key state is queued like pointer input, holding the key, its down state and the sender, in
      /// server time order with the other events.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      internal void OnReceiveKey(string key, bool isDown, MeetingUser user, DateTimeOffset serverTimestamp)
      {
          ClientMeetingManager.KeyState akInner = new ClientMeetingManager.KeyState();
          akInner.key = key;
          akInner.isDown = isDown;
          akInner.user = user;
          this.inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(akInner.ExecuteAsync)));
      }
   }
}
}
