/*
 * Holds the captured values and the deferred work for meeting actions, one small scope class per
 * action, plus a check that keeps file paths inside the meeting's shared folder. Each worker
 * method takes a CancellationToken, fitting the Func<CancellationToken, Task> shape used for
 * PendingAction, and most of them return early when it is cancelled. Document actions build a path
 * from parent.meeting.SharedFolder, the folder name and the file name, and do nothing unless
 * IsPathInSharedFolder accepts that path. A download fetches bytes through the parent's
 * tryGetFileAsync and then queues a SaveDocumentScope on parent.outActions, stamped with the
 * server timestamp, so the write and its notification run later. User changes go through
 * parent.RunInContextAsync so that Users is modified in that context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Artefact;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        private sealed class DeleteElementScope
        {
            public string pageKey;
            public string elementKey;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Task NotifyDeleteElementAsync(CancellationToken token)
            {
                // A cancelled token yields an already completed task, not a cancelled one, so
                // awaiting callers see success and no notification is sent.
                if (token.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }
                return Messenger.Default.NotifyAsync("AppServerOnDeleteElementFromPage", new object[]
                {
                    this.pageKey,
                    this.elementKey
                });
            }
        }

        private sealed class WriteDocumentInfoScope
        {
            public string folderName;
            public string name;
            public MeetingUser user;

            public ClientMeetingManager parent;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Task WriteDocumentInfoAsync(CancellationToken token)
            {
                if (token.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }

                // Only the "Documents" folder, matched in any casing, gets an info file; for any
                // other folder the method completes without writing.
                if (string.Equals(this.folderName, "Documents", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, name "report.pdf" gives
                    // "<SharedFolder>/Documents/report.pdf.mpinfo", which sits beside the document
                    // itself.
                    string text = Path.Combine(this.parent.meeting.SharedFolder, this.folderName, this.name) + ".mpinfo";
                    if (!ClientMeetingManager.IsPathInSharedFolder(this.parent.meeting.SharedFolder, text))
                    {
                        return Task.CompletedTask;
                    }
                    // Produces a JSON object with the single property UserUniqueId, which is then
                    // written as UTF-8 bytes.
                    string value = JsonConvert.SerializeObject(new { UserUniqueId = this.user.UserUniqueId });
                    FileUtils.WriteAllBytes(text, Encoding.UTF8.GetBytes(value));
                    // SetAttributes replaces the file's attributes, so the file ends up marked
                    // Hidden only.
                    File.SetAttributes(text, FileAttributes.Hidden);
                }
                return Task.CompletedTask;
            }
        }

        private sealed class DownloadDocumentScope
        {
            public string folderName;
            public string name;
            public Guid fileId;
            public DateTimeOffset serverTimestamp;

            public ClientMeetingManager parent;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal async Task DownloadDocumentAsync(CancellationToken token)
            {
                // This scope outlives the method: its fields are filled in here, and it is
                // captured by the delegate queued at the end.
                SaveDocumentScope saveDocument = new SaveDocumentScope();
                if (token.IsCancellationRequested)
                {
                    return;
                }
                saveDocument.localFile = Path.Combine(this.parent.meeting.SharedFolder, this.folderName, this.name);
                if (!ClientMeetingManager.IsPathInSharedFolder(this.parent.meeting.SharedFolder, saveDocument.localFile))
                {
                    return;
                }
                // data stays null when fileId is empty or when the fetch returns a null tuple.
                saveDocument.data = null;

                if (!Converter.IsEmpty(this.fileId))
                {
                    // Only Item2, the bytes, is used; the string in Item1 is ignored.
                    Tuple<string, byte[]> result = await this.parent.tryGetFileAsync.Invoke(this.fileId, token).ConfigureAwait(false);
                    // Checking again after the await means a cancellation during the fetch queues
                    // nothing.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    saveDocument.data = result?.Item2;
                }

                // Nothing is written yet; the save runs only when outActions is processed, ordered
                // by the server timestamp.
                this.parent.outActions.Add(new PendingAction(this.serverTimestamp, new Func<CancellationToken, Task>(saveDocument.SaveAndNotifyAsync)));
            }
        }

        private sealed class SaveDocumentScope
        {
            public string localFile;
            public byte[] data;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Task SaveAndNotifyAsync(CancellationToken token2)
            {
                if (token2.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }
                // The notification carries the full local path and is raised only after the write
                // call returns.
                FileUtils.WriteAllBytes(this.localFile, this.data);
                return Messenger.Default.NotifyAsync("AppServerOnAddDocument", new object[]
                {
                    this.localFile
                });
            }
        }

        private sealed class DeleteDocumentScope
        {
            public string folderName;
            public string fileName;

            public ClientMeetingManager parent;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Task DeleteDocumentAsync(CancellationToken token)
            {
                if (token.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }
                string path = Path.Combine(this.parent.meeting.SharedFolder, this.folderName, this.fileName);
                if (!ClientMeetingManager.IsPathInSharedFolder(this.parent.meeting.SharedFolder, path))
                {
                    return Task.CompletedTask;
                }
                // The actual removal is left to the parent's deleteDocument delegate, which
                // receives the checked full path.
                this.parent.deleteDocument.Invoke(path);
                return Task.CompletedTask;
            }
        }

        private sealed class RemoveUserByIdScope
        {
            public string userUniqueId;

            public ClientMeetingManager parent;

            public Func<MeetingUser, bool> matchUser;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Task RemoveUserAsync(CancellationToken token)
            {
                // The action object carries the scope and the token into the parent's context, so
                // cancellation is checked when the removal runs, not when it is queued.
                ClientMeetingManager.RemoveUserByIdAction action = new ClientMeetingManager.RemoveUserByIdAction();
                action.scope = this;
                action.token = token;
                return this.parent.RunInContextAsync(new Action(action.RemoveUser));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatchingUser(MeetingUser u)
            {
                // Ids compare case-insensitively, so "AB12" matches "ab12".
                return string.Equals(u.UserUniqueId, this.userUniqueId, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class RemoveUserByIdAction
        {
            public CancellationToken token;

            public ClientMeetingManager.RemoveUserByIdScope scope;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RemoveUser()
            {
                if (this.token.IsCancellationRequested)
                {
                    return;
                }
                // The predicate is built once and cached on the scope, so repeated runs reuse the
                // same delegate.
                if (this.scope.matchUser == null)
                {
                    this.scope.matchUser = new Func<MeetingUser, bool>(this.scope.IsMatchingUser);
                }
                // Only the first user with a matching id is removed; any later duplicates stay in
                // Users.
                MeetingUser meetingUser = this.scope.parent.Users.FirstOrDefault(this.scope.matchUser);
                // When no attendee has the id, the list is left unchanged.
                if (meetingUser == null)
                {
                    return;
                }
                this.scope.parent.Users.Remove(meetingUser);
            }
        }

        private sealed class RemoveUserScope
        {
            public MeetingUser user;

            public ClientMeetingManager parent;

            public Func<MeetingUser, bool> matchUser;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Task RemoveUserAsync(CancellationToken token)
            {
                // The joining user replaces an attendee with the same id, in the context that owns the
                // attendee list.
                return this.parent.RunInContextAsync(() =>
                {
                    // The predicate is created on first use and then cached, as in
                    // RemoveUserByIdAction.
                    this.matchUser = this.matchUser ?? new Func<MeetingUser, bool>(this.IsMatchingUser);
                    // Only the first attendee with the same id is taken out before the incoming
                    // user is added.
                    this.parent.Users.Remove(this.parent.Users.FirstOrDefault(this.matchUser));
                    this.parent.Users.Add(this.user);
                }, token);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatchingUser(MeetingUser u)
            {
                return string.Equals(u.UserUniqueId, this.user.UserUniqueId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the full path to start with the base
        /// folder. For example, base "C:\Meet" becomes "C:\Meet\": "C:\Meet\Documents\a.pdf"
        /// passes, while "C:\Meet\..\x" resolves to "C:\x" and fails.
        /// </summary>
        private static bool IsPathInSharedFolder(string baseFolder, string path)
        {
            // An empty or null base folder falls back to the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The single trailing separator stops a sibling such as "C:\MeetOther" from passing
            // the prefix test for "C:\Meet".
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The prefix comparison ignores case, so paths differing only in letter case count as
            // inside.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
