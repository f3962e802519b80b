/*
 * Turns server calls on a SignalR hub proxy into ordinary .NET events on HubNodeClient.
 * EventHandlerSubscribe registers a handler on hubProxy for each hub method name and stores the
 * returned subscription in a private IDisposable field. Each handler wraps the deserialized
 * arguments in an EventArgs object and raises the matching event, with this client as sender.
 * EventsRelease disposes the stored subscriptions so the proxy stops forwarding those calls. Each
 * field keeps only the latest subscription, so a new round of subscribing should follow a release.
 */
using Microsoft.AspNet.SignalR.Client;
using SOLRITRA.Core.Entities;
using System;
using System.Net.Http.Headers;
using System.Windows;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        /// <summary>
        /// Raised with EventArgs.Empty when the server invokes HubDisconnect; unlike the events
        /// below, it carries no user or server timestamp.
        /// </summary>
        public event EventHandler OnHubDisconnect;

        /// <summary>
        /// Most events from here on pass along the acting MeetingUser and the server's
        /// DateTimeOffset stamp, so subscribers learn who made each change and when the server
        /// recorded it.
        /// </summary>
        public event EventHandler<OnRunActionEventArgs> OnHubRunAction;
        public event EventHandler<OnPageDrawEventArgs> OnHubPageDraw;
        public event EventHandler<OnUpdatePageElementEventArgs> OnHubUpdatePageElement;
        public event EventHandler<OnClearPageEventArgs> OnHubClearPage;
        public event EventHandler<OnSetPageBackgroundEventArgs> OnHubSetPageBackground;
        public event EventHandler<OnSetPageGridTypeEventArgs> OnHubSetPageGridType;
        public event EventHandler<OnSelectPageEventArgs> OnHubSelectPage;
        public event EventHandler<OnDeletePageEventArgs> OnHubDeletePage;
        public event EventHandler<OnClonePageEventArgs> OnHubClonePage;
        /// <summary>
        /// Raised by the HubSetPageThumb handler; the event name repeats On, and subscribers must
        /// use it exactly as written.
        /// </summary>
        public event EventHandler<OnSetPageThumbEventArgs> OnHubOnSetPageThumb;
        public event EventHandler<OnAddElementToPageEventArgs> OnHubAddElementToPage;
        public event EventHandler<OnSetPageElementFilesEventArgs> OnHubSetPageElementFiles;
        public event EventHandler<OnDeleteElementFromPageEventArgs> OnHubDeleteElementFromPage;
        public event EventHandler<OnSetPageBackgroundFileEventArgs> OnHubSetPageBackgroundFile;
        public event EventHandler<OnSetWebConferenceStatusEventArgs> OnHubSetWebConferenceStatus;

        public event EventHandler<OnAddDocumentEventArgs> OnHubAddDocument;
        public event EventHandler<OnSetDocumentFileEventArgs> OnHubSetDocumentFiles;
        public event EventHandler<OnDeleteDocumentEventArgs> OnHubDeleteDocument;

        public event EventHandler<OnSetHubInputEventArgs> OnHubSetInput;
        public event EventHandler<OnSetHubKeyEventArgs> OnHubSetKey;
        public event EventHandler<OnGiveUserHubInputRightsEventArgs> OnHubGiveUserInputRights;
        public event EventHandler<OnRemoveUserHubInputRightsEventArgs> OnHubRemoveUserInputRights;
        public event EventHandler<OnAskUserHubInputRightsEventArgs> OnHubAskUserInputRights;
        public event EventHandler<OnSynchronizeHubInputRightsEventArgs> OnHubSynchronizeHubInputRights;

        /// <summary>
        /// Subscription handles returned by hubProxy.On; disposing one removes that hub method's
        /// handler. They stay null until EventHandlerSubscribe runs.
        /// </summary>
        private IDisposable onDisconnect;
        private IDisposable onRunAction;
        private IDisposable onPageDraw;
        private IDisposable onUpdatePageElement;
        private IDisposable onClearPage;
        private IDisposable onSetPageBackground;
        private IDisposable onSetPageGridType;
        private IDisposable onSelectPage;
        private IDisposable onDeletePage;
        private IDisposable onClonePage;
        private IDisposable onSetPageThumb;
        private IDisposable onAddElementToPage;
        private IDisposable onSetPageElementFiles;
        private IDisposable onDeleteElementFromPage;
        private IDisposable onSetPageBackgroundFile;
        private IDisposable onSetWebConferenceStatus;

        private IDisposable onAddDocument;
        private IDisposable onSetDocumentFiles;
        private IDisposable onDeleteDocument;

        private IDisposable onGiveUserHubInputRights;
        private IDisposable onRemoveUserHubInputRights;
        private IDisposable onAskUserHubInputRights;

        private IDisposable onSetHubInput;
        private IDisposable onSetHubKey;

        /// <summary>
        /// Disposes all 24 stored subscriptions. Because every call is null-conditional, it does
        /// nothing for handles never assigned and can run before EventHandlerSubscribe. The fields
        /// are not set back to null, so a later call reaches the same handles again.
        /// </summary>
        void EventsRelease()
        {
            onDisconnect?.Dispose();
            onRunAction?.Dispose();
            onPageDraw?.Dispose();
            onUpdatePageElement?.Dispose();
            onClearPage?.Dispose();
            onSetPageBackground?.Dispose();
            onSetPageGridType?.Dispose();
            onSelectPage?.Dispose();
            onDeletePage?.Dispose();
            onClonePage?.Dispose();
            onSetPageThumb?.Dispose();
            onAddElementToPage?.Dispose();
            onSetPageElementFiles?.Dispose();
            onDeleteElementFromPage?.Dispose();
            onSetPageBackgroundFile?.Dispose();
            onSetWebConferenceStatus?.Dispose();

            onAddDocument?.Dispose();
            onSetDocumentFiles?.Dispose();
            onDeleteDocument?.Dispose();

            onGiveUserHubInputRights?.Dispose();
            onRemoveUserHubInputRights?.Dispose();
            onAskUserHubInputRights?.Dispose();

            onSetHubInput?.Dispose();
            onSetHubKey?.Dispose();
        }

        /// <summary>
        /// Registers handlers by hub method name on hubProxy, which must already be assigned. Each
        /// string must match the name the server invokes. Each type-argument list must match the
        /// server's arguments in count and order, because the client deserializes arguments by
        /// position into those types. Calling this again overwrites the stored handles, which
        /// leaves the earlier registrations active and out of reach of EventsRelease.
        /// </summary>
        public void EventHandlerSubscribe()
        {
            onDisconnect = hubProxy.On("HubDisconnect", () =>
            {
                // ?.Invoke reads the delegate once: with no subscribers the hub call is dropped,
                // and a handler removed at the same moment cannot cause a null dereference.
                OnHubDisconnect?.Invoke(this, EventArgs.Empty);
            });

            // The JsonObject payload is forwarded without being inspected, so interpreting the
            // action is left entirely to subscribers.
            onRunAction = hubProxy.On<string, JsonObject,
                MeetingUser, DateTimeOffset>("HubRunAction", (pageKey, jsonObject, user, serverTimestamp) =>
            {
                // The event is raised on whatever thread delivered the hub call, with no
                // dispatcher marshalling here, so WPF subscribers that touch UI objects must
                // switch threads themselves.
                OnHubRunAction?.Invoke(this, new OnRunActionEventArgs(pageKey, jsonObject, user, serverTimestamp));
            });

            onPageDraw = hubProxy.On<string, StrokeData,
                                    MeetingUser, DateTimeOffset>("HubPageDraw", (pageKey, data, user, serverTimestamp) =>
            {
                OnHubPageDraw?.Invoke(this, new OnPageDrawEventArgs(pageKey, data, user, serverTimestamp));
            });

            onUpdatePageElement = hubProxy.On<string, string, ElementState,
                                                MeetingUser, DateTimeOffset>("HubUpdatePageElement", (pageKey, elementKey, elementState, user, serverTimestamp) =>
            {
                OnHubUpdatePageElement?.Invoke(this, new OnUpdatePageElementEventArgs(pageKey, elementKey, elementState, user, serverTimestamp));
            });

            onClearPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("HubClearPage", (pageKey, user, serverTimestamp) =>
            {
                OnHubClearPage?.Invoke(this, new OnClearPageEventArgs(pageKey, user, serverTimestamp));
            });

            onSetPageBackground = hubProxy.On<string, string,
                                                    MeetingUser, DateTimeOffset>("HubSetPageBackground", (pageKey, hexColor, user, serverTimestamp) =>
            {
                OnHubSetPageBackground?.Invoke(this, new OnSetPageBackgroundEventArgs(pageKey, hexColor, user, serverTimestamp));
            });

            onSetPageGridType = hubProxy.On<string, int,
                                                        MeetingUser, DateTimeOffset>("HubSetPageGridType", (pageKey, style, user, serverTimestamp) =>
            {
                // The wire value is a plain int cast to GridType without a range check, so an
                // unknown number such as 99 still becomes (GridType)99 and reaches subscribers.
                OnHubSetPageGridType?.Invoke(this, new OnSetPageGridTypeEventArgs(pageKey, (GridType)style, user, serverTimestamp));
            });

            onSelectPage = hubProxy.On<string, MeetingUser,
                                                        DateTimeOffset>("HubSelectPage", (pageKey, user, serverTimestamp) =>
            {
                OnHubSelectPage?.Invoke(this, new OnSelectPageEventArgs(pageKey, user, serverTimestamp));
            });

            onDeletePage = hubProxy.On<string, MeetingUser, DateTimeOffset>("HubDeletePage", (pageKey, user, serverTimestamp) =>
            {
                OnHubDeletePage?.Invoke(this, new OnDeletePageEventArgs(pageKey, user, serverTimestamp));
            });

            onClonePage = hubProxy.On<string, string,
                                                MeetingUser, DateTimeOffset>("HubClonePage", (pageKey, newPageKey, user, serverTimestamp) =>
            {
                OnHubClonePage?.Invoke(this, new OnClonePageEventArgs(pageKey, newPageKey, user, serverTimestamp));
            });

            // The thumbnail is referenced by a Guid file id rather than image data.
            onSetPageThumb = hubProxy.On<string, Guid,
                                            MeetingUser, DateTimeOffset>("HubSetPageThumb", (pageKey, fileId, user, serverTimestamp) =>
                                                {
                                                    OnHubOnSetPageThumb?.Invoke(this, new OnSetPageThumbEventArgs(pageKey, fileId, user, serverTimestamp));
                                                });

            onAddElementToPage = hubProxy.On<string, ElementInfo,
                                            MeetingUser, DateTimeOffset>("HubAddElementToPage", (pageKey, elementInfo, user, serverTimestamp) =>
            {
                OnHubAddElementToPage?.Invoke(this, new OnAddElementToPageEventArgs(pageKey, elementInfo, user, serverTimestamp));
            });

            // Six type arguments, with fileId and pdfFileId arriving in that order. Both are Guid,
            // so if the server sent them swapped, deserialization would still succeed and the two
            // ids would simply be mismatched.
            onSetPageElementFiles = hubProxy.On<string, string, Guid, Guid,
                            MeetingUser, DateTimeOffset>("HubSetPageElementFiles", (pageKey, elementKey, fileId, pdfFileId, user, serverTimestamp) =>
                            {
                                OnHubSetPageElementFiles?.Invoke(this, new OnSetPageElementFilesEventArgs(pageKey, elementKey, fileId, pdfFileId, user, serverTimestamp));
                            });

            onDeleteElementFromPage = hubProxy.On<string, string,
                                            MeetingUser, DateTimeOffset>("HubDeleteElementFromPage", (pageKey, elementKey, user, serverTimestamp) =>
            {
                OnHubDeleteElementFromPage?.Invoke(this, new OnDeleteElementFromPageEventArgs(pageKey, elementKey, user, serverTimestamp));
            });

            onSetPageBackgroundFile = hubProxy.On<string, Guid,
                                            MeetingUser, DateTimeOffset>("HubSetPageBackgroundFile", (pageKey, fileId, user, serverTimestamp) =>
            {
                OnHubSetPageBackgroundFile?.Invoke(this, new OnSetPageBackgroundFileEventArgs(pageKey, fileId, user, serverTimestamp));
            });

            // Carries no page key, only a bool status together with user and timestamp.
            onSetWebConferenceStatus = hubProxy.On<bool,
                                                MeetingUser, DateTimeOffset>("HubSetWebConferenceStatus", (status, user, serverTimestamp) =>
                                                {
                                                    OnHubSetWebConferenceStatus?.Invoke(this, new OnSetWebConferenceStatusEventArgs(status, user, serverTimestamp));
                                                });

            // Documents are identified by name together with folderName rather than by a single
            // key, so every document event passes both along.
            onAddDocument = hubProxy.On<string, string,
                            MeetingUser, DateTimeOffset>("HubAddDocument", (name, folderName, user, serverTimestamp) =>
                            {
                                OnHubAddDocument?.Invoke(this, new OnAddDocumentEventArgs(name, folderName, user, serverTimestamp));
                            });

            onSetDocumentFiles = hubProxy.On<string, string, Guid,
                            MeetingUser, DateTimeOffset>("HubSetDocumentFiles", (name, folderName, fileId, user, serverTimestamp) =>
                            {
                                OnHubSetDocumentFiles?.Invoke(this, new OnSetDocumentFileEventArgs(name, folderName, fileId, user, serverTimestamp));
                            });

            onDeleteDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("HubDeleteDocument", (name, folderName, user, serverTimestamp) =>
            {
                OnHubDeleteDocument?.Invoke(this, new OnDeleteDocumentEventArgs(name, folderName, user, serverTimestamp));
            });

            // deviceUniqueId, pointId, position and isDown are passed on unchanged. Point resolves
            // to System.Windows.Point through the using directives, so the argument deserializes
            // into a WPF point.
            onSetHubInput = hubProxy.On<string, int, Point, bool, MeetingUser, DateTimeOffset>("HubSetInput",
                        (deviceUniqueId, pointId, position, isDown, user, serverTimestamp) =>
            {
                OnHubSetInput?.Invoke(this,
                                new OnSetHubInputEventArgs(deviceUniqueId, pointId, position, isDown, user, serverTimestamp));
            });

            // The key arrives as a string rather than an enum, so any conversion to a key type is
            // left to subscribers.
            onSetHubKey = hubProxy.On<string, string, bool, MeetingUser, DateTimeOffset>("HubSetKey", (deviceUniqueId, key, isDown, user, serverTimestamp) =>
            {
                OnHubSetKey?.Invoke(this, new OnSetHubKeyEventArgs(deviceUniqueId, key, isDown, user, serverTimestamp));
            });

            // The three input-rights handlers share one signature (deviceUniqueId, user,
            // timestamp) and differ only in the hub method name and the event they raise.
            onGiveUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("HubGiveUserInputRights", (deviceUniqueId, user, serverTimestamp) =>
            {
                OnHubGiveUserInputRights?.Invoke(this, new OnGiveUserHubInputRightsEventArgs(deviceUniqueId, user, serverTimestamp));
            });

            onRemoveUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("HubRemoveUserInputRights", (deviceUniqueId, user, serverTimestamp) =>
            {
                OnHubRemoveUserInputRights?.Invoke(this, new OnRemoveUserHubInputRightsEventArgs(deviceUniqueId, user, serverTimestamp));
            });

            onAskUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("HubAskUserInputRights", (deviceUniqueId, user, serverTimestamp) =>
            {
                OnHubAskUserInputRights?.Invoke(this, new OnAskUserHubInputRightsEventArgs(deviceUniqueId, user, serverTimestamp));
            });
        }
    }
}
