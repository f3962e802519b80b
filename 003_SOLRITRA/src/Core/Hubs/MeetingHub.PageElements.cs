/*
 * Lets meeting clients change pages and page elements over SignalR: cloning or clearing a page,
 * running an action, adding, deleting or updating elements, attaching files and adding documents.
 * Each method checks its key arguments and reads the caller's MeetingConnectionIdentity. It then
 * runs the change through ExecuteUserWriteAction, limited to the Writer and Moderator roles.
 * Finally it sends the same change to every other connection in the meeting's group, together with
 * the server timestamp the change produced. A method returns true only after that broadcast; any
 * exception turns into false.
 */
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Returns false without touching the meeting when either key is blank; the two checks
        /// return false by different routes but give the same result.
        /// </summary>
        public bool ClonePage(string pageKey, string newPageKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pageKey))
                    return false;

                MeetingConnectionIdentity connection = null;
                bool result = false;

                if (!string.IsNullOrWhiteSpace(newPageKey))
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    // The identity is cast with as, so a caller whose identity is not a
                    // MeetingConnectionIdentity gets null here. That null reaches
                    // ExecuteUserWriteAction and the group lookup unchanged.
                    connection = Context.User.Identity as MeetingConnectionIdentity;

                    // The lambda captures serverTimestamp and writes it through the out parameter.
                    // The broadcast below therefore sends whatever value the meeting call set, or
                    // default(DateTimeOffset) if the delegate never ran.
                    ExecuteUserWriteAction(connection, m =>
                    {
                        m.ClonePage(pageKey, newPageKey, out serverTimestamp);
                    }, new[] { "Writer", "Moderator" });

                    // The second argument to Group excludes the caller's own connection, so only
                    // the other participants receive the event. The group name is the meeting id
                    // lowercased. Because the broadcast comes after the write, a write that throws
                    // is never announced.
                    Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnClonePage(pageKey, newPageKey, connection.User, serverTimestamp);

                    result = true;
                }

                return result;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                // The null-conditional call means the error is dropped silently if no ISiteLogger
                // can be resolved; false is returned either way.
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        public bool ClearPage(string pageKey)
        {
            // Declared outside the try, unlike in ClonePage, so result keeps its initial false
            // when any exception is caught and the method falls through to the final return.
            MeetingConnectionIdentity connection = null;
            bool result = false;

            try
            {
                if (string.IsNullOrWhiteSpace(pageKey))
                    return false;

                DateTimeOffset serverTimestamp = default(DateTimeOffset);

                connection = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(connection, m =>
                {
                    m.ClearPage(pageKey, out serverTimestamp);
                }, new[] { "Writer", "Moderator" });

                Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnClearPage(pageKey, connection.User, serverTimestamp);

                result = true;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Only pageKey is checked here; action is passed on, possibly null, both to the meeting
        /// and to the other clients.
        /// </summary>
        public bool RunAction(string pageKey, JsonObject action)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pageKey))
                    return false;

                MeetingConnectionIdentity connection = null;
                DateTimeOffset serverTimestamp = default(DateTimeOffset);

                connection = Context.User.Identity as MeetingConnectionIdentity;

                // The same action object goes to the meeting and then to the broadcast, so other
                // clients receive exactly what the caller sent, not a value returned by the
                // meeting.
                ExecuteUserWriteAction(connection, m =>
                {
                    m.RunAction(pageKey, action, out serverTimestamp);
                }, new[] { "Writer", "Moderator" });

                Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnRunAction(pageKey, action, connection.User, serverTimestamp);

                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        public bool AddElementToPage(string pageKey, ElementInfo element)
        {
            MeetingConnectionIdentity connection = null;

            try
            {
                var result = false;

                // Both a non-blank key and a non-null element are required. For example, a valid
                // pageKey with a null element skips the block and returns false with no write and
                // no broadcast.
                if (!string.IsNullOrWhiteSpace(pageKey) &&
                    element != null)
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    connection = Context.User.Identity as MeetingConnectionIdentity;

                    ExecuteUserWriteAction(connection, m =>
                    {
                        m.AddElementToPage(pageKey, element, out serverTimestamp);
                    }, new[] { "Writer", "Moderator" });

                    Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnAddElementToPage(pageKey, element, connection.User, serverTimestamp);

                    result = true;
                }

                return result;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        public bool DeleteElementFromPage(string pageKey, string elementKey)
        {
            MeetingConnectionIdentity connection = null;

            try
            {
                var result = false;

                // Both keys must be non-blank for the deletion to run; otherwise result stays
                // false and nothing is sent.
                if (!string.IsNullOrWhiteSpace(pageKey) &&
                    !string.IsNullOrWhiteSpace(elementKey))
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    connection = Context.User.Identity as MeetingConnectionIdentity;

                    ExecuteUserWriteAction(connection, m =>
                    {
                        m.DeleteElementFromPage(pageKey, elementKey, out serverTimestamp);
                    }, new[] { "Writer", "Moderator" });

                    Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnDeleteElementFromPage(pageKey, elementKey, connection.User, serverTimestamp);

                    result = true;
                }

                return result;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        public bool UpdatePageElement(string pageKey, string elementKey, ElementState state)
        {
            MeetingConnectionIdentity connection = null;

            try
            {
                // A missing state is rejected before any identity lookup, so a partial update is
                // never written or broadcast.
                if (string.IsNullOrWhiteSpace(pageKey) ||
                    string.IsNullOrWhiteSpace(elementKey) ||
                    state == null)
                    return false;

                DateTimeOffset serverTimestamp = default(DateTimeOffset);

                connection = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(connection, m =>
                {
                    m.UpdatePageElement(pageKey, elementKey, state, out serverTimestamp);
                }, new[] { "Writer", "Moderator" });

                Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnUpdatePageElement(pageKey, elementKey, state, connection.User, serverTimestamp);

                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        public bool SetPageElementFiles(string pageKey, string elementKey, Guid fileId, Guid pdfFileId)
        {
            MeetingConnectionIdentity connection = null;

            try
            {
                // Only the string keys are validated; the two Guid arguments pass through as
                // given, Guid.Empty included, to both the meeting and the broadcast.
                if (string.IsNullOrWhiteSpace(pageKey) ||
                    string.IsNullOrWhiteSpace(elementKey))
                    return false;

                DateTimeOffset serverTimestamp = default(DateTimeOffset);

                connection = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(connection, m =>
                {
                    // The file id and the PDF file id are set in one meeting call and announced
                    // together in one event, so the other clients see both at once.
                    m.SetPageElementFiles(pageKey, elementKey, fileId, pdfFileId, out serverTimestamp);
                }, new[] { "Writer", "Moderator" });

                Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnSetPageElementFiles(pageKey, elementKey, fileId, pdfFileId, connection.User, serverTimestamp);

                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        public bool AddDocument(string name, string folderName)
        {
            // Validation sits outside the try here, so blank arguments return false before any
            // identity lookup or exception handling.
            if (string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(folderName))
                return false;

            MeetingConnectionIdentity connection;

            try
            {
                DateTimeOffset serverTimestamp = default(DateTimeOffset);

                connection = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(connection, m =>
                {
                    // Unlike the other methods, this call also passes the caller's User into the
                    // meeting write, which is the only one in this file to do so; the same User is
                    // then sent with the broadcast.
                    m.AddDocument(name, folderName, connection.User, out serverTimestamp);
                }, new[] { "Writer", "Moderator" });

                Clients.Group(connection.MeetingId.ToString().ToLower(), this.Context.ConnectionId).OnAddDocument(name, folderName, connection.User, serverTimestamp);

                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }
    }
}
